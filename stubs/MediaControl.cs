// Stand-in for Windows.Media.Control (the WinRT media session manager and the players behind it),
// which needs Windows. Used by the net10.0 build only. The sessions are a JSON file named by
// STUB_MEDIA_SESSIONS: an array of {"appId": "Player.exe", "status": "Paused", "positionMs": 61000,
// "track": 0, "tracks": [{"title": "...", "artist": "...", "album": "...", "durationMs": 200000}]}.
using System.Text.Json.Nodes;

namespace Windows.Media.Control;

public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Stopped, Playing, Paused }

public record GlobalSystemMediaTransportControlsSessionMediaProperties(string Title, string Artist, string AlbumTitle);

public record GlobalSystemMediaTransportControlsSessionPlaybackInfo(GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus);

public record GlobalSystemMediaTransportControlsSessionTimelineProperties(TimeSpan Position, TimeSpan EndTime);

public class GlobalSystemMediaTransportControlsSessionManager(string path)
{
    // No variable is a machine where no media session service runs.
    public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
    {
        var path = Environment.GetEnvironmentVariable("STUB_MEDIA_SESSIONS");
        if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("media session service unavailable");
        return Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager(path));
    }

    public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() =>
        Load(path).Select(e => new GlobalSystemMediaTransportControlsSession(path, (string?)e!["appId"] ?? "")).ToList();

    internal static JsonArray Load(string path) => JsonNode.Parse(File.ReadAllText(path))!.AsArray();
}

// Each member reads the session's entry afresh, so a change to the file shows at the next poll.
public class GlobalSystemMediaTransportControlsSession(string path, string appId)
{
    public string SourceAppUserModelId => appId;

    public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
    {
        var track = Track(Entry());
        return Task.FromResult(new GlobalSystemMediaTransportControlsSessionMediaProperties(
            (string?)track["title"] ?? "", (string?)track["artist"] ?? "", (string?)track["album"] ?? ""));
    }

    public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() =>
        new(Enum.Parse<GlobalSystemMediaTransportControlsSessionPlaybackStatus>((string)Entry()["status"]!));

    public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties()
    {
        var entry = Entry();
        return new(TimeSpan.FromMilliseconds((long?)entry["positionMs"] ?? 0), TimeSpan.FromMilliseconds((long?)Track(entry)["durationMs"] ?? 0));
    }

    public Task<bool> TryPlayAsync() => SetStatus(GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing);

    public Task<bool> TryPauseAsync() => SetStatus(GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused);

    public Task<bool> TryStopAsync() => SetStatus(GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped);

    public Task<bool> TrySkipNextAsync() => Skip(1);

    public Task<bool> TrySkipPreviousAsync() => Skip(-1);

    private Task<bool> SetStatus(GlobalSystemMediaTransportControlsSessionPlaybackStatus status) =>
        Change(entry => { entry["status"] = status.ToString(); return true; });

    // Moves to the next or previous track from its start; false, changing nothing, when there is none that way.
    private Task<bool> Skip(int step) => Change(entry =>
    {
        int track = ((int?)entry["track"] ?? 0) + step;
        if (track < 0 || track >= entry["tracks"]!.AsArray().Count) return false;
        entry["track"] = track;
        entry["positionMs"] = 0;
        return true;
    });

    private Task<bool> Change(Func<JsonNode, bool> change)
    {
        var sessions = GlobalSystemMediaTransportControlsSessionManager.Load(path);
        if (!change(Entry(sessions))) return Task.FromResult(false);
        File.WriteAllText(path, sessions.ToJsonString());
        return Task.FromResult(true);
    }

    private JsonNode Entry() => Entry(GlobalSystemMediaTransportControlsSessionManager.Load(path));

    private JsonNode Entry(JsonArray sessions) =>
        sessions.FirstOrDefault(e => (string?)e!["appId"] == appId) ?? throw new InvalidOperationException("media session closed");

    private static JsonNode Track(JsonNode entry) => entry["tracks"]![(int?)entry["track"] ?? 0]!;
}
