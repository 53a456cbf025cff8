using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace ToteFlow.Engine;

/// <summary>
/// The local tote server: serves the screens from PublicDir, answers their JSON calls and pushes
/// server-sent events ("changed", "media", "mediaStatus", "toast") to every open screen. This PC
/// only (127.0.0.1) by default; in phones mode every interface, plus HTTPS for the phone camera.
/// </summary>
public sealed class ToteServer
{
    private readonly ToteServerOptions opt;
    private readonly string dataDir, mediaDir, publicDir;
    private readonly Printer printer = new();
    private readonly MediaController media;
    private readonly ConcurrentDictionary<Channel<string>, byte> clients = new();
    private readonly ConcurrentDictionary<string, string> sessions = new();   // sign-in cookie → "manager" or "seller"
    private WebApplication? app;
    private System.Threading.Timer? countdowns;

    public event Action<string>? Log;

    public Store Store { get; private set; }
    public int Port => opt.Port;
    public int HttpsPort => opt.Port + 1;
    public bool Lan => opt.Lan;
    /// <summary>Whether the HTTPS listener came up in phones mode.</summary>
    public bool HttpsOn { get; private set; }
    public string LocalUrl => $"http://127.0.0.1:{Port}/";
    private string BackupDir => Path.Combine(dataDir, "backups");

    public ToteServer(ToteServerOptions options)
    {
        opt = options;
        dataDir = opt.DataDir ?? Path.Combine(AppContext.BaseDirectory, "data");
        mediaDir = opt.MediaDir ?? Path.Combine(dataDir, "media");
        publicDir = opt.PublicDir ?? Path.Combine(AppContext.BaseDirectory, "wwwroot");
        Store = new Store(Path.Combine(dataDir, "toteflow.sqlite"));
        media = new MediaController(mediaDir, Broadcast);
    }

