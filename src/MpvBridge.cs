/*
 * Runs an external mpv player for a play request, tracks its position over mpv's JSON IPC named
 * pipe, and uploads watch progress. SpawnMpv stores the content identity and token in volatile
 * fields, kills any previous player, starts mpv with an IPC server on PipeName, and starts a
 * reader thread that feeds _pos and _dur. The polling thread from StartPolling saves about once a
 * second while mpv runs, throttled to 10 seconds of movement, and mpv's exit forces one last save.
 * Stop and Dispose end polling and kill the player.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace EvtaRo;

/// <summary>Start mpv met de afspeel-URL (geen temp M3U-proxy).
/// Voortgang wordt naar de cloud weggeschreven.</summary>
public sealed class MpvBridge : IDisposable
{
    public const string PipeName = "altavia-mpv";
    private const string CloudServer = "https://media-sync.example";

    /// <summary>
    /// Log lines go to a file in the temp folder; write errors are ignored so logging never throws.
    /// </summary>
    private static readonly string DebugLog = Path.Combine(Path.GetTempPath(), "altavia-bridge.log");
    public static void Dbg(string msg)
    {
        try { File.AppendAllText(DebugLog, $"{DateTime.Now:HH:mm:ss.fff} {msg}\n"); } catch { }
    }

    /// <summary>
    /// Uploads run synchronously on the polling or exit thread, so this client waits at most 5
    /// seconds.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };

    private readonly object _lock = new();
    private Process? _mpv;
    private Thread? _reader;
    private volatile bool _running;

    /// <summary>
    /// Identity of the current playback, written by SpawnMpv and read from the polling and exit
    /// threads.
    /// </summary>
    private volatile string _apiBase = "";
    private volatile string _profileId = "";
    private volatile string _contentId = "";
    private volatile string _contentType = "";
    private volatile string _cloudToken = "";
    private volatile int _season;
    private volatile int _episode;

    /// <summary>
    /// Position and duration in seconds as last reported by mpv, plus the whole-second position of
    /// the last upload used for throttling.
    /// </summary>
    private double _pos;
    private double _dur;
    private long _lastSaved;

    public void StartPolling()
    {
        _running = true;
        var t = new Thread(ProgressLoop) { IsBackground = true };
        t.Start();
    }

    public void Stop()
    {
        _running = false;
        lock (_lock) KillMpv();
    }

    public void Play(string requestJson)
    {
        Dbg("Play() aangeroepen, json-lengte=" + (requestJson?.Length ?? 0));
        if (!string.IsNullOrEmpty(requestJson))
            SpawnMpv(requestJson);
        else
            Dbg("Play(): lege json — niets gedaan");
    }

    /// <summary>
    /// Ticks about once a second while mpv is alive, sleeps 700 ms while idle and 1200 ms after an
    /// error, and exits once _running is cleared.
    /// </summary>
    private void ProgressLoop()
    {
        while (_running)
        {
            // Hou één minimale thread: ~1 Hz tick, IPC-reader runt apart.
            try
            {
                if (IsMpvRunning())
                {
                    OnTickSave();
                    Thread.Sleep(1000);
                }
                else
                {
                    Thread.Sleep(700);
                }
            }
            catch { Thread.Sleep(1200); }
        }
    }

    private bool IsMpvRunning() => _mpv is { HasExited: false };

    private void SpawnMpv(string requestJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(requestJson);
            var root = doc.RootElement;
            // Only url is required; other fields fall back to CloudServer, an empty string or 0
            // when missing or of the wrong JSON type.
            var url = root.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
            Dbg("SpawnMpv: url=" + (url.Length > 80 ? url.Substring(0, 80) + "..." : url));
            if (string.IsNullOrEmpty(url)) { Dbg("SpawnMpv: lege url — stop"); return; }
            var apiBase = GetStr(root, "apiBase") ?? CloudServer;
            var profileId = GetStr(root, "profileId") ?? "";
            var contentId = GetStr(root, "contentId") ?? "";
            int season = GetInt(root, "seasonNumber");
            int episode = GetInt(root, "episodeNumber");
            // startAt must be a JSON number; for example 83.27 becomes --start=83.3, formatted
            // with invariant culture so the decimal separator is a dot.
            double startAt = root.TryGetProperty("startAt", out var sa) && sa.ValueKind == JsonValueKind.Number ? sa.GetDouble() : 0;

            _apiBase = apiBase;
            _profileId = profileId;
            _contentId = contentId;
            _contentType = GetStr(root, "contentType") ?? "";
            _cloudToken = GetStr(root, "cloudToken") ?? "";
            _season = season;
            _episode = episode;

            // Without a bundled mpv this throws, and the catch below only logs it, so Play returns
            // normally.
            var exe = AppPaths.MpvExe ?? throw new FileNotFoundException("mpv.exe niet gevonden; bundel runtime/mpv/mpv.exe bij de app.");

            var playUri = ResolvePlayUri(url, apiBase);

            // The IPC server on the named pipe is what ReaderThread connects to; --keep-open=no
            // lets mpv exit at end of file, which triggers the final save.
            var args = new List<string>
            {
                "--no-terminal",
                "--fs=yes",
                "--hwdec=auto",
                "--keep-open=no",
                "--osc=yes",
                "--log-file=" + Path.Combine(Path.GetTempPath(), "altavia-mpv.log"),
                "--msg-level=all=info",
                "--input-ipc-server=\\\\.\\pipe\\" + PipeName,
                "--start=" + startAt.ToString("0.#", CultureInfo.InvariantCulture),
            };
            if (AppPaths.MpvInputConf != null) args.Add("--input-conf=" + AppPaths.MpvInputConf);

            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = false,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            // Einde van de opties: de URL wordt nooit als mpv-optie gelezen.
            psi.ArgumentList.Add("--");
            psi.ArgumentList.Add(playUri);

            Dbg("SpawnMpv: mpv=" + exe + " playUri=" + playUri);
            // The old player is killed first and position and duration are reset, so old values
            // are not saved against the new content.
            KillMpv();
            _pos = 0; _dur = 0;
            _mpv = Process.Start(psi);
            Dbg("SpawnMpv: Process.Start retourneerde " + (_mpv != null ? "proces (pid=" + _mpv.Id + ")" : "NULL"));
            // With no process, the identity fields are cleared, which makes SaveProgress return
            // early.
            if (_mpv is null)
            {
                _apiBase = ""; _profileId = ""; _contentId = "";
                return;
            }
            _reader?.Interrupt(); // sluit vorige reader indien er nog één loopt
            _reader = new Thread(ReaderThread) { IsBackground = true };
            _reader.Start();
            // Exited only fires with EnableRaisingEvents set; the forced save bypasses the
            // 10-second throttle.
            _mpv.EnableRaisingEvents = true;
            _mpv.Exited += (_, _) => { SaveProgress(force: true); TryReconnectReader(); };
        }
        catch (Exception ex) { Dbg("SpawnMpv EXCEPTIE: " + ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>mpv opent ook direct de Altavia host-url; geen temp-proxy meer.</summary>
    private static string ResolvePlayUri(string url, string apiBase) => url;

    /// <summary>
    /// Kills mpv with any child processes, then disposes and clears the handle; with no process it
    /// only sets the field to null.
    /// </summary>
    private void KillMpv()
    {
        if (_mpv is { HasExited: false })
        {
            try { _mpv.Kill(entireProcessTree: true); } catch { }
        }
        try { _mpv?.Dispose(); } catch { }
        _mpv = null;
    }

    // ---------- IPC reader (event-thread per mpv-instance) ----------
    private void ReaderThread()
    {
        // Any pipe failure, including the connect timeout, ends the thread quietly and leaves the
        // last position in place.
        NamedPipeClientStream? pipe = null;
        try
        {
            pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // 20s timeout — mpv kan traag opstarten; geen oorzaak-fout als die wegvalt.
            pipe.Connect(20000);
            if (!IsMpvRunning()) return;
            pipe.WriteByte((byte)'\n'); pipe.Flush(); // lege regel: mpv slaat die over
            // Vraag time-pos + duration observe-en.
            Send(pipe, "observe_property", 1, "time-pos");
            Send(pipe, "observe_property", 2, "duration");

            var buf = new byte[8192];
            using var ms = new MemoryStream();
            // Reads until mpv exits, the pipe returns zero bytes or polling stops.
            while (_running && IsMpvRunning())
            {
                var n = pipe.Read(buf, 0, buf.Length);
                if (n <= 0) break;
                ms.Write(buf, 0, n);
                ProcessPipeBytes(ms);
            }
        }
        catch { }
        finally { try { pipe?.Dispose(); } catch { } }
    }

    private void TryReconnectReader()
    {
        // Reader is already started per SpawnMpv, Exited only signals end — single-shot is enough.
    }

    /// <summary>
    /// Decodes the buffered bytes as UTF-8, clears the buffer, and passes each non-empty line to
    /// HandleMpvEvent.
    /// </summary>
    private void ProcessPipeBytes(MemoryStream ms)
    {
        // mpv IPC: newline-delimited JSON.
        ms.Position = 0;
        var text = new StreamReader(ms, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true).ReadToEnd();
        ms.SetLength(0);
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            HandleMpvEvent(line);
        }
    }

    /// <summary>
    /// Only messages with a string name matter: time-pos or duration with numeric data update _pos
    /// or _dur, while null data and command replies without a name are ignored.
    /// </summary>
    private void HandleMpvEvent(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (!root.TryGetProperty("name", out var nameEl) || nameEl.ValueKind != JsonValueKind.String) return;
            var name = nameEl.GetString();
            double? value = root.TryGetProperty("data", out var dEl) && dEl.ValueKind == JsonValueKind.Number ? dEl.GetDouble() : null;
            if (name == "time-pos" && value.HasValue) { _pos = value.Value; Dbg($"IPC time-pos={_pos:0.#}"); }
            else if (name == "duration" && value.HasValue) { _dur = value.Value; Dbg($"IPC duration={_dur:0.#}"); }
        }
        catch { }
    }

    /// <summary>
    /// Writes one IPC line; for example observe_property, 1, time-pos gives
    /// {"command":["observe_property",1,"time-pos"]} plus a newline. Arguments are inserted
    /// unescaped, so they must be plain names.
    /// </summary>
    private bool Send(NamedPipeClientStream pipe, string command, int id, string arg)
    {
        try
        {
            var payload = $"{{\"command\":[\"{command}\",{id},\"{arg}\"]}}\n";
            var bytes = Encoding.UTF8.GetBytes(payload);
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            return true;
        }
        catch { return false; }
    }

    // ---------- Throttled save (elke tick max ~1 HTTP) ----------
    private void OnTickSave()
    {
        Dbg($"OnTickSave: pos={_pos:0.#} dur={_dur:0.#} cid={(_contentId?.Length > 0 ? _contentId : "(leeg)")}");
        SaveProgress(force: false);
    }

    /// <summary>
    /// Unless forced, skips moves under 10 seconds: with 120 last saved, 125.4 is skipped and 130.2
    /// is sent and records 130. Progress is position over duration, or 0 while the duration is
    /// unknown.
    /// </summary>
    private void SaveProgress(bool force)
    {
        if (string.IsNullOrEmpty(_contentId) || string.IsNullOrEmpty(_profileId)) return;
        var pos = _pos;
        if (!force && Math.Abs(pos - _lastSaved) < 10) return;
        _lastSaved = (long)pos;

        try { PushCloud(pos, _dur, _dur > 0 ? pos / _dur : 0); } catch { }
    }

    /// <summary>
    /// Posts one watch.upsert change to _apiBase with the token as Bearer auth, skipping live
    /// content or a missing token; completed is true from 95 percent, for example 5760 of 6000
    /// seconds. The call blocks, and the response is ignored.
    /// </summary>
    private void PushCloud(double pos, double dur, double progress)
    {
        if (string.IsNullOrEmpty(_cloudToken) || string.IsNullOrEmpty(_profileId)) return;
        // Live gaan de "continue"-cloud-rij niet vervuilen.
        if (_contentType == "live") return;
        try
        {
            var body = new Dictionary<string, object?>
            {
                ["profileId"] = _profileId,
                ["contentId"] = _contentId,
                ["seasonNumber"] = _season,
                ["episodeNumber"] = _episode,
                ["positionSecs"] = (long)pos,
                ["durationSecs"] = (long)dur,
                ["completed"] = progress >= 0.95,
                ["updatedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            // The change id repeats for the same profile, content, season and episode, for example
            // watch-p1-c9-2-5.
            var payload = new Dictionary<string, object?> { ["changes"] = new[] { new { id = $"watch-{_profileId}-{_contentId}-{_season}-{_episode}", type = "watch.upsert", payload = body } } };
            var json = JsonSerializer.Serialize(payload);
            // Direct POST; de server houdt watch.upsert voortgang-logica's bij.
            var req = new HttpRequestMessage(HttpMethod.Post, _apiBase + "/api/account/sync/changes")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _cloudToken);
            using var resp = _http.Send(req);
            // Best-effort; gooi niets op error.
        }
        catch { }
    }

    private static string? GetStr(JsonElement o, string key)
    {
        if (!o.TryGetProperty(key, out var el) || el.ValueKind != JsonValueKind.String) return null;
        return el.GetString();
    }

    /// <summary>
    /// A fractional or out-of-range number makes GetInt32 throw, which ends SpawnMpv in its catch.
    /// </summary>
    private static int GetInt(JsonElement o, string key)
    {
        if (!o.TryGetProperty(key, out var el) || el.ValueKind != JsonValueKind.Number) return 0;
        return el.GetInt32();
    }

    public void Dispose()
    {
        Stop();
        _http.Dispose();
    }
}
