using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ToteFlow.Shell;

/// <summary>What this PC needs to remember between runs: the window, and which addresses to serve.</summary>
public sealed class ShellSettings
{
    /// <summary>Let phones and tablets on the venue network reach the tote. On by default.</summary>
    public bool Lan { get; set; } = true;

    /// <summary>The HTTP port the tote answers on.</summary>
    public int Port { get; set; } = 3000;

    /// <summary>
    /// Read by the main window at startup and written whenever its state changes.
    /// </summary>
    public bool MainMaximized { get; set; } = true;

    /// <summary>Look for updates automatically.</summary>
    public bool UpdateAuto { get; set; } = true;

    /// <summary>Install a downloaded update when ToteFlow exits.</summary>
    public bool UpdateOnClose { get; set; } = true;

    /// <summary>Last update check, in ticks.</summary>
    public long UpdateLastCheck { get; set; }

    /// <summary>
    /// Update bookkeeping stamps, saved so the updater keeps them between runs.
    /// </summary>
    public long UpdateSkippedStamp { get; set; }
    public long UpdateSnoozedStamp { get; set; }
    public long UpdateSnoozeUntil { get; set; }
    public long UpdateInstalledStamp { get; set; }
    public long UpdatePendingStamp { get; set; }
    public long UpdatePendingBuild { get; set; }

    /// <summary>The display the race picture goes on.</summary>
    public string? TvMonitor { get; set; }

    /// <summary>
    /// The file path is not stored in the file itself; Load sets it after reading.
    /// </summary>
    [JsonIgnore] public string File { get; set; } = null!;

    public static ShellSettings Load(string file)
    {
        // An unreadable or corrupt file falls back to defaults rather than stopping startup.
        try { if (System.IO.File.Exists(file)) { var s = JsonSerializer.Deserialize<ShellSettings>(System.IO.File.ReadAllText(file))!; s.File = file; return s; } }
        catch { }
        return new ShellSettings { File = file };
    }

    public void Save()
    {
        // Write failures are ignored; the settings in memory stay as they are.
        try { System.IO.File.WriteAllText(File, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true })); }
        catch { }
    }
}
