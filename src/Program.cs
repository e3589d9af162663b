/*
 * Runs a sidecar process that reads one JSON command per stdin line, handles it, and answers with
 * JSON events on stdout while logs go to stderr. Commands are handled one at a time, in order,
 * each awaited before the next line is read. All state is static and shared across commands: one
 * bound audio session, a cache of sessions that matched the last volume-by-match needle, and one
 * bound media-transport session. Volume and transport commands only act on a binding, so "bind" or
 * "smtc-bind" must come before them or they answer with an error.
 */
using System.Diagnostics;
using System.Text.Json;
using NAudio.CoreAudioApi;
using Windows.Media.Control;

namespace LordeNia;

// Control-surface sidecar: per-app audio volume (via Windows WASAPI session APIs)
// and media-transport commands/state (via WinRT SMTC).
// Line-delimited JSON protocol:
//   stdin  <- {"cmd":"list-sessions"} | {"cmd":"bind","match":"honey"} | {"cmd":"unbind"}
//             | {"cmd":"set-volume","pct":50} | {"cmd":"get-volume"}
//             | {"cmd":"set-volume-by-match","match":"honey","pct":50}
//             | {"cmd":"smtc-list"} | {"cmd":"smtc-bind","appId":"..."} | {"cmd":"smtc-unbind"}
//             | {"cmd":"smtc-cmd","action":"play|pause|next|prev|stop"} | {"cmd":"smtc-poll"}
//             | {"cmd":"quit"}
//   stdout -> {"event":"ready"} | {"event":"sessions","sessions":[{pid,exe,title,volume}]}
//             | {"event":"bound","pid":...,"exe":"honey","volume":41} | {"event":"not-found","match":"..."}
//             | {"event":"volume","pct":50} | {"event":"volume-match","match":"honey","pct":50,"count":2}
//             | {"event":"smtc-list","sessions":[{appId,title,artist,status}]}
//             | {"event":"smtc-bound","appId":"...","title":"..","artist":"..","status":"playing","positionMs":..,"durationMs":..} | {"event":"smtc-state",...}
//             | {"event":"error","message":"..."}
internal static class Program
{
    /// <summary>
    /// Held around both the write and the flush so that each event goes out as one whole, flushed
    /// line.
    /// </summary>
    private static readonly object _emitLock = new();
    /// <summary>
    /// Owned by this class once BindByMatch keeps it; DisposeBoundSession is the only place that
    /// releases it and clears it.
    /// </summary>
    private static AudioSessionControl? _boundSession;
    private static uint? _boundPid;
    private static string? _boundName;

    // SMTC (media transport) binding - the WinRT media-session manager is created
    // at startup and bound to one session by its SourceAppUserModelId.
    private static GlobalSystemMediaTransportControlsSessionManager? _smtcMgr;
    /// <summary>
    /// Only a reference is held here; SmtcBind and SmtcUnbind clear it and nothing disposes it.
    /// </summary>
    private static GlobalSystemMediaTransportControlsSession? _boundSmtc;
    private static string? _boundSmtcAppId;

    // set-volume-by-match cache: the set that matched the last resolve. Volume dials
    // re-fire set-volume-by-match on every tick, so the cache lets a tick skip the
    // enumeration and just re-write the cached set.
    private static List<AudioSessionControl> _matchSessions = [];
    /// <summary>
    /// Lowercased, trimmed needle the cache belongs to; null means no resolve has finished since
    /// the last invalidation.
    /// </summary>
    private static string? _matchNeedle;
    // When a resolve pass finds nothing, ticks keep the empty cache and skip the
    // enumeration for a short window instead of redoing the pass on every tick.
    private static long _matchEmptyUntilTicks;
    private static readonly TimeSpan MatchRetryCooldown = TimeSpan.FromSeconds(1);

    private static void Emit(object evt)
    {
        var json = JsonSerializer.Serialize(evt);
        lock (_emitLock)
        {
            Console.Out.WriteLine(json);
            Console.Out.Flush();
        }
    }

