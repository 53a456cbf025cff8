/*
 * Drives the running server end to end over HTTP through ServerHarness. Each test starts its own
 * server, in phones mode, without local trust or on a chosen port as needed, and disposes it when
 * the test ends. Requests go through the harness's Http client or its Ok, Get, Send, Sell and Race
 * helpers, and the JSON answers are checked field by field. Some tests set state directly, through
 * h.Server.Store or files under h.Dir, so timers and media can be tested without long waits.
 * Auto-close, auto-play and the player's reports arrive in the background, so those tests poll in
 * short loops before asserting.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using ToteFlow.Engine;
using Xunit;

namespace ToteFlow.Tests;

/// <summary>Every job over HTTP, through a real ToteServer on 127.0.0.1.</summary>
public sealed class ServerTests
{
    [Fact]
    public async Task The_screens_are_served_and_phones_mode_adds_https()
    {
        // The block disposes this plain server before the phones-mode server starts, so the two
        // never run at the same time.
        await using (var h = await ServerHarness.Start())
        {
            Assert.False(h.Server.HttpsOn);
            // The empty string requests the site root; each other entry is a screen, page or
            // script that must answer 200.
            foreach (var page in new[] { "", "display", "live", "manual.html", "app.js" })
                Assert.Equal(HttpStatusCode.OK, (await h.Http.GetAsync(page)).StatusCode);
        }
        await using var lan = await ServerHarness.Start(lan: true);
        Assert.True(lan.Server.HttpsOn);
        // HTTPS listens on its own port, read from the server, so this request uses an absolute
        // URL rather than the client's base address.
        var res = await lan.Http.GetAsync($"https://127.0.0.1:{lan.Server.HttpsPort}/api/public");
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);

        // the port above taken: phones mode still comes up, on HTTP only
        var taken = new TcpListener(IPAddress.Any, 0);
        taken.Start();
        try
        {
            // The server must still start on plain HTTP and log why HTTPS is off, instead of
            // failing outright.
            await using var plain = await ServerHarness.Start(lan: true, port: ((IPEndPoint)taken.LocalEndpoint).Port - 1);
            Assert.False(plain.Server.HttpsOn);
            Assert.Contains(plain.Log, l => l.StartsWith("HTTPS is off: "));
            Assert.Equal(HttpStatusCode.OK, (await plain.Http.GetAsync("api/public")).StatusCode);
        }
        finally { taken.Stop(); }
    }

    [Fact]
    public async Task A_slip_is_sold_resulted_and_paid_over_http()
    {
        await using var h = await ServerHarness.Start();
        // Place betting is switched on here so the place line in the sale below is accepted.
        await h.Ok("api/config", new { @event = new { betPlace = true } });
        var race = await h.Race(1);
        var id = race["id"]!.ToString();
        await h.Ok($"api/races/{id}/open");
        // Line takes race, horse, units and an optional bet kind. The slip holds 4 + 6 + 2 = 12
        // units, and the total of 12.0 matches one per unit.
        var sale = await h.Sell(ServerHarness.Line(race, 1, 4), ServerHarness.Line(race, 2, 6), ServerHarness.Line(race, 1, 2, "place"));
        // The harness's printer is in browser mode (see the print-test error below), so the sale
        // asks the browser to print the tickets.
        Assert.True((bool)sale["browserPrint"]!);
        Assert.Equal(12.0, (double)sale["total"]!);
        var winner = sale["tickets"]![0]!;
        Assert.Equal("Evens", (await h.Race(1))["runners"]![0]!["live"]!.ToString());   // 10 in, 8 net over 4 units pays 2.00 a unit

        await h.Ok($"api/races/{id}/close");
        // Each inner array is one finishing position. Horses that dead-heat would share an inner
        // array.
        await h.Ok($"api/races/{id}/result", new { placings = new[] { new[] { 1 }, new[] { 2 }, new[] { 3 } } });
        var done = await h.Race(1);
        Assert.Equal("Evens", done["dividends"]![0]!["text"]!.ToString());
        // The pool counts every unit sold on the race, including the 2 place units, so it is 12
        // rather than the 10 in the win pool.
        Assert.Equal(12.0, (double)done["pool"]!);

        // A ticket can be looked up by its code plus its check letters. A wrong check, as in the
        // next request, is refused with a message about the check letters.
        var code = winner["code"] + "?c=" + winner["check"];
        // The winner holds 4 units on #1, and the Evens dividend pays 2.00 a unit, so 4 × 2.00 =
        // 8.0.
        Assert.Equal(8.0, (double)(await h.Get("api/tickets/" + code))["pays"]!);
        Assert.Contains("check letters", (await h.Send(HttpMethod.Get, $"api/tickets/{winner["serial"]}?c=ZZ")).json!["error"]!.ToString());
        // Assert.Single with a predicate needs exactly one matching entry, so the unpaid winner is
        // listed once among the uncollected tickets.
        Assert.Single((JsonArray)(await h.Get("api/state"))["uncollected"]!, t => (long)t!["serial"]! == (long)winner["serial"]!);
        Assert.Equal(8.0, (double)(await h.Ok($"api/tickets/{winner["serial"]}/pay"))["paid"]!);
        // Paying the same ticket a second time must fail with 400. Undoing the payment, with a
        // reason, then clears paidAt again.
        var again = await h.Send(HttpMethod.Post, $"api/tickets/{winner["serial"]}/pay");
        Assert.Equal(HttpStatusCode.BadRequest, again.status);
        await h.Ok($"api/tickets/{winner["serial"]}/unpay", new { reason = "wrong ticket" });
        Assert.Null((await h.Get($"api/tickets/{winner["serial"]}"))["paidAt"]);
    }

    [Fact]
    public async Task Errors_answer_with_their_status_and_message()
    {
        await using var h = await ServerHarness.Start();
        // Each failure comes back with the HTTP status that fits it and an error message in the
        // JSON body.
        var (status, json) = await h.Send(HttpMethod.Post, "api/sell", new { lines = Array.Empty<object>() });
        Assert.Equal((HttpStatusCode.BadRequest, "Nothing to sell."), (status, json!["error"]!.ToString()));
        (status, json) = await h.Send(HttpMethod.Post, "api/races/nope/open");
        Assert.Equal((HttpStatusCode.NotFound, "Race not found"), (status, json!["error"]!.ToString()));
        (status, json) = await h.Send(HttpMethod.Post, "api/print/test");
        Assert.Equal((HttpStatusCode.InternalServerError, "Printer is set to browser mode."), (status, json!["error"]!.ToString()));
        Assert.Contains(h.Log, l => l.Contains("browser mode"));
        var race = await h.Race(1);
        (status, json) = await h.Send(HttpMethod.Post, "api/sell", new { lines = new[] { ServerHarness.Line(race, 1, 501) } });
        Assert.Equal("The most units on one ticket is 500 (Settings → Selling).", json!["error"]!.ToString());
    }

    [Fact]
    public async Task Staff_pins_guard_selling_and_managing_when_local_trust_is_off()
    {
        // Until PINs are set, api/state still answers without a login even though local trust is
        // off.
        await using var h = await ServerHarness.Start(trustLocal: false);
        Assert.Equal(HttpStatusCode.OK, (await h.Send(HttpMethod.Get, "api/state")).status);
        // A two-digit PIN is outside the allowed 4 to 8 digits.
        Assert.Equal("PINs must be 4 to 8 digits.", (await h.Send(HttpMethod.Post, "api/security", new { managerPin = "12" })).json!["error"]!.ToString());
        await h.Ok("api/security", new { managerPin = "1234", sellerPin = "5678" });

        // Once PINs exist, staff endpoints need a login, but api/public stays open.
        Assert.Equal(HttpStatusCode.Unauthorized, (await h.Send(HttpMethod.Get, "api/state")).status);
        Assert.Equal(HttpStatusCode.OK, (await h.Send(HttpMethod.Get, "api/public")).status);
        var wrong = await h.Send(HttpMethod.Post, "api/login", new { pin = "9999" });
        Assert.Equal((HttpStatusCode.Unauthorized, "Wrong PIN."), (wrong.status, wrong.json!["error"]!.ToString()));

        // Later calls succeed without sending a PIN, so the harness's client keeps the login
        // between requests. A seller may read state but gets 401 when changing the config, until
        // the manager PIN logs in.
        Assert.Equal("seller", (await h.Ok("api/login", new { pin = "5678" }))["role"]!.ToString());
        await h.Get("api/state");
        Assert.Equal(HttpStatusCode.Unauthorized, (await h.Send(HttpMethod.Post, "api/config", new { @event = new { name = "X" } })).status);
        await h.Ok("api/login", new { pin = "1234" });
        await h.Ok("api/config", new { @event = new { name = "X" } });
        var log = (JsonArray)await h.Get("api/audit");
        // The failed attempt and both successful logins, seller then manager, are all recorded in
        // the audit log.
        Assert.Contains(log, e => e!["action"]!.ToString() == "login.failed" && e["label"]!.ToString() == "Wrong PIN");
        Assert.Equal(2, log.Count(e => e!["action"]!.ToString() == "login"));
    }

    [Fact]
    public async Task A_due_countdown_closes_the_race_when_auto_close_is_on()
    {
        await using var h = await ServerHarness.Start();
        var r1 = (await h.Race(1))["id"]!.ToString();
        var r2 = (await h.Race(2))["id"]!.ToString();
        // A 300-second countdown stores closesAt in milliseconds, hence the comparison with now
        // plus 290,000, which leaves 10 seconds of slack.
        await h.Ok($"api/races/{r1}/countdown", new { seconds = 300 });
        Assert.True((long)(await h.Race(1))["closesAt"]! > Js.Now() + 290_000);
        // Moving closes_at into the past in the database makes the countdown due at once, without
        // waiting five minutes.
        h.Server.Store.Exec("UPDATE races SET closes_at = ? WHERE id = ?", Js.Now() - 1, r1);
        // Polls up to 30 times at 100 ms, about 3 seconds, for the background close.
        for (var i = 0; i < 30 && (await h.Race(1))["status"]!.ToString() != "closed"; i++) await Task.Delay(100);
        Assert.Equal("closed", (await h.Race(1))["status"]!.ToString());

        // With auto-close off, an overdue countdown must leave the race open even after a
        // 1.5-second wait.
        await h.Ok("api/config", new { @event = new { autoClose = false } });
        await h.Ok($"api/races/{r2}/countdown", new { seconds = 5 });
        h.Server.Store.Exec("UPDATE races SET closes_at = ? WHERE id = ?", Js.Now() - 1, r2);
        await Task.Delay(1500);
        Assert.Equal("open", (await h.Race(2))["status"]!.ToString());
    }

    [Fact]
    public async Task The_event_stream_says_changed_after_a_sale()
    {
        await using var h = await ServerHarness.Start();
        var race = await h.Race(1);
        using var stream = await h.Http.GetStreamAsync("api/events");
        using var reader = new StreamReader(stream);
        // The stream opens with a comment line before any event is sent.
        Assert.Equal(": connected", await reader.ReadLineAsync());
        await h.Sell(ServerHarness.Line(race, 1, 1));
        using var cts = new CancellationTokenSource(5000);
        string? line;
        // Skips lines until one starts with "event:". A null line means the stream ended, and the
        // 5-second token cancels a read that hangs.
        do line = await reader.ReadLineAsync(cts.Token); while (line != null && !line.StartsWith("event:"));
        Assert.Equal("event: changed", line);
    }

    [Fact]
    public async Task Export_import_and_a_restore_point_bring_the_event_back()
    {
        await using var h = await ServerHarness.Start();
        await h.Ok("api/config", new { @event = new { name = "Spring Gala" } });
        await h.Sell(ServerHarness.Line(await h.Race(1), 2, 3));
        // full=1 exports a full backup with tickets; without it the export is only the config.
        var file = await h.Get("api/export?full=1");
        Assert.Equal("full-backup", file["kind"]!.ToString());
        Assert.Equal("config", (await h.Get("api/export"))["kind"]!.ToString());

        // Reset brings back the default event name, so the import that follows has to restore
        // "Spring Gala" and the sale.
        await h.Ok("api/admin/reset");
        Assert.Equal("Charity Race Night", (await h.Get("api/state"))["event"]!["name"]!.ToString());
        await h.Ok("api/import", file);
        // The single sale was 3 units on race 1, so restored receipts of 3.0 show the tickets came
        // back.
        Assert.Equal(3.0, (double)(await h.Get("api/state"))["summary"]!["receipts"]!);

        // Creates a restore point and returns its file name, which is used for the restore below.
        var point = (await h.Ok("api/backups"))["file"]!.ToString();
        await h.Ok("api/admin/clear");
        Assert.Equal(0.0, (double)(await h.Get("api/state"))["summary"]!["receipts"]!);
        // Clearing and importing each leave their own named backup first.
        var names = ((JsonArray)await h.Get("api/backups")).Select(b => b!["name"]!.ToString()).ToList();
        Assert.Contains(names, n => n.Contains("before-clear"));
        Assert.Contains(names, n => n.Contains("before-import"));
        await h.Ok("api/backups/restore", new { name = point });
        Assert.Equal(3.0, (double)(await h.Get("api/state"))["summary"]!["receipts"]!);
        Assert.Equal("ok", (await h.Get("api/health"))["quickCheck"]!.ToString());
        var log = (JsonArray)await h.Get("api/audit");
        Assert.Contains(log, e => e!["label"]!.ToString() == "Backup restored");
        Assert.Contains(log, e => e!["action"]!.ToString() == "export");
        // Clearing the audit removes entries, yet exactly one entry remains afterwards.
        Assert.True((long)(await h.Ok("api/audit/clear"))["removed"]! > 0);
        Assert.Single((JsonArray)await h.Get("api/audit"));
        // Restoring a backup name that does not exist answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await h.Send(HttpMethod.Post, "api/backups/restore", new { name = "gone.sqlite" })).status);
    }

    [Fact]
    public async Task Race_videos_stream_with_ranges_and_play_on_the_display()
    {
        await using var h = await ServerHarness.Start();
        Directory.CreateDirectory(Path.Combine(h.Dir, "media"));
        // Byte i holds the value i, so the bytes of any range show exactly which part of the file
        // was sent.
        await File.WriteAllBytesAsync(Path.Combine(h.Dir, "media", "race 1.mp4"), Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
        var req = new HttpRequestMessage(HttpMethod.Get, "media/race%201.mp4");
        // Range 10-19 is inclusive: 10 bytes, with values 10 to 19, returned as 206 Partial
        // Content.
        req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(10, 19);
        var res = await h.Http.SendAsync(req);
        Assert.Equal(HttpStatusCode.PartialContent, res.StatusCode);
        Assert.Equal(Enumerable.Range(10, 10).Select(i => (byte)i), await res.Content.ReadAsByteArrayAsync());
        // A percent-encoded "../" that would leave the media folder answers 404 rather than
        // serving the file.
        Assert.Equal(HttpStatusCode.NotFound, (await h.Http.GetAsync("media/..%2Fdata%2Ftoteflow.sqlite")).StatusCode);

        Assert.Equal("race 1.mp4", (await h.Get("api/media"))["files"]![0]!["file"]!.ToString());
        var status = await h.Ok("api/media/play", new { file = "race 1.mp4" });
        Assert.Equal("playing", status["state"]!.ToString());
        // The display reports its playback position, and api/media then shows the reported
        // duration.
        await h.Ok("api/media/report", new { time = 3, duration = 9 });
        Assert.Equal(9.0, (double)(await h.Get("api/media"))["status"]!["duration"]!);
        Assert.Equal("paused", (await h.Ok("api/media/control", new { cmd = "pause" }))["state"]!.ToString());
        Assert.Equal("idle", (await h.Ok("api/media/stop"))["state"]!.ToString());

        // auto-play: a result starts the race's own video after the media setting's delay
        var races = (JsonArray)(await h.Get("api/state"))["races"]!.DeepClone();
        races[0]!["video"] = "race 1.mp4";
        // With an auto-play delay of 0, resulting the race should start its video almost at once;
        // the poll below waits up to 2 seconds.
        await h.Ok("api/config", new { races, media = new { autoPlayDelay = 0 } });
        await h.Ok($"api/races/{races[0]!["id"]}/close");
        await h.Ok($"api/races/{races[0]!["id"]}/result", new { placings = new[] { new[] { 1 } } });
        for (var i = 0; i < 20 && (await h.Get("api/media"))["status"]!["state"]!.ToString() != "playing"; i++) await Task.Delay(100);
        Assert.Equal(races[0]!["id"]!.ToString(), (await h.Get("api/media"))["status"]!["raceId"]!.ToString());
    }

    [Fact]
    public async Task Vlc_pauses_once_and_a_restart_plays_from_the_start()
    {
        await using var h = await ServerHarness.Start();
        Directory.CreateDirectory(Path.Combine(h.Dir, "media"));
        await File.WriteAllTextAsync(Path.Combine(h.Dir, "media", "race 1.mkv"), "x");
        // The stub player sits four folders above the test output directory, under stubs/vlc.
        var vlc = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/vlc"));
        await h.Ok("api/config", new { media = new { player = "vlc", vlcPath = vlc } });
        await h.Ok("api/media/play", new { file = "race 1.mkv" });
        async Task<JsonNode> Status() => (await h.Get("api/media"))["status"]!;
        // Waits up to 5 seconds until the stub reports a duration, which shows it is running and
        // reporting.
        for (var i = 0; i < 50 && (double)(await Status())["duration"]! == 0; i++) await Task.Delay(100);

        await h.Ok("api/media/control", new { cmd = "pause" });
        // A second pause must leave the player paused rather than resume it.
        Assert.Equal("paused", (await h.Ok("api/media/control", new { cmd = "pause" }))["state"]!.ToString());
        await Task.Delay(1500);
        var time = (double)(await Status())["time"]!;
        await Task.Delay(2000);
        // While paused, the reported time must not move across the 2-second wait.
        Assert.Equal(time, (double)(await Status())["time"]!);

        Assert.Equal("playing", (await h.Ok("api/media/control", new { cmd = "restart" }))["state"]!.ToString());
        await Task.Delay(2500);
        // After a restart and a 2.5-second wait, the time must fall between 1 and 4 seconds, which
        // shows playback began again from the start.
        Assert.InRange((double)(await Status())["time"]!, 1, 4);
    }

    [Fact]
    public async Task A_sale_prints_to_a_network_printer_and_a_failed_print_can_be_cancelled()
    {
        await using var h = await ServerHarness.Start();
        // A loopback listener on a free port stands in for a network ticket printer.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        await h.Ok("api/config", new { printer = new { mode = "network", networkHost = "127.0.0.1", networkPort = port } });
        // Accepts one connection and reads until the sender closes it, then decodes the bytes as
        // Latin-1 so the printed text can be searched.
        var job = Task.Run(async () =>
        {
            using var c = await listener.AcceptTcpClientAsync();
            var ms = new MemoryStream();
            await c.GetStream().CopyToAsync(ms);
            return Encoding.Latin1.GetString(ms.ToArray());
        });
        var race = await h.Race(1);
        var sale = await h.Sell(ServerHarness.Line(race, 5, 2));
        Assert.Null(sale["printError"]);
        var t = sale["tickets"]![0]!;
        Assert.Contains($"TICKET {t["code"]}   CHECK {t["check"]}", await job.WaitAsync(TimeSpan.FromSeconds(10)));
        // With the listener stopped, the next sale's print cannot connect.
        listener.Stop();

        // The sale still goes through and reports printError. Voiding its transaction voids both
        // tickets, and a second void finds nothing left.
        var failed = await h.Sell(ServerHarness.Line(race, 6, 1), ServerHarness.Line(race, 7, 1));
        Assert.StartsWith("Network printer", failed["printError"]!.ToString());
        var voided = await h.Ok($"api/sales/{failed["txn"]}/void");
        Assert.Equal(2, (int)voided["count"]!);
        Assert.Contains("Nothing left", (await h.Send(HttpMethod.Post, $"api/sales/{failed["txn"]}/void")).json!["error"]!.ToString());

        // Switching to browser mode lets the reprint succeed with no network printer; the reprint
        // count rises to 1.
        await h.Ok("api/config", new { printer = new { mode = "browser" } });
        Assert.Equal(1, (int)(await h.Ok($"api/tickets/{t["serial"]}/reprint"))["ticket"]!["reprints"]!);
        await h.Ok($"api/tickets/{t["serial"]}/void", new { reason = "changed mind" });
        Assert.Equal("Void tickets cannot be reprinted.", (await h.Send(HttpMethod.Post, $"api/tickets/{t["serial"]}/reprint")).json!["error"]!.ToString());
    }

    [Fact]
    public async Task Event_setup_adds_a_race_names_horses_and_makes_a_book()
    {
        await using var h = await ServerHarness.Start();
        // horseNames is a newline-separated list, and bookOverround is used when the server makes
        // a book of odds.
        await h.Ok("api/config", new { @event = new { horseNames = "Red Rum\nShergar", bookOverround = 1.2 } });
        // Asks for 3 names while marking "Shergar" as used. Red Rum comes first, and the three
        // names must all differ.
        var names = (JsonArray)(await h.Ok("api/horse-names", new { count = 3, used = new[] { "Shergar" } }))["names"]!;
        Assert.Equal("Red Rum", names[0]!.ToString());
        Assert.Equal(3, names.Select(n => n!.ToString()).Distinct().Count());

        var state = await h.Get("api/state");
        var races = (JsonArray)state["races"]!.DeepClone();
        // Asks race 1 for a book of 6 runners and gets 6 prices back.
        var odds = (JsonArray)(await h.Ok($"api/races/{races[0]!["id"]}/book", new { count = 6 }))["odds"]!;
        Assert.Equal(6, odds.Count);
        // Adds a ninth race to the eight in the state. The new race has no id, so the server
        // assigns one, and its runners use the book's prices.
        races.Add(new JsonObject
        {
            ["name"] = "The Finale", ["price"] = 2, ["mode"] = "fixed", ["sponsor"] = "Bakery",
            ["runners"] = new JsonArray(odds.Select((o, i) => (JsonNode)new JsonObject { ["no"] = i + 1, ["name"] = "H" + i, ["odds"] = o!.ToString() }).ToArray()),
        });
        await h.Ok("api/config", new { races, featuredRaceId = (string?)null });
        var added = await h.Race(9);
        // The server gives the new race a 12-character id.
        Assert.Equal(12, added["id"]!.ToString().Length);
        Assert.Equal(odds[0]!.ToString(), added["runners"]![0]!["price"]!.ToString());

        races = (JsonArray)(await h.Get("api/state"))["races"]!.DeepClone();
        // Index 8 is the race added above. An odds string that cannot be read as a price makes the
        // whole config save fail.
        races[8]!["runners"]![0]!["odds"] = "five to one";
        var bad = await h.Send(HttpMethod.Post, "api/config", new { races });
        Assert.Contains("isn’t a price I understand", bad.json!["error"]!.ToString());
    }

    [Fact]
    public async Task Cash_up_works_out_each_till()
    {
        await using var h = await ServerHarness.Start();
        var race = await h.Race(1);
        await h.Sell(ServerHarness.Line(race, 1, 5));
        // The third argument sells from the till named "bar" instead of the harness's own till.
        await h.Ok("api/sell", new { lines = new[] { ServerHarness.Line(race, 2, 3) }, payMethod = "card" }, "bar");
        await h.Ok("api/sell", new { lines = new[] { ServerHarness.Line(race, 2, 4) }, payMethod = "cash" }, "bar");
        // bar: 3 by card and 4 in cash, so expected cash is its 10 float + 4 = 14. till1: its 5
        // cash units give 20 + 5 = 25 expected, and 24.5 counted leaves a variance of -0.5.
        var rows = (JsonArray)await h.Ok("api/cashup", new { floats = new { till1 = 20, bar = 10 }, counted = new { till1 = 24.5 } });
        var bar = rows.First(r => r!["terminal"]!.ToString() == "bar")!;
        Assert.Equal((3.0, 4.0, 14.0), ((double)bar["cardSales"]!, (double)bar["cashSales"]!, (double)bar["expected"]!));
        var till = rows.First(r => r!["terminal"]!.ToString() == "till1")!;
        Assert.Equal((25.0, -0.5), ((double)till["expected"]!, (double)till["variance"]!));
        // A negative float is refused as an invalid amount.
        Assert.Equal("Enter a valid amount.", (await h.Send(HttpMethod.Post, "api/cashup", new { floats = new { bar = -1 } })).json!["error"]!.ToString());
    }

    [Fact]
    public async Task The_public_view_hides_what_guests_should_not_see_and_checks_tickets()
    {
        await using var h = await ServerHarness.Start();
        // With the live pool hidden, api/public leaves out the pool and live prices, and it never
        // includes tickets.
        await h.Ok("api/config", new { @event = new { showLivePool = false } });
        var race = await h.Race(1);
        var t = (await h.Sell(ServerHarness.Line(race, 3, 2)))["tickets"]![0]!;
        var lost = (await h.Sell(ServerHarness.Line(race, 4, 2)))["tickets"]![0]!;
        var pub = await h.Get("api/public");
        Assert.Null(pub["tickets"]);
        Assert.Null(pub["races"]![0]!["pool"]);
        Assert.Null(pub["races"]![0]!["runners"]![0]!["live"]);
        Assert.Equal("waiting", (await h.Get($"api/check?t={t["code"]}&c={t["check"]}"))["status"]!.ToString());

        await h.Ok($"api/races/{race["id"]}/close");
        await h.Ok($"api/races/{race["id"]}/result", new { placings = new[] { new[] { 3 } } });
        // The check letters are sent in lower case and still accepted.
        var won = await h.Get($"api/check?t={t["code"]}&c={t["check"]!.ToString().ToLower()}");
        // The win pool is 2 units on #3 + 2 on #4 = 4. After 20% to charity, 3.20 is left over
        // #3's 2 units, 1.60 a unit, so this ticket pays 3.2.
        Assert.Equal(("won", 3.2), (won["status"]!.ToString(), (double)won["pays"]!));
        Assert.Equal("lost", (await h.Get($"api/check?t={lost["code"]}&c={lost["check"]}"))["status"]!.ToString());
        // A wrong check on a real ticket code answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await h.Send(HttpMethod.Get, $"api/check?t={t["code"]}&c=QQ")).status);
        Assert.Equal("Win", (await h.Get("api/public"))["races"]![0]!["dividends"]![0]!["bet"]!.ToString());
    }

    [Fact]
    public async Task The_printer_screen_lists_windows_printers_with_the_ordinary_printer_warning()
    {
        await using var h = await ServerHarness.Start();
        // Each printer is returned with an ordinary flag: false for the receipt printer and true
        // for the office printer.
        var printers = (JsonArray)(await h.Get("api/printers"))["printers"]!;
        Assert.Equal(new[] { ("Till Receipt", false), ("Office LaserJet", true) },
            printers.Select(p => (p!["name"]!.ToString(), (bool)p["ordinary"]!)));
    }
}
