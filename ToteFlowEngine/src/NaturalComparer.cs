/*
 * Orders strings by the Windows shell's logical comparison, so digit runs compare numerically;
 * null compares as an empty string.
 */
using System.Runtime.InteropServices;

namespace ToteFlow.Engine;

/// <summary>Windows Explorer-style ordering: video2.mp4 sorts before video10.mp4.</summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string a, string b);

    public int Compare(string? a, string? b) => StrCmpLogicalW(a ?? "", b ?? "");
}
