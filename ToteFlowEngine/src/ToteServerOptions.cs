/*
 * Holds mutable server settings, with the three directory paths left null and port, flags and
 * version given defaults.
 */
namespace ToteFlow.Engine;

public sealed class ToteServerOptions
{
    public string? PublicDir { get; set; }
    public string? DataDir { get; set; }
    public string? MediaDir { get; set; }
    public int Port { get; set; } = 3000;
    public bool Lan { get; set; } = true;
    public bool TrustLocal { get; set; } = true;
    public string Version { get; set; } = "1.0";
}
