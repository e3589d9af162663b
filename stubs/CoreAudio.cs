// Stand-in for NAudio.CoreAudioApi (NAudio.Wasapi over the Windows audio engine), which needs
// Windows' COM audio sessions. Used by the net10.0 build only. The mixer is a JSON file named by
// STUB_AUDIO_SESSIONS: an array of {"pid": 4242, "displayName": "Honey", "volume": 0.41}.
using System.Text.Json.Nodes;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render }

public enum Role { Multimedia }

public class MMDeviceEnumerator : IDisposable
{
    // No variable or no file is a machine with no audio device.
    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
    {
        var path = Environment.GetEnvironmentVariable("STUB_AUDIO_SESSIONS");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new InvalidOperationException("no default audio endpoint");
        return new MMDevice(path);
    }

    public void Dispose() { }
}

public class MMDevice(string path) : IDisposable
{
    public AudioSessionManager AudioSessionManager { get; } = new(path);

    public void Dispose() { }
}

public class AudioSessionManager(string path)
{
    // Read afresh on each call, so sessions that came or went since the last one are seen.
    public SessionCollection Sessions =>
        new(Mixer.Load(path).Select(e => new AudioSessionControl(path, (uint)e!["pid"]!, (string?)e["displayName"] ?? "")).ToList());
}

public class SessionCollection(List<AudioSessionControl> sessions)
{
    public int Count => sessions.Count;

    public AudioSessionControl this[int index] => sessions[index];
}

public class AudioSessionControl(string path, uint pid, string displayName) : IDisposable
{
    public uint GetProcessID => pid;

    public string DisplayName => displayName;

    public SimpleAudioVolume SimpleAudioVolume { get; } = new(path, pid, displayName);

    public void Dispose() { }
}

public class SimpleAudioVolume(string path, uint pid, string displayName)
{
    // Both ways read the file afresh; a session whose entry is gone throws, as a dead session does.
    public float Volume
    {
        get => (float)Mixer.Find(Mixer.Load(path), pid, displayName)["volume"]!;
        set
        {
            var mixer = Mixer.Load(path);
            Mixer.Find(mixer, pid, displayName)["volume"] = value;
            File.WriteAllText(path, mixer.ToJsonString());
        }
    }
}

internal static class Mixer
{
    public static JsonArray Load(string path) => JsonNode.Parse(File.ReadAllText(path))!.AsArray();

    public static JsonNode Find(JsonArray mixer, uint pid, string displayName) =>
        mixer.FirstOrDefault(e => (uint)e!["pid"]! == pid && ((string?)e["displayName"] ?? "") == displayName)
        ?? throw new InvalidOperationException("audio session disconnected");
}
