/*
 * Tests the betting rules through Store and ToteCore directly, with no HTTP, on a SQLite file in a
 * temp folder. Each test class instance creates its own folder and store, and Dispose deletes
 * them. Helpers sell lines from till1 for cash, close then result a race, and work out a ticket's
 * payout from a fresh read of the ticket and the state. The numbers in the asserts follow from one
 * unit per pound, 20% taken for charity, and payouts per unit rounded down to the 10p.
 */
using System.Text.Json.Nodes;
using ToteFlow.Engine;
using Xunit;

namespace ToteFlow.Tests;

/// <summary>The engine's rules through Store and ToteCore, as the server calls them, on a temp database.</summary>
public sealed class StoreTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder and database.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("toteflow-test-").FullName;
    private readonly Store store;

    public StoreTests() => store = new Store(Path.Combine(dir, "tote.sqlite"));

    /// <summary>
    /// Failures while deleting the folder are ignored so cleanup never fails a test.
    /// </summary>
    public void Dispose() { store.Dispose(); try { Directory.Delete(dir, true); } catch { } }

    private Race Race(int n) => store.Races().First(r => r.Number == n);

    /// <summary>
    /// sel is null except for forecasts, where it gives the predicted finishing order.
    /// </summary>
    private static JsonObject Line(Race r, int horse, int units, string bet = "win", int[]? sel = null) => new()
    {
        ["raceId"] = r.Id, ["horse"] = horse, ["units"] = units, ["bet"] = bet,
        ["sel"] = sel == null ? null : new JsonArray(sel.Select(x => (JsonNode?)x).ToArray()),
    };

    private List<Ticket> Sell(params JsonObject[] lines) => store.IssueTickets(new JsonArray(lines), "till1", "cash");

    private void Event(JsonObject ev) => store.SaveConfig(new JsonObject { ["event"] = ev }, "test");

    /// <summary>
    /// The race is closed before the result is entered, which is the order the result action needs.
    /// </summary>
    private void Result(Race r, params int[][] placings)
    {
        store.RaceAction(r.Id, "close", new JsonObject(), "test");
        store.RaceAction(r.Id, "result", new JsonObject { ["placings"] = JsonNode.Parse(Json.Stringify(placings)) }, "test");
    }

    /// <summary>
    /// Re-reads the ticket and the whole state, so payments, voids and settings changes made after
    /// the sale are taken into account.
    /// </summary>
    private double Pays(Ticket t) => ToteCore.TicketPayout(store.Ticket(t.Serial)!, store.State());

    /// <summary>Makes race 1 a fixed-odds race with the given prices.</summary>
    private void MakeFixed(params string[] odds)
    {
        // Round-trips the races through JSON so the save gets the full race list with only race
        // 1's mode and first runners' odds changed.
        var races = (JsonArray)Json.ToNode(store.Races())!;
        races[0]!["mode"] = "fixed";
        for (var i = 0; i < odds.Length; i++) races[0]!["runners"]![i]!["odds"] = odds[i];
        store.SaveConfig(new JsonObject { ["races"] = races }, "test");
    }

    [Fact]
    public void A_slip_sold_again_with_the_same_request_id_is_handed_back_not_sold_twice()
    {
        var r = Race(1);
        var lines = new JsonArray(Line(r, 1, 2), Line(r, 3, 1));
        var first = store.IssueTickets(lines, "till1", "card", "abcdef123456", out var replayed1);
        // The same request id on the same till returns the first sale's tickets with replayed set,
        // so only 2 tickets exist afterwards.
        var again = store.IssueTickets(lines.DeepClone(), "till1", "card", "abcdef123456", out var replayed2);
        Assert.False(replayed1);
        Assert.True(replayed2);
        Assert.Equal(first.Select(t => t.Serial), again.Select(t => t.Serial));
        Assert.Equal(2, store.Tickets().Count);
        Assert.All(first, t => Assert.Equal("card", t.PayMethod));
    }

    [Fact]
    public void A_tote_race_pays_win_place_and_forecast_dividends()
    {
        Event(new JsonObject { ["betPlace"] = true, ["betForecast"] = true });
        var r = Race(1);
        // Pools: win 10, place 2 + 2 + 6 = 10, forecast 2 + 3 = 5. The charity take is 20% of 25 =
        // 5.0.
        var t = Sell(Line(r, 1, 4), Line(r, 2, 6), Line(r, 1, 2, "place"), Line(r, 3, 2, "place"), Line(r, 5, 6, "place"),
            Line(r, 1, 2, "forecast", new[] { 1, 2 }), Line(r, 1, 3, "forecast", new[] { 2, 1 }));
        Result(r, new[] { 1 }, new[] { 2 }, new[] { 3 });
        var st = store.State();
        var c = ToteCore.ComputeRace(st.Races[0], st);
        // win: 10 in, 20% to charity, 8 net shared by the 4 units on #1
        Assert.Equal(2.0, c.Win.Dividends["1"]);
        Assert.Equal(2.0, c.Place.Dividends["1"]);
        Assert.Equal(2.0, c.Place.Dividends["3"]);
        Assert.Equal(0, c.Place.Dividends["2"]);
        Assert.Equal(2.0, c.Forecast.Dividends["1-2"]);
        // Pays 4 × 2.00 = 8 for the winner and 2 × 2.00 = 4 for each winning place or forecast
        // line. #2 has no place units and #5 did not place, and the 2-1 forecast loses.
        Assert.Equal(new[] { 8.0, 0, 4, 4, 0, 4, 0 }, t.Select(Pays));
        Assert.Equal(5.0, c.CharityDeduction);
    }

    [Fact]
    public void A_dead_heat_shares_the_win_pool_between_the_joint_winners()
    {
        var r = Race(1);
        var t = Sell(Line(r, 1, 4), Line(r, 2, 6), Line(r, 3, 10));
        Result(r, new[] { 1, 2 });
        // 20 units in leaves 16 net. The 10 staked on the two winners come back and the other 6 is
        // halved: #1 gets 4 + 3 = 7 over 4 units, 1.75, which floors to 1.70 and pays 6.8; #2 gets
        // 6 + 3 = 9 over 6 units, 1.50 a unit, paying 9.0.
        Assert.Equal(new[] { 6.8, 9.0, 0 }, t.Select(Pays));
    }

    [Fact]
    public void An_unbacked_winner_goes_to_charity_or_rolls_into_the_next_race()
    {
        var r = Race(1);
        Sell(Line(r, 1, 10));
        Result(r, new[] { 8 });
        var st = store.State();
        // No one backed #8, so the whole 10 goes to charity by default.
        Assert.Equal(10.0, ToteCore.ComputeRace(st.Races[0], st).CharityTotal);

        Event(new JsonObject { ["unwon"] = "rollover" });
        st = store.State();
        // With rollover, only the 20% take of 2 goes to charity, and the remaining 8 becomes race
        // 2's carry-in and its whole net win pool.
        Assert.Equal(2.0, ToteCore.ComputeRace(st.Races[0], st).CharityTotal);
        var next = ToteCore.ComputeRace(st.Races[1], st);
        Assert.Equal(8.0, next.CarryIn);
        Assert.Equal(8.0, next.Win.Net);
    }

    [Fact]
    public void A_fixed_odds_race_locks_the_price_caps_liability_and_splits_a_dead_heat()
    {
        MakeFixed("5/1", "2/1");
        // 2 units at 5/1 can cost 12. Re-priced at 10/1, another 2 units would add 22, and 34 goes
        // over the 30 cap, so that sale is refused, while the first ticket keeps 5/1.
        Event(new JsonObject { ["maxLiability"] = 30 });
        var r = Race(1);
        var t = Sell(Line(r, 1, 2))[0];
        Assert.Equal("5/1", t.Odds);
        MakeFixed("10/1", "2/1");
        var e = Assert.Throws<UserError>(() => Sell(Line(r, 1, 2)));
        Assert.Contains("most we could pay out", e.Message);
        // A place bet on this fixed-odds race is also refused.
        Assert.Throws<UserError>(() => Sell(Line(r, 1, 1, "place")));
        Result(r, new[] { 1, 2 });
        Assert.Equal(6.0, Pays(t));   // 2 at 5/1 returns 12, halved by the dead heat
    }

    [Fact]
    public void A_ticket_is_paid_once_and_a_payment_can_be_undone()
    {
        var r = Race(1);
        var t = Sell(Line(r, 1, 3), Line(r, 2, 1));
        Result(r, new[] { 1 });
        var serial = t[0].Serial.ToString();
        Assert.Equal(3.0, store.PayTicket(serial, "till1"));   // 3.20 net over 3 units floors to 1.00 a unit
        Assert.Contains("already paid", Assert.Throws<UserError>(() => store.PayTicket(serial, "till1")).Message);
        // The losing ticket on #2 cannot be paid.
        Assert.Throws<UserError>(() => store.PayTicket(t[1].Serial.ToString(), "till1"));
        Assert.Equal(3.0, store.UnpayTicket(serial, "misread", "till1"));
        Assert.Null(store.Ticket(serial)!.PaidAt);
        Assert.Equal(3.0, store.PayTicket(serial, "till1"));
        // Undoing the result is refused here, with a payment on record again after the unpay and
        // repay.
        Assert.Throws<UserError>(() => store.RaceAction(r.Id, "undo", new JsonObject(), "test"));
    }

    [Fact]
    public void A_result_needs_a_second_for_forecasts_and_the_places_for_place_bets()
    {
        Event(new JsonObject { ["betPlace"] = true, ["betForecast"] = true });
        var r = Race(1);
        Sell(Line(r, 1, 1, "forecast", new[] { 1, 2 }));
        store.RaceAction(r.Id, "close", new JsonObject(), "test");
        var body = new JsonObject { ["placings"] = new JsonArray(new JsonArray(1)) };
        // A forecast was sold, so a result with only a winner is refused with a message asking for
        // the 2nd.
        Assert.Contains("2nd", Assert.Throws<UserError>(() => store.RaceAction(r.Id, "result", body, "test")).Message);

        var r2 = Race(2);
        Sell(Line(r2, 1, 1, "place"));
        store.RaceAction(r2.Id, "close", new JsonObject(), "test");
        var two = new JsonObject { ["placings"] = JsonNode.Parse("[[1],[2]]") };
        // Place bets need the first three finishers, so two placings are refused and three are
        // accepted.
        Assert.Contains("first 3 finishers", Assert.Throws<UserError>(() => store.RaceAction(r2.Id, "result", two, "test")).Message);
        store.RaceAction(r2.Id, "result", new JsonObject { ["placings"] = JsonNode.Parse("[[1],[2],[3]]") }, "test");
        Assert.Equal("resulted", Race(2).Status);
    }

    [Fact]
    public void A_race_with_tickets_cannot_be_deleted_from_the_setup()
    {
        Sell(Line(Race(2), 1, 1));
        var races = (JsonArray)Json.ToNode(store.Races())!;
        // Removing race 2, which has a ticket, is refused. The DeepClone keeps the local array
        // usable for the next step.
        races.RemoveAt(1);
        var e = Assert.Throws<UserError>(() => store.SaveConfig(new JsonObject { ["races"] = races.DeepClone() }, "test"));
        Assert.Equal("Race 2 has tickets and cannot be deleted.", e.Message);
        // Now race 1, which has no tickets, is dropped and race 2 is put back at the front,
        // leaving 7 of the default 8 races.
        races.RemoveAt(0);
        races.Insert(0, Json.ToNode(Race(2)));
        store.SaveConfig(new JsonObject { ["races"] = races }, "test");
        Assert.Equal(7, store.Races().Count);
    }

    [Fact]
    public void An_export_imports_back_and_a_short_settings_file_imports_with_defaults()
    {
        Event(new JsonObject { ["name"] = "Spring Gala", ["venue"] = "Town Hall" });
        var r = Race(1);
        Sell(Line(r, 4, 2));
        var full = store.ExportData(true);
        // Reset clears the event before the import, so the name and the single ticket can only
        // have come from the export.
        store.ResetAll("test");
        store.ImportData(JsonNode.Parse(full.ToJsonString()), "test");
        Assert.Equal("Spring Gala", store.EventSettings()["name"]!.GetValue<string>());
        Assert.Equal(4, Assert.Single(store.Tickets()).Horse);

        // A short file lists one race with only runner names. The price defaults to 1.0, and
        // existing tickets are not kept.
        store.ImportData(JsonNode.Parse("""{"event":{"name":"Gala"},"races":[{"runners":[{"name":"A"},{"name":"B"}]}]}"""), "test");
        var only = Assert.Single(store.Races());
        Assert.Equal(new[] { "A", "B" }, only.Runners.Select(x => x.Name));
        Assert.Equal(1.0, only.Price);
        Assert.Empty(store.Tickets());
    }

    [Fact]
    public void The_summary_adds_up_sales_charity_payouts_and_voids()
    {
        var r = Race(1);
        // Race 1 sells 3 + 1 cash units on till1 and 6 card units on till2. The 1-unit ticket is
        // then voided.
        var t = Sell(Line(r, 1, 3), Line(r, 2, 1));
        store.IssueTickets(new JsonArray(Line(r, 2, 6)), "till2", "card");
        store.VoidTicket(t[1].Serial.ToString(), "mistake", "till1");
        Result(r, new[] { 1 });
        store.PayTicket(t[0].Serial.ToString(), "till1");
        var s = ToteCore.Summary(store.State());
        Assert.Equal(9.0, s.Receipts);
        Assert.Equal(3.0, s.CashSales);
        Assert.Equal(6.0, s.CardSales);
        Assert.Equal(1, s.Voids);
        // Receipts 9 exclude the void. The 20% take of 9 is 1.8, which leaves 7.2 for the 3 units
        // on #1.
        Assert.Equal(1.8, s.Charity);
        Assert.Equal(7.2, s.PayoutsDue);   // 7.20 net / 3 units = 2.40 a unit
        Assert.Equal(7.2, s.Paid);
        Assert.Equal(0, s.Uncollected);
        // Cash in hand is 3 in cash sales less 7.2 paid out, giving -4.2, because card takings are
        // left out.
        Assert.Equal(-4.2, s.CashInHand);
    }
}
