using System.Text;
using System.Text.Json.Nodes;
using ToteFlow.Engine;
using Xunit;

namespace ToteFlow.Tests;

/// <summary>The engine's Windows-only paths, running on the stubs/ stand-ins for shlwapi and winspool.</summary>
public sealed class PlatformTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("toteflow-test-").FullName;

    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    [Fact]
    public void The_video_library_lists_files_in_natural_order()
    {
        foreach (var f in new[] { "Race 10.mp4", "race 2.mp4", "Race 1.mkv", "notes.txt", "old/Race 9.webm" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, f))!);
            File.WriteAllText(Path.Combine(dir, f), "x");
        }
        var media = new MediaController(dir, (_, _) => { });
        var list = media.List(new JsonObject());
        Assert.Equal(new[] { "old/Race 9.webm", "Race 1.mkv", "race 2.mp4", "Race 10.mp4" }, list.Select(x => (string)x!["file"]!));
        Assert.False((bool)list[1]!["browserOk"]!);
    }

    [Fact]
    public async Task A_ticket_printed_in_windows_mode_lands_as_a_spooled_job()
    {
        Assert.Equal(new[] { "Till Receipt", "Office LaserJet" }, Printer.ListWindowsPrinters());
        using var store = new Store(Path.Combine(dir, "tote.sqlite"));
        store.SaveConfig(new JsonObject { ["printer"] = new JsonObject { ["mode"] = "windows", ["windowsPrinter"] = "Till Receipt" } }, "test");
        var race = store.Races()[0];
        var sold = store.IssueTickets(new JsonArray(new JsonObject { ["raceId"] = race.Id, ["horse"] = 3, ["units"] = 2 }), "till1", "cash");
        var spool = "/tmp/toteflow-test-spool";
        var before = Directory.Exists(spool) ? Directory.GetFiles(spool).ToHashSet() : new HashSet<string>();

        await new Printer().Tickets(store.State(), sold);

        var job = Assert.Single(Directory.GetFiles(spool), f => !before.Contains(f));
        var text = Encoding.Latin1.GetString(File.ReadAllBytes(job));
        Assert.Contains("TICKET " + sold[0].Code + "   CHECK " + sold[0].Check, text);
        Assert.Contains("2 x \u009c1.00 = \u009c2.00", text);

        store.SaveConfig(new JsonObject { ["printer"] = new JsonObject { ["windowsPrinter"] = "Nobody's Printer" } }, "test");
        var e = await Assert.ThrowsAsync<Exception>(() => new Printer().Tickets(store.State(), sold));
        Assert.Contains("Cannot open printer", e.Message);
    }
}
