using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ToteFlow.Shell;

public enum UpdatePhase { Idle, Checking, Available, Downloading, Ready }

/// <summary>One release in the update feed.</summary>
public sealed class Release
{
    public Version Version { get; init; } = new(0, 0, 0);
    public string Url { get; init; } = "";
    public string? Sha256 { get; init; }
    public string Notes { get; init; } = "";

    /// <summary>The release as one number, as the Update* stamps of ShellSettings keep it.</summary>
    public long Stamp => Updater.StampOf(Version);
}

/// <summary>
/// Looks for a new ToteFlow on GarveRia.com when ToteFlow starts and every 6 hours while UpdateAuto
/// is on, downloads it when asked, and runs the installer when ToteFlow closes (UpdateOnClose).
/// No window types here: events arrive on the thread that created the updater.
/// </summary>
public sealed class Updater
{
    private const string Feed = "https://www.garveria.com/toteflow/update.json";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private readonly ShellSettings settings;
    private readonly SynchronizationContext? ui = SynchronizationContext.Current;
    private readonly Timer timer;
    private CancellationTokenSource? download;
    private string? installer;
    private bool sessionEnding;

    public static Version Current => Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);
    public static long StampOf(Version v) => Math.Max(0, v.Major) * 1_000_000L + Math.Max(0, v.Minor) * 1_000L + Math.Max(0, v.Build);

    public UpdatePhase Phase { get; private set; }
    public Release? Release { get; private set; }
    public double Progress { get; private set; }
    public string Status { get; private set; } = "";
    /// <summary>True while a release is offered, downloading or ready to install.</summary>
    public bool Waiting => Phase is UpdatePhase.Available or UpdatePhase.Downloading or UpdatePhase.Ready;
    /// <summary>True on the first start of a build that the updater installed.</summary>
    public bool JustUpdated { get; }

    public event Action? Changed;
    /// <summary>A new release that is neither skipped nor snoozed.</summary>
    public event Action<Release>? Offered;

    public Updater(ShellSettings settings)
    {
        this.settings = settings;
        if (settings.UpdatePendingBuild != 0 && settings.UpdatePendingBuild == StampOf(Current))
        {
            JustUpdated = true;
            settings.UpdateInstalledStamp = settings.UpdatePendingBuild;
            settings.UpdatePendingBuild = 0;
            settings.UpdatePendingStamp = 0;
            settings.Save();
        }
        timer = new Timer(_ => { if (settings.UpdateAuto) _ = CheckAsync(false); }, null, TimeSpan.FromSeconds(20), TimeSpan.FromHours(6));
    }

    private void Raise(Action a) { if (ui != null) ui.Post(_ => a(), null); else a(); }

    private void Set(UpdatePhase phase, string status)
    {
        Phase = phase;
        Status = status;
        Raise(() => Changed?.Invoke());
    }

    /// <summary>Asks the feed for the newest release. A manual check offers even a skipped or snoozed one.</summary>
    public async Task CheckAsync(bool manual)
    {
        if (Phase is UpdatePhase.Checking or UpdatePhase.Downloading or UpdatePhase.Ready) return;
        Set(UpdatePhase.Checking, "Checking GarveRia.com…");
        try
        {
            var r = JsonSerializer.Deserialize<Release>(await Http.GetStringAsync(Feed), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            settings.UpdateLastCheck = DateTime.UtcNow.Ticks;
            settings.Save();
            if (r == null || r.Stamp <= StampOf(Current) || r.Url == "") { Set(UpdatePhase.Idle, $"ToteFlow {Current.ToString(3)} is the newest."); return; }
            Release = r;
            Set(UpdatePhase.Available, $"ToteFlow {r.Version} is available.");
            var skipped = settings.UpdateSkippedStamp == r.Stamp;
            var snoozed = settings.UpdateSnoozedStamp == r.Stamp && DateTime.UtcNow.Ticks < settings.UpdateSnoozeUntil;
            if (manual || (!skipped && !snoozed)) Raise(() => Offered?.Invoke(r));
        }
        catch (Exception e) { Set(UpdatePhase.Idle, "Couldn't reach GarveRia.com: " + e.Message); }
    }

    public void Skip()
    {
        if (Release == null) return;
        settings.UpdateSkippedStamp = Release.Stamp;
        settings.Save();
        Set(UpdatePhase.Idle, "");
    }

    public void Snooze(TimeSpan forHowLong)
    {
        if (Release == null) return;
        settings.UpdateSnoozedStamp = Release.Stamp;
        settings.UpdateSnoozeUntil = (DateTime.UtcNow + forHowLong).Ticks;
        settings.Save();
    }

    /// <summary>Downloads the offered release's installer to the temp folder, checking its SHA-256 when the feed gives one.</summary>
    public async Task DownloadAsync()
    {
        var r = Release;
        if (r == null || Phase != UpdatePhase.Available) return;
        download = new CancellationTokenSource();
        var file = Path.Combine(Path.GetTempPath(), $"ToteFlow-Setup-{r.Version}.exe");
        try
        {
            Progress = 0;
            Set(UpdatePhase.Downloading, $"Downloading ToteFlow {r.Version}…");
            using (var res = await Http.GetAsync(r.Url, HttpCompletionOption.ResponseHeadersRead, download.Token))
            {
                res.EnsureSuccessStatusCode();
                var total = res.Content.Headers.ContentLength ?? 0;
                await using var src = await res.Content.ReadAsStreamAsync(download.Token);
                await using var dst = File.Create(file);
                var buf = new byte[81920];
                long got = 0;
                for (int n; (n = await src.ReadAsync(buf, download.Token)) > 0;)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), download.Token);
                    got += n;
                    if (total > 0) { Progress = (double)got / total; Raise(() => Changed?.Invoke()); }
                }
            }
            if (r.Sha256 != null)
            {
                await using var check = File.OpenRead(file);
                if (!Convert.ToHexString(await SHA256.HashDataAsync(check)).Equals(r.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("the download is damaged");
            }
            installer = file;
            Set(UpdatePhase.Ready, settings.UpdateOnClose
                ? $"ToteFlow {r.Version} installs when you close ToteFlow."
                : $"ToteFlow {r.Version} is ready to install.");
        }
        catch (Exception e)
        {
            try { File.Delete(file); } catch { }
            Set(UpdatePhase.Available, e is OperationCanceledException ? "Download stopped." : "Download failed: " + e.Message);
        }
    }

    /// <summary>Runs the downloaded installer now (it replaces ToteFlow, so the caller closes ToteFlow after).</summary>
    public bool Install()
    {
        if (Phase != UpdatePhase.Ready || installer == null || Release == null || sessionEnding) return false;
        settings.UpdatePendingStamp = DateTime.UtcNow.Ticks;
        settings.UpdatePendingBuild = Release.Stamp;
        settings.Save();
        Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
        return true;
    }

    /// <summary>Called while ToteFlow closes: installs a downloaded release when UpdateOnClose is on.</summary>
    public void InstallOnExit()
    {
        if (settings.UpdateOnClose) Install();
    }

    /// <summary>Windows is logging off or shutting down: stop checking and downloading, and start no installer now;
    /// a downloaded release is offered again next time.</summary>
    public void SessionEnding()
    {
        sessionEnding = true;
        timer.Dispose();
        download?.Cancel();
    }
}
