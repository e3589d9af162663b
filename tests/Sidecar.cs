using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

// One sidecar at a time: the cooldown test times a one-second window, which a loaded machine can stretch.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ControlSurface.Tests;

// Starts the built sidecar as a child process, as its parent app does, and speaks its
// line-delimited JSON over stdin and stdout. Stderr is gathered for the log lines.
public sealed class Sidecar : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _stderr = new();

    public Sidecar(string? audioSessions = null, string? mediaSessions = null)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ControlSurface.dll"));
        start.Environment.Remove("STUB_AUDIO_SESSIONS");
        start.Environment.Remove("STUB_MEDIA_SESSIONS");
        if (audioSessions != null) start.Environment["STUB_AUDIO_SESSIONS"] = audioSessions;
        if (mediaSessions != null) start.Environment["STUB_MEDIA_SESSIONS"] = mediaSessions;
        _process = Process.Start(start)!;
        _process.ErrorDataReceived += (_, e) => { lock (_stderr) _stderr.AppendLine(e.Data); };
        _process.BeginErrorReadLine();
        ReadyLine = NextLine();
    }

    public string ReadyLine { get; }

    public string Stderr { get { lock (_stderr) return _stderr.ToString(); } }

    public string NextLine()
    {
        var read = _process.StandardOutput.ReadLineAsync();
        Assert.True(read.Wait(TimeSpan.FromSeconds(20)), "no event from the sidecar");
        return read.Result ?? throw new EndOfStreamException("sidecar closed stdout");
    }

    public void Send(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    // Sends one command line and returns the event that answers it.
    public JsonNode Ask(string line)
    {
        Send(line);
        return JsonNode.Parse(NextLine())!;
    }

    // Sends quit and returns the exit code once the process and its stderr have ended.
    public int Quit()
    {
        Send("""{"cmd":"quit"}""");
        Assert.True(_process.WaitForExit(20000), "sidecar did not quit");
        _process.WaitForExit();
        return _process.ExitCode;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.Dispose();
    }

    // A scratch file holding the given JSON, for a stand-in to read and write.
    public static string TempFile(string json)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, json);
        return path;
    }
}
