/*
 * Handles the arithmetic and wording for a race-day tote, from horse names, audit labels and odds
 * text to pool dividends, payouts and event totals. ComputeRace is the hub: it splits a race's
 * live tickets into win, place and forecast pools, takes the charity share, shares each net pool
 * among the winners through SharePool, and caches the result in st.Cache under the race id.
 * Fixed-odds races go through ComputeFixed instead. Carry-over links races in number order,
 * because CarryInto asks ComputeRace about the previous race. TicketPayout, Summary and
 * UncollectedWinners all read these cached results, so Invalidate must run after any change to
 * races, tickets or the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ToteFlow.Engine {
public static class ToteCore {
  /// <summary>
  /// Two of these characters, picked at random, make each ticket check code in MakeCheck, giving 18
  /// × 18 = 324 possible codes.
  /// </summary>
  private const string CheckChars = "ACDEFHJKMNPRTUVWXY";

  /// <summary>
  /// One shared generator serves names, ids, check codes and the default odds book.
  /// </summary>
  private static readonly Random Rng = Random.Shared;

  /// <summary>
  /// Each list holds 24 words, so there are 576 possible two-word names.
  /// </summary>
  private static readonly string[] HorseWordsA = {
    "Lucky", "Midnight", "Golden", "Silver", "Thunder", "Dancing", "Wild", "Royal", "Cheeky", "Brave", "Rapid", "Rusty",
    "Velvet", "Crimson", "Misty", "Jolly", "Flying", "Sneaky", "Dizzy", "Mighty", "Black", "Lady", "Captain", "Sir",
  };
  private static readonly string[] HorseWordsB = {
    "Flow", "Spade", "Lightning", "Biscuit", "Duchess", "Rocket", "Pudding", "Comet", "Gambler", "Whisper", "Jackpot", "Dealer",
    "Hooves", "Trifle", "Banjo", "Crumpet", "Rascal", "Nugget", "Tornado", "Pickle", "Maverick", "Shuffle", "Dazzler", "Echo",
  };

  /// <summary>
  /// Tries up to 50 random pairs and returns the first one not in used; a null set accepts the
  /// first pair.
  /// </summary>
  public static string RandomHorseName(ISet<string> used = null) {
    for (int i = 0; i < 50; i++) {
      var name = HorseWordsA[Rng.Next(HorseWordsA.Length)] + " " + HorseWordsB[Rng.Next(HorseWordsB.Length)];
      if (used == null || !used.Contains(name)) return name;
    }
    // After 50 misses it falls back to "Runner " plus a number from 0 to 999, and that name is not
    // checked against used.
    return "Runner " + Rng.Next(1000);
  }

  /// <summary>
  /// A null name is tested as an empty string against the case-insensitive OrdinaryPrinter pattern.
  /// </summary>
  public static bool LooksOrdinaryPrinter(string name) => OrdinaryPrinter.IsMatch(name ?? "");

  // ---------------------------------------------------------------
  // Audit labels — unknown actions fall through as their own text
  // ---------------------------------------------------------------
  private static readonly Dictionary<string, string> AuditLabels = new() {
    ["sale"] = "Sale", ["sale.failed"] = "Sale refused", ["sale.retry"] = "Sale confirmed again",
    ["backup.failed"] = "Backup problem", ["owner.paid"] = "Horse paid for", ["owner.unpaid"] = "Horse payment undone",
    ["raffle.draw"] = "Raffle draw", ["raffle.undo"] = "Raffle draw undone", ["raffle.reset"] = "Raffle reset",
    ["sponsor.add"] = "Sponsor logo added", ["sponsor.delete"] = "Sponsor logo removed",
    ["void"] = "Ticket voided", ["void.sale"] = "Sale cancelled", ["pay"] = "Paid out", ["pay.undo"] = "Payment undone",
    ["reprint"] = "Reprint", ["odds"] = "Prices changed",
    ["race.open"] = "Tote opened", ["race.close"] = "Tote closed", ["race.reopen"] = "Tote reopened",
    ["race.countdown"] = "Countdown", ["race.result"] = "Result", ["race.abandon"] = "Race abandoned",
    ["race.undo"] = "Result undone", ["race.add"] = "Race added", ["race.delete"] = "Race deleted",
    ["race.charity"] = "Charity share changed", ["security"] = "Staff PINs", ["login"] = "Signed in",
    ["staff.link"] = "Sign-in code shown", ["login.failed"] = "Wrong PIN", ["export"] = "Saved to file",
    ["admin.import"] = "Imported", ["admin.clear"] = "Tickets cleared", ["admin.reset"] = "Reset everything",
    ["admin.factory-reset"] = "Factory reset", ["admin.restore"] = "Backup restored",
    ["admin.backups-deleted"] = "Restore points deleted", ["event.new"] = "New event started",
    ["autocopy"] = "Automatic copy", ["template.save"] = "Template saved", ["template.delete"] = "Template deleted",
    ["server.error"] = "Server problem", ["admin.audit-clear"] = "Activity log cleared",
  };

  /// <summary>
  /// The lookup is case-sensitive; an unknown action comes back as its own text, and null gives an
  /// empty string.
  /// </summary>
  public static string AuditLabel(string action) =>
    action is not null && AuditLabels.TryGetValue(action, out var lbl) ? lbl : action ?? "";

  // Eight random base36 characters followed by the last four of the clock.
  public static string Uid() {
    var chars = new char[8];
    for (var i = 0; i < 8; i++) chars[i] = "0123456789abcdefghijklmnopqrstuvwxyz"[Rng.Next(36)];
    var time = Js.Base36(Js.Now());
    // Math.Min keeps Substring in range, so a clock string shorter than four characters is
    // appended whole.
    return new string(chars) + time.Substring(time.Length - Math.Min(4, time.Length));
  }

  // ---------------------------------------------------------------
  // Shared factories
  // ---------------------------------------------------------------
  public static Race MakeRace(int number, int runnerCount, double price) {
    // Runners are numbered 1 to runnerCount; a count of zero or less gives a race with no runners.
    var race = new Race { Id = Uid(), Number = number, Price = price };
    for (int i = 1; i <= runnerCount; i++) race.Runners.Add(new Runner { No = i });
    return race;
  }

  public static readonly int[] RunnerOptions = { 6, 8, 10, 12, 20 };

  // ---------------------------------------------------------------
  // Money arithmetic
  // ---------------------------------------------------------------
  public static double Round2(double n) => Js.Round(n * 100) / 100.0;

  /// <summary>
  /// Floors n down to a multiple of step, working with both values scaled to hundredths. A step
  /// that is zero, negative or NaN falls back to Round2.
  /// </summary>
  public static double FloorTo(double n, double step) {
    if (!(step > 0) || double.IsNaN(step)) return Round2(n);
    var a = Js.Round(n * 1e6) / 10000.0;
    var c = Js.Round(step * 100.0);
    // The 1e-9 stops a quotient that should land exactly on a step from dropping one step through
    // floating-point error.
    return Math.Floor(a / c + 1e-9) * c / 100.0;
  }

  // ---------------------------------------------------------------
  // Odds and dividends
  //
  // formatDividend defaults to the fractional readout; the "payout"
  // mode shows the money figure and "decimal" the return per unit.
  // ---------------------------------------------------------------
  public static string Money(double n) {
    // NaN shows as zero. A negative amount puts the minus sign before the pound sign and formats
    // the absolute value.
    var v = double.IsNaN(n) ? 0.0 : n;
    return (v < 0 ? "-£" : "£") + Js.ToFixed(Math.Abs(v), 2);
  }

  /// <summary>
  /// Matches common home and office printer families plus PDF, XPS, OneNote and fax writers
  /// anywhere in the name, so "pdf" alone catches any name containing it.
  /// </summary>
  private static readonly Regex OrdinaryPrinter = new("deskjet|laserjet|officejet|envy|photosmart|smart ?tank|pixma|ecotank|workforce|expression|imageclass|i-sensys|mfc-|dcp-|hl-|print to pdf|pdf|onenote|xps|fax|inkjet|laser", RegexOptions.IgnoreCase);

  private static readonly Regex EvensRe = new(@"^(evens|evs|even|ev|1/1|1-1)$");
  /// <summary>
  /// Allows "-" as well as "/" between the numbers, with optional spaces, so "7-2" and "7 / 2" both
  /// parse.
  /// </summary>
  private static readonly Regex FracRe  = new(@"^([0-9]{1,4})\s*[/-]\s*([0-9]{1,4})$");
  /// <summary>
  /// Only digits and an optional dot are accepted, so a decimal price can never be negative here.
  /// </summary>
  private static readonly Regex DecRe   = new(@"^([0-9]{1,4}(?:\.[0-9]{1,3})?)$");
  private static readonly Regex TrailZeros = new(@"\.?0+$");

  /// <summary>
  /// The ladder is in strictly rising order of value, from 1/10 to 1000/1. SnapFraction's "down"
  /// mode depends on this, because it stops at the first step above the target.
  /// </summary>
  public static readonly int[][] Fractions = {
    new[]{1,10}, new[]{1,8}, new[]{1,6}, new[]{1,5}, new[]{1,4}, new[]{2,7}, new[]{1,3},
    new[]{2,5}, new[]{4,9}, new[]{1,2}, new[]{8,15}, new[]{4,7}, new[]{8,13}, new[]{4,6},
    new[]{8,11}, new[]{4,5}, new[]{5,6}, new[]{10,11}, new[]{1,1}, new[]{11,10}, new[]{6,5},
    new[]{5,4}, new[]{11,8}, new[]{6,4}, new[]{13,8}, new[]{7,4}, new[]{15,8}, new[]{2,1},
    new[]{9,4}, new[]{5,2}, new[]{11,4}, new[]{3,1}, new[]{10,3}, new[]{7,2}, new[]{4,1},
    new[]{9,2}, new[]{5,1}, new[]{11,2}, new[]{6,1}, new[]{13,2}, new[]{7,1}, new[]{15,2},
    new[]{8,1}, new[]{17,2}, new[]{9,1}, new[]{10,1}, new[]{11,1}, new[]{12,1}, new[]{14,1},
    new[]{16,1}, new[]{18,1}, new[]{20,1}, new[]{22,1}, new[]{25,1}, new[]{28,1}, new[]{33,1},
    new[]{40,1}, new[]{50,1}, new[]{66,1}, new[]{80,1}, new[]{100,1}, new[]{150,1}, new[]{200,1},
    new[]{250,1}, new[]{500,1}, new[]{1000,1},
  };

  private static string FracText(double n, double d) =>
    n == 1 && d == 1 ? "Evens" : $"{Js.Str(n)}/{Js.Str(d)}";

  /// <summary>
  /// In "nearest" mode the error is the absolute log of the ratio, so closeness is measured as a
  /// proportion. For example, r = 1.4 picks 11/8 (about 1.8% off) over 6/4 (about 6.9% off).
  /// </summary>
  public static int[] SnapFraction(double r, string rounding) {
    if (rounding == "nearest") {
      var best = Fractions[0];
      var bestErr = double.PositiveInfinity;
      foreach (var f in Fractions) {
        var err = Math.Abs(Math.Log((double)f[0] / f[1] / r));
        if (err < bestErr) { bestErr = err; best = f; }
      }
      return best;
    }
    // Any other rounding picks the highest ladder step not above r, for example 11/8 for 1.4. An r
    // below 1/10 leaves pick null, so callers must handle null.
    int[] pick = null;
    foreach (var f in Fractions) {
      if ((double)f[0] / f[1] <= r + 1e-9) pick = f;
      else break;
    }
    return pick;
  }

  public static string FractionalOdds(double dividend, double unitPrice, string rounding) {
    if (!(dividend > 0) || !(unitPrice > 0)) return "—";
    // r is the profit per unit staked. For example, a 3.50 dividend on a 1.00 unit gives r = 2.5,
    // which shows as 5/2.
    var r = (dividend - unitPrice) / unitPrice;
    if (Math.Abs(r) < 1e-9) return "Stake back";
    // Below 1/10 no ladder step fits when rounding down, so the money amount is shown instead, for
    // example "Pays" with Money(1.05) for r = 0.05.
    if (r < 0.1 && rounding != "nearest") return "Pays " + Money(dividend);
    // Clamping to 0.01 keeps the log in "nearest" mode defined when the dividend is below the unit
    // price.
    var f = SnapFraction(Math.Max(r, 0.01), rounding);
    return f != null ? FracText(f[0], f[1]) : "Pays " + Money(dividend);
  }

  /// <summary>
  /// Any mode other than "payout" or "decimal" falls through to the fractional readout.
  /// </summary>
  public static string FormatDividend(double dividend, double unitPrice, string mode, string rounding) {
    if (!(dividend > 0)) return "—";
    if (mode == "payout")  return Money(dividend);
    if (mode == "decimal") return Js.ToFixed(dividend / unitPrice, 2);
    return FractionalOdds(dividend, unitPrice, rounding);
  }

  /// <summary>
  /// Returns 1 instead of 0 when both inputs are zero, so the divisions in ParseOdds never divide
  /// by zero.
  /// </summary>
  private static double Gcd(double a, double b) { while (b != 0) { var t = b; b = a % b; a = t; } return a != 0 ? a : 1; }

  public static OddsInfo ParseOdds(string s) {
    s = (s ?? "").Trim().ToLowerInvariant();
    if (s.Length == 0) return null;
    // Finds the ladder step whose value equals v within 1e-9, so equivalent fractions show in
    // ladder form: "3/2" becomes 6/4 and "6/9" becomes 4/6.
    int[] Ladder(double v) => Fractions.FirstOrDefault(r => Math.Abs((double)r[0] / r[1] - v) < 1e-9);
    if (EvensRe.IsMatch(s)) return new OddsInfo { N = 1, D = 1, Value = 1, Text = "Evens" };
    var m = FracRe.Match(s);
    if (m.Success) {
      double n = double.Parse(m.Groups[1].Value), d = double.Parse(m.Groups[2].Value);
      if (!(n > 0) || !(d > 0)) return null;
      var f = Ladder(n / d);
      return f != null
        ? new OddsInfo { N = f[0], D = f[1], Value = n / d, Text = FracText(f[0], f[1]) }
        : new OddsInfo { N = n / Gcd(n, d), D = d / Gcd(n, d), Value = n / d, Text = FracText(n / Gcd(n, d), d / Gcd(n, d)) };
    }
    m = DecRe.Match(s);
    if (m.Success) {
      double dec = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
      // A decimal price includes the stake, so it must be above 1. The fractional value is dec −
      // 1, so "2.5" gives 1.5, which matches 6/4.
      if (!(dec > 1)) return null;
      double v = dec - 1;
      var f = Ladder(v);
      if (f != null) return new OddsInfo { N = f[0], D = f[1], Value = v, Text = FracText(f[0], f[1]) };
      double bestN = Js.Round(v), bestD = 1.0, bestErr = double.PositiveInfinity;
      // Off the ladder, tries denominators 1 to 20 and keeps the closest fraction. A tie needs a
      // strictly smaller error to win, so the smaller denominator stays.
      for (int d = 1; d <= 20; d++) {
        double n = Js.Round(v * d), e = Math.Abs(n / d - v);
        if (n > 0 && e < bestErr - 1e-12) { bestErr = e; bestN = n; bestD = d; }
      }
      var g = Gcd(bestN, bestD);
      return new OddsInfo {
        N = bestN / g, D = bestD / g, Value = v,
        Text = Math.Abs(bestN / bestD - v) < 0.005 ? FracText(bestN / g, bestD / g) : TrailZeros.Replace(Js.ToFixed(v, 2), "", 1) + "/1",
      };
    }
    return null;
  }

  /// <summary>
  /// Turns stored odds text into display text: "decimal" adds the stake back, and "payout"
  /// multiplies by the unit price. For example, "6/4" at a price of 2 pays 2 × 2.5 = 5.
  /// </summary>
  public static string FormatFixed(string oddsText, double unitPrice, string mode) {
    var o = ParseOdds(oddsText);
    if (o == null) return "—";
    if (mode == "decimal") return Js.ToFixed(o.Value + 1, 2);
    if (mode == "payout")  return Money(unitPrice * (o.Value + 1));
    return o.Text;
  }

  // A random book of fixed odds for n runners, scaled to the overround.
  public static List<string> GenerateBook(int n, double overround, Func<double> rnd = null) {
    rnd ??= Rng.NextDouble;
    var weights = new List<double>();
    // The 0.08 offset keeps every weight above zero, and the 1.6 power spreads the field into
    // clear favourites and outsiders.
    for (int i = 0; i < n; i++) weights.Add(Math.Pow(rnd() + 0.08, 1.6));
    double tot = weights.Sum();
    // A missing, zero, negative or NaN overround becomes 1.2, and any other value is clamped to
    // 1–2.
    double ov = Math.Max(1, Math.Min(2, overround > 0 ? overround : 1.2));
    return weights.Select(w => {
      // share is the runner's implied chance scaled by the overround, capped at 0.9 so the
      // shortest price cannot go below about 1/9.
      double share = Math.Min(0.9, w / tot * ov);
      // The 0.1 floor means rounding down always finds at least 1/10, so f is never null. For
      // example, four equal weights at 1.2 give a share of 0.3, then 2.33, which snaps to 9/4.
      var f = SnapFraction(Math.Max(1 / share - 1, 0.1), "down");
      return FracText(f[0], f[1]);
    }).ToList();
  }

  // ---------------------------------------------------------------
  // The podium: stored placings, else the winners list as first place
  // ---------------------------------------------------------------
  public static List<List<int>> Placings(Race race) {
    // Stored placings are returned as the race's own list, not a copy. The winners fallback is a
    // fresh list.
    if (race.Placings != null && race.Placings.Count > 0) return race.Placings;
    if (race.Winners != null && race.Winners.Count > 0) return new List<List<int>> { race.Winners.ToList() };
    return new List<List<int>>();
  }

  // ---------------------------------------------------------------
  // How many places pay: the event's placeTerms when it is 2 or 3,
  // else derived from the size of the field.
  // ---------------------------------------------------------------
  public static int PlaceCount(Race race, JsonObject ev) {
    double terms = Js.Num(ev?["placeTerms"]);
    // A missing placeTerms is forced to NaN so it can never count as 2 or 3, whatever the
    // conversion returns.
    if (ev?["placeTerms"] == null) terms = double.NaN;
    if (terms == 2 || terms == 3) return (int)terms;
    int n = race.Runners.Count;
    // Without valid terms: five to seven runners pay two places, eight or more pay three, and four
    // or fewer pay only the winner.
    return n > 4 ? (n > 7 ? 3 : 2) : 1;
  }

  public static List<int> PlacedHorses(Race race, JsonObject ev) {
    int need = PlaceCount(race, ev);
    var placed = new List<int>();
    // Whole placing groups are added until the count is reached, so a dead heat can go over it.
    // With a need of 2 and placings [[3],[5,7]], the result is [3,5,7].
    foreach (var group in Placings(race)) { if (placed.Count >= need) break; placed.AddRange(group); }
    return placed;
  }

  // ---------------------------------------------------------------
  // Forecast combos — every ordering of a dead heat for first, else
  // the winner with each horse placed second.
  // ---------------------------------------------------------------
  public static List<string> ForecastCombos(Race race) {
    var p = Placings(race);
    var firstPlaced = p.Count > 0 ? p[0] : new List<int>();
    if (firstPlaced.Count >= 2) {
      var list = new List<string>();
      // A dead heat for first between 2 and 5 gives "2-5" and "5-2"; a horse is never paired with
      // itself.
      foreach (int a in firstPlaced) foreach (int b in firstPlaced) if (a != b) list.Add(a + "-" + b);
      return list;
    }
    if (firstPlaced.Count == 1)
      return (p.Count > 1 ? p[1] : new List<int>()).Select(second => firstPlaced[0] + "-" + second).ToList();
    return new List<string>();
  }

  /// <summary>
  /// A ticket without exactly two selections keys as its horse plus "-0", for example "3-0".
  /// </summary>
  public static string ComboKey(Ticket t) =>
    t.Sel != null && t.Sel.Count == 2 ? t.Sel[0] + "-" + t.Sel[1] : t.Horse + "-0";

  /// <summary>
  /// ComputeRace returns cached results without checking them, so changes to tickets, races or
  /// event settings only show after this clears the cache.
  /// </summary>
  public static void Invalidate(ToteState st) => st?.Cache.Clear();

  // ---------------------------------------------------------------
  // Pools
  // ---------------------------------------------------------------
  public static readonly string[] Bets = { "win", "place", "forecast" };
  public static readonly Dictionary<string, string> BetLabel = new() {
    ["win"] = "Win", ["place"] = "Place", ["forecast"] = "Forecast",
  };

  /// <summary>
  /// OrderBy is stable, so races that share a number keep their list order.
  /// </summary>
  private static List<Race> SortedRaces(ToteState st) =>
    st.Races.OrderBy(r => r.Number).ToList();

  private static double Get(Dictionary<string, double> d, string k) =>
    d.TryGetValue(k, out var v) ? v : 0;

  // ---------------------------------------------------------------
  // carryIn — what the previous race (by number) rolled over; an
  // abandoned previous race passes on whatever it carried in.
  // ---------------------------------------------------------------
  public static double CarryInto(Race race, ToteState st) {
    var ev = st.Event;
    // Carry-over exists only when the event's unwon setting is "rollover"; otherwise every race
    // gets 0.
    if (!Js.IsString(ev["unwon"]) || st.EvStr("unwon") != "rollover") return 0;
    var races = SortedRaces(st);
    int i = races.FindIndex(r => r.Id == race.Id);
    // The earliest race, or a race not in the list, has nothing carried in.
    if (i <= 0) return 0;
    var prev = races[i - 1];
    // An abandoned previous race passes on its own carry-in. This recursion walks back through a
    // run of abandoned races.
    if (prev.Status == "resulted" && prev.Abandoned) return CarryInto(prev, st);
    if (prev.Status != "resulted") return 0;
    // Asks ComputeRace for the previous race, which calls CarryInto for that race in turn, so the
    // carry chains through every earlier race and each result is cached.
    return ComputeRace(prev, st).CarryOut;
  }

  // ---------------------------------------------------------------
  // Charity share: the race's own finite value clamped to 0..100,
  // else the event's, else 0.
  // ---------------------------------------------------------------
  public static double CharityPctFor(Race race, JsonObject ev) {
    var rp = race?.CharityPct;
    // Only the race's own value is clamped. The event value is returned as read, with NaN becoming
    // 0.
    if (rp is double v && double.IsFinite(v)) return Math.Min(100, Math.Max(0, v));
    var n = Js.Num(ev?["charityPct"]);
    return double.IsNaN(n) ? 0 : n;
  }

  /// <summary>
  /// Fills into in place. Each winner gets a dividend per unit, winners with no units stay at 0,
  /// and the rest of net becomes Retained or Breakage.
  /// </summary>
  private static PoolCalc SharePool(PoolCalc into, double net, List<string> winners,
      Dictionary<string, double> unitsOf, double step, double minDiv, double price) {
    var divs = new Dictionary<string, double>();
    foreach (var w in winners) divs[w] = 0;
    var paying = winners.Where(w => Get(unitsOf, w) > 0).ToList();
    into.Dividends = divs;
    // If no winning selection has units, the whole net is retained, and ComputeRace then rolls it
    // over or gives it to charity.
    if (paying.Count == 0) { into.Payouts = 0; into.Retained = Round2(net); into.Breakage = 0; return into; }

    double units = 0;
    foreach (var w in paying) units += unitsOf[w];
    // A zero or NaN price counts as 1 per unit.
    double unitP = price != 0 && !double.IsNaN(price) ? price : 1;
    double dueAtPrice = units * unitP;
    double paid = 0;
    double floor = Math.Max(minDiv, unitP);   // a dividend never goes under the unit price

    // If net cannot cover every winning unit at its price, all payers share one flat dividend of
    // net per unit, floored to the step but never below floor.
    if (net <= dueAtPrice + 1e-9) {
      double d = Math.Max(FloorTo(net / units, step), floor);
      foreach (var w in paying) { divs[w] = d; paid += d * unitsOf[w]; }
    } else {
      // Otherwise the surplus above stakes is split equally per winning selection, not per unit.
      // For example, net 100 at price 1, with A on 10 units and B on 40, gives a surplus of 50, or
      // 25 each. A then gets 3.5 and B 1.625 before flooring to step.
      double each = (net - dueAtPrice) / paying.Count;
      foreach (var w in paying) { var d = Math.Max(FloorTo(unitP + each / unitsOf[w], step), floor); divs[w] = d; paid += d * unitsOf[w]; }
    }
    paid = Round2(paid);
    into.Payouts = paid;
    into.Retained = 0;
    // Breakage is what flooring leaves over. When floor lifts a dividend, paid can exceed net and
    // this goes below zero.
    into.Breakage = Round2(net - paid);
    return into;
  }

  private static bool IsResulted(Race race) {
    var p = Placings(race);
    // An abandoned race or an empty first placing never counts as resulted, even when its status
    // says "resulted".
    return race.Status == "resulted" && !race.Abandoned && p.Count > 0 && p[0].Count > 0;
  }

  private static bool HasNext(Race race, ToteState st) {
    var races = SortedRaces(st);
    // A race counts as having a next race when its position by number is not the last.
    return races.FindIndex(r => r.Id == race.Id) < races.Count - 1;
  }

  // ---------------------------------------------------------------
  // Fixed-odds scoring — every bet is a win bet at its locked odds;
  // a dead heat splits the return between the winners.
  // ---------------------------------------------------------------
  private static RaceCalc ComputeFixed(Race race, ToteState st) {
    // Every bet here is paid at the odds stored on its ticket. The runner's current odds only feed
    // the Projected display.
    var all = st.Tickets.Where(t => t.RaceId == race.Id && t.Status != "void").ToList();
    PoolCalc EmptyPool() => new();

    bool resulted = IsResulted(race);
    var winners = resulted ? Placings(race)[0] : new List<int>();
    var unitsOf  = new Dictionary<string, double>();
    var payoutTo = new Dictionary<string, double>();
    var locked   = new Dictionary<string, double>();
    var divs     = new Dictionary<string, double>();
    foreach (var run in race.Runners) {
      var k = run.No.ToString();
      unitsOf[k] = 0; payoutTo[k] = 0;
      var o = ParseOdds(run.Odds);
      // locked is what one unit at the runner's current odds would return, stake included.
      // Unparseable odds give 0.
      locked[k] = o != null ? Round2(race.Price * (o.Value + 1)) : 0;
    }
    double pool = 0, units = 0, payoutsDue = 0;
    foreach (var t in all) {
      var k = t.Horse.ToString();
      pool  += t.Amount;
      units += t.Units;
      unitsOf[k] = Get(unitsOf, k) + t.Units;
      var o = ParseOdds(t.Odds);
      // A ticket with unreadable odds adds nothing to liability or payouts.
      var returns = o != null ? t.Amount * (o.Value + 1) : 0;
      payoutTo[k] = Get(payoutTo, k) + returns;
      // Each winning ticket's return is split by the number of dead-heated winners. For example,
      // £2 at 3/1 in a two-way dead heat gives 2 × 4 / 2 = 4.
      if (winners.Contains(t.Horse)) payoutsDue += Round2(returns / winners.Count);
    }
    foreach (var k in payoutTo.Keys.ToList()) payoutTo[k] = Round2(payoutTo[k]);
    foreach (var w in winners) divs[w.ToString()] = Round2(Get(locked, w.ToString()) / winners.Count);
    pool       = Round2(pool);
    payoutsDue = resulted ? Round2(payoutsDue) : 0;

    // An abandoned race takes no carry-in; CarryInto still walks past it for later races.
    double carryIn = race.Abandoned ? 0 : CarryInto(race, st);
    bool hasNext = HasNext(race, st);
    // A resulted or abandoned race with a race after it passes its carry-in on unchanged, because
    // fixed-odds profit stays with this race.
    double carryOut = (resulted || race.Abandoned) && hasNext ? carryIn : 0;
    double profit = Round2(pool - payoutsDue);
    var win = new PoolCalc {
      Pool = pool, Charity = 0, Net = pool, Units = units, Tickets = all.Count,
      UnitsByHorse = unitsOf, Projected = locked, Dividends = divs,
      Payouts = payoutsDue,
    };
    return new RaceCalc {
      Fixed = true, Pool = pool, Units = units, Tickets = all.Count,
      Win = win, Place = EmptyPool(), Forecast = EmptyPool(),
      CarryIn = carryIn, CarryOut = carryOut,
      UnitsByHorse = unitsOf, Projected = locked, Dividends = divs,
      Net = pool,
      Liability = payoutTo,
      MaxLiability = payoutTo.Values.Aggregate(0d, Math.Max),
      CharityDeduction = 0,
      PayoutsDue = payoutsDue, Retained = 0, Breakage = 0,
      CharityTotal = resulted ? Round2(profit + (hasNext ? 0 : carryIn)) : race.Abandoned && !hasNext ? CarryInto(race, st) : 0,
      Resulted = resulted, Profit = profit,
    };
  }

  /// <summary>
  /// Holds the race and its charity percentage so the three pool builders share them, along with
  /// the pools that SumPools totals.
  /// </summary>
  private sealed class RaceScope {
    public Race race;
    public double pct;
    public PoolCalc win, place, fc;
    internal bool IsLive(Ticket t) => t.RaceId == race.Id && t.Status != "void";
    internal PoolCalc MakePool(List<Ticket> list, double extra) {
      double total = 0; foreach (var t in list) total += t.Amount;
      var pool = Round2(total);
      // For example, a pool of 50 at 10% gives charity 5 and a net of 45 plus extra. Only the win
      // pool passes the carry-in as extra.
      var charity = Round2(pool * pct / 100);
      double units = 0; foreach (var t in list) units += t.Units;
      return new PoolCalc {
        Pool = pool, Charity = charity, Net = Round2(pool - charity + extra), Units = units,
        Tickets = list.Count,
      };
    }
    internal double SumPools(Func<PoolCalc, double> k) => Round2(k(win) + k(place) + k(fc));
  }

  public static RaceCalc ComputeRace(Race race, ToteState st) {
    var scope = new RaceScope { race = race };
    // The cache check comes before the mode check, so fixed-odds results are cached as well.
    if (st.Cache.TryGetValue(scope.race.Id, out var c)) return c;
    var ev = st.Event;
    if (scope.race.Mode == "fixed") { var r1 = ComputeFixed(scope.race, st); st.Cache[scope.race.Id] = r1; return r1; }
    scope.pct = CharityPctFor(scope.race, ev);
    double step = Js.Num(ev["rounding"]);
    double minR = Js.Num(ev["minReturn"]);
    // A minimum return only applies above 1. Price 1 with minReturn 1.1 sets a dividend floor of
    // 1.1.
    double minDiv = minR > 1 ? Round2(scope.race.Price * minR) : 0;

    var live = st.Tickets.Where(scope.IsLive).ToList();
    var by = new Dictionary<string, List<Ticket>> {
      ["win"] = new(), ["place"] = new(), ["forecast"] = new(),
    };
    // A ticket goes to its own pool; an unknown bet lands in the win pool.
    foreach (var t in live) (by.TryGetValue(t.Bet ?? "", out var l) ? l : by["win"]).Add(t);

    bool resulted = IsResulted(scope.race);
    // The carry-in is worked out before the win pool because MakePool adds it to the win net.
    double carryIn = scope.race.Abandoned ? 0 : CarryInto(scope.race, st);
    var placings = Placings(scope.race);

    // --- WIN --------------------------------------------------------
    scope.win = scope.MakePool(by["win"], carryIn);
    // Every runner starts at zero, so horses with no win money still appear in the win pool's unit
    // counts and projections.
    foreach (var r in scope.race.Runners) scope.win.UnitsByHorse[r.No.ToString()] = 0;
    foreach (var t in by["win"]) { var k = t.Horse.ToString(); scope.win.UnitsByHorse[k] = Get(scope.win.UnitsByHorse, k) + t.Units; }
    // Projections use the same floor as SharePool: the minimum dividend or the race price, with a
    // zero price counting as 1.
    double dMin = Math.Max(minDiv, scope.race.Price != 0 ? scope.race.Price : 1);
    foreach (var r in scope.race.Runners) {
      double u = Get(scope.win.UnitsByHorse, r.No.ToString());
      // A projected win dividend is the whole win net split over that horse's units. For example,
      // a net of 45 on 9 units projects 5 before the step and floor.
      scope.win.Projected[r.No.ToString()] = u > 0 ? Math.Max(FloorTo(scope.win.Net / u, step), dMin) : 0;
    }
    if (resulted) SharePool(scope.win, scope.win.Net, placings[0].Select(x => x.ToString()).ToList(),
      scope.win.UnitsByHorse, step, minDiv, scope.race.Price);

    // --- PLACE ------------------------------------------------------
    scope.place = scope.MakePool(by["place"], 0);
    // Unlike the win pool, only horses that have place money get a unit count here.
    foreach (var t in by["place"]) { var k = t.Horse.ToString(); scope.place.UnitsByHorse[k] = Get(scope.place.UnitsByHorse, k) + t.Units; }
    scope.place.Places = PlaceCount(scope.race, ev);
    // Placed comes from whole placing groups, so a dead heat can pay more horses than Places.
    scope.place.Placed = resulted ? PlacedHorses(scope.race, ev) : new List<int>();
    if (resulted) SharePool(scope.place, scope.place.Net, scope.place.Placed.Select(x => x.ToString()).ToList(),
      scope.place.UnitsByHorse, step, minDiv, scope.race.Price);

    // --- FORECAST -----------------------------------------------------
    scope.fc = scope.MakePool(by["forecast"], 0);
    foreach (var t in by["forecast"]) { var k = ComboKey(t); scope.fc.UnitsByCombo[k] = Get(scope.fc.UnitsByCombo, k) + t.Units; }
    scope.fc.Combos = resulted ? ForecastCombos(scope.race) : new List<string>();
    if (resulted) SharePool(scope.fc, scope.fc.Net, scope.fc.Combos, scope.fc.UnitsByCombo, step, minDiv, scope.race.Price);

    double retained = Round2(scope.win.Retained + scope.place.Retained + scope.fc.Retained);
    bool hasNext = HasNext(scope.race, st);
    bool hasRollover = Js.IsString(ev["unwon"]) && st.EvStr("unwon") == "rollover" && hasNext;
    // Retained money rolls forward only from a resulted race with rollover on and a race after it.
    // An abandoned race rolls nothing, because CarryInto handles that case.
    double carryOut = scope.race.Abandoned ? 0 : resulted && hasRollover ? retained : 0;

    // --- bottom line ---------------------------------------------------
    double pool = Round2(scope.win.Pool + scope.place.Pool + scope.fc.Pool);
    double charity = scope.SumPools(p => p.Charity);
    double payouts = resulted ? scope.SumPools(p => p.Payouts) : 0;
    double brk     = resulted ? scope.SumPools(p => p.Breakage) : 0;
    // An abandoned race adds charity only as the last race, by passing on its carry-in. Otherwise
    // charity is the deduction plus, once resulted, breakage and any retained money that is not
    // rolled over. For example, 5 + 0.3 + 10 = 15.3.
    double charityTotal = scope.race.Abandoned
      ? (hasNext ? 0 : CarryInto(scope.race, st))
      : Round2(charity + (resulted ? brk + (hasRollover ? 0 : retained) : 0));

    var calc = new RaceCalc {
      Pool = pool, Units = scope.win.Units + scope.place.Units + scope.fc.Units, Tickets = live.Count,
      Win = scope.win, Place = scope.place, Forecast = scope.fc,
      CarryIn = carryIn, CarryOut = carryOut,
      // Mirrors of the win pool for callers that are not pool-aware.
      UnitsByHorse = scope.win.UnitsByHorse, Projected = scope.win.Projected, Dividends = scope.win.Dividends,
      Net = scope.win.Net,
      CharityDeduction = scope.race.Abandoned ? 0 : charity,
      PayoutsDue = payouts, Retained = resulted ? retained : 0, Breakage = brk,
      CharityTotal = charityTotal,
      Resulted = resulted,
    };
    st.Cache[scope.race.Id] = calc;
    return calc;
  }

  // ---------------------------------------------------------------
  // What one ticket pays: the stake back on an abandoned race, the
  // locked odds on a fixed race, else its pool's dividend per unit.
  // ---------------------------------------------------------------
  public static double TicketPayout(Ticket t, ToteState st) {
    if (t == null || t.Status == "void") return 0;
    var race = st.Races.FirstOrDefault(r => r.Id == t.RaceId);
    // An unknown race or one without a result pays nothing yet.
    if (race == null || race.Status != "resulted") return 0;
    // Abandoned races refund the full stake, whatever the mode.
    if (race.Abandoned) return t.Amount;
    if (race.Mode == "fixed") {
      var p = Placings(race);
      var first = p.Count > 0 ? p[0] : new List<int>();
      var o = ParseOdds(t.Odds);
      if (!first.Contains(t.Horse) || o == null) return 0;
      // Pays at the ticket's own odds, split across dead-heated winners, matching the sum in
      // ComputeFixed.
      return Round2(t.Amount * (o.Value + 1) / first.Count);
    }
    var calc = ComputeRace(race, st);
    var bet = string.IsNullOrEmpty(t.Bet) ? "win" : t.Bet;
    double div;
    if (bet == "forecast") {
      div = Get(calc.Forecast.Dividends, ComboKey(t));
    } else {
      // A bet type with no pool from PoolFor pays 0.
      var pool = calc.PoolFor(bet);
      div = pool == null ? 0 : Get(pool.Dividends, t.Horse.ToString());
    }
    // For example, a win dividend of 2.5 on 4 units pays 10.
    return Round2(div * t.Units);
  }

  public static List<OwnerPrize> OwnerPrizes(ToteState st) {
    double prize = st.EvNum("ownerPrize");
    // A missing, zero or NaN prize means no owner prizes.
    if (!(prize > 0)) return new List<OwnerPrize>();
    return SortedRaces(st)
      .Where(r => r.Status == "resulted" && !r.Abandoned && Placings(r).Count > 0)
      .Select(r => {
        var w = Placings(r)[0];
        return new OwnerPrize {
          Race = r, Amount = prize,
          Winners = w.Select(no => {
            var run = r.Runners.FirstOrDefault(y => y.No == no);
            return new OwnerPrizeWinner {
              No = no, Name = !string.IsNullOrEmpty(run?.Name) ? run.Name : "Horse " + no,
              Owner = run?.Owner ?? "", Amount = Round2(prize / w.Count),
            };
          }).ToList(),
        };
      }).ToList();
  }

  public static EventSummary Summary(ToteState st) {
    var s = new EventSummary();
    foreach (var race in SortedRaces(st)) {
      var c = ComputeRace(race, st);
      s.Receipts += c.Pool;
      s.Tickets += c.Tickets;
      s.ByBet["win"] += c.Win.Pool;
      s.ByBet["place"] += c.Place.Pool;
      s.ByBet["forecast"] += c.Forecast.Pool;
      // Resulted races count as settled. Abandoned races owe back their whole pool. Anything else
      // is still pending, along with its carry-in.
      if (c.Resulted) {
        s.Charity += c.CharityTotal;
        s.PayoutsDue += c.PayoutsDue;
      } else if (race.Abandoned) {
        s.PayoutsDue += c.Pool;
        s.Charity += c.CharityTotal;
      } else {
        s.PendingPools += c.Pool;
        s.CarryPending += c.CarryIn;
      }
      s.Races.Add((race, c));
    }
    foreach (var t in st.Tickets) {
      if (t.Status == "void") { s.Voids++; s.VoidValue += t.Amount; }
      else if (t.PayMethod == "card") s.CardSales += t.Amount;
      else s.CashSales += t.Amount;
    }
    // Paid adds up every ticket with a PaidAt time, voided or not.
    foreach (var t in st.Tickets) if (t.PaidAt.HasValue) s.Paid += t.PaidAmount;
    var prizes = OwnerPrizes(st);
    s.OwnerPrizes = Round2(prizes.Sum(x => x.Amount));
    s.OwnerPrizeList = prizes;
    // Totals are rounded once here rather than race by race, so rounding errors do not build up
    // across the loop.
    s.Receipts = Round2(s.Receipts);
    s.Charity = Round2(s.Charity);
    s.PayoutsDue = Round2(s.PayoutsDue);
    s.Paid = Round2(s.Paid);
    s.PendingPools = Round2(s.PendingPools);
    s.VoidValue = Round2(s.VoidValue);
    s.CashSales = Round2(s.CashSales);
    s.CardSales = Round2(s.CardSales);
    s.CarryPending = Round2(s.CarryPending);
    foreach (var b in Bets) s.ByBet[b] = Round2(s.ByBet[b]);
    s.Uncollected = Round2(s.PayoutsDue - s.Paid);
    // Cash in hand treats every payout as paid from the cash taken.
    s.CashInHand = Round2(s.CashSales - s.Paid);
    s.CharityAfterPrizes = Round2(s.Charity - s.OwnerPrizes);
    return s;
  }

  /// <summary>
  /// A positive payout means the ticket's race was found, so the race in each tuple is never null.
  /// </summary>
  public static List<(Ticket, double, Race)> UncollectedWinners(ToteState st) =>
    st.Tickets
      .Where(t => t.Status != "void" && !t.PaidAt.HasValue && TicketPayout(t, st) > 0)
      .Select(t => (t, TicketPayout(t, st), st.Races.FirstOrDefault(r => r.Id == t.RaceId)))
      .ToList();

  // ---------------------------------------------------------------
  // Ticket and race labels
  // ---------------------------------------------------------------
  public static string MakeCheck() => new(new[] {
    CheckChars[Rng.Next(CheckChars.Length)],
    CheckChars[Rng.Next(CheckChars.Length)] });

  /// <summary>
  /// Pads to at least four digits: 7 becomes "0007", while 12345 stays as it is.
  /// </summary>
  public static string CodeFor(long serial) => serial.ToString().PadLeft(4, '0');

  public static bool CanSell(Race race) =>
    race != null && (race.Status == "upcoming" || race.Status == "open");

  public static string RaceLabel(Race race) =>
    "Race " + race.Number + (!string.IsNullOrEmpty(race.Name) ? " — " + race.Name : "");

  public static string HorseName(Race race, int no) {
    var run = race != null ? race.Runners.FirstOrDefault(x => x.No == no) : null;
    return run == null || string.IsNullOrEmpty(run.Name) ? "Horse " + no : run.Name;
  }

  public static string SelectionText(Ticket t, Race race, bool shortForm = false) {
    var bet = string.IsNullOrEmpty(t.Bet) ? "win" : t.Bet;
    // A forecast ticket without exactly two selections falls through and shows as "Forecast #"
    // plus its horse.
    if (bet == "forecast" && t.Sel != null && t.Sel.Count == 2)
      return "Forecast " + t.Sel[0] + " → " + t.Sel[1] +
        (shortForm ? "" : " (" + HorseName(race, t.Sel[0]) + ", " + HorseName(race, t.Sel[1]) + ")");
    // A bet type missing from BetLabel shows as "undefined".
    return (BetLabel.TryGetValue(bet, out var label) ? label : "undefined") + " #" + t.Horse +
      (shortForm ? "" : " " + HorseName(race, t.Horse));
  }

  public static string Ordinal(int n) {
    string suffix;
    // 11, 12 and 13 take "th" in every hundred, so 112 becomes "112th" while 21 becomes "21st".
    if (n % 100 >= 11 && n % 100 <= 13) suffix = "th";
    else suffix = (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
    return n + suffix;
  }
}

}