    /// <summary>
    /// Writes to stderr so diagnostics never mix with the stdout event stream the parent parses.
    /// </summary>
    private static void Log(string level, string message)
    {
        var json = JsonSerializer.Serialize(new { @event = "log", level, message });
        Console.Error.WriteLine(json);
    }

    /// <summary>
    /// "ready" is written before the SMTC manager is requested. If that request fails, _smtcMgr
    /// stays null and every smtc command takes its unavailable branch.
    /// </summary>
    private static async Task<int> Main()
    {
        Emit(new { @event = "ready", version = "1.0.0-control-surface" });
        try { _smtcMgr = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync(); }
        catch (Exception ex) { Log("warn", "smtc-init failed: " + ex.Message); } // volume still works without SMTC

        string? line;
        while ((line = Console.In.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            // Any exception in a command, for example malformed JSON or a non-numeric pct, becomes
            // an error event, and the loop keeps reading.
            try { await HandleCommand(line); }
            catch (Exception ex) { Emit(new { @event = "error", message = "command-failed: " + ex.Message }); }
        }
        return 0; // stdin EOF = parent gone = exit
    }

    /// <summary>
    /// The JsonDocument is disposed when this method returns, so handlers read the root element
    /// during the call and keep none of it.
    /// </summary>
    private static async Task HandleCommand(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("cmd", out var cmdEl)) { Emit(new { @event = "error", message = "missing-cmd" }); return; }
        // A JSON null gives null here and falls to the unknown-cmd branch. A number or object
        // throws, and Main reports it as command-failed.
        var cmd = cmdEl.GetString();
        switch (cmd)
        {
            case "list-sessions": ListSessions(); break;
            case "bind": BindByMatch(doc.RootElement); break;
            case "unbind": Unbind(); break;
            case "set-volume": SetBoundVolume(doc.RootElement); break;
            case "set-volume-by-match": SetVolumeByMatch(doc.RootElement); break;
            case "get-volume": GetBoundVolume(); break;
            case "smtc-list": await SmtcList(); break;
            case "smtc-bind": await SmtcBind(doc.RootElement); break;
            case "smtc-unbind": SmtcUnbind(); break;
            case "smtc-cmd": await SmtcCommand(doc.RootElement); break;
            case "smtc-poll": await SmtcPoll(); break;
            // Exits at once, without disposing the bound or cached sessions.
            case "quit": Environment.Exit(0); break;
            default: Emit(new { @event = "error", message = "unknown-cmd: " + cmd }); break;
        }
    }

