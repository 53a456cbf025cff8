using System;
using System.IO;

namespace ToteFlow.Shell;

/// <summary>
/// Where everything lives on this PC, decided once at startup and never changed after.
/// A portable.txt beside the program keeps data and videos in the program's own folder.
/// </summary>
public sealed class AppPaths
{
    /// <summary>Where ToteFlow.exe and the bundled site live.</summary>
    public string AppDir { get; private init; } = null!;

    /// <summary>Where the database, logs and settings live.</summary>
    public string Root { get; private init; } = null!;

    /// <summary>
    /// Data, logs, WebView2 profile and settings all sit under Root, so a portable copy carries
    /// them with it.
    /// </summary>
    public string DataDir => Path.Combine(Root, "data");
    public string WebViewData => Path.Combine(Root, "WebView2");
    public string LogDir => Path.Combine(Root, "logs");
    public string ShellFile => Path.Combine(Root, "shell.json");

    /// <summary>The HTML, CSS and scripts the server serves to every screen.</summary>
    public string PublicDir => Path.Combine(AppDir, "wwwroot");

    /// <summary>The videos shipped with the program, copied into MediaDir on first run.</summary>
    public string BundledMedia => Path.Combine(AppDir, "media");

    /// <summary>The race videos the TV plays.</summary>
    public string MediaDir { get; private init; } = null!;

    public bool Portable { get; private init; }

    public static AppPaths Resolve()
    {
        var dir = AppContext.BaseDirectory;
        // A portable.txt beside the exe puts everything in the program folder instead of the
        // user's profile.
        var portable = File.Exists(Path.Combine(dir, "portable.txt"));
        var root = portable ? dir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ToteFlow");
        var media = portable
            ? Path.Combine(dir, "media")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "ToteFlow Race Videos");
        // Only Root is created here; its subfolders are created by their users.
        Directory.CreateDirectory(root);
        return new AppPaths { AppDir = dir, Root = root, MediaDir = media, Portable = portable };
    }

    /// <summary>Put the race videos where the person staffing the till can find them: Videos\ToteFlow Race Videos.</summary>
    public void SeedMedia()
    {
        // Videos are only copied into a newly made folder, so anything staff delete or add there
        // survives later starts. Portable mode already plays from the bundled folder.
        if (Portable || Directory.Exists(MediaDir)) { Directory.CreateDirectory(MediaDir); return; }
        Directory.CreateDirectory(MediaDir);
        if (!Directory.Exists(BundledMedia)) return;
        foreach (var f in Directory.GetFiles(BundledMedia))
            try { File.Copy(f, Path.Combine(MediaDir, Path.GetFileName(f)), false); } catch { /* in use, or read-only */ }
    }
}
