/*
 * Drives the sidecar's audio commands against a mixer JSON file named by STUB_AUDIO_SESSIONS,
 * checking each answer event and, through VolumeIn, what the sidecar wrote back to that file. Each
 * test uses its own temp file and its own Sidecar. The file holds volumes as fractions from 0 to
 * 1, while commands and events use percents, so a stored 0.8 is reported as 80.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace ControlSurface.Tests;

public class AudioTests
{
    // Pids above Linux's largest pid_max, so no process has them and exe is "".
    private const string Mixer = """
        [{"pid": 5000001, "displayName": "Honey", "volume": 0.41},
         {"pid": 5000002, "displayName": "Honey Radio", "volume": 0.8},
         {"pid": 5000003, "displayName": "System Sounds", "volume": 1.0}]
        """;

    /// <summary>
    /// Reads the stored volume straight from the file rather than asking the sidecar. The index is
    /// an array position, so it shifts when entries are removed.
    /// </summary>
    private static double VolumeIn(string path, int index) =>
        (double)JsonNode.Parse(File.ReadAllText(path))![index]!["volume"]!;

    [Fact]
    public void ListSessionsGivesPidExeTitleAndPercent()
    {
        // The first pid is this test process, so its exe resolves to a real process name. The
        // second pid belongs to no process.
        var path = Sidecar.TempFile($$"""
            [{"pid": {{Environment.ProcessId}}, "displayName": "Own", "volume": 0.4137},
             {"pid": 5000001, "displayName": "Gone", "volume": 1.0}]
            """);
        using var sidecar = new Sidecar(audioSessions: path);

        var sessions = sidecar.Ask("""{"cmd":"list-sessions"}""")["sessions"]!.AsArray();

        Assert.Equal(2, sessions.Count);
        Assert.Equal(Environment.ProcessId, (int)sessions[0]!["pid"]!);
        Assert.Equal(Process.GetCurrentProcess().ProcessName, (string?)sessions[0]!["exe"]);
        Assert.Equal("Own", (string?)sessions[0]!["title"]);
        // A stored 0.4137 is reported as 41.4, rounded to one decimal place.
        Assert.Equal(41.4, (double)sessions[0]!["volume"]!);
        Assert.Equal("", (string?)sessions[1]!["exe"]);
        Assert.Equal(100, (double)sessions[1]!["volume"]!);
    }

    [Fact]
    public void BindSetsAndReadsOneSession()
    {
        var path = Sidecar.TempFile(Mixer);
        using var sidecar = new Sidecar(audioSessions: path);

        // "rADIO" finds only "Honey Radio", so matching here ignores case and looks inside the
        // display name.
        var bound = sidecar.Ask("""{"cmd":"bind","match":"rADIO"}""");
        Assert.Equal("bound", (string?)bound["event"]);
        Assert.Equal(5000002, (int)bound["pid"]!);
        Assert.Equal("Honey Radio", (string?)bound["exe"]);
        Assert.Equal(80, (double)bound["volume"]!);

        // A request of 150 is clamped to 100 and stored as exactly 1.0, while the unbound first
        // entry keeps 0.41.
        Assert.Equal(100, (double)sidecar.Ask("""{"cmd":"set-volume","pct":150}""")["pct"]!);
        Assert.Equal(1.0, VolumeIn(path, 1));
        Assert.Equal(0.41, VolumeIn(path, 0), 3);
        Assert.Equal(25, (double)sidecar.Ask("""{"cmd":"set-volume","pct":25}""")["pct"]!);
        Assert.Equal(25, (double)sidecar.Ask("""{"cmd":"get-volume"}""")["pct"]!);

        Assert.Equal("unbound", (string?)sidecar.Ask("""{"cmd":"unbind"}""")["event"]);
        Assert.Equal("no-binding", (string?)sidecar.Ask("""{"cmd":"get-volume"}""")["message"]);
    }

    [Fact]
    public void BindErrorsLeaveNoBinding()
    {
        using var sidecar = new Sidecar(audioSessions: Sidecar.TempFile(Mixer));

        Assert.Equal("bind needs match", (string?)sidecar.Ask("""{"cmd":"bind","match":""}""")["message"]);
        Assert.Equal("bound", (string?)sidecar.Ask("""{"cmd":"bind","match":"honey"}""")["event"]);
        var missing = sidecar.Ask("""{"cmd":"bind","match":"nowhere"}""");
        Assert.Equal("not-found", (string?)missing["event"]);
        Assert.Equal("nowhere", (string?)missing["match"]);
        // The failed bind cleared the earlier honey binding, so no binding is left.
        Assert.Equal("no-binding", (string?)sidecar.Ask("""{"cmd":"set-volume","pct":50}""")["message"]);
    }

    [Fact]
    public void SetVolumeByMatchWritesEveryMatch()
    {
        var path = Sidecar.TempFile(Mixer);
        using var sidecar = new Sidecar(audioSessions: path);

        // The match comes back trimmed and lower-cased. It hits "Honey" and "Honey Radio" but not
        // "System Sounds", giving a count of 2.
        var set = sidecar.Ask("""{"cmd":"set-volume-by-match","match":" HONEY ","pct":30}""");
        Assert.Equal("volume-match", (string?)set["event"]);
        Assert.Equal("honey", (string?)set["match"]);
        Assert.Equal(2, (int)set["count"]!);
        Assert.Equal(0.3, VolumeIn(path, 0), 3);
        Assert.Equal(0.3, VolumeIn(path, 1), 3);
        Assert.Equal(1.0, VolumeIn(path, 2));

        // A cached session that is gone lowers count; the next command resolves afresh.
        var mixer = JsonNode.Parse(File.ReadAllText(path))!.AsArray();
        mixer.RemoveAt(0);
        mixer.Add(JsonNode.Parse("""{"pid": 5000004, "displayName": "honey too", "volume": 0.5}"""));
        File.WriteAllText(path, mixer.ToJsonString());
        // The cached pids are 5000001 and 5000002, and 5000001 has left the file, so only one
        // write counts and count is 1. The next ask re-resolves to 5000002 and 5000004, and the
        // new entry sits at index 2.
        Assert.Equal(1, (int)sidecar.Ask("""{"cmd":"set-volume-by-match","match":"honey","pct":60}""")["count"]!);
        Assert.Equal(2, (int)sidecar.Ask("""{"cmd":"set-volume-by-match","match":"honey","pct":60}""")["count"]!);
        Assert.Equal(0.6, VolumeIn(path, 2), 3);
    }

    [Fact]
    public void SetVolumeByMatchWaitsOutTheCooldownForAnAbsentApp()
    {
        var path = Sidecar.TempFile(Mixer);
        using var sidecar = new Sidecar(audioSessions: path);

        // A first dial for another app runs the path once, so the timed window below holds no start-up work.
        Assert.Equal(2, (int)sidecar.Ask("""{"cmd":"set-volume-by-match","match":"honey","pct":50}""")["count"]!);
        Assert.Equal(0, (int)sidecar.Ask("""{"cmd":"set-volume-by-match","match":"late","pct":50}""")["count"]!);
        var mixer = JsonNode.Parse(File.ReadAllText(path))!.AsArray();
        mixer.Add(JsonNode.Parse("""{"pid": 5000005, "displayName": "Late App", "volume": 0.2}"""));
        File.WriteAllText(path, mixer.ToJsonString());
        // Late App is now in the file, yet this ask falls inside the cooldown after the empty
        // lookup, so it still answers 0.
        Assert.Equal(0, (int)sidecar.Ask("""{"cmd":"set-volume-by-match","match":"late","pct":50}""")["count"]!);

        // Waiting 1100 ms outlasts the one-second cooldown, so the lookup runs afresh and finds
        // Late App at index 3.
        Thread.Sleep(1100);
        Assert.Equal(1, (int)sidecar.Ask("""{"cmd":"set-volume-by-match","match":"late","pct":50}""")["count"]!);
        Assert.Equal(0.5, VolumeIn(path, 3), 3);
    }
}