    /// <summary>The IPv4 addresses other devices on the venue network can reach this PC at.</summary>
    public List<string> LanAddresses()
    {
        // Any failure while reading the network interfaces gives an empty list. Link-local 169.254
        // addresses are left out.
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a) && !a.ToString().StartsWith("169.254."))
                .Select(a => a.ToString()).Distinct().ToList();
        }
        catch { return new List<string>(); }
    }

    public async Task StartAsync()
    {
        System.Security.Cryptography.X509Certificates.X509Certificate2? cert = null;
        if (opt.Lan)
        {
            try { cert = CertMaker.LoadOrCreate(dataDir, LanAddresses()); }
            catch (Exception e) { Log?.Invoke("HTTPS is off: " + e.Message); }
        }
        // A taken HTTPS port leaves phones mode on plain HTTP, as a certificate that cannot be made does.
        for (var https = cert != null; ; https = false)
        {
            var b = WebApplication.CreateSlimBuilder();
            b.Logging.ClearProviders();
            b.WebHost.ConfigureKestrel(k =>
            {
                // This-PC mode listens on loopback only and never on HTTPS.
                if (!opt.Lan) { k.Listen(IPAddress.Loopback, Port); return; }
                k.ListenAnyIP(Port);
                if (https) k.ListenAnyIP(HttpsPort, l => l.UseHttps(cert!));
            });
            app = b.Build();
            Routes(app);
            // HttpsOn is set only once a start has succeeded, so it stays false after a fallback.
            try { await app.StartAsync(); HttpsOn = https; break; }
            catch (IOException e) when (https && e.Message.Contains($":{HttpsPort}"))
            {
                Log?.Invoke("HTTPS is off: " + e.Message);
                // The failed app is thrown away, and the next pass builds a fresh one with its own
                // routes on the same HTTP port.
                await app.DisposeAsync();
            }
        }
        // Due races are checked once a second, starting only after the server is listening.
        countdowns = new System.Threading.Timer(_ => CloseDueRaces(), null, 1000, 1000);
        Log?.Invoke($"Tote server on {LocalUrl}" + (opt.Lan ? $" and every network on port {Port}" + (HttpsOn ? $", HTTPS on {HttpsPort}" : "") : ""));
    }

    public async Task StopAsync()
    {
        countdowns?.Dispose();
        await media.Stop(quiet: true);
        if (app != null) { await app.StopAsync(); await app.DisposeAsync(); app = null; }
        Store.Close();
    }

    // ---------- live updates ----------

    private void Broadcast(string name, JsonNode data)
    {
        var msg = $"event: {name}\ndata: {data.ToJsonString(Json.Options)}\n\n";
        // TryWrite on an unbounded channel never waits. A screen that reads slowly lets its
        // messages build up in memory rather than holding up the others.
        foreach (var c in clients.Keys) c.Writer.TryWrite(msg);
    }

    private void Changed() => Broadcast("changed", new JsonObject());

    private async Task Events(HttpContext ctx)
    {
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
        var ch = Channel.CreateUnbounded<string>();
        // The screen is registered before anything is written, so broadcasts sent while it
        // connects are queued for it.
        clients[ch] = 0;
        try
        {
            // The stream also ends when the app stops, so StopAsync does not wait on screens that
            // stay open.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app!.Lifetime.ApplicationStopping);
            await ctx.Response.WriteAsync(": connected\n\n", cts.Token);
            await ctx.Response.Body.FlushAsync(cts.Token);
            await foreach (var msg in ch.Reader.ReadAllAsync(cts.Token))
            {
                await ctx.Response.WriteAsync(msg, cts.Token);
                await ctx.Response.Body.FlushAsync(cts.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        finally { clients.TryRemove(ch, out _); }
    }

    /// <summary>Closes races whose countdown came due, when the event's autoClose is on.</summary>
    private void CloseDueRaces()
    {
        try
        {
            var due = Store.DueCountdowns();
            // Due races are looked for first, so the event settings are read only when something
            // is due. With autoClose off, due races stay due and are looked at again every tick.
            if (due.Count == 0 || !Js.Truthy(Store.EventSettings()["autoClose"])) return;
            foreach (var id in due)
                try { Store.RaceAction(id, "close", new JsonObject(), "countdown"); }
                catch (UserError) { }
            // One "changed" goes out per tick with due races, even if every close was skipped.
            Changed();
        }
        catch (Exception e) { Log?.Invoke("Countdown: " + e.Message); }
    }

    // ---------- state for the screens ----------

    /// <summary>The saved state for a print job, with the guest-check address printed tickets carry in phones mode.</summary>
    private ToteState PrintState()
    {
        var st = Store.State();
        // The guest-check address is the first LAN address on the plain HTTP port. It is blank
        // outside phones mode, with qrOnTickets off, or when no address is found.
        st.CheckBase = opt.Lan && st.EvBool("qrOnTickets") && LanAddresses().FirstOrDefault() is { } lan ? $"http://{lan}:{Port}/live" : "";
        return st;
    }

    private static JsonObject TicketView(Ticket t, ToteState st)
    {
        var race = st.Races.FirstOrDefault(r => r.Id == t.RaceId);
        var o = (JsonObject)Json.ToNode(t)!;
        o["raceNumber"] = race?.Number;
        o["raceName"] = race?.Name;
        o["raceStatus"] = race?.Status;
        o["selection"] = ToteCore.SelectionText(t, race!);
        o["pays"] = ToteCore.TicketPayout(t, st);
        return o;
    }

    /// <summary>One race with its figures; the public view leaves out what the event hides from guests.</summary>
    private static JsonObject RaceView(Race r, ToteState st, bool staff)
    {
        var c = ToteCore.ComputeRace(r, st);
        var display = st.EvStr("payoutDisplay");
        string Div(double d) => ToteCore.FormatDividend(d, r.Price, display, st.EvStr("oddsRounding"));
        var showPool = staff || st.EvBool("showLivePool");
        var showOdds = staff || st.EvBool("showLiveOdds");
        var o = (JsonObject)Json.ToNode(r)!;
        o["label"] = ToteCore.RaceLabel(r);
        o["canSell"] = ToteCore.CanSell(r);
        o["carryIn"] = c.CarryIn;
        if (showPool) o["pool"] = c.Pool;
        var runners = (JsonArray)o["runners"]!;
        for (var i = 0; i < r.Runners.Count; i++)
        {
            var x = runners[i]!;
            var k = r.Runners[i].No.ToString();
            // Fixed-odds races show their price. Tote races show the projected dividend only while
            // live odds are shown and the race is not yet resulted.
            if (r.Mode == "fixed") x["price"] = ToteCore.FormatFixed(r.Runners[i].Odds, r.Price, display);
            else if (showOdds && r.Status != "resulted") x["live"] = Div(c.Projected.GetValueOrDefault(k));
            if (showPool) x["units"] = c.UnitsByHorse.GetValueOrDefault(k);
            if (staff && r.Mode == "fixed") x["liability"] = c.Liability.GetValueOrDefault(k);
        }
        if (c.Resulted)
        {
            var divs = new JsonArray();
            // A dividend of zero or less means nobody backed that result, and is shown as text,
            // not a figure.
            void Add(string bet, string sel, double d) => divs.Add(new JsonObject { ["bet"] = bet, ["sel"] = sel, ["text"] = d > 0 ? Div(d) : "No winning tickets" });
            foreach (var w in ToteCore.Placings(r)[0]) Add("Win", $"#{w} {ToteCore.HorseName(r, w)}", c.Dividends.GetValueOrDefault(w.ToString()));
            // Place and forecast dividends are listed only for pools that took money.
            if (c.Place.Pool != 0) foreach (var n in c.Place.Placed) Add("Place", $"#{n} {ToteCore.HorseName(r, n)}", c.Place.Dividends.GetValueOrDefault(n.ToString()));
            if (c.Forecast.Pool != 0) foreach (var k in c.Forecast.Combos) Add("Forecast", k.Replace("-", " → "), c.Forecast.Dividends.GetValueOrDefault(k));
            o["dividends"] = divs;
        }
        if (staff)
        {
            o["tickets"] = c.Tickets; o["units"] = c.Units;
            o["winPool"] = c.Win.Pool; o["placePool"] = c.Place.Pool; o["forecastPool"] = c.Forecast.Pool;
            o["charity"] = c.CharityDeduction; o["charityTotal"] = c.CharityTotal; o["payoutsDue"] = c.PayoutsDue;
            o["carryOut"] = c.CarryOut; o["maxLiability"] = c.MaxLiability; o["resulted"] = c.Resulted;
        }
        return o;
    }

    /// <summary>Cash-up per till: float + cash sales − winnings paid is what the drawer should hold.</summary>
    private static JsonArray CashupRows(ToteState st)
    {
        var floats = (JsonObject)st.Cashup["floats"]!;
        var counted = (JsonObject)st.Cashup["counted"]!;
        // Tills are gathered from sellers, payers, floats and counts, with blanks dropped.
        // Distinct is case-sensitive, although the sort ignores case.
        var tills = st.Tickets.Select(t => t.Terminal).Concat(st.Tickets.Select(t => t.PaidBy))
            .Concat(floats.Select(k => k.Key)).Concat(counted.Select(k => k.Key))
            .Where(x => !string.IsNullOrEmpty(x)).Select(x => x!).Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase);
        var rows = new JsonArray();
        foreach (var till in tills)
        {
            // Voided tickets are left out of sales. Payouts count every ticket this till paid, by
            // PaidAt.
            var sold = st.Tickets.Where(t => t.Terminal == till && t.Status != "void").ToList();
            var fl = Js.Num(floats[till]);
            var cash = ToteCore.Round2(sold.Where(t => t.PayMethod != "card").Sum(t => t.Amount));
            var paid = ToteCore.Round2(st.Tickets.Where(t => t.PaidBy == till && t.PaidAt != null).Sum(t => t.PaidAmount));
            // For example, a float of 50 plus 120 cash sales less 30 paid out expects 140 in the
            // drawer. A count of 138 then shows a variance of −2.
            var expected = ToteCore.Round2(fl + cash - paid);
            var row = new JsonObject
            {
                ["terminal"] = till, ["float"] = fl, ["cashSales"] = cash,
                ["cardSales"] = ToteCore.Round2(sold.Where(t => t.PayMethod == "card").Sum(t => t.Amount)),
                ["paid"] = paid, ["expected"] = expected, ["counted"] = counted[till]?.DeepClone(),
            };
            // Variance appears only once a count has been entered for the till.
            if (counted[till] != null) row["variance"] = ToteCore.Round2(Js.Num(counted[till]) - expected);
            rows.Add(row);
        }
        return rows;
    }

    private static JsonObject SummaryView(ToteState st)
    {
        var s = ToteCore.Summary(st);
        return new JsonObject
        {
            ["receipts"] = s.Receipts, ["tickets"] = s.Tickets, ["cashSales"] = s.CashSales, ["cardSales"] = s.CardSales,
            ["charity"] = s.Charity, ["payoutsDue"] = s.PayoutsDue, ["paid"] = s.Paid, ["uncollected"] = s.Uncollected,
            ["pendingPools"] = s.PendingPools, ["voids"] = s.Voids, ["voidValue"] = s.VoidValue,
            ["ownerPrizes"] = s.OwnerPrizes, ["charityAfterPrizes"] = s.CharityAfterPrizes, ["cashInHand"] = s.CashInHand,
            ["byBet"] = Json.ToNode(s.ByBet),
            ["races"] = new JsonArray(s.Races.Select(x => (JsonNode)new JsonObject
            {
                ["label"] = ToteCore.RaceLabel(x.race), ["status"] = x.race.Abandoned ? "abandoned" : x.race.Status,
                ["pool"] = x.calc.Pool, ["charity"] = x.calc.Resulted ? x.calc.CharityTotal : 0,
            }).ToArray()),
            ["ownerPrizeList"] = new JsonArray(ToteCore.OwnerPrizes(st).SelectMany(p => p.Winners.Select(w => (JsonNode)new JsonObject
            {
                ["race"] = p.Race.Number, ["no"] = w.No, ["name"] = w.Name, ["owner"] = w.Owner, ["amount"] = w.Amount,
            })).ToArray()),
        };
    }

    private JsonObject StaffView(string role)
    {
        var st = Store.State();
        var sec = Store.Security();
        return new JsonObject
        {
            ["version"] = opt.Version, ["role"] = role, ["lan"] = opt.Lan, ["httpsOn"] = HttpsOn, ["now"] = Js.Now(),
            ["event"] = st.Event.DeepClone(), ["printer"] = st.Printer.DeepClone(), ["media"] = st.Media.DeepClone(),
            ["featuredRaceId"] = st.FeaturedRaceId,
            ["security"] = new JsonObject { ["managerSet"] = Js.ToText(sec["managerPin"]) != "", ["sellerSet"] = Js.ToText(sec["sellerPin"]) != "" },
            ["races"] = new JsonArray(st.Races.Select(r => (JsonNode)RaceView(r, st, true)).ToArray()),
            ["summary"] = SummaryView(st),
            ["cashup"] = CashupRows(st),
            ["uncollected"] = new JsonArray(ToteCore.UncollectedWinners(st).Select(u => (JsonNode)TicketView(u.Item1, st)).ToArray()),
            ["runnerOptions"] = Json.ToNode(ToteCore.RunnerOptions),
            ["profiles"] = Printer.Profiles.DeepClone(),
        };
    }

    private JsonObject PublicView()
    {
        var st = Store.State();
        var ev = new JsonObject();
        // Only these event keys reach guests and the TV; any other event setting stays staff-only.
        foreach (var k in new[] { "name", "venue", "date", "charityName", "ticker", "tvUpcomingText", "tvOpenText", "tvClosedText",
                                   "tvResultText", "tvShowOwners", "tvShowJackpot", "showLivePool", "showLiveOdds", "payoutDisplay" })
            ev[k] = st.Event[k]?.DeepClone();
        return new JsonObject
        {
            ["event"] = ev, ["featuredRaceId"] = st.FeaturedRaceId, ["now"] = Js.Now(),
            ["races"] = new JsonArray(st.Races.Select(r => (JsonNode)RaceView(r, st, false)).ToArray()),
        };
    }

    /// <summary>The guest ticket check: the code and its two check letters, as printed and in the QR.</summary>
    private JsonObject Check(string? code, string? check)
    {
        var st = Store.State();
        var t = Store.Ticket(code ?? "");
        // A wrong code and wrong check letters give the same 404, so the answer does not say which
        // of the two was wrong. The letters are trimmed and compared without case.
        if (t == null || !string.Equals(t.Check, (check ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            throw new UserError("No ticket has that code and check letters. Check both against the ticket.", 404);
        var race = st.Races.First(r => r.Id == t.RaceId);
        var pays = ToteCore.TicketPayout(t, st);
        // Order matters: void beats paid, paid beats waiting, and a resulted race that was
        // abandoned counts as a refund before won or lost.
        var status = t.Status == "void" ? "void" : t.PaidAt != null ? "paid" : race.Status != "resulted" ? "waiting"
            : race.Abandoned ? "refund" : pays > 0 ? "won" : "lost";
        return new JsonObject
        {
            ["code"] = t.Code, ["race"] = ToteCore.RaceLabel(race), ["selection"] = ToteCore.SelectionText(t, race),
            ["amount"] = t.Amount, ["status"] = status, ["pays"] = pays, ["paidAmount"] = t.PaidAmount,
        };
    }

    // ---------- sign-in ----------

    private bool Trusted(HttpContext ctx) =>
        opt.TrustLocal && ctx.Connection.RemoteIpAddress is { } ip && IPAddress.IsLoopback(ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip);

    /// <summary>
    /// Sessions live only in memory, so every sign-in is lost when the server restarts. A missing
    /// or unknown cookie gives the empty role.
    /// </summary>
    private string Role(HttpContext ctx) =>
        Trusted(ctx) ? "manager" : ctx.Request.Cookies.TryGetValue("tote_session", out var s) && sessions.TryGetValue(s, out var r) ? r : "";

    /// <summary>A set seller PIN guards selling and paying; a set manager PIN guards the rest. A blank PIN guards nothing.</summary>
    private bool Allowed(HttpContext ctx, string need)
    {
        // Sell needs the seller PIN; every other need uses the manager PIN. A seller asking for a
        // manager route passes only while the manager PIN is blank.
        if (need == "public") return true;
        var role = Role(ctx);
        if (role == "manager") return true;
        var pin = Js.ToText(Store.Security()[need == "sell" ? "sellerPin" : "managerPin"]);
        return pin == "" || (need == "sell" && role == "seller");
    }

    private JsonObject Login(HttpContext ctx, JsonObject body, string terminal)
    {
        var pin = Js.ToText(body["pin"]).Trim();
        var sec = Store.Security();
        // A blank PIN never signs in, even when both PINs are blank. The manager PIN is tried
        // first, so a PIN set for both roles signs in as manager.
        var role = pin == "" ? "" : pin == Js.ToText(sec["managerPin"]) ? "manager" : pin == Js.ToText(sec["sellerPin"]) ? "seller" : "";
        if (role == "")
        {
            Store.Audit("login.failed", "From " + ctx.Connection.RemoteIpAddress, terminal);
            throw new UserError("Wrong PIN.", 401);
        }
        // 24 random bytes give a 48-character hex token.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        sessions[token] = role;
        ctx.Response.Cookies.Append("tote_session", token, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict, Path = "/" });
        Store.Audit("login", role == "manager" ? "Manager" : "Seller", terminal);
        return new JsonObject { ["role"] = role };
    }

    // ---------- HTTP ----------

    private delegate Task<object?> Handler(HttpContext ctx, JsonObject body, string terminal);

    private void Api(string method, string pattern, string need, Handler fn) =>
        app!.MapMethods(pattern, new[] { method }, async (HttpContext ctx) =>
        {
            object? result;
            try
            {
                // Access is checked before the body is read, so a refused request never has its
                // body parsed.
                if (!Allowed(ctx, need))
                    throw new UserError(need == "sell" ? "Sign in with the seller or manager PIN." : "Sign in with the manager PIN.", 401);
                var text = method == "POST" ? await new StreamReader(ctx.Request.Body).ReadToEndAsync() : "";
                // A body that parses to anything but a JSON object is treated as empty. Text that
                // does not parse at all answers 400 below.
                var body = text.Trim() == "" ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
                // The till name comes from the X-Terminal header, URL-decoded, trimmed and cut to
                // 40 characters.
                var terminal = Uri.UnescapeDataString(ctx.Request.Headers["X-Terminal"].ToString()).Trim();
                result = await fn(ctx, body, terminal.Length > 40 ? terminal[..40] : terminal);
                if (method == "POST" && need != "public") Changed();   // a sign-in or a TV progress report changes nothing on screen
            }
            catch (UserError e) { ctx.Response.StatusCode = e.Status; result = new JsonObject { ["error"] = e.Message, ["login"] = e.Status == 401 }; }
            catch (System.Text.Json.JsonException) { ctx.Response.StatusCode = 400; result = new JsonObject { ["error"] = "That request is not valid JSON." }; }
            catch (Exception e)
            {
                Log?.Invoke($"{method} {ctx.Request.Path}: {e}");
                ctx.Response.StatusCode = 500;
                result = new JsonObject { ["error"] = e.Message };
            }
            // Nothing more can be written once the handler has started the response itself.
            if (ctx.Response.HasStarted) return;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            // A handler that returns null answers {"ok":true}.
            await ctx.Response.WriteAsync(result is JsonNode n ? n.ToJsonString(Json.Options) : Json.Stringify(result ?? new JsonObject { ["ok"] = true }));
        });

    private static Task<object?> Done(object? o = null) => Task.FromResult(o);

    private void Routes(WebApplication a)
    {
        // Screens, /display and /live are served only when the public folder exists; the API works
        // either way.
        if (Directory.Exists(publicDir))
        {
            var files = new PhysicalFileProvider(publicDir);
            a.UseDefaultFiles(new DefaultFilesOptions { FileProvider = files });
            a.UseStaticFiles(new StaticFileOptions { FileProvider = files });
            foreach (var (path, file) in new[] { ("/display", "display.html"), ("/live", "live.html") })
                a.MapGet(path, (HttpContext ctx) => { ctx.Response.ContentType = "text/html; charset=utf-8"; return ctx.Response.SendFileAsync(Path.Combine(publicDir, file)); });
        }
        a.MapGet("/media/{**file}", (HttpContext ctx, string file) =>
        {
            // The media folder is read from the current settings on every request. A file that
            // does not resolve answers 404.
            var full = MediaController.ResolveFile(media.Folder(Store.GetSetting("media") as JsonObject ?? new JsonObject()), file);
            if (full == null) { ctx.Response.StatusCode = 404; return Task.CompletedTask; }
            return MediaController.Stream(ctx, full);
        });
        a.MapGet("/api/events", Events);

        // guests and the TV
        Api("GET", "/api/public", "public", (_, _, _) => Done(PublicView()));
        Api("GET", "/api/check", "public", (ctx, _, _) => Done(Check(ctx.Request.Query["t"], ctx.Request.Query["c"])));
        Api("POST", "/api/login", "public", (ctx, body, t) => Done(Login(ctx, body, t)));
        Api("POST", "/api/media/report", "public", (_, body, _) => { media.Report(body); return Done(); });

        // selling and paying
        Api("GET", "/api/state", "sell", (ctx, _, _) => Done(StaffView(Role(ctx))));
        Api("POST", "/api/sell", "sell", Sell);
        Api("POST", "/api/sales/{txn}/void", "sell", (ctx, _, t) => Done(Store.VoidTransaction((string)ctx.Request.RouteValues["txn"]!, t)));
        Api("GET", "/api/tickets/{serial}", "sell", (ctx, _, _) =>
        {
            var st = Store.State();
            var t = Store.Ticket((string)ctx.Request.RouteValues["serial"]!) ?? throw new UserError("Ticket not found.", 404);
            var check = ctx.Request.Query["c"].ToString();
            if (check != "" && !string.Equals(check, t.Check, StringComparison.OrdinalIgnoreCase))
                throw new UserError($"The check letters don’t match ticket {t.Code}. Scan it again or type the code.", 400);
            return Done(TicketView(t, st));
        });
        Api("POST", "/api/tickets/{serial}/{action}", "sell", TicketAction);

        // running the event
        Api("POST", "/api/config", "manage", (_, body, t) =>
        {
            if (body["races"] is JsonArray races)
                foreach (var r in races.OfType<JsonObject>()) if (!Js.Truthy(r["id"])) r["id"] = ToteCore.Uid();
            Store.SaveConfig(body, t);
            return Done();
        });
        Api("POST", "/api/races/{id}/book", "manage", (ctx, body, _) =>
        {
            // Without a count in the body, the book is made for the race's current number of
            // runners.
            var n = body["count"] != null ? (int)Js.Num(body["count"]) : Store.Race((string)ctx.Request.RouteValues["id"]!).Runners.Count;
            return Done(new JsonObject { ["odds"] = Json.ToNode(ToteCore.GenerateBook(n, Store.State().EvNum("bookOverround"))) });
        });
        Api("POST", "/api/races/{id}/{action}", "manage", (ctx, body, t) =>
        {
            var id = (string)ctx.Request.RouteValues["id"]!;
            var action = (string)ctx.Request.RouteValues["action"]!;
            Store.RaceAction(id, action, body, t);
            var st = Store.State();
            // Auto-play is scheduled only when a race is resulted and auto-play is on.
            if (action == "result" && Js.Truthy(st.Media["autoPlay"]))
                media.ScheduleAuto(st.Media, Store.Race(id), Js.Num(st.Media["autoPlayDelay"]));
            return Done();
        });
        Api("POST", "/api/horse-names", "manage", (_, body, _) => Done(new JsonObject { ["names"] = Json.ToNode(HorseNames(body)) }));
        Api("POST", "/api/print/{job}", "manage", Print);
        Api("GET", "/api/printers", "manage", (_, _, _) =>
        {
            try
            {
                return Done(new JsonObject { ["printers"] = new JsonArray(Printer.ListWindowsPrinters().Select(p =>
                    (JsonNode)new JsonObject { ["name"] = p, ["ordinary"] = ToteCore.LooksOrdinaryPrinter(p) }).ToArray()) });
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            { return Done(new JsonObject { ["printers"] = new JsonArray(), ["error"] = "Windows printers can only be listed on Windows." }); }
        });
        Api("GET", "/api/media", "manage", (_, _, _) =>
        {
            var cfg = Store.State().Media;
            return Done(new JsonObject
            {
                ["folder"] = media.Folder(cfg), ["files"] = media.List(cfg), ["status"] = media.StatusSnapshot(),
                ["vlc"] = MediaController.FindVlc(Js.ToText(cfg["vlcPath"])),
            });
        });
        Api("POST", "/api/media/{cmd}", "manage", async (ctx, body, _) =>
        {
            var cfg = Store.State().Media;
            var cmd = (string)ctx.Request.RouteValues["cmd"]!;
            if (cmd == "play") await media.Play(cfg, Js.ToText(body["file"]), Js.Truthy(body["raceId"]) ? Js.ToText(body["raceId"]) : null);
            else if (cmd == "stop") await media.Stop();
            else if (cmd == "control") await media.Control(cfg, Js.ToText(body["cmd"]), body["value"]);
            else throw new UserError("Unknown media command.", 404);
            return media.StatusSnapshot();
        });
        Api("POST", "/api/cashup", "manage", (_, body, _) => { Store.SaveCashup(body); return Done(CashupRows(Store.State())); });
        Api("POST", "/api/security", "manage", (_, body, t) => { Store.SaveSecurity(body, t); return Done(); });

        // admin
        Api("GET", "/api/export", "manage", (ctx, _, t) =>
        {
            var full = ctx.Request.Query["full"] == "1";
            Store.Audit("export", full ? "Everything, with tickets" : "Settings and races", t);
            return Done(Store.ExportData(full));
        });
        Api("POST", "/api/import", "manage", (_, body, t) =>
        {
            // A restore point is taken before the import overwrites anything.
            Store.Backup(BackupDir, "before-import");
            Store.ImportData(body, t);
            return Done();
        });
        Api("POST", "/api/admin/{action}", "manage", (ctx, _, t) =>
        {
            var action = (string)ctx.Request.RouteValues["action"]!;
            Action<string> run = action switch
            {
                "clear" => Store.ClearTickets,
                "reset" => Store.ResetAll,
                "factory-reset" => Store.FactoryReset,
                _ => throw new UserError("Unknown action", 404),
            };
            // The switch has already thrown for an unknown action, so only recognised actions take
            // a backup. The backup is made before the action runs.
            Store.Backup(BackupDir, "before-" + action);
            run(t);
            return Done();
        });
        Api("GET", "/api/backups", "manage", (_, _, _) => Done(Backups()));
        Api("POST", "/api/backups", "manage", (_, _, _) => Done(new JsonObject { ["file"] = Path.GetFileName(Store.Backup(BackupDir, "manual")) }));
        Api("POST", "/api/backups/restore", "manage", (_, body, t) => Done(Restore(Js.ToText(body["name"]), t)));
        Api("GET", "/api/health", "manage", (_, _, _) => Done(new JsonObject
        {
            ["quickCheck"] = Store.QuickCheck(), ["orphanTickets"] = Store.OrphanTickets(), ["file"] = Store.File,
            ["size"] = new FileInfo(Store.File).Length, ["version"] = opt.Version,
        }));
        Api("GET", "/api/audit", "manage", (ctx, _, _) => Done(new JsonArray(Store.ListAudit(ctx.Request.Query["limit"].FirstOrDefault()).Select(e =>
        {
            e["label"] = ToteCore.AuditLabel(Js.ToText(e["action"]));
            return (JsonNode)e;
        }).ToArray())));
        Api("POST", "/api/audit/clear", "manage", (_, _, t) => Done(new JsonObject { ["removed"] = Store.ClearAudit(t) }));
    }

    /// <summary>Sells one slip; the server prints it unless the printer is in browser mode. A failed print answers
    /// with the tickets and the message, so the screen can offer to cancel the sale.</summary>
    private async Task<object?> Sell(HttpContext ctx, JsonObject body, string terminal)
    {
        var requestId = Js.IsString(body["requestId"]) ? (string)body["requestId"]! : null;
        var tickets = Store.IssueTickets(body["lines"], terminal, body["payMethod"], requestId, out var replayed);
        var st = PrintState();
        var res = new JsonObject
        {
            ["txn"] = tickets[0].Txn, ["replayed"] = replayed, ["total"] = ToteCore.Round2(tickets.Sum(t => t.Amount)),
            ["tickets"] = new JsonArray(tickets.Select(t => (JsonNode)TicketView(t, st)).ToArray()),
            ["browserPrint"] = st.Printer["mode"]?.ToString() == "browser",
        };
        // A replayed request returns the tickets already issued for that requestId without
        // printing them a second time.
        if (!replayed && !(bool)res["browserPrint"]!)
        {
            try { await printer.Tickets(st, tickets); }
            catch (Exception e) { res["printError"] = e.Message; Log?.Invoke("Print: " + e.Message); }
        }
        return res;
    }

    private async Task<object?> TicketAction(HttpContext ctx, JsonObject body, string terminal)
    {
        var serial = (string)ctx.Request.RouteValues["serial"]!;
        switch ((string)ctx.Request.RouteValues["action"]!)
        {
            case "pay": return new JsonObject { ["paid"] = Store.PayTicket(serial, terminal) };
            case "unpay": return new JsonObject { ["refunded"] = Store.UnpayTicket(serial, body["reason"], terminal) };
            case "void": Store.VoidTicket(serial, body["reason"], terminal); return null;
            case "reprint":
                // The reprint is marked before printing, so it stays recorded even if the print
                // then throws.
                var t = Store.MarkReprint(serial, terminal);
                var st = PrintState();
                var browser = st.Printer["mode"]?.ToString() == "browser";
                if (!browser) await printer.Tickets(st, new List<Ticket> { t }, reprint: true);
                return new JsonObject { ["ticket"] = TicketView(t, st), ["browserPrint"] = browser };
            default: throw new UserError("Unknown action", 404);
        }
    }

    private async Task<object?> Print(HttpContext ctx, JsonObject body, string terminal)
    {
        var st = PrintState();
        switch ((string)ctx.Request.RouteValues["job"]!)
        {
            case "test": await printer.Test(st); break;
            case "barcode": await printer.BarcodeTest(st); break;
            case "discovery": await printer.Discovery(st); break;
            case "race": await printer.RaceSummaryJob(st, st.Races.FirstOrDefault(r => r.Id == Js.ToText(body["raceId"])) ?? throw new UserError("Race not found", 404)); break;
            case "end": await printer.EndOfEventJob(st); break;
            case "cashup": await printer.CashUp(st, CashupRows(st)); break;
            default: throw new UserError("Unknown print job", 404);
        }
        return null;
    }

    /// <summary>Names for a race's runners: the event's own list first, then random ones, none already in use.</summary>
    private List<string> HorseNames(JsonObject body)
    {
        var used = new HashSet<string>((body["used"] as JsonArray ?? new JsonArray()).Select(x => Js.ToText(x)), StringComparer.OrdinalIgnoreCase);
        // The count is held between 0 and 40.
        var count = Math.Clamp((int)Js.Num(body["count"]), 0, 40);
        var list = Store.State().EvStr("horseNames").Split(new[] { '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var names = new List<string>();
        // Take and Where run lazily, so names added to used here are seen by later checks, and
        // repeats in the event's list are skipped.
        foreach (var n in list.Where(n => !used.Contains(n)).Take(count)) { names.Add(n); used.Add(n); }
        // Random names are added until the count is reached, and each one joins used so later ones
        // avoid it.
        while (names.Count < count) { var n = ToteCore.RandomHorseName(used); names.Add(n); used.Add(n); }
        return names;
    }

    // ---------- restore points ----------

    private JsonArray Backups() => new(!Directory.Exists(BackupDir) ? Array.Empty<JsonNode>() :
        new DirectoryInfo(BackupDir).GetFiles("*.sqlite").OrderByDescending(f => f.Name, StringComparer.Ordinal)
            .Select(f => (JsonNode)new JsonObject { ["name"] = f.Name, ["size"] = f.Length, ["at"] = f.LastWriteTimeUtc.ToString("o") }).ToArray());

    /// <summary>Checks the restore point, keeps a copy of the live file, then puts the restore point in its place.</summary>
    private JsonObject Restore(string name, string terminal)
    {
        // Only the file name part of the request is kept, so a restore point always comes from
        // BackupDir.
        var file = Path.Combine(BackupDir, Path.GetFileName(name));
        if (name == "" || !File.Exists(file)) throw new UserError("That restore point is not there any more.", 404);
        var bad = Store.Verify(file);
        if (bad != null) throw new UserError($"That restore point is damaged ({bad}), so nothing was changed.", 400);
        var live = Store.File;
        File.Copy(file, live + ".restore", true);   // taken first: the safety copy below may prune the oldest restore point
        var safety = Store.Backup(BackupDir, "before-restore");
        // The store must be closed before its file is replaced. Until the new Store is made below,
        // nothing may touch Store.
        Store.Close();
        // SQLite keeps recent writes of the closed database in these side files. Leaving them
        // would let it replay the old database's pages onto the restored file, so they go before
        // the move.
        foreach (var extra in new[] { live + "-wal", live + "-shm" }) File.Delete(extra);
        // The restore copy sits next to the live file, so this move replaces the database in one
        // step and overwrites it.
        File.Move(live + ".restore", live, true);
        Store = new Store(live);
        // The restore is written into the audit of the restored database.
        Store.Audit("admin.restore", Path.GetFileName(file), terminal);
        return new JsonObject { ["restored"] = Path.GetFileName(file), ["safetyCopy"] = Path.GetFileName(safety) };
    }
}
