/*
 * Appends timestamped lines to a dated file in the folder given to Init. Init also deletes all but
 * the 14 newest files by name. Write does nothing before Init and ignores write failures.
 */
using System;
using System.IO;
using System.Linq;

namespace ToteFlow.Shell;

/// <summary>One log file a day; the newest 14 are kept.</summary>
public static class Log
{
    private static readonly object gate = new();
    private static string? dir;

    public static void Init(string logDir)
    {
        dir = logDir;
        Directory.CreateDirectory(dir);
        try
        {
            // Keep the newest 14 files, delete the rest.
            foreach (var f in new DirectoryInfo(dir).GetFiles("toteflow-*.log").OrderByDescending(f => f.Name).Skip(14))
                f.Delete();
        }
        catch { }
    }

    public static void Write(string line)
    {
        if (dir is null) return;
        // The lock keeps lines written from different threads from interleaving in the file.
        lock (gate)
            try { File.AppendAllText(Path.Combine(dir, $"toteflow-{DateTime.Now:yyyy-MM-dd}.log"), $"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}"); }
            catch { }
    }
}