    /// <summary>
    /// Reports every session on the default multimedia render device, and disposes each one right
    /// after reading it. Each field falls back to its default if its lookup throws. Volume is the
    /// 0..1 scalar times 100, rounded to one decimal, e.g. 0.4123 gives 41.2.
    /// </summary>
    private static void ListSessions()
    {
        var sessions = new List<object>();
        using (var enumerator = new MMDeviceEnumerator())
        using (var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
        {
            var coll = device.AudioSessionManager.Sessions;
            for (int i = 0; i < coll.Count; i++)
            {
                using var s = coll[i];
                uint pid = s.GetProcessID;
                string exe = "";
                try
                {
                    using var p = Process.GetProcessById((int)pid);
                    exe = p.ProcessName; // without .exe, matches honey.exe -> "honey"
                }
                catch { /* process may have exited */ }
                string title = "";
                try { title = s.DisplayName ?? ""; } catch { }
                float vol = 0f;
                try { vol = s.SimpleAudioVolume.Volume; } catch { }
                sessions.Add(new { pid, exe, title, volume = Math.Round(vol * 100f, 1) });
            }
            Emit(new { @event = "sessions", sessions });
        }
    }

    /// <summary>
    /// The first session in enumeration order whose process name or display name contains the
    /// needle wins. The old binding is released before searching, so a failed search leaves nothing
    /// bound.
    /// </summary>
    private static void BindByMatch(JsonElement root)
    {
        var match = root.TryGetProperty("match", out var mEl) ? (mEl.GetString() ?? "") : "";
        if (string.IsNullOrWhiteSpace(match)) { Emit(new { @event = "error", message = "bind needs match" }); return; }
        var needle = match.ToLowerInvariant().Trim();

        DisposeBoundSession();
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var coll = device.AudioSessionManager.Sessions;
        for (int i = 0; i < coll.Count; i++)
        {
            // Not in a using block, because a matching session is kept as the binding rather than
            // disposed.
            var s = coll[i];
            uint pid = 0;
            try { pid = s.GetProcessID; } catch { s.Dispose(); continue; }
            string exe = "";
            try
            {
                using var p = Process.GetProcessById((int)pid);
                exe = p.ProcessName;
            } catch { }
            string title = "";
            try { title = s.DisplayName ?? ""; } catch { }
            // Case-insensitive substring: "honey" matches "honey", "Honey.exe", "HoneyApp".
            if (exe.ToLowerInvariant().Contains(needle) || title.ToLowerInvariant().Contains(needle))
            {
                _boundSession = s;
                _boundPid = pid;
                // Falls back to the session title when the process lookup failed and exe stayed
                // empty.
                _boundName = string.IsNullOrEmpty(exe) ? title : exe;
                float vol = 0f;
                try { vol = s.SimpleAudioVolume.Volume; } catch { }
                Emit(new { @event = "bound", pid, exe = _boundName, volume = Math.Round(vol * 100f, 1) });
                // Dispose the other sessions we enumerated but are not binding.
                for (int j = i + 1; j < coll.Count; j++) coll[j].Dispose();
                return;
            }
            s.Dispose();
        }
        Emit(new { @event = "not-found", match });
    }

    private static void Unbind()
    {
        DisposeBoundSession();
        Emit(new { @event = "unbound" });
    }

    private static void DisposeBoundSession()
    {
        if (_boundSession != null) { try { _boundSession.Dispose(); } catch { } _boundSession = null; }
        _boundPid = null;
        _boundName = null;
    }

    private static void SetBoundVolume(JsonElement root)
    {
        if (_boundSession == null) { Emit(new { @event = "error", message = "no-binding" }); return; }
        // A missing pct counts as 0, which mutes the session. Clamping maps 150 to 100 and -5 to 0
        // before scaling to the 0..1 scalar.
        double pct = root.TryGetProperty("pct", out var pEl) ? pEl.GetDouble() : 0.0;
        pct = Math.Max(0.0, Math.Min(100.0, pct));
        try
        {
            _boundSession.SimpleAudioVolume.Volume = (float)(pct / 100.0);
            Emit(new { @event = "volume", pct = Math.Round(pct, 1) });
        }
        catch (Exception ex) { Emit(new { @event = "error", message = "set-volume-failed: " + ex.Message }); }
    }

    /// <summary>
    /// Does not touch _matchEmptyUntilTicks, so a running cooldown survives an invalidation.
    /// </summary>
    private static void InvalidateMatchCache()
    {
        foreach (var s in _matchSessions) { try { s.Dispose(); } catch { } }
        _matchSessions.Clear();
        _matchNeedle = null;
    }

    // Enumerate sessions once and cache every substring match for `needle`.
    private static void ResolveMatch(string needle)
    {
        // If enumeration throws partway, _matchNeedle is still null. The next call then counts as
        // a rebound and resolves again, even when some matched sessions are left in the list.
        InvalidateMatchCache();
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var coll = device.AudioSessionManager.Sessions;
        for (int i = 0; i < coll.Count; i++)
        {
            var s = coll[i];
            string exe = "";
            try
            {
                // GetProcessID sits inside this try, so a failure leaves exe empty and only the
                // title can match.
                using var p = Process.GetProcessById((int)s.GetProcessID);
                exe = p.ProcessName;
            }
            catch { /* process may have exited */ }
            string title = "";
            try { title = s.DisplayName ?? ""; } catch { }
            if (exe.ToLowerInvariant().Contains(needle) || title.ToLowerInvariant().Contains(needle))
            {
                // Matched sessions stay open, and the cache owns them until InvalidateMatchCache
                // disposes them.
                _matchSessions.Add(s);
            }
            else
            {
                try { s.Dispose(); } catch { }
            }
        }
        _matchNeedle = needle;
    }

    /// <summary>
    /// Unlike bind, this writes every matching session, not just the first, and it keeps the
    /// matched set between calls.
    /// </summary>
    private static void SetVolumeByMatch(JsonElement root)
    {
        var match = root.TryGetProperty("match", out var mEl) ? (mEl.GetString() ?? "") : "";
        if (string.IsNullOrWhiteSpace(match)) { Emit(new { @event = "error", message = "set-volume-by-match needs match" }); return; }
        double pct = root.TryGetProperty("pct", out var pEl) ? pEl.GetDouble() : 0.0;
        pct = Math.Max(0.0, Math.Min(100.0, pct));
        var needle = match.ToLowerInvariant().Trim();

        // A new needle always resolves. The same needle with cached sessions reuses them. The same
        // needle with an empty cache resolves only after the cooldown, e.g. no match at time t
        // means calls before t+1s skip enumeration and report count 0.
        bool rebound = _matchNeedle != needle;
        if (rebound || _matchSessions.Count == 0)
        {
            // A cache known to be empty for this needle skips the enumeration until the cooldown lapses.
            if (rebound || DateTime.UtcNow.Ticks >= _matchEmptyUntilTicks)
            {
                try { ResolveMatch(needle); }
                catch (Exception ex) { Emit(new { @event = "error", message = "set-volume-by-match-failed: " + ex.Message }); return; }
                if (_matchSessions.Count == 0)
                {
                    // empty result -> cache it against the needle and open the cooldown
                    _matchNeedle = needle;
                    // Starts the one-second window during which repeated ticks for this needle
                    // skip enumeration.
                    _matchEmptyUntilTicks = DateTime.UtcNow.Add(MatchRetryCooldown).Ticks;
                }
            }
        }

        // pct was clamped to 0..100 above, so level lies in 0..1, e.g. 50 gives 0.5.
        float level = (float)(pct / 100.0);
        int count = 0;
        bool stale = false;
        // count counts only writes that succeeded, e.g. three cached sessions with one throwing
        // gives count 2.
        foreach (var s in _matchSessions)
        {
            try
            {
                s.SimpleAudioVolume.Volume = level;
                count++;
            }
            catch
            {
                // The cached COM session died (the app reopened its audio session);
                // drop the cache so the next tick re-resolves. Sibling sessions are
                // still written this pass.
                stale = true;
            }
        }
        // Done after the loop because clearing the list while enumerating it would throw on the
        // next step. The null needle then makes the next call re-resolve.
        if (stale) InvalidateMatchCache();

        // Echoes the normalized lowercased needle, not the raw match text.
        Emit(new { @event = "volume-match", match = needle, pct = Math.Round(pct, 1), count });
    }

    private static void GetBoundVolume()
    {
        if (_boundSession == null) { Emit(new { @event = "error", message = "no-binding" }); return; }
        try
        {
            // Reads the live scalar and reports it as a percent with one decimal, the same scale
            // set-volume uses.
            float v = _boundSession.SimpleAudioVolume.Volume;
            Emit(new { @event = "volume", pct = Math.Round(v * 100f, 1) });
        }
        catch (Exception ex) { Emit(new { @event = "error", message = "get-volume-failed: " + ex.Message }); }
    }

    // --- SMTC media transport (WinRT GlobalSystemMediaTransportControls) ---

    private static async Task SmtcList()
    {
        // An unavailable manager answers with an empty list rather than an error, unlike
        // smtc-bind.
        if (_smtcMgr == null) { Emit(new { @event = "smtc-list", sessions = Array.Empty<object>() }); return; }
        var sessions = new List<object>();
        foreach (var s in _smtcMgr.GetSessions())
        {
            string appId = s.SourceAppUserModelId ?? "";
            string title = "", artist = "";
            try
            {
                // Properties are awaited one session at a time, so the list is emitted only after
                // every session has answered or failed.
                var props = await s.TryGetMediaPropertiesAsync();
                if (props != null) { title = props.Title ?? ""; artist = props.Artist ?? ""; }
            }
            catch { /* session may expose no media properties */ }
            string status = "unknown";
            // The enum name is lowercased, e.g. Playing becomes "playing"; on failure it stays
            // "unknown".
            try { status = s.GetPlaybackInfo().PlaybackStatus.ToString().ToLowerInvariant(); } catch { }
            sessions.Add(new { appId, title, artist, status });
        }
        Emit(new { @event = "smtc-list", sessions });
    }

    private static async Task SmtcBind(JsonElement root)
    {
        if (_smtcMgr == null) { Emit(new { @event = "error", message = "smtc-unavailable" }); return; }
        string appId = root.TryGetProperty("appId", out var aEl) ? (aEl.GetString() ?? "") : "";
        if (string.IsNullOrEmpty(appId)) { Emit(new { @event = "error", message = "smtc-bind needs appId" }); return; }
        // Cleared before searching so that an app id that is not found leaves no binding.
        _boundSmtc = null;
        _boundSmtcAppId = null;
        foreach (var s in _smtcMgr.GetSessions())
        {
            // Ordinal, case-sensitive comparison of the app id; the first equal session is kept.
            if ((s.SourceAppUserModelId ?? "") == appId) { _boundSmtc = s; _boundSmtcAppId = appId; break; }
        }
        if (_boundSmtc == null) { Emit(new { @event = "error", message = "smtc-not-found: " + appId }); return; }
        await EmitSmtcState("smtc-bound");
    }

    private static void SmtcUnbind()
    {
        _boundSmtc = null;
        _boundSmtcAppId = null;
        Emit(new { @event = "smtc-unbound" });
    }

    private static async Task SmtcCommand(JsonElement root)
    {
        if (_boundSmtc == null) { Emit(new { @event = "error", message = "no-smtc-binding" }); return; }
        // A missing action becomes "" and lands in the unknown-action branch.
        string action = root.TryGetProperty("action", out var aEl) ? (aEl.GetString() ?? "") : "";
        try
        {
            bool ok = action switch
            {
                "play" => await _boundSmtc.TryPlayAsync(),
                "pause" => await _boundSmtc.TryPauseAsync(),
                "stop" => await _boundSmtc.TryStopAsync(),
                "next" => await _boundSmtc.TrySkipNextAsync(),
                "prev" => await _boundSmtc.TrySkipPreviousAsync(),
                _ => ((Func<bool>)(() => { Emit(new { @event = "error", message = "smtc-cmd unknown action: " + action }); return true; }))()
            };
            // false means the session declined the request; this is only logged, and no event is
            // emitted.
            if (!ok) Log("info", "smtc-cmd not-accepted: " + action);
        }
        catch (Exception ex) { Emit(new { @event = "error", message = "smtc-cmd-failed: " + ex.Message }); }
    }

    private static async Task SmtcPoll()
    {
        // With no binding, the state carries status "none" and has no appId, album or timing
        // fields.
        if (_boundSmtc == null) { Emit(new { @event = "smtc-state", title = "", artist = "", status = "none" }); return; }
        await EmitSmtcState("smtc-state");
    }

    private static async Task EmitSmtcState(string evtName)
    {
        // Each piece below is fetched in its own try, so one failing lookup leaves just its
        // default and the rest are still reported.
        if (_boundSmtc == null) return;
        string title = "", artist = "", album = "";
        try
        {
            var props = await _boundSmtc.TryGetMediaPropertiesAsync();
            if (props != null) { title = props.Title ?? ""; artist = props.Artist ?? ""; album = props.AlbumTitle ?? ""; }
        }
        catch { }
        string status = "unknown";
        try { status = _boundSmtc.GetPlaybackInfo().PlaybackStatus.ToString().ToLowerInvariant(); } catch { }
        long position = 0, duration = 0;
        try
        {
            var tl = _boundSmtc.GetTimelineProperties();
            // The cast truncates, e.g. 12.3456 s gives 12345 ms; position is the value reported by
            // the timeline properties.
            position = (long)tl.Position.TotalMilliseconds;
            duration = (long)tl.EndTime.TotalMilliseconds;
        }
        catch { }
        Emit(new
        {
            @event = evtName,
            appId = _boundSmtcAppId ?? "",
            title,
            artist,
            album,
            status,
            positionMs = position,
            durationMs = duration
        });
    }
}
