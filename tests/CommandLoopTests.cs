/*
 * Checks that the command loop answers malformed, empty and unknown commands with error events and
 * keeps running. With neither session-file variable set, it still quits with exit code 0.
 */
namespace ControlSurface.Tests;

public class CommandLoopTests
{
    [Fact]
    public void StartAnswersEachLineAndQuits()
    {
        using var sidecar = new Sidecar();
        Assert.Equal("""{"event":"ready","version":"1.0.0-control-surface"}""", sidecar.ReadyLine);

        var bad = sidecar.Ask("not json");
        Assert.Equal("error", (string?)bad["event"]);
        Assert.StartsWith("command-failed:", (string?)bad["message"]);
        Assert.Equal("missing-cmd", (string?)sidecar.Ask("{}")["message"]);
        Assert.Equal("unknown-cmd: nope", (string?)sidecar.Ask("""{"cmd":"nope"}""")["message"]);

        // No audio device and no media service: the commands fail or come back empty, the loop goes on.
        Assert.StartsWith("command-failed:", (string?)sidecar.Ask("""{"cmd":"list-sessions"}""")["message"]);
        var media = sidecar.Ask("""{"cmd":"smtc-list"}""");
        Assert.Equal("smtc-list", (string?)media["event"]);
        Assert.Empty(media["sessions"]!.AsArray());

        Assert.Equal(0, sidecar.Quit());
        // The failed media-service start is only logged to stderr; smtc-list still answered with
        // an empty list.
        Assert.Contains("smtc-init failed", sidecar.Stderr);
    }
}
