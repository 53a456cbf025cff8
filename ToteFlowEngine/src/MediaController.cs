/*
 * Plays race replay videos either in a browser display window, which streams the file from this
 * server, or in a local VLC process controlled over VLC's rc interface on localhost. Status is a
 * shared JSON object guarded by gate, and every change goes through SetStatus, which broadcasts a
 * copy as "mediaStatus". Play quietly stops what is running, sets the new status, then either
 * broadcasts a play command with a /media/ URL and arms a 5-second check for display reports, or
 * starts VLC with a one-second polling timer. Control turns commands into display messages or rc
 * strings, Report feeds display progress back in, and Stop kills VLC, disposes the timers and
 * resets the state.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;

namespace ToteFlow.Engine;

/// <summary>Video controller for race replays. Same-machine only; drives VLC over its rc interface.</summary>
public sealed class MediaController
{
    /// <summary>
    /// BrowserExt lists what the display may play; OtherExt files play only in VLC, and together
    /// the two lists decide what the library shows and what ResolveFile accepts.
    /// </summary>
    public static readonly string[] BrowserExt = { ".mp4", ".m4v", ".webm", ".mov", ".ogv" };
    public static readonly string[] OtherExt = { ".mkv", ".avi", ".wmv", ".mpg", ".mpeg", ".flv", ".ts", ".vob" };
    /// <summary>
    /// Content types for Stream; every other extension, including all of OtherExt, is sent as
    /// application/octet-stream.
    /// </summary>
    private static readonly Dictionary<string, string> Mime = new()
    {
        [".mp4"] = "video/mp4", [".m4v"] = "video/mp4", [".webm"] = "video/webm", [".mov"] = "video/quicktime", [".ogv"] = "video/ogg"
    };

    /// <summary>
    /// Used both in VLC's --rc-host launch argument and by every Rc connection.
    /// </summary>
    private const int RcPort = 4212;
    private readonly string defaultFolder;
    private readonly Action<string, JsonNode> broadcast;
    /// <summary>
    /// Guards Status, vlc and the timer fields; SetStatus broadcasts after leaving the lock.
    /// </summary>
    private readonly object gate = new();
    private System.Diagnostics.Process? vlc;
    /// <summary>
    /// poll reads VLC time, autoTimer holds a ScheduleAuto replay, and noTvTimer checks whether the
    /// display window answered.
    /// </summary>
    private System.Threading.Timer? poll, autoTimer, noTvTimer;
    /// <summary>
    /// Cleared when Play starts display playback, set by the first Report, and read by the
    /// noTvTimer callback.
    /// </summary>
    private bool tvSeen;

    /// <summary>
    /// volume is a fraction where 1 is full; the VLC paths scale it by 256.
    /// </summary>
    public JsonObject Status { get; private set; } = new()
    {
        ["state"] = "idle", ["file"] = "", ["raceId"] = null, ["time"] = 0, ["duration"] = 0, ["player"] = "display", ["volume"] = 1
    };

    public MediaController(string defaultFolder, Action<string, JsonNode> broadcast)
    { this.defaultFolder = defaultFolder; this.broadcast = broadcast; }

    /// <summary>
    /// A falsy folder setting falls back to the constructor's folder; a set one is made absolute.
    /// </summary>
    public string Folder(JsonObject cfg) => Js.Truthy(cfg["folder"]) ? Path.GetFullPath(Js.ToText(cfg["folder"], "")) : defaultFolder;
    public JsonArray List(JsonObject cfg) => ListVideos(Folder(cfg));
    /// <summary>
    /// A deep copy, so callers can read it without holding the lock.
    /// </summary>
    public JsonObject StatusSnapshot() { lock (gate) return (JsonObject)Status.DeepClone(); }

    public void SetStatus(JsonObject patch)
    {
        JsonObject snapshot;
        // Values are cloned because a JsonNode can belong to only one parent, and the snapshot is
        // taken inside the lock so the broadcast sees one consistent state.
        lock (gate) { foreach (var (k, v) in patch) Status[k] = v?.DeepClone(); snapshot = (JsonObject)Status.DeepClone(); }
        broadcast("mediaStatus", snapshot);
    }

    private string StatusText(string k) { lock (gate) return Js.ToText(Status[k], ""); }

    // ---- library ------------------------------------------------------

    private static JsonArray ListVideos(string folder)
    {
        var found = new List<(string file, string name, long size, bool browserOk)>();

        // Recursion stops at depth 3, so the root and three nested folder levels are scanned.
        void Walk(string dir, int depth)
        {
            IEnumerable<string> names;
            // ToList forces enumeration inside the try, so an unreadable folder is skipped rather
            // than failing the listing.
            try { names = Directory.EnumerateFileSystemEntries(dir).ToList(); } catch { return; }
            foreach (var full in names)
            {
                FileAttributes attr;
                try { attr = File.GetAttributes(full); } catch { continue; }
                if (attr.HasFlag(FileAttributes.Directory)) { if (depth < 3) Walk(full, depth + 1); continue; }
                var ext = Path.GetExtension(full).ToLowerInvariant();
                if (!BrowserExt.Contains(ext) && !OtherExt.Contains(ext)) continue;
                // Forward slashes give the form that Play splits to build the /media/ URL.
                var rel = Path.GetRelativePath(folder, full).Replace('\\', '/');
                long size = 0; try { size = new FileInfo(full).Length; } catch { }
                // Runs of underscores or dashes become one space, e.g. "heat_2--final" shows as
                // "heat 2 final".
                found.Add((rel, Regex.Replace(Path.GetFileNameWithoutExtension(full), "[_-]+", " "), size, BrowserExt.Contains(ext)));
            }
        }

        Walk(folder, 0);
        var arr = new JsonArray();
        // Sorted by relative path in natural order, so "r2.mp4" comes before "r10.mp4".
        foreach (var v in found.OrderBy(x => x.file, NaturalComparer.Instance))
            arr.Add(new JsonObject { ["file"] = v.file, ["name"] = v.name, ["size"] = v.size, ["browserOk"] = v.browserOk });
        return arr;
    }

    /// <summary>Resolves a file inside the folder, or null if missing or outside it.</summary>
    public static string? ResolveFile(string folder, string rel)
    {
        // The trailing separator is trimmed so the prefix test below can append exactly one.
        var root = Path.GetFullPath(folder).TrimEnd('\\', '/');
        string full;
        try { full = Path.GetFullPath(Path.Combine(root, rel ?? "")); } catch { return null; }
        // The path must equal the root or sit under root plus a separator, so "..\x.mp4" is
        // rejected and a sibling such as "videos2" does not match root "videos".
        if (!string.Equals(full, root, StringComparison.OrdinalIgnoreCase) && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
        var ext = Path.GetExtension(full).ToLowerInvariant();
        if (!BrowserExt.Contains(ext) && !OtherExt.Contains(ext)) return null;
        return File.Exists(full) ? full : null;
    }

    /// <summary>Streams a file with HTTP Range support (the display plays it straight from here).</summary>
    public static async Task Stream(HttpContext ctx, string full)
    {
        long size;
        try { size = new FileInfo(full).Length; } catch { ctx.Response.StatusCode = 404; return; }
        var res = ctx.Response;
        var type = Mime.GetValueOrDefault(Path.GetExtension(full).ToLowerInvariant(), "application/octet-stream");

        // Only the first range is read; for a 1000-byte file, "bytes=-200" serves 800-999,
        // "bytes=500-" serves 500-999, and "bytes=900-2000" is cut to 900-999.
        var m = Regex.Match(ctx.Request.Headers.Range.ToString(), @"bytes=(\d*)-(\d*)");
        long start = 0, end = size - 1;
        if (m.Success)
        {
            // A suffix range counts back from the end; "bytes=-" gives suffix 0, so start equals
            // size and the request gets 416.
            if (m.Groups[1].Value == "") { var suffix = m.Groups[2].Value == "" ? 0 : long.Parse(m.Groups[2].Value); start = size - suffix; }
            else start = long.Parse(m.Groups[1].Value);
            // The end comes from the header only when both numbers are given.
            end = m.Groups[1].Value != "" && m.Groups[2].Value != "" ? long.Parse(m.Groups[2].Value) : size - 1;
            if (start < 0 || start >= size || end < start) { res.StatusCode = 416; res.Headers.ContentRange = "bytes */" + size; return; }
            end = Math.Min(end, size - 1);
            res.StatusCode = 206; res.Headers.ContentRange = $"bytes {start}-{end}/{size}";
        }
        else res.StatusCode = 200;

        res.ContentType = type;
        // Without a Range header the whole file is sent with status 200.
        res.ContentLength = end - start + 1;
        res.Headers.AcceptRanges = "bytes";
        res.Headers.CacheControl = "no-cache";
        // A client that disconnects mid-stream ends the response quietly.
        try { await res.SendFileAsync(full, start, end - start + 1, ctx.RequestAborted); }
        catch (OperationCanceledException) { }
        catch (IOException) { }
    }

    // ---- playback -------------------------------------------------------

    public static string? FindVlc(string configured)
    {
        var pf = Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files";
        var pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? @"C:\Program Files (x86)";
        // Tries the configured path, then the 64-bit and the x86 install folders, and returns null
        // if none exists.
        return new[] { configured, Path.Combine(pf, "VideoLAN", "VLC", "vlc.exe"), Path.Combine(pf86, "VideoLAN", "VLC", "vlc.exe") }
            .FirstOrDefault(p => !string.IsNullOrEmpty(p) && File.Exists(p));
    }

    public void CancelAuto() { lock (gate) { autoTimer?.Dispose(); autoTimer = null; } }

    /// <summary>Queues the replay for 'delaySec' seconds from now (0 = immediately).</summary>
    public bool ScheduleAuto(JsonObject cfg, Race race, double delaySec)
    {
        // Any earlier schedule is cancelled even when this race has no video.
        CancelAuto();
        if (string.IsNullOrEmpty(race.Video)) return false;
        // The config and race fields are copied now, so later edits do not change the queued
        // replay.
        var c = (JsonObject)cfg.DeepClone(); var file = race.Video; var id = race.Id;
        lock (gate)
            autoTimer = new System.Threading.Timer(async _ =>
            {
                try { await Play(c, file, id); }
                catch (Exception ex) { broadcast("toast", new JsonObject { ["error"] = true, ["message"] = "Race video: " + ex.Message }); }
            }, null, (long)(Math.Max(0, delaySec) * 1000), Timeout.Infinite);
        return true;
    }

    public async Task Play(JsonObject cfg, string file, string? raceId)
    {
        // A scheduled replay that reaches here disposes its own already-fired timer.
        CancelAuto();
        var folder = Folder(cfg);
        // Fails before anything stops, so a bad file leaves current playback running.
        var full = ResolveFile(folder, file) ?? throw new Exception("Video not found: " + file);
        var ext = Path.GetExtension(full).ToLowerInvariant();
        var player = Js.ToText(cfg["player"], "") == "vlc" ? "vlc" : "display";
        if (player == "display" && !BrowserExt.Contains(ext))
            throw new Exception($"The TV display cannot play {Path.GetExtension(full)} files. Convert to MP4, or switch the player to VLC.");

        await Stop(quiet: true);  // stop anything already playing without resetting status
        // Status is set before the player starts, so StartVlc resets it to idle if launching
        // fails.
        SetStatus(new JsonObject { ["state"] = "playing", ["file"] = file, ["raceId"] = raceId, ["time"] = 0, ["duration"] = 0, ["player"] = player, ["volume"] = cfg["volume"]?.DeepClone() });

        if (player == "display")
        {
            // Each path segment is escaped separately to keep the slashes, e.g. "Heats/race 1.mp4"
            // becomes "/media/Heats/race%201.mp4".
            broadcast("media", new JsonObject { ["cmd"] = "play", ["src"] = "/media/" + string.Join("/", file.Split('/').Select(Uri.EscapeDataString)), ["volume"] = cfg["volume"]?.DeepClone(), ["raceId"] = raceId });
            lock (gate)
            {
                tvSeen = false;
                noTvTimer?.Dispose();
                // After 5 seconds, warns only if no Report arrived and display playback is still
                // active.
                noTvTimer = new System.Threading.Timer(_ =>
                {
                    if (tvSeen || StatusText("player") != "display" || StatusText("state") == "idle") return;
                    broadcast("toast", new JsonObject { ["error"] = true, ["message"] =
                        "The race video isn’t showing anywhere: the TV display window isn’t open. Open it with Race Display → Open display window." });
                }, null, 5000, Timeout.Infinite);
            }
        }
        else StartVlc(cfg, full);
    }

    public async Task Control(JsonObject cfg, string cmd, JsonNode? value)
    {
        if (cmd == "stop") { await Stop(); return; }
        var state = StatusText("state");
        // From idle or ended, only restart works, replaying the last file under its race id.
        if (state is "idle" or "ended")
        {
            if (cmd == "restart" && StatusText("file") != "")
            { string? rid; lock (gate) rid = Js.IsNull(Status["raceId"]) ? null : Js.ToText(Status["raceId"], ""); await Play(cfg, StatusText("file"), rid); return; }
            throw new Exception("Nothing is playing.");
        }
        // VLC's rc "pause" toggles, so a second Pause would play on.
        if (cmd == "pause" && state == "paused") return;

        // A missing value becomes NaN.
        var v = value is null ? double.NaN : Js.Num(value);
        if (StatusText("player") == "display")
        {
            // Every command is forwarded as is; status changes only for pause, resume and volume.
            broadcast("media", new JsonObject { ["cmd"] = cmd, ["value"] = value?.DeepClone() });
            if (cmd == "pause") SetStatus(new JsonObject { ["state"] = "paused" });
            if (cmd == "resume") SetStatus(new JsonObject { ["state"] = "playing" });
            if (cmd == "volume") SetStatus(new JsonObject { ["volume"] = v });
            return;
        }

        // VLC's rc interface takes whole seconds, and 256 as full volume.
        var num = double.IsNaN(v) ? 0 : v;
        // A volume of 0.5 gives 128 before rounding.
        var rc = cmd switch
        {
            "pause" => "pause",
            "resume" => "play",
            "restart" => "seek 0",
            "seek" => "seek " + Js.Str(Js.Round(num)),
            "volume" => "volume " + Js.Str(Js.Round(num * 256)),
            _ => null
        } ?? throw new Exception("Unknown command");
        // Rc throws when VLC does not answer, so the status updates below are skipped.
        await Rc(rc);
        if (cmd == "restart") await Rc("play");   // seek alone leaves a paused VLC paused
        if (cmd == "pause") SetStatus(new JsonObject { ["state"] = "paused" });
        if (cmd is "resume" or "restart") SetStatus(new JsonObject { ["state"] = "playing" });
        if (cmd == "volume") SetStatus(new JsonObject { ["volume"] = v });
    }

    public Task Stop(bool quiet = false)
    {
        CancelAuto();
        System.Diagnostics.Process? proc;
        // Fields are taken out under the lock and the kill runs outside it; with vlc already null,
        // the Exited handler sees a replaced process and does not report "ended".
        lock (gate) { noTvTimer?.Dispose(); noTvTimer = null; poll?.Dispose(); poll = null; proc = vlc; vlc = null; }
        // Kills the whole process tree and ignores an already-exited process.
        if (proc is not null) try { proc.Kill(true); } catch { }
        // The display is told to stop only if it was playing.
        if (StatusText("player") == "display" && StatusText("state") != "idle")
            broadcast("media", new JsonObject { ["cmd"] = "stop" });
        // quiet keeps the old status so Play can overwrite it at once.
        if (!quiet) SetStatus(new JsonObject { ["state"] = "idle", ["time"] = 0 });
        return Task.CompletedTask;
    }

    /// <summary>A progress report from the TV display window.</summary>
    public void Report(JsonObject r)
    {
        // Reports arriving while VLC is the player, or after a stop, are ignored.
        if (StatusText("player") != "display" || StatusText("state") == "idle") return;
        lock (gate) tvSeen = true;
        // Non-finite numbers become 0.
        var patch = new JsonObject { ["time"] = NumOr0(r["time"]), ["duration"] = NumOr0(r["duration"]) };
        var st = Js.ToText(r["state"], "");
        // "error" resets to idle with a toast, while "blocked" only warns and keeps the state.
        if (st == "ended") patch["state"] = "ended";
        else if (st == "error")
        {
            patch["state"] = "idle";
            broadcast("toast", new JsonObject { ["error"] = true, ["message"] = "The TV display could not play the video" + (Js.Truthy(r["message"]) ? ": " + Js.ToText(r["message"], "") : "") });
        }
        else if (st == "blocked")
            broadcast("toast", new JsonObject { ["error"] = true, ["message"] = "The TV display blocked autoplay - click once on the display window." });
        SetStatus(patch);
    }

    private static double NumOr0(JsonNode? n) { var x = Js.Num(n); return Js.IsFinite(x) ? x : 0; }

    // ---- VLC ------------------------------------------------------------

    private void StartVlc(JsonObject cfg, string full)
    {
        var vlcPath = FindVlc(Js.ToText(cfg["vlcPath"], ""));
        if (vlcPath is null)
        {
            SetStatus(new JsonObject { ["state"] = "idle" });
            throw new Exception("VLC is not installed (or set its path on the Race Display screen).");
        }
        // vlcScreen counts from 1, and 0 or a missing value means 1; VLC counts from 0, so 2
        // becomes 1.
        var screen = Js.Num(cfg["vlcScreen"]); if (screen == 0 || double.IsNaN(screen)) screen = 1;
        // Only a missing or unreadable volume plays at full; 0 starts VLC muted, as the TV does.
        var volFrac = Js.Num(cfg["volume"]); if (Js.IsNull(cfg["volume"]) || double.IsNaN(volFrac)) volFrac = 1;

        // ArgumentList passes each argument separately, so paths with spaces need no quoting.
        var psi = new System.Diagnostics.ProcessStartInfo(vlcPath) { UseShellExecute = false };
        // --play-and-exit closes VLC at the end, which fires Exited and sets "ended".
        var args = new[] {
            "--fullscreen", "--no-video-title-show", "--play-and-exit",
            "--no-qt-privacy-ask",
            "--qt-fullscreen-screennumber=" + Math.Max(0, screen - 1),
            "--extraintf=rc", "--rc-host=127.0.0.1:" + RcPort, "--rc-quiet",
            "--volume=" + Js.Round(volFrac * 256),
            full
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        System.Diagnostics.Process proc;
        try { proc = System.Diagnostics.Process.Start(psi)!; }
        catch (Exception ex) { SetStatus(new JsonObject { ["state"] = "idle" }); throw new Exception("VLC: " + ex.Message); }
        // Without this, Exited is never raised.
        proc.EnableRaisingEvents = true;
        lock (gate) vlc = proc;

        proc.Exited += (_, _) =>
        {
            // Exits of a process that Stop or a newer StartVlc has replaced are ignored.
            lock (gate) { if (vlc != proc) return; vlc = null; poll?.Dispose(); poll = null; }
            JsonNode? lastDuration; lock (gate) lastDuration = Status["duration"]?.DeepClone();
            // Time is set to the last duration, so progress shows as complete.
            SetStatus(new JsonObject { ["state"] = "ended", ["time"] = lastDuration });
        };

        // Track media time through the rc interface.
        lock (gate)
        {
            poll?.Dispose();
            // Polls every second after a one-second wait. A non-numeric time skips the update, a
            // non-numeric length keeps the old duration, and errors are dropped while VLC starts
            // or closes.
            poll = new System.Threading.Timer(async _ =>
            {
                try
                {
                    var ts = await Rc("get_time");
                    var ds = await Rc("get_length");
                    if (long.TryParse(ts, out var t))
                    {
                        JsonNode? durationNode;
                        lock (gate) durationNode = long.TryParse(ds, out var d) ? (JsonNode)d : Status["duration"]?.DeepClone();
                        SetStatus(new JsonObject { ["time"] = t, ["duration"] = durationNode });
                    }
                }
                catch { }
            }, null, 1000, 1000);
        }
    }

    /// <summary>
    /// Connects, sends the command, waits 250 ms, sends logout and reads until VLC closes, all
    /// within 1500 ms. It returns the last non-empty line with the "&gt; " prompt stripped, and a
    /// timeout becomes "VLC not responding".
    /// </summary>
    private static async Task<string> Rc(string command)
    {
        using var client = new TcpClient();
        try
        {
            using var cts = new CancellationTokenSource(1500);
            await client.ConnectAsync("127.0.0.1", RcPort, cts.Token);
            var s = client.GetStream();
            await s.WriteAsync(Encoding.ASCII.GetBytes(command + "\n"), cts.Token);
            await Task.Delay(250, cts.Token);
            await s.WriteAsync(Encoding.ASCII.GetBytes("logout\n"), cts.Token);
            var sb = new StringBuilder();
            var buf = new byte[4096]; int n;
            while ((n = await s.ReadAsync(buf, cts.Token)) > 0) sb.Append(Encoding.UTF8.GetString(buf, 0, n));
            return sb.ToString().Split('\n').Select(x => Regex.Replace(x, @"^>\s*", "").Trim()).Where(x => x != "").LastOrDefault() ?? "";
        }
        catch (OperationCanceledException) { throw new Exception("VLC not responding"); }
    }
}
