/*
 * Runs the sidecar's smtc commands against a sessions JSON file named by STUB_MEDIA_SESSIONS,
 * covering listing, binding, polling and the transport actions on a bound session. The effect of
 * each control command is read back through a poll or from the file itself.
 */
using System.Text.Json.Nodes;

namespace ControlSurface.Tests;

public class MediaTests
{
    /// <summary>
    /// Player.exe sits paused 61 seconds into the first of two tracks, so skips can move it both
    /// ways. Radio.App plays a single track.
    /// </summary>
    private const string Sessions = """
        [{"appId": "Player.exe", "status": "Paused", "positionMs": 61000, "track": 0, "tracks": [
            {"title": "First Light", "artist": "The Dials", "album": "Morning", "durationMs": 200000},
            {"title": "Second Wind", "artist": "The Dials", "album": "Morning", "durationMs": 185000}]},
         {"appId": "Radio.App", "status": "Playing", "positionMs": 0, "track": 0, "tracks": [
            {"title": "Night Shift", "artist": "Low Tide", "album": "Live", "durationMs": 240000}]}]
        """;

    [Fact]
    public void SmtcListGivesEverySession()
    {
        using var sidecar = new Sidecar(mediaSessions: Sidecar.TempFile(Sessions));

        var sessions = sidecar.Ask("""{"cmd":"smtc-list"}""")["sessions"]!.AsArray();

        Assert.Equal(2, sessions.Count);
        // Each listed entry takes its title and artist from the current track and lower-cases the
        // status name, so "Paused" becomes "paused".
        Assert.Equal("""{"appId":"Player.exe","title":"First Light","artist":"The Dials","status":"paused"}""", sessions[0]!.ToJsonString());
        Assert.Equal("""{"appId":"Radio.App","title":"Night Shift","artist":"Low Tide","status":"playing"}""", sessions[1]!.ToJsonString());
    }

    [Fact]
    public void SmtcBindPollsOneSessionUntilUnbound()
    {
        using var sidecar = new Sidecar(mediaSessions: Sidecar.TempFile(Sessions));

        Assert.Equal("smtc-bind needs appId", (string?)sidecar.Ask("""{"cmd":"smtc-bind"}""")["message"]);
        // The appId must match exactly, case included, so "player.exe" does not find "Player.exe".
        Assert.Equal("smtc-not-found: player.exe", (string?)sidecar.Ask("""{"cmd":"smtc-bind","appId":"player.exe"}""")["message"]);

        var bound = sidecar.Ask("""{"cmd":"smtc-bind","appId":"Player.exe"}""");
        // positionMs 61000 comes from the session entry and durationMs 200000 from track 0.
        Assert.Equal("""{"event":"smtc-bound","appId":"Player.exe","title":"First Light","artist":"The Dials","album":"Morning","status":"paused","positionMs":61000,"durationMs":200000}""", bound.ToJsonString());
        Assert.Equal("smtc-state", (string?)sidecar.Ask("""{"cmd":"smtc-poll"}""")["event"]);

        Assert.Equal("smtc-unbound", (string?)sidecar.Ask("""{"cmd":"smtc-unbind"}""")["event"]);
        Assert.Equal("none", (string?)sidecar.Ask("""{"cmd":"smtc-poll"}""")["status"]);
    }

    [Fact]
    public void SmtcBindWithoutMediaServiceIsUnavailable()
    {
        using var sidecar = new Sidecar();

        // With no sessions-file variable the media service cannot start, so bind answers
        // smtc-unavailable rather than not-found.
        Assert.Equal("smtc-unavailable", (string?)sidecar.Ask("""{"cmd":"smtc-bind","appId":"Player.exe"}""")["message"]);
    }

    [Fact]
    public void SmtcCmdDrivesTheBoundSession()
    {
        var path = Sidecar.TempFile(Sessions);
        using var sidecar = new Sidecar(mediaSessions: path);
        // Before any bind, smtc-cmd is refused with no-smtc-binding.
        Assert.Equal("no-smtc-binding", (string?)sidecar.Ask("""{"cmd":"smtc-cmd","action":"play"}""")["message"]);
        sidecar.Ask("""{"cmd":"smtc-bind","appId":"Player.exe"}""");

        // smtc-cmd answers nothing when the session takes it, so each is followed by a poll.
        sidecar.Send("""{"cmd":"smtc-cmd","action":"play"}""");
        Assert.Equal("playing", (string?)sidecar.Ask("""{"cmd":"smtc-poll"}""")["status"]);
        // The file stores the enum name "Playing", while events carry it lower-cased.
        Assert.Equal("Playing", (string?)JsonNode.Parse(File.ReadAllText(path))![0]!["status"]);

        sidecar.Send("""{"cmd":"smtc-cmd","action":"next"}""");
        var next = sidecar.Ask("""{"cmd":"smtc-poll"}""");
        Assert.Equal("Second Wind", (string?)next["title"]);
        // The skip moves from track 0 to track 1 and resets positionMs from 61000 to 0.
        Assert.Equal(0, (long)next["positionMs"]!);
        sidecar.Send("""{"cmd":"smtc-cmd","action":"next"}""");
        // At the last track, index 1 of 2, a further next would reach index 2, so it is refused
        // and the title stays the same.
        Assert.Equal("Second Wind", (string?)sidecar.Ask("""{"cmd":"smtc-poll"}""")["title"]);
        sidecar.Send("""{"cmd":"smtc-cmd","action":"prev"}""");
        Assert.Equal("First Light", (string?)sidecar.Ask("""{"cmd":"smtc-poll"}""")["title"]);

        sidecar.Send("""{"cmd":"smtc-cmd","action":"pause"}""");
        Assert.Equal("paused", (string?)sidecar.Ask("""{"cmd":"smtc-poll"}""")["status"]);
        sidecar.Send("""{"cmd":"smtc-cmd","action":"stop"}""");
        Assert.Equal("stopped", (string?)sidecar.Ask("""{"cmd":"smtc-poll"}""")["status"]);

        Assert.Equal("smtc-cmd unknown action: rewind", (string?)sidecar.Ask("""{"cmd":"smtc-cmd","action":"rewind"}""")["message"]);
        Assert.Equal(0, sidecar.Quit());
        // Only the refused next is logged; the commands the session took are not.
        var refused = Assert.Single(sidecar.Stderr.Split('\n'), line => line.Contains("not-accepted"));
        Assert.Contains("smtc-cmd not-accepted: next", refused);
    }
}
