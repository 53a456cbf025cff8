/*
 * Keeps a race-night tote's races, runners, tickets, settings and audit log in one SQLite file
 * behind a single shared connection. Every statement on that connection runs under the Gate lock,
 * and multi-step changes go through Tx, which holds the lock from BEGIN IMMEDIATE to COMMIT so no
 * other thread's statements land inside the transaction. SQL is written with '?' placeholders that
 * Positional renumbers to $1, $2… before Cmd binds the arguments in order. Rows come back as
 * dictionaries that the As* helpers turn into Race and Ticket objects, while settings are JSON
 * documents laid over built-in defaults with Merge and validated by CleanEvent before saving.
 * Selling, paying, voiding and race status changes write their audit entry inside the same
 * transaction as the change, so a failure leaves neither.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ToteFlow.Engine;

/// <summary>
/// Every change to the event’s data goes through here and lands on the machine’s disk inside one
/// transaction. If it fails, nothing is saved and the error is thrown back to the caller.
/// Data lives in a single sqlite database, with settings kept as JSON exactly as the screens read
/// and write them.
/// </summary>
public sealed class Store : IDisposable
{
    /// <summary>
    /// Path of the database file as passed to the constructor; the connection opened on it stays
    /// open until Close or Dispose.
    /// </summary>
    public string File { get; }
    /// <summary>
    /// The monitor lock is reentrant, so a method already holding Gate (Tx, State, IssueTickets)
    /// can call Exec, Query and Scalar, which take it again. Holding it across several calls is
    /// what keeps another thread's statements out of a sequence on the one shared connection.
    /// </summary>
    public readonly object Gate = new(); // one operation at a time

    /// <summary>
    /// The single connection every statement in this class goes through.
    /// </summary>
    private readonly SqliteConnection db;

    /// <summary>
    /// Runs on every open. WAL journaling with FULL sync favours durability of each commit, and
    /// foreign_keys is switched on for this connection, so deleting a race cascades to its runners
    /// while a race that still has tickets cannot be deleted. The CHECK constraints reject any race
    /// or ticket status outside the listed words and any ticket with fewer than one unit. IF NOT
    /// EXISTS makes re-running against an existing file a no-op.
    /// </summary>
    private const string Schema = @"
PRAGMA journal_mode = WAL;
PRAGMA synchronous = FULL;
PRAGMA foreign_keys = ON;
CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS races (
  id TEXT PRIMARY KEY, number INTEGER NOT NULL, name TEXT NOT NULL DEFAULT '', price REAL NOT NULL,
  status TEXT NOT NULL DEFAULT 'upcoming' CHECK (status IN ('upcoming','open','closed','resulted')),
  winners TEXT NOT NULL DEFAULT '[]', abandoned INTEGER NOT NULL DEFAULT 0, closed_at INTEGER, result_at INTEGER, video TEXT NOT NULL DEFAULT '');
CREATE TABLE IF NOT EXISTS runners (
  race_id TEXT NOT NULL REFERENCES races(id) ON DELETE CASCADE, no INTEGER NOT NULL, name TEXT NOT NULL DEFAULT '', PRIMARY KEY (race_id, no));
CREATE TABLE IF NOT EXISTS tickets (
  serial INTEGER PRIMARY KEY, code TEXT NOT NULL, check_code TEXT NOT NULL, race_id TEXT NOT NULL REFERENCES races(id),
  horse INTEGER NOT NULL, units INTEGER NOT NULL CHECK (units > 0), price REAL NOT NULL, amount REAL NOT NULL, sold_at INTEGER NOT NULL,
  txn TEXT, terminal TEXT, status TEXT NOT NULL DEFAULT 'valid' CHECK (status IN ('valid','void')), voided_at INTEGER, void_reason TEXT,
  paid_at INTEGER, paid_amount REAL NOT NULL DEFAULT 0, paid_by TEXT, reprints INTEGER NOT NULL DEFAULT 0);
CREATE INDEX IF NOT EXISTS idx_tickets_race ON tickets(race_id);
CREATE TABLE IF NOT EXISTS audit (id INTEGER PRIMARY KEY AUTOINCREMENT, at INTEGER NOT NULL, terminal TEXT, action TEXT NOT NULL, detail TEXT);";

    /// Columns added after version one — these keep an older file working after an upgrade.
    private static readonly (string table, string column, string ddl)[] Migrations =
    {
        ("races", "placings", "TEXT NOT NULL DEFAULT '[]'"),
        ("races", "sponsor", "TEXT NOT NULL DEFAULT ''"),
        ("races", "closes_at", "INTEGER"),
        ("runners", "owner", "TEXT NOT NULL DEFAULT ''"),
        ("tickets", "bet", "TEXT NOT NULL DEFAULT 'win'"),
        ("tickets", "sel", "TEXT"),
        ("tickets", "pay_method", "TEXT NOT NULL DEFAULT 'cash'"),
        ("races", "mode", "TEXT NOT NULL DEFAULT 'tote'"),
        ("runners", "odds", "TEXT NOT NULL DEFAULT ''"),
        ("tickets", "odds", "TEXT"),
        ("races", "charity_pct", "REAL"),
        ("runners", "owner_paid", "INTEGER NOT NULL DEFAULT 0"),
    };

    /// The shape a sale’s request id must have. It lets idempotent writes recognise a repeat of the
    /// operation they already did; ids of any other form are not stored.
    private static readonly Regex RequestIdRe = new(@"^[a-z0-9]{8,40}$");

    // ---------- infrastructure ----------

    public Store(string file)
    {
        // Creates the folder first so that opening in ReadWriteCreate mode can make a new database
        // file there.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File = file;
        // With pooling off, closing this connection closes the underlying file handle instead of
        // returning it to a pool.
        db = new SqliteConnection(new SqliteConnectionStringBuilder {
            DataSource = file, Pooling = false, Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString());
        db.Open();
        // Schema has to run before the migrations, since ALTER TABLE needs the tables to exist.
        Exec(Schema);
        foreach (var (table, column, ddl) in Migrations)
        {
            if (!Query($"PRAGMA table_info({table})").Select(r => (string)r["name"]!).ToList().Contains(column))
                Exec($"ALTER TABLE {table} ADD COLUMN {column} {ddl}");
        }
        // Seeds only a brand-new file: no races and no saved event. A file whose races were all
        // deleted but whose event setting remains is not reseeded.
        if ((long)Scalar("SELECT COUNT(*) FROM races")! == 0 && GetSetting("event") == null) Seed();
    }

    /// <summary>
    /// Takes Gate so the connection is not closed under a statement in progress; any error from
    /// closing is swallowed.
    /// </summary>
    public void Close() { lock (Gate) { try { db.Close(); db.Dispose(); } catch { } } }
    public void Dispose() => Close();

    /// <summary>
    /// Binds args[0] as $1, args[1] as $2 and so on, the names Positional gives the placeholders; a
    /// null argument is bound as SQL NULL through DBNull.Value.
    /// </summary>
    private SqliteCommand Cmd(string sql, object?[] args)
    {
        var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        for (var i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue($"${i + 1}", args[i] ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Turns each '?' into $1, $2… from left to right, e.g. 'WHERE a = ? AND b = ?' becomes 'WHERE
    /// a = $1 AND b = $2'. Every question mark in the text is counted, so SQL passed to Exec,
    /// Scalar or Query uses '?' only as a placeholder and supplies exactly one argument per mark,
    /// in order.
    /// </summary>
    private static string Positional(string sql)
    {
        var n = 0;
        return Regex.Replace(sql, @"\?", _ => "$" + (++n));
    }

    public int Exec(string sql, params object?[] args)
    {
        // Returns the number of rows changed, which PayTicket relies on to see whether its
        // conditional update took effect.
        lock (Gate) { using var c = Cmd(Positional(sql), args); return c.ExecuteNonQuery(); }
    }

    public object? Scalar(string sql, params object?[] args)
    {
        // Returns the first column of the first row, or null when the query returns no row;
        // GetSetting and ClearTickets test for exactly that.
        lock (Gate) { using var c = Cmd(Positional(sql), args); return c.ExecuteScalar(); }
    }

    /// <summary>Rows as dictionaries. sqlite column affinity means whole numbers come back as
    /// long — the readers below always accept both.</summary>
    public List<Dictionary<string, object?>> Query(string sql, params object?[] args)
    {
        lock (Gate)
        {
            using var c = Cmd(Positional(sql), args);
            using var r = c.ExecuteReader();
            var rows = new List<Dictionary<string, object?>>();
            while (r.Read())
            {
                var d = new Dictionary<string, object?>(r.FieldCount);
                // SQL NULL becomes a C# null, so callers test for null rather than DBNull. Only
                // selected columns become keys, and indexing an absent key throws, so a reader
                // such as RowToTicket needs SELECT * or every column it reads.
                for (var i = 0; i < r.FieldCount; i++) d[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
                rows.Add(d);
            }
            return rows;
        }
    }

    /// <summary>
    /// Conversions use the invariant culture, so stored values convert the same on any machine
    /// locale. AsLong and AsText keep null as null, while AsDouble turns null into 0, which is why
    /// an absent price or paid_amount reads as 0.
    /// </summary>
    private static long? AsLong(object? o) => o == null ? null : Convert.ToInt64(o, CultureInfo.InvariantCulture);
    private static double AsDouble(object? o) => o == null ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture);
    private static string? AsText(object? o) => o == null ? null : Convert.ToString(o, CultureInfo.InvariantCulture);

    /// <summary>Run a function inside one transaction; roll back and rethrow on any error.</summary>
    public T Tx<T>(Func<T> fn)
    {
        // The lock is held for the whole transaction so another thread cannot run statements on
        // the shared connection between BEGIN and COMMIT and have them swept into this
        // transaction.
        lock (Gate)
        {
            // IMMEDIATE takes the write lock at once, so values fn reads before writing (such as
            // the highest serial in IssueNew) cannot be changed by another writer before its
            // inserts. SQLite refuses a BEGIN inside an open transaction, so fn must not call Tx
            // again; Seed, for instance, is only called outside a transaction.
            Exec("BEGIN IMMEDIATE");
            // A failed ROLLBACK is ignored so the original exception is the one rethrown;
            // UserError messages reach the caller unchanged and none of fn's writes survive.
            try { var r = fn(); Exec("COMMIT"); return r; }
            catch { try { Exec("ROLLBACK"); } catch { } throw; }
        }
    }
    /// <summary>
    /// Adapts a void action to the generic overload; the true result is discarded.
    /// </summary>
    public void Tx(Action fn) => Tx(() => { fn(); return true; });

    public JsonNode? GetSetting(string key)
    {
        var v = Scalar("SELECT value FROM settings WHERE key = ?", key);
        // Settings are stored as JSON text. An absent key gives null, and a key holding JSON null
        // parses to a null node too, so callers cannot tell the two apart.
        return v == null ? null : JsonNode.Parse((string)v);
    }
    /// <summary>
    /// The fallback is used both when the key is absent and when it holds JSON null.
    /// </summary>
    public JsonNode? GetSetting(string key, JsonNode? fallback) => GetSetting(key) ?? fallback;

    /// <summary>
    /// Upserts by key, replacing the whole JSON value with the text from Json.Str.
    /// </summary>
    public void SetSetting(string key, JsonNode? value)
    {
        Exec("INSERT INTO settings (key, value) VALUES (?, ?) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            key, Json.Str(value));
    }

    /// <summary>
    /// Empty terminal or detail strings are stored as NULL, so ListAudit returns null rather than
    /// '' for them. The time comes from Js.Now().
    /// </summary>
    public void Audit(string action, string? detail, string? terminal = null)
    {
        Exec("INSERT INTO audit (at, terminal, action, detail) VALUES (?, ?, ?, ?)",
            Js.Now(), string.IsNullOrEmpty(terminal) ? null : terminal, action,
            string.IsNullOrEmpty(detail) ? null : detail);
    }

    /// <summary>Recent audit entries, newest first (capped so a long-running laptop stays responsive).</summary>
    public List<JsonObject> ListAudit(string? limit)
    {
        // A limit that is missing, not numeric or below 1 means 200. Larger values are capped at
        // 2000. Example: "5000" gives 2000, and "-1" gives 200.
        var n = Js.NumStr(limit ?? "");
        // NaN is tested separately because every comparison with NaN is false, so n < 1 alone
        // would let it through.
        if (limit == null || double.IsNaN(n) || n < 1) n = 200;
        // The cast truncates, so a fractional limit such as "2.5" asks for 2 rows.
        var cap = (long)Math.Min(n, 2000);
        return Query("SELECT id, at, terminal, action, detail FROM audit ORDER BY id DESC LIMIT ?", cap)
            .Select(r => new JsonObject { ["id"] = AsLong(r["id"]), ["at"] = AsLong(r["at"]), ["terminal"] = AsText(r["terminal"]),
                                          ["action"] = AsText(r["action"]), ["detail"] = AsText(r["detail"]) })
            .ToList();
    }

    /// <summary>Empty the audit log, leaving one entry that records the clearing.
    /// Returns the number removed, for the front end’s confirmation.</summary>
    public long ClearAudit(string? terminal)
    {
        var removed = 0L;
        Tx(() =>
        {
            // Counting inside the same transaction as the delete makes the number reported match
            // exactly what was removed.
            removed = (long)Scalar("SELECT COUNT(*) FROM audit")!;
            Exec("DELETE FROM audit;");
            // Written after the delete, this entry becomes the only row left. The wording picks
            // the singular for one: 1 gives '1 earlier entry cleared', 3 gives '3 earlier entries
            // cleared'.
            Audit("admin.audit-clear", $"{removed} earlier entr{(removed == 1 ? "y" : "ies")} cleared", terminal);
        });
        return removed;
    }

    // ---------- seeding ----------

    private void Seed()
    {
        // One transaction, so a half-seeded file is never left behind. Because Tx cannot nest,
        // Seed is only called from the constructor, FactoryReset and ResetAll, each outside any
        // transaction.
        Tx(() =>
        {
            SetSetting("event", DefaultEvent());
            SetSetting("printer", DefaultPrinter());
            SetSetting("media", DefaultMedia());
            string? firstId = null;
            // Eight races are built by ToteCore.MakeRace; firstId keeps the id of race 1, which
            // becomes the featured race.
            for (var n = 1; n <= 8; n++)
            {
                var race = ToteCore.MakeRace(n, 8, 1);
                InsertRace(race);
                firstId ??= race.Id;
            }
            SetSetting("featuredRaceId", firstId);
        });
    }

    private void InsertRace(Race r)
    {
        // Placings fall back to the winners as a single first place, so a race given only winners
        // still stores matching placings; with neither, both columns hold empty arrays. Example:
        // Winners [4] and no Placings stores placings [[4]].
        var placings = (r.Placings != null && r.Placings.Count > 0) ? r.Placings
            : (r.Winners != null && r.Winners.Count > 0) ? new List<List<int>> { r.Winners }
            : new List<List<int>>();
        // Normalises on the way in: a null name becomes '', a price of zero or below becomes 1, a
        // null status becomes 'upcoming', and any mode other than 'fixed' is stored as 'tote'.
        Exec(@"INSERT INTO races (id, number, name, price, status, winners, placings, abandoned, closed_at, result_at, video, sponsor, closes_at, mode, charity_pct)
               VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
            r.Id, r.Number, r.Name ?? "", r.Price > 0 ? r.Price : 1, r.Status ?? "upcoming",
            Json.Stringify(r.Winners ?? new List<int>()), Json.Stringify(placings),
            r.Abandoned ? 1 : 0, r.ClosedAt, r.ResultAt, r.Video ?? "", r.Sponsor ?? "",
            r.ClosesAt, r.Mode == "fixed" ? "fixed" : "tote", r.CharityPct);
        // Runner odds pass through NormOdds, so unreadable odds are stored as ''.
        foreach (var x in r.Runners ?? new List<Runner>())
            Exec("INSERT INTO runners (race_id, no, name, owner, odds, owner_paid) VALUES (?, ?, ?, ?, ?, ?)",
                r.Id, x.No, x.Name ?? "", x.Owner ?? "", NormOdds(x.Odds), x.OwnerPaid ? 1 : 0);
    }

    /// <summary>
    /// Reads a stored JSON array of numbers. Null text is treated as '[]', and unparsable text or a
    /// non-array gives an empty list instead of an error, so one bad row cannot stop the whole
    /// event loading.
    /// </summary>
    private static List<int> IntList(string? json)
    {
        try
        {
            var v = JsonNode.Parse(json ?? "[]") as JsonArray ?? new JsonArray();
            return v.Select(x => (int)Js.Num(x)).ToList();
        }
        catch { return new List<int>(); }
    }

    // ---------- reading the event ----------

    // A charity share written on the race overrides the event default; a blank or unreadable one
    // falls back to it. Readable values are kept between 0 and 100.
    private static double? RacePct(JsonNode? v)
    {
        // Examples: null or '' gives null (use the event default); 150 gives 100; -5 gives 0; 12.5
        // stays 12.5; a non-finite number gives null.
        if (Js.IsNull(v) || (Js.IsString(v) && (string)v! == "")) return null;
        var n = Js.Num(v);
        return Js.IsFinite(n) ? Math.Min(100, Math.Max(0, n)) : null;
    }

    /// <summary>The whole event in the shape the operator screen reads (races include runners + results).</summary>
    public List<Race> Races()
    {
        // Lock held so the runner query and the race query read the same data.
        lock (Gate)
        {
            // Runners are fetched in one query and grouped by race id instead of one query per
            // race; the ORDER BY keeps each list in runner-number order.
            var runners = new Dictionary<string, List<Runner>>();
            foreach (var x in Query("SELECT race_id, no, name, owner, odds, owner_paid FROM runners ORDER BY race_id, no"))
            {
                var rid = (string)x["race_id"]!;
                if (!runners.TryGetValue(rid, out var list)) runners[rid] = list = new List<Runner>();
                list.Add(new Runner { No = (int)(AsLong(x["no"])!.Value), Name = AsText(x["name"]) ?? "", Owner = AsText(x["owner"]) ?? "", Odds = AsText(x["odds"]) ?? "", OwnerPaid = AsLong(x["owner_paid"]).GetValueOrDefault() != 0 });
            }
            // Races come back ordered by number, which SyncRaces keeps equal to their position in
            // the setup list.
            return Query("SELECT * FROM races ORDER BY number").Select(r =>
            {
                var winners = IntList(AsText(r["winners"]));
                List<List<int>> placings;
                try
                {
                    // Each placing may be an array of runner numbers or a bare number, which
                    // becomes a one-item list; e.g. '[3,[5,6]]' reads as [[3],[5,6]]. Unparsable
                    // text gives no placings.
                    var arr = JsonNode.Parse(AsText(r["placings"]) ?? "[]") as JsonArray ?? new JsonArray();
                    placings = arr.Select(p => p is JsonArray pa
                        ? pa.Select(x => (int)Js.Num(x)).ToList()
                        : new List<int> { (int)Js.Num(p!) }).ToList();
                }
                catch { placings = new List<List<int>>(); }
                // A race stored with winners but no placings still reports them as first place,
                // matching how InsertRace stores them.
                if (placings.Count == 0 && winners.Count > 0) placings = new List<List<int>> { winners.ToList() };
                var id = (string)r["id"]!;
                return new Race
                {
                    Id = id, Number = (int)AsLong(r["number"])!.Value, Name = AsText(r["name"]) ?? "",
                    Sponsor = AsText(r["sponsor"]) ?? "",
                    Price = AsDouble(r["price"]), Status = AsText(r["status"]),
                    Winners = winners, Placings = placings,
                    Mode = AsText(r["mode"]) ?? "tote",
                    CharityPct = r["charity_pct"] != null ? AsDouble(r["charity_pct"]) : null,
                    Abandoned = AsLong(r["abandoned"]) != 0, ClosedAt = AsLong(r["closed_at"]),
                    ResultAt = AsLong(r["result_at"]), ClosesAt = AsLong(r["closes_at"]),
                    Video = AsText(r["video"]) ?? "",
                    Runners = runners.TryGetValue(id, out var rs) ? rs : new List<Runner>()
                };
            }).ToList();
        }
    }

    /// <summary>
    /// Maps one tickets row to a Ticket. Columns added by Migrations are read with fallbacks: an
    /// empty bet reads as 'win', an empty pay_method as 'cash' and empty odds as null. A null sel
    /// stays null, while a non-null one is parsed by IntList.
    /// </summary>
    private static Ticket RowToTicket(Dictionary<string, object?> r) => new()
    {
        Serial = AsLong(r["serial"])!.Value, Code = AsText(r["code"]), Check = AsText(r["check_code"]), RaceId = AsText(r["race_id"]),
        Horse = (int)AsLong(r["horse"])!.Value, Units = (int)AsLong(r["units"])!.Value, Price = AsDouble(r["price"]),
        Amount = AsDouble(r["amount"]), SoldAt = AsLong(r["sold_at"])!.Value, Txn = AsText(r["txn"]), Terminal = AsText(r["terminal"]),
        Status = AsText(r["status"]), VoidedAt = AsLong(r["voided_at"]), VoidReason = AsText(r["void_reason"]),
        PaidAt = AsLong(r["paid_at"]), PaidAmount = AsDouble(r["paid_amount"]), PaidBy = AsText(r["paid_by"]),
        Reprints = (int)(AsLong(r["reprints"]) ?? 0), Bet = string.IsNullOrEmpty(AsText(r["bet"])) ? "win" : AsText(r["bet"]),
        Sel = r["sel"] == null ? null : IntList(AsText(r["sel"])),
        PayMethod = string.IsNullOrEmpty(AsText(r["pay_method"])) ? "cash" : AsText(r["pay_method"]),
        Odds = string.IsNullOrEmpty(AsText(r["odds"])) ? null : AsText(r["odds"])
    };

    /// <summary>
    /// Every ticket, void ones included, in serial order.
    /// </summary>
    public List<Ticket> Tickets() => Query("SELECT * FROM tickets ORDER BY serial").Select(RowToTicket).ToList();

    /// <summary>A ticket by serial, given either as text or as a number.
    /// Null when that doesn’t parse to anything real.</summary>
    public Ticket? Ticket(object? serial)
    {
        double n = serial is string s ? Js.NumStr(s) : Convert.ToDouble(serial, CultureInfo.InvariantCulture);
        if (!Js.IsFinite(n)) return null;
        // Matches on the numeric value, so the text '42' and the number 42 find the same ticket.
        var r = Query("SELECT * FROM tickets WHERE serial = ?", n).FirstOrDefault();
        return r == null ? null : RowToTicket(r);
    }

    /// <summary>
    /// Loads the whole event and searches it; an unknown id throws a UserError carrying 404.
    /// </summary>
    public Race Race(string id) => Races().FirstOrDefault(x => x.Id == id)
        ?? throw new UserError("Race not found", 404);

    // ---------- event config ----------

    public JsonObject EventSettings() => Merge(DefaultEvent(),
        GetSetting("event", new JsonObject()) as JsonObject);

    /// <summary>
    /// The lock makes every read below part of one snapshot, so the cash-up, races and tickets
    /// agree with each other. Each settings block is laid over its defaults, so a key absent from
    /// the saved JSON still appears with its built-in value, and featuredRaceId is only passed on
    /// when it is a JSON string.
    /// </summary>
    public ToteState State()
    {
        lock (Gate)
        {
            return new ToteState
            {
                Event = EventSettings(),
                Printer = Merge(DefaultPrinter(), GetSetting("printer", new JsonObject()) as JsonObject),
                Media = Merge(DefaultMedia(), GetSetting("media", new JsonObject()) as JsonObject),
                FeaturedRaceId = GetSetting("featuredRaceId") is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null,
                Cashup = Cashup(),
                Races = Races(),
                Tickets = Tickets(),
            };
        }
    }

    /// <summary>Bounds for every numeric setting. An absent/garbled value falls back to the built-in;
    /// a blank string falls back too; inf would pass straight through Math.min/Math.max, so
    /// non-finite numbers go back to the built-in too.</summary>
    private static readonly (string key, double lo, double hi)[] NumberLimits =
    {
        ("minReturn", 0, 5), ("maxLiability", 0, 10000000), ("ownerPrize", 0, 1000000),
        ("ownerFee", 0, 10000), ("charityTarget", 0, 10000000),
        ("maxUnits", 1, 100000), ("bookOverround", 1, 2),
        ("countdownMins", 1, 60), ("autoNextDelay", 5, 600),
        ("winnerSeconds", 3, 30), ("closedSeconds", 0, 15), ("soundVolume", 0, 1), ("speechRate", 0.6, 1.4),
    };

    /// <summary>
    /// Allowed values per key, compared with Js.StrictEquals so the type matters: placeTerms
    /// accepts the strings '2' and '3' and the numbers 2 and 3, and nothing else besides 'auto'.
    /// </summary>
    private static readonly (string key, object?[] allowed)[] Choices =
    {
        ("payoutDisplay", new object?[] { "odds", "decimal", "payout" }),
        ("oddsRounding", new object?[] { "down", "nearest" }),
        ("defaultMode", new object?[] { "tote", "fixed" }),
        ("unwon", new object?[] { "charity", "rollover" }),
        ("placeTerms", new object?[] { "auto", "2", "3", 2, 3 }),
        ("defaultPay", new object?[] { "cash", "card" }),
        ("wifiSecurity", new object?[] { "WPA", "WEP", "nopass" }),
    };

    /// <summary>
    /// Example with bookOverround (1 to 2, default 1.25): 3 gives 2, 0.5 gives 1, and '' or null
    /// gives 1.25.
    /// </summary>
    private static JsonNode? Clamp(JsonNode? v, double lo, double hi, JsonNode? fallback)
    {
        var n = Js.Num(v);
        // The fallback is cloned because a JsonNode can belong to only one parent; putting the
        // defaults object's own node into ev would throw.
        if (v == null || Js.IsNull(v) || !Js.IsFinite(n) || (Js.IsString(v) && (string)v! == ""))
            return fallback?.DeepClone();
        return Math.Min(hi, Math.Max(lo, n));
    }

    /// <summary>The built-in event settings; saved values are laid over these.</summary>
    public static JsonObject DefaultEvent() => new()
    {
        ["name"] = "Charity Race Night", ["date"] = Today(), ["organiser"] = "",
        ["venue"] = "", ["charityName"] = "", ["ticketPrice"] = 1, ["charityPct"] = 20,
        ["rounding"] = 0.1, ["defaultRunners"] = 8,
        ["payoutDisplay"] = "odds", ["ticketFooter"] = "Winnings may be collected at any time during the event.",
        ["showLivePool"] = true, ["wizardDone"] = false,
        ["betPlace"] = false, ["betForecast"] = false, ["placeTerms"] = "auto", ["unwon"] = "charity",
        ["showLiveOdds"] = false, ["ownerPrize"] = 0, ["countdownMins"] = 5,
        ["autoClose"] = true, ["sound"] = true, ["speech"] = true, ["ticker"] = "",
        ["qrOnTickets"] = true, ["requireVideo"] = false,
        ["oddsRounding"] = "down", ["minReturn"] = 0, ["defaultMode"] = "tote",
        ["maxLiability"] = 0, ["bookOverround"] = 1.25, ["betReverse"] = true,
        ["tapUnits"] = "1,2,5,10", ["maxUnits"] = 500,
        ["quickCash"] = "5,10,20,50", ["defaultPay"] = "cash",
        ["keyboardSell"] = true,
        ["ticketShowOwner"] = true, ["ticketShowSponsor"] = true, ["ticketShowOdds"] = true,
        ["ticketsOneSlip"] = false,
        ["tvShowOwners"] = true, ["tvShowJackpot"] = true,
        ["tvUpcomingText"] = "Tickets on sale now", ["tvOpenText"] = "Tote open — place your bets!",
        ["tvClosedText"] = "Tote closed — they’re under starter’s orders", ["tvResultText"] = "🏆 Result 🏆",
        ["winnerSeconds"] = 9, ["closedSeconds"] = 4, ["soundVolume"] = 0.9, ["speechRate"] = 0.95, ["announcePayouts"] = true, ["tvLiveQr"] = true,
        ["wifiName"] = "", ["wifiPassword"] = "", ["wifiSecurity"] = "WPA",
        ["autoNextRace"] = false, ["autoNextDelay"] = 30, ["tvFinalCountdown"] = true, ["tvAttract"] = true, ["tvOddsMoves"] = true, ["ownerFee"] = 0, ["charityTarget"] = 0, ["tvPhotoFinish"] = false, ["tvOwnersBoard"] = true,
        ["horseNames"] = "",
    };

    /// Today as "YYYY-MM-DD" in the machine’s local time.
    public static string Today() => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Both PINs start as empty strings, the same value SaveSecurity accepts when a PIN is cleared.
    /// </summary>
    public static JsonObject DefaultSecurity() => new() { ["managerPin"] = "", ["sellerPin"] = "" };
    /// <summary>
    /// Built-in printer settings; SaveConfig merges patches over these without further checks.
    /// </summary>
    public static JsonObject DefaultPrinter() => new()
    {
        ["mode"] = "browser", ["width"] = 80,
        ["windowsPrinter"] = "", ["networkHost"] = "", ["networkPort"] = 9100,
        ["profile"] = "escpos-128"
    };
    public static JsonObject DefaultMedia() => new()
    {
        ["folder"] = "", ["player"] = "display", ["autoPlay"] = true,
        ["autoPlayDelay"] = 4, ["volume"] = 1, ["vlcPath"] = "", ["vlcScreen"] = 2
    };

    /// <summary>Validate and normalise the configurable values before saving. The whole set is
    /// driven off <see cref="NumberLimits"/> and <see cref="Choices"/> so the limits cannot drift.</summary>
    public static JsonObject CleanEvent(JsonObject ev)
    {
        // A fresh defaults object supplies the fallback for any key that fails its check.
        var defaults = DefaultEvent();
        // Throws a UserError when the price is absent or not above zero; otherwise it is rounded
        // by ToteCore.Round2.
        ev["ticketPrice"] = Positive(ev["ticketPrice"], "Ticket price");
        var pct = Js.Num(ev["charityPct"]);
        // An absent or unreadable share becomes 0, not the default, and is then kept within 0 to
        // 100; e.g. 120 gives 100.
        if (ev["charityPct"] == null || double.IsNaN(pct)) pct = 0;
        ev["charityPct"] = Math.Min(100, Math.Max(0, pct));
        var rounding = ev["rounding"] == null ? double.NaN : Js.Num(ev["rounding"]);
        // Only these five rounding steps are accepted; any other value, including an absent one,
        // becomes 0.1.
        ev["rounding"] = new double[] { 0.01, 0.05, 0.1, 0.5, 1 }.Contains(rounding) ? rounding : 0.1;
        foreach (var (key, lo, hi) in NumberLimits)
            ev[key] = Clamp(ev[key], lo, hi, defaults[key]);
        // A value outside its key's allowed list is replaced by a copy of the default.
        foreach (var (key, allowed) in Choices)
            if (!allowed.Any(a => Js.StrictEquals(ev[key], a))) ev[key] = defaults[key]?.DeepClone();
        // horseNames is kept as text and cut to 50000 characters.
        var names = Js.Or(ev["horseNames"]);
        ev["horseNames"] = names.Length > 50000 ? names[..50000] : names;
        return ev;
    }

    /// <summary>
    /// Written as !(n &gt; 0) rather than n &lt;= 0 so NaN, for which both comparisons are false,
    /// is rejected too.
    /// </summary>
    public static double Positive(JsonNode? v, string label)
    {
        var n = v == null ? double.NaN : Js.Num(v);
        if (!(n > 0)) throw new UserError($"{label} must be more than zero.", 400);
        return ToteCore.Round2(n);
    }

    /// <summary>Copy only the listed keys that the object actually has.</summary>
    private static JsonObject Pick(JsonNode? obj, IEnumerable<string> keys)
    {
        // Keys outside the list are dropped, so a patch or an import cannot add settings the
        // defaults do not name; values are cloned so the source keeps its nodes. A non-object
        // gives an empty result.
        var o = new JsonObject();
        if (obj is JsonObject src)
            foreach (var k in keys) if (src.ContainsKey(k)) o[k] = src[k]?.DeepClone();
        return o;
    }

    /// <summary>defaults + saved + patch, later keys winning (spreading literal objects).</summary>
    private static JsonObject Merge(params JsonObject?[] parts)
    {
        // Null parts are skipped and every value is deep-cloned, since a JsonNode cannot sit under
        // two parents; the result shares no nodes with its inputs. Example: Merge({a:1,b:2},
        // {b:3}) gives {a:1,b:3}.
        var o = new JsonObject();
        foreach (var p in parts)
            if (p != null) foreach (var kv in p) o[kv.Key] = kv.Value?.DeepClone();
        return o;
    }

    /// <summary>Canonical odds text, "" when unreadable.</summary>
    private static string NormOdds(JsonNode? v)
    {
        // JSON null is read as '' so it yields '' instead of being parsed from the text 'null'.
        var o = ToteCore.ParseOdds(Js.IsNull(v) ? "" : Js.ToText(v));
        return o == null ? "" : o.Text;
    }

    /// <summary>Save event/printer/media and the races on the Setup screen.</summary>
    public void SaveConfig(JsonObject patch, string terminal)
    {
        // Every part of the patch commits together or not at all, including a refusal from the
        // race sync.
        Tx(() =>
        {
            // Each block is built as defaults, then saved values, then the known keys from the
            // patch, so a patch can change single keys without resending the rest. Only the event
            // block goes through CleanEvent; printer and media are stored as merged.
            if (Js.Truthy(patch["event"]))
                SetSetting("event", CleanEvent(Merge(DefaultEvent(), GetSetting("event", new JsonObject()) as JsonObject,
                    Pick(patch["event"], DefaultEvent().Select(k => k.Key)))));
            if (Js.Truthy(patch["printer"]))
                SetSetting("printer", Merge(DefaultPrinter(), GetSetting("printer", new JsonObject()) as JsonObject,
                    Pick(patch["printer"], DefaultPrinter().Select(k => k.Key))));
            if (Js.Truthy(patch["media"]))
                SetSetting("media", Merge(DefaultMedia(), GetSetting("media", new JsonObject()) as JsonObject,
                    Pick(patch["media"], DefaultMedia().Select(k => k.Key))));
            // ContainsKey rather than Truthy, so a patch can set featuredRaceId to null;
            // FixFeatured below only runs when races are also sent.
            if (patch.ContainsKey("featuredRaceId")) SetSetting("featuredRaceId", patch["featuredRaceId"]?.DeepClone());
            if (patch["races"] is JsonArray list)
            {
                SyncRaces(list, terminal);
                FixFeatured();
            }
        });
    }

    /// <summary>
    /// Keeps featuredRaceId pointing at an existing race. If it names none, the first race not yet
    /// resulted is chosen, or the first race when all are resulted; with no races it is left as is.
    /// </summary>
    private void FixFeatured()
    {
        var races = Races();
        var curId = GetSetting("featuredRaceId") is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;
        if (races.Count == 0 || races.Any(r => r.Id == curId)) return;
        var pick = races.FirstOrDefault(r => r.Status != "resulted") ?? races[0];
        SetSetting("featuredRaceId", pick.Id);
    }

    /// <summary>Bring the races table in line with the setup form. Renumbers,
    /// refuses to delete a race that has tickets, keeps stake/runners/status for untouched races,
    /// and audits odds that actually changed.</summary>
    private void SyncRaces(JsonArray list, string terminal)
    {
        // Read before any change, so the old runners, prices and modes are available when
        // comparing each row.
        var existing = Races().ToDictionary(r => r.Id);
        // horses that already have tickets: the field may grow but never lose a horse someone bet on
        var sold = new Dictionary<string, (int count, double maxNo)>();
        // Every ticket counts here, void ones too, since the query has no status filter.
        foreach (var row in Query("SELECT race_id, horse, sel FROM tickets"))
        {
            var rid = (string)row["race_id"]!;
            sold.TryGetValue(rid, out var cur);
            cur.count += 1;
            var sels = new List<double> { AsDouble(row["horse"]) };
            if (row["sel"] != null) { try { if (JsonNode.Parse((string)row["sel"]!) is JsonArray a) sels.AddRange(a.Select(x => Js.Num(x))); } catch { } }
            // maxNo is the highest runner number on any ticket for the race, counting both horses
            // of a forecast. Example: tickets on horse 3 and a forecast on [5,7] give maxNo 7, so
            // the later check refuses a field of six runners.
            cur.maxNo = Math.Max(cur.maxNo, sels.Where(Js.IsFinite).DefaultIfEmpty(double.NegativeInfinity).Max());
            sold[rid] = cur;
        }
        // Ids the form still lists; any existing race not among them is deleted below.
        var kept = new HashSet<string>(list.Select(r => Js.ToText(r?["id"])));
        foreach (var (id, race) in existing)
        {
            if (kept.Contains(id)) continue;
            // Throwing here rolls back the whole SaveConfig, including any race already deleted
            // earlier in this loop.
            if (sold.ContainsKey(id))
                throw new UserError($"Race {race.Number} has tickets and cannot be deleted.", 400);
            Exec("DELETE FROM races WHERE id = ?", id);
            Audit("race.delete", $"Race {race.Number}", terminal);
        }

        // Races are renumbered from their position in the list: the first row becomes race 1, the
        // second race 2, and so on.
        for (var i = 0; i < list.Count; i++)
        {
            var row = list[i] as JsonObject ?? new JsonObject();
            var number = i + 1;
            var runnerNodes = row["runners"] as JsonArray ?? new JsonArray();
            var runners = runnerNodes.Select(xn =>
            {
                var x = xn as JsonObject ?? new JsonObject();
                var odds = NormOdds(x["odds"]);
                // Odds text that is present but unreadable is refused with the race and horse
                // named, rather than being stored as ''; blank odds are allowed and store ''.
                if (Js.Truthy(x["odds"]) && Js.ToText(x["odds"]).Trim().Length > 0 && odds == "")
                    throw new UserError($"Race {number}, horse {Js.ToText(x["no"], "undefined")}: "
                        + $"\"{Js.ToText(x["odds"])}\" isn’t a price I understand. Use e.g. 5/1, 11/4, evens or 3.5.", 400);
                var nm = Js.Or(x["name"]);
                var ow = Js.Or(x["owner"]);
                return new Runner
                {
                    No = (int)Js.Num(x["no"]),
                    Name = nm.Length > 60 ? nm[..60] : nm,
                    Owner = ow.Length > 60 ? ow[..60] : ow,
                    Odds = odds,
                    OwnerPaid = Js.IsTrue(x["ownerPaid"]),
                };
            }).ToList();
            var id = Js.ToText(row["id"]);
            existing.TryGetValue(id, out var old);
            sold.TryGetValue(id, out var sale);
            var hadTickets = sold.ContainsKey(id);
            var sponsor = Js.Or(row["sponsor"]);
            var sponsorT = sponsor.Length > 80 ? sponsor[..80] : sponsor;  // the form caps this at 80 — re-enforce here
            var mode = Js.StrictEquals(row["mode"], "fixed") ? "fixed" : "tote";
            var pct = RacePct(row["charityPct"]);

            if (old == null)
            {
                InsertRace(new Race
                {
                    Id = id, Number = number, Name = Js.Or(row["name"]), Sponsor = sponsorT,
                    Price = Positive(row["price"], "Race price"), Runners = runners,
                    Video = Js.Or(row["video"]), Mode = mode, CharityPct = pct
                });
                Audit("race.add", $"Race {number}", terminal);
            }
            else
            {
                // Compares the count of runners with the highest runner number sold, so a race
                // with tickets on horse 7 needs at least seven runners.
                if (hadTickets && runners.Count < sale.maxNo)
                    throw new UserError($"Race {old.Number}: horse {Js.Str(sale.maxNo)} has tickets, so the field cannot be smaller than {Js.Str(sale.maxNo)}.", 400);
                if (hadTickets && mode != old.Mode)
                    throw new UserError($"Race {old.Number} already has tickets, so it can’t switch between tote and fixed odds.", 400);
                // Once tickets exist the stake stays at the old price and the form's price is
                // ignored; otherwise it must be above zero.
                var price = hadTickets ? old.Price : Positive(row["price"], "Race price");
                Exec("UPDATE races SET number = ?, name = ?, sponsor = ?, price = ?, video = ?, mode = ?, charity_pct = ? WHERE id = ?",
                    number, Js.Or(row["name"]), sponsorT, price, Js.Or(row["video"]), mode, pct, id);
                // A change of charity share is only audited once the race has tickets.
                if (hadTickets && pct != old.CharityPct)
                    Audit("race.charity", $"Race {old.Number}: charity share {(pct == null ? "back to the event default" : Js.Str(pct.Value) + "%")}", terminal);
                // A runner counts as repriced when it existed before, its odds text differs and
                // the new odds are not blank; new horses and cleared odds are not listed.
                var repriced = runners.Where(x => {
                    var o = old.Runners.FirstOrDefault(y => y.No == x.No);
                    return o != null && (o.Odds ?? "") != x.Odds && x.Odds != "";
                }).ToList();
                if (mode == "fixed" && repriced.Count > 0 && hadTickets)
                    Audit("odds", $"Race {old.Number}: " + string.Join(", ", repriced.Select(x => $"#{x.No} {x.Odds}")), terminal);
                foreach (var x in runners)
                {
                    // A runner with no previous entry counts as not paid, so a new runner marked
                    // paid is audited as owner.paid.
                    var prev = old.Runners.FirstOrDefault(y => y.No == x.No)?.OwnerPaid ?? false;
                    if (prev != x.OwnerPaid)
                    {
                        var runner = $"Race {old.Number} #{x.No}" + (x.Name != "" ? $" {x.Name}" : "") + (x.Owner != "" ? $" ({x.Owner})" : "");
                        Audit(x.OwnerPaid ? "owner.paid" : "owner.unpaid", runner + (x.OwnerPaid ? " — horse paid for" : " — marked not paid"), terminal);
                    }
                }
                // Runners are replaced wholesale, so a number absent from the form is removed;
                // runners with tickets are protected only by the field-size check above.
                Exec("DELETE FROM runners WHERE race_id = ?", id);
                foreach (var x in runners)
                    Exec("INSERT INTO runners (race_id, no, name, owner, odds, owner_paid) VALUES (?, ?, ?, ?, ?, ?)",
                        id, x.No, x.Name, x.Owner, x.Odds, x.OwnerPaid ? 1 : 0);
            }
        }
    }

    // ---------- tickets ----------

    /// <summary>Sell with no idempotence key (in-process callers: the operator screen itself).</summary>
    public List<Ticket> IssueTickets(JsonNode? linesNode, string? terminal, JsonNode? payMethod)
        => IssueTickets(linesNode, terminal, payMethod, null, out _);

    /// <summary>Sell one betting slip’s lines as tickets in one transaction. Returns the tickets created.
    /// With a <paramref name="requestId"/> a repeat sends you back exactly what the first one sold instead
    /// of selling the same bet twice. Each line ticket carries the shared requestId as its stored txn, so
    /// the scoped lookup below keeps idempotence working and lets a live void tell slip-mates apart.</summary>
    public List<Ticket> IssueTickets(JsonNode? linesNode, string? terminal, JsonNode? payMethod,
                                      string? requestId, out bool replayed)
    {
        // only a well-formed id may be stored on the tickets it names
        var req = requestId != null && RequestIdRe.IsMatch(requestId) ? requestId : null;
        // Held across the replay lookup and the sale, so two copies of the same request cannot
        // both miss the lookup and both sell.
        lock (Gate)
        {
            // Without a well-formed id there is no replay check and every call sells.
            if (req != null)
            {
                // Tickets from a first sale carry the request id as their txn, so finding any
                // means this request was already served; they come back whatever their status now
                // is.
                var made = Query("SELECT * FROM tickets WHERE txn = ? ORDER BY serial", req).Select(RowToTicket).ToList();
                if (made.Count > 0)
                {
                    replayed = true;
                    Audit("sale.retry", $"{made.Count} ticket(s) {string.Join(",", made.Select(t => t.Code))} were already sold — handed back, not sold twice", terminal);
                    return made;
                }
            }
            // Set on both paths because it is an out parameter.
            replayed = false;
            return IssueNew(linesNode, terminal, payMethod, req);
        }
    }

    private List<Ticket> IssueNew(JsonNode? linesNode, string? terminal, JsonNode? payMethod, string? req)
    {
        // Refused before the transaction starts, so an empty slip writes nothing.
        if (linesNode is not JsonArray lines || lines.Count == 0) throw new UserError("Nothing to sell.", 400);
        // Anything other than exactly 'card' is taken as cash.
        var pay = Js.StrictEquals(payMethod, "card") ? "card" : "cash";
        return Tx(() =>
        {
            // Settings and races are read once per sale, inside the transaction, so every line is
            // checked against the same state.
            var cfg = EventSettings();
            var races = Races().ToDictionary(r => r.Id);
            // Serials continue from the highest existing one; the IMMEDIATE transaction keeps
            // another writer from taking the same numbers before the inserts. Example: with
            // tickets up to 57, a three-line slip gets 58, 59 and 60.
            var maxSerial = (long)Scalar("SELECT COALESCE(MAX(serial), 0) FROM tickets")!;
            // Every line of the slip shares one txn, either the request id or a fresh
            // ToteCore.Uid(), which is what VoidTransaction and the replay lookup group by.
            var txn = req ?? ToteCore.Uid();
            var soldAt = Js.Now();
            var sold = new List<Ticket>();
            var maxMult = Js.Num(cfg["maxUnits"]);
            // An unreadable or zero maxUnits falls back to 10000 units per ticket; perTicketMax is
            // at least 1.
            if (double.IsNaN(maxMult) || maxMult == 0) maxMult = 10000;
            var perTicketMax = Math.Max(1, maxMult);
            var spent = new Dictionary<string, double>();  // "raceid|horse" → possible winnings added by this transaction
            foreach (var line in lines)
            {
                var entry = line as JsonObject ?? new JsonObject();
                var race = Js.IsString(entry["raceId"]) && races.TryGetValue((string)entry["raceId"]!, out var rr) ? rr : null;
                if (!ToteCore.CanSell(race))
                    throw new UserError($"Race {(race != null ? race.Number.ToString() : "?")} is no longer taking bets.", 400);
                bool IsRunner(double n) => race!.Runners.Any(x => x.No == n);
                // An absent or falsy bet means 'win'. A bet that is present but not a string
                // becomes '\0' instead of falling back to 'win'.
                var bet = Js.Truthy(entry["bet"]) ? (Js.IsString(entry["bet"]) ? (string)entry["bet"]! : "\0") : "win";
                if (!ToteCore.Bets.Contains(bet)) throw new UserError("Unknown bet type.", 400);
                if (race.Mode == "fixed" && bet != "win")
                    throw new UserError($"Race {race.Number} is a fixed-odds race — win bets only.", 400);
                if (bet == "place" && !Js.Truthy(cfg["betPlace"]))
                    throw new UserError("Place betting is switched off.", 400);
                if (bet == "forecast" && !Js.Truthy(cfg["betForecast"]))
                    throw new UserError("Forecast betting is switched off.", 400);
                // An absent horse is forced to NaN, which no runner number equals, so it fails the
                // runner check.
                var horse = Js.Num(entry["horse"]);
                if (entry["horse"] == null) horse = double.NaN;
                List<int>? sel = null;
                // A forecast needs exactly two different runners of this race; its first selection
                // becomes the ticket's horse and both go into sel. Example: sel [5,2] stores horse
                // 5 and sel [5,2].
                if (bet == "forecast")
                {
                    var selArr = entry["sel"] as JsonArray ?? new JsonArray();
                    var selNums = selArr.Select(x => x == null ? double.NaN : Js.Num(x)).ToList();
                    if (selNums.Count != 2 || selNums[0] == selNums[1] || !IsRunner(selNums[0]) || !IsRunner(selNums[1]))
                        throw new UserError($"A forecast needs two different horses from race {race.Number}.", 400);
                    sel = selNums.Select(x => (int)x).ToList();
                    horse = selNums[0];
                }
                var units = Math.Floor(entry["units"] == null ? double.NaN : Js.Num(entry["units"]));   // decimals dropped (bounds-checked)
                if (!IsRunner(horse)) throw new UserError($"Horse {Js.Str(horse)} is not running in race {race.Number}.", 400);
                if (!(units >= 1)) throw new UserError("Invalid number of units.", 400);
                // Example with maxUnits 500: 2.7 units floors to 2 and is sold, while 600 is
                // refused.
                if (units > perTicketMax) throw new UserError($"The most units on one ticket is {Js.Str(perTicketMax)} (Settings → Selling).", 400);
                var h = (int)horse;
                var u = (int)units;
                // A fixed-odds ticket takes the runner's current price and keeps it in its own
                // odds column; tote tickets carry no odds.
                var odds = race.Mode != "fixed" ? null : ToteCore.ParseOdds(race.Runners.FirstOrDefault(x => x.No == h)?.Odds);
                if (race.Mode == "fixed" && odds == null)
                    throw new UserError($"Race {race.Number}: horse {h} has no price set yet.", 400);
                var oddsText = odds?.Text;
                if (race.Mode == "fixed")
                {
                    // Liability is only checked when maxLiability is above zero; 0 or an
                    // unreadable value means no limit.
                    var maxLiability = Js.Num(cfg["maxLiability"]); if (double.IsNaN(maxLiability)) maxLiability = 0;
                    if (maxLiability > 0)
                    {
                        var key = race.Id + "|" + h;
                        double already = 0;
                        // What the horse could already pay out: each valid ticket's stake times
                        // (odds + 1), using the odds stored on that ticket. A ticket whose stored
                        // odds do not parse adds nothing.
                        foreach (var r in Query("SELECT amount, odds FROM tickets WHERE race_id = ? AND horse = ? AND status = 'valid'", race.Id, h))
                        {
                            var o = ToteCore.ParseOdds(AsText(r["odds"]));
                            already += o != null ? AsDouble(r["amount"]) * (o.Value + 1) : 0;
                        }
                        // spent accumulates per race and horse across the lines of this slip, so
                        // two lines on one horse are checked together. Example: limit 100, price
                        // 1, odds value 4: an existing 60 plus a 10-unit line (10 × 1 × 5 = 50)
                        // comes to 110 and is refused.
                        spent[key] = (spent.TryGetValue(key, out var s0) ? s0 : 0) + u * race.Price * (odds!.Value + 1);
                        // The 1e-9 allowance stops floating-point rounding from refusing a bet
                        // that lands exactly on the limit.
                        if (already + spent[key] > maxLiability + 1e-9)
                            throw new UserError($"Race {race.Number}, #{h}: this bet would take the most we could pay out on that horse over {ToteCore.Money(maxLiability)} (it’s {ToteCore.Money(already)} now). Take a smaller stake, or shorten the price.", 400);
                    }
                }
                // The amount is units times the race price, rounded by ToteCore.Round2, and the
                // price itself is copied onto the ticket.
                var serial = ++maxSerial;
                Exec(@"INSERT INTO tickets (serial, code, check_code, race_id, horse, units, price, amount, sold_at, txn, terminal, bet, sel, pay_method, odds)
                       VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    serial, ToteCore.CodeFor(serial), ToteCore.MakeCheck(), race.Id, h, u, race.Price,
                    ToteCore.Round2(u * race.Price), soldAt, txn, string.IsNullOrEmpty(terminal) ? null : terminal, bet, sel != null ? Json.Stringify(sel) : null, pay, oddsText);
                // Each ticket is read back from the table, so the caller gets the stored form,
                // including its code and check code.
                sold.Add(Ticket(serial)!);
            }
            // One audit entry covers the whole slip, listing every code and the rounded total.
            var total = ToteCore.Round2(sold.Sum(t => t.Amount));
            Audit("sale", $"{sold.Count} ticket(s) {string.Join(",", sold.Select(t => t.Code))} = {ToteCore.Money(total)} {pay}", terminal);
            return sold;
        });
    }

    /// <summary>Cancel every still-valid ticket from one "Buy": the undo for a slip whose receipt didn’t print.
    /// Refuses if the races have closed (the tickets are already paper). Returns the count voided and the total refunded.</summary>
    public JsonObject VoidTransaction(string txn, string? terminal)
    {
        return Tx(() =>
        {
            // Only still-valid tickets count; ones voided singly before are left out of both the
            // update and the refund.
            var valid = Query("SELECT * FROM tickets WHERE txn = ? AND status = 'valid'", txn).Select(RowToTicket).ToList();
            if (valid.Count == 0) throw new UserError("Nothing left to void in that sale.", 400);
            var races = Races().ToDictionary(r => r.Id);
            // Every remaining ticket's race must still be selling, otherwise nothing is voided and
            // the message points to voiding one at a time.
            foreach (var t in valid)
            {
                var r = races.GetValueOrDefault(t.RaceId);
                if (!ToteCore.CanSell(r))
                    throw new UserError($"Race {races[t.RaceId].Number} has already closed, so this sale can't be voided. Void the other tickets one by one instead.", 400);
            }
            // Uses the same txn and status filter as the read, so exactly the tickets counted are
            // voided, all with one timestamp.
            Exec("UPDATE tickets SET status = 'void', voided_at = ?, void_reason = 'Sale cancelled' WHERE txn = ? AND status = 'valid'", Js.Now(), txn);
            var refunded = ToteCore.Round2(valid.Sum(t => t.Amount));
            Audit("void.sale", $"{valid.Count} ticket(s) {string.Join(",", valid.Select(t => t.Code))} refunded {ToteCore.Money(refunded)}", terminal);
            return new JsonObject { ["count"] = valid.Count, ["total"] = refunded };
        });
    }

    public double PayTicket(string serial, string terminal)
    {
        return Tx(() =>
        {
            // The full event state is loaded so ToteCore.TicketPayout can work from the settings,
            // races and tickets together.
            var state = State();
            var n = Js.NumStr(serial);
            // Unreadable text gives NaN, which equals no serial, so it ends as 'Ticket not
            // found.'.
            var t = state.Tickets.FirstOrDefault(x => x.Serial == n);
            if (t == null) throw new UserError("Ticket not found.", 404);
            if (t.PaidAt != null) throw new UserError($"Ticket {t.Code} was already paid.", 400);
            var amount = ToteCore.TicketPayout(t, state);
            // A payout of zero or less is refused before anything is written.
            if (amount <= 0) throw new UserError("This ticket has nothing to pay.", 400);
            // predicated on paid_at IS NULL, so a repeat can't record the slip paid twice
            if (Exec("UPDATE tickets SET paid_at = ?, paid_amount = ?, paid_by = ? WHERE serial = ? AND paid_at IS NULL",
                Js.Now(), amount, string.IsNullOrEmpty(terminal) ? null : terminal, t.Serial) != 1)
                throw new UserError($"Ticket {t.Code} was already paid.", 400);
            Audit("pay", $"Ticket {t.Code} paid {ToteCore.Money(amount)}", terminal);
            return amount;
        });
    }

    public double UnpayTicket(string serial, JsonNode? reason, string? terminal)
    {
        return Tx(() =>
        {
            var t = Ticket(serial) ?? throw new UserError("Ticket not found.", 404);
            if (t.PaidAt == null) throw new UserError($"Ticket {t.Code} has not been paid.", 400);
            // Clears all three payment columns so the ticket can be paid again later.
            Exec("UPDATE tickets SET paid_at = NULL, paid_amount = 0, paid_by = NULL WHERE serial = ?", t.Serial);
            var why = Js.Truthy(reason) ? Js.ToText(reason) : "";
            Audit("pay.undo", $"Ticket {t.Code} payment of {ToteCore.Money(t.PaidAmount)} undone" + (why != "" ? $": {(why.Length > 200 ? why[..200] : why)}" : ""), terminal);
            // Returns the amount that had been paid, read before the reset.
            return t.PaidAmount;
        });
    }

    public void VoidTicket(string serial, JsonNode? reason, string? terminal)
    {
        Tx(() =>
        {
            var t = Ticket(serial) ?? throw new UserError("Ticket not found.", 404);
            // The race check comes before the void check, so a ticket on a race no longer selling
            // reports that, even if it is already void; an unknown race throws 404 from Race.
            if (!ToteCore.CanSell(Race(t.RaceId))) throw new UserError("Tickets can only be voided while the tote for that race is still open.", 400);
            if (t.Status == "void") throw new UserError("Already void.", 400);
            // The stored reason is cut to 200 characters; the audit detail below uses the reason
            // text as given.
            var why = Js.Or(reason);
            Exec("UPDATE tickets SET status = 'void', voided_at = ?, void_reason = ? WHERE serial = ?",
                Js.Now(), why.Length > 200 ? why[..200] : why, t.Serial);
            Audit("void", $"Ticket {t.Code} ({ToteCore.Money(t.Amount)})" + (Js.Truthy(reason) ? $": {Js.ToText(reason)}" : ""), terminal);
        });
    }

    public Ticket MarkReprint(string serial, string? terminal)
    {
        // Runs under the lock without Tx, so the counter update and the audit entry commit as two
        // separate statements.
        lock (Gate)
        {
            var t = Ticket(serial) ?? throw new UserError("Ticket not found.", 404);
            if (t.Status == "void") throw new UserError("Void tickets cannot be reprinted.", 400);
            Exec("UPDATE tickets SET reprints = reprints + 1 WHERE serial = ?", t.Serial);
            Audit("reprint", $"Ticket {t.Code}", terminal);
            // Read again so the returned ticket shows the incremented reprint count.
            return Ticket(serial)!;
        }
    }

    // ---------- race lifecycle ----------

    public void RaceAction(string id, string action, JsonObject body, string? terminal)
    {
        // Each action runs in one transaction with its audit entry; a UserError from any check
        // rolls the whole action back.
        Tx(() =>
        {
            var race = Race(id);
            switch (action)
            {
                case "open":
                    // 'open' also reopens a closed race and clears closed_at; only a resulted race
                    // is refused.
                    if (race.Status == "resulted") throw new UserError("Race already resulted.", 400);
                    Exec("UPDATE races SET status = 'open', closed_at = NULL WHERE id = ?", id);
                    SetSetting("featuredRaceId", id);
                    break;
                case "close":
                    if (!ToteCore.CanSell(race)) throw new UserError("Tote is not open for this race.", 400);
                    // Closing clears any pending countdown so DueCountdowns no longer picks the
                    // race up.
                    Exec("UPDATE races SET status = 'closed', closed_at = ?, closes_at = NULL WHERE id = ?", Js.Now(), id);
                    SetSetting("featuredRaceId", id);
                    break;
                case "countdown":
                {
                    if (!ToteCore.CanSell(race)) throw new UserError("The tote for this race is not open.", 400);
                    // An absent or null seconds value cancels the countdown; otherwise it is
                    // rounded and must lie between 5 and 10800 seconds.
                    double? secs = !Js.IsNull(body["seconds"]) ? Js.Round(Js.Num(body["seconds"])) : null;
                    if (secs != null && (secs < 5 || secs > 10800)) throw new UserError("Choose between 5 seconds and 3 hours.", 400);
                    // closes_at becomes Js.Now() plus the seconds times 1000, and the race is set
                    // open even if it was upcoming. Example: 90 seconds sets closes_at 90000 after
                    // now.
                    Exec("UPDATE races SET closes_at = ?, status = 'open' WHERE id = ?",
                        secs == null ? null : (object)(Js.Now() + (long)(secs.Value * 1000)), id);
                    SetSetting("featuredRaceId", id);
                    // Rewrites the action for the audit line: 90 seconds gives 'countdown 1.5 min'
                    // (minutes rounded to one decimal), logged as race.countdown with detail '1.5
                    // min'; no seconds gives 'countdown cancelled'.
                    action = secs == null ? "countdown cancelled" : "countdown " + Js.Str(Js.Round(secs.Value / 60.0 * 10) / 10) + " min";
                    break;
                }
                case "reopen":
                    // Only closed races reopen; a resulted race must be undone first.
                    if (race.Status != "closed") throw new UserError("Only a closed race can be reopened.", 400);
                    Exec("UPDATE races SET status = 'open', closed_at = NULL WHERE id = ?", id);
                    break;
                case "result":
                {
                    if (race.Status != "closed") throw new UserError("Close the tote before entering the result.", 400);
                    var placingsArr = body["placings"] as JsonArray;
                    // Without placings, the winners field is wrapped as the first placing, e.g.
                    // winners [3] becomes [[3]]; with neither, the empty list ends in 'Select the
                    // winner.'.
                    if (placingsArr == null)
                    {
                        var first = Js.Truthy(body["winners"]) ? body["winners"]!.DeepClone() : new JsonArray();
                        placingsArr = new JsonArray(first);
                    }
                    // seen spans every position, so a runner counts only at its first position.
                    // Within a position duplicates are dropped, numbers not in the race are
                    // dropped, empty positions are removed and at most four are kept. Example with
                    // runners 1–8: [[3,3],[3,5],[9]] becomes [[3],[5]].
                    var seen = new HashSet<double>();
                    var placings = placingsArr.Select(pos =>
                    {
                        var items = pos is JsonArray posA ? posA.ToList() : new List<JsonNode?> { pos };
                        return items.Select(x => x == null ? 0 : Js.Num(x)).Distinct()
                            .Where(n => race.Runners.Any(x => x.No == n) && seen.Add(n)).Select(n => (int)n).ToList();
                    }).Where(p => p.Count > 0).Take(4).ToList();
                    if (placings.Count == 0) throw new UserError("Select the winner.", 400);
                    var settings = EventSettings();
                    var bets = Query("SELECT bet, COUNT(*) AS n FROM tickets WHERE race_id = ? AND status = 'valid' GROUP BY bet", id)
                               .ToDictionary(r => AsText(r["bet"]) ?? "", r => (long)AsLong(r["n"])!);
                    var placedCount = placings.Sum(p => p.Count);
                    // A forecast needs a second horse: either two tied in first place or a second
                    // position.
                    if (bets.GetValueOrDefault("forecast") > 0 && placings[0].Count < 2 && placings.Count < 2)
                        throw new UserError("This race has forecast bets — enter who came 2nd as well.", 400);
                    // The places to fill come from ToteCore.PlaceCount but never exceed the
                    // runners in the race, and every horse across all positions counts toward
                    // them.
                    var placeSlots = Math.Min(ToteCore.PlaceCount(race, settings), race.Runners.Count);
                    if (bets.GetValueOrDefault("place") > 0 && placedCount < placeSlots)
                        throw new UserError($"This race has place bets — enter the first {placeSlots} finishers.", 400);
                    // winners holds the first position, so readers that use only winners see the
                    // same first place.
                    Exec("UPDATE races SET status = 'resulted', winners = ?, placings = ?, abandoned = 0, result_at = ? WHERE id = ?",
                        Json.Stringify(placings[0]), Json.Stringify(placings), Js.Now(), id);
                    SetSetting("featuredRaceId", id);
                    // Example: placings [[3],[5,6]] gives 'result #3, 2nd #5 & #6', which the
                    // audit below records as 'Race 4 won by #3, 2nd #5 & #6' for race 4. Only the
                    // first three positions are named, though four may be stored.
                    action += $" #{string.Join(" & #", placings[0])}"
                        + (placings.Count > 1 ? $", 2nd #{string.Join(" & #", placings[1])}" : "")
                        + (placings.Count > 2 ? $", 3rd #{string.Join(" & #", placings[2])}" : "");
                    break;
                }
                case "abandon":
                    if (race.Status == "resulted") throw new UserError("Undo the result first.", 400);
                    // Abandoning records the race as resulted with no winners and abandoned set,
                    // which keeps open and reopen refused until it is undone; placings are not
                    // touched.
                    Exec("UPDATE races SET status = 'resulted', winners = '[]', abandoned = 1, result_at = ? WHERE id = ?",
                        Js.Now(), id);
                    break;
                case "undo":
                    // A result with any paid ticket is locked, and this is checked before the
                    // status.
                    if ((long)Scalar("SELECT COUNT(*) FROM tickets WHERE race_id = ? AND paid_at IS NOT NULL", id)! > 0)
                        throw new UserError("Winnings have already been paid on this race — the result cannot be changed.", 400);
                    if (race.Status != "resulted") throw new UserError("This race has no result to undo.", 400);
                    // Undo returns the race to closed, not open, so a result can be entered again
                    // straight away.
                    Exec("UPDATE races SET status = 'closed', winners = '[]', placings = '[]', abandoned = 0, result_at = NULL WHERE id = ?", id);
                    break;
                default:
                    throw new UserError("Unknown action", 404);
            }
            // The first word of action is the audit verb and the rest is the detail, e.g.
            // 'countdown cancelled' logs race.countdown with 'Race 2: cancelled'.
            var words = action.Split(' ');
            var verb = words[0];
            var detail = string.Join(" ", words.Skip(1));
            // A result reads 'Race N won by …'; other actions add ': detail' only when there is
            // one, so a plain close logs just 'Race 3'.
            Audit("race." + verb, $"Race {race.Number}" + (verb == "result" ? $" won by {detail}" : (detail != "" ? $": {detail}" : "")), terminal);
        });
    }

    /// <summary>Ids of races whose pre-off countdown came due.</summary>
    public List<string> DueCountdowns(long? now = null) =>
        Query("SELECT id FROM races WHERE status IN ('upcoming','open') AND closes_at IS NOT NULL AND closes_at <= ?", now ?? Js.Now())
            .Select(r => (string)r["id"]!).ToList();

    // ---------- security, cash-up, admin ----------

    public JsonObject Security() => Merge(DefaultSecurity(), GetSetting("security", new JsonObject()) as JsonObject);

    /// <summary>A staff PIN is usually typed on a touchscreen — four to eight digits only.</summary>
    public void SaveSecurity(JsonObject patch, string terminal)
    {
        // Lock held across reading, checking and saving so two PIN changes cannot interleave; the
        // setting and the audit entry are separate commits.
        lock (Gate)
        {
            var s = Security();
            foreach (var key in new[] { "managerPin", "sellerPin" })
                if (patch.ContainsKey(key))
                {
                    // Only keys present in the patch change; an empty value clears that PIN,
                    // anything else must be 4 to 8 digits.
                    var v = Js.Or(patch[key]).Trim();
                    if (v != "" && !Regex.IsMatch(v, @"^[0-9]{4,8}$"))
                        throw new UserError("PINs must be 4 to 8 digits.", 400);
                    s[key] = v;
                }
            // Two empty PINs are allowed, two equal non-empty ones are not. The check runs on the
            // combined result, so changing one PIN to match the saved other is caught.
            if (Js.ToText(s["managerPin"]) != "" && Js.ToText(s["managerPin"]) == Js.ToText(s["sellerPin"]))
                throw new UserError("The manager and seller PINs must be different.", 400);
            SetSetting("security", s);
            Audit("security", "Staff PINs updated", terminal);
        }
    }

    /// <summary>
    /// Returns copies: Merge of a single object deep-clones it, so callers can edit the result
    /// without touching the stored setting. Absent or non-object parts read as empty objects.
    /// </summary>
    public JsonObject Cashup()
    {
        var c = GetSetting("cashup") as JsonObject ?? new JsonObject();
        return new JsonObject
        {
            ["floats"] = Merge(c["floats"] as JsonObject),
            ["counted"] = Merge(c["counted"] as JsonObject),
        };
    }

    public void SaveCashup(JsonObject patch)
    {
        // Entries of floats and counted are updated one by one, so a patch changes only the
        // entries it names.
        lock (Gate)
        {
            var c = Cashup();
            foreach (var key in new[] { "floats", "counted" })
                if (Js.Truthy(patch[key]) && patch[key] is JsonObject src)
                {
                    var o = (JsonObject)c[key]!;
                    foreach (var kv in src)
                    {
                        var k = kv.Key; var v = kv.Value;
                        var id = k.Length > 40 ? k[..40] : k;   // deviceIds are tiny, but never let one become a bloated key
                        // Null or '' removes the entry.
                        if (Js.IsNull(v) || (Js.IsString(v) && (string)v! == "")) o.Remove(id);
                        else
                        {
                            var n = Js.Num(v);
                            // A negative, unreadable or infinite amount stops the whole save,
                            // since nothing is written until SetSetting below; valid amounts are
                            // rounded by ToteCore.Round2.
                            if (!Js.IsFinite(n) || n < 0) throw new UserError("Enter a valid amount.", 400);
                            o[id] = ToteCore.Round2(n);
                        }
                    }
                }
            SetSetting("cashup", c);
        }
    }

    /// <summary>Discard tickets and reopen every race, keeping the event setup (destructive; confirmed in the UI).</summary>
    public void ClearTickets(string terminal)
    {
        Tx(() =>
        {
            // Tickets go first, then every race returns to upcoming with results and times
            // cleared, all in one transaction; runners, prices and settings stay.
            Exec("DELETE FROM tickets; UPDATE races SET status = 'upcoming', winners = '[]', placings = '[]', abandoned = 0, closed_at = NULL, result_at = NULL, closes_at = NULL;");
            // The first race by number becomes featured, or null when there are no races.
            var first = Scalar("SELECT id FROM races ORDER BY number LIMIT 1");
            SetSetting("featuredRaceId", first == null ? null : JsonValue.Create((string)first));
            Audit("admin.clear", "All tickets and results cleared", terminal);
        });
    }

    public void FactoryReset(string terminal)
    {
        // Wipes every table, audit included, in one transaction; Seed then runs its own
        // transaction, since Tx cannot nest, so the reset entry becomes the only row in the new
        // log.
        Tx(() => Exec("DELETE FROM tickets; DELETE FROM runners; DELETE FROM races; DELETE FROM settings; DELETE FROM audit;"));
        Seed(); Audit("admin.factory-reset", "Factory reset — everything restored to out-of-the-box defaults", terminal);
    }

    /// <summary>Wipes event data but keeps your equipment setup (printer, promo media, autocopy and
    /// templates) — the usual "new event, same venue" reset. The audit log is kept.</summary>
    public void ResetAll(string terminal)
    {
        lock (Gate)
        {
            // Kept settings are read before the delete, which removes every setting. Printer and
            // media fall back to defaults; autocopy and templates are only restored when truthy.
            // Security settings are not among those kept.
            var printer = GetSetting("printer", DefaultPrinter());
            var media = GetSetting("media", DefaultMedia());
            var autocopy = GetSetting("autocopy");
            var templates = GetSetting("templates");
            // The audit table is not in this list, so the log survives the reset.
            Tx(() => Exec("DELETE FROM tickets; DELETE FROM runners; DELETE FROM races; DELETE FROM settings;"));
            // Seed and the restore run as separate transactions after the delete, all under the
            // lock taken above, so no other call on this store runs between them.
            Seed();
            Tx(() => { SetSetting("printer", printer); SetSetting("media", media);
                       if (Js.Truthy(autocopy)) SetSetting("autocopy", autocopy);
                       if (Js.Truthy(templates)) SetSetting("templates", templates);
                       Audit("admin.reset", "Everything reset", terminal); });
        }
    }

    // ---------- backup and restore ----------

    public JsonObject ExportData(bool full)
    {
        // A config export strips the full state: no tickets, and every race back to upcoming with
        // results, times and owner-paid flags cleared, keeping runners and prices.
        var s = State();
        if (!full)
        {
            s.Tickets = new();
            foreach (var r in s.Races)
            {
                r.Status = "upcoming"; r.Winners = new(); r.Placings = new(); r.Abandoned = false;
                r.ClosedAt = null; r.ResultAt = null; r.ClosesAt = null;
                r.Runners.ForEach(x => x.OwnerPaid = false);
            }
        }
        // kind tells a full backup from a config file; ImportData itself only checks for races and
        // an event.
        var node = (JsonObject)Json.ToNode(s)!;
        node["kind"] = full ? "full-backup" : "config";
        node["exportedAt"] = Js.Iso(Js.Now());
        node["app"] = "toteflow";
        return node;
    }

    public void ImportData(JsonNode? data, string terminal)
    {
        // Minimum shape: an object with a races array and a truthy event.
        if (data is not JsonObject o || !(o["races"] is JsonArray) || !Js.Truthy(o["event"]))
            throw new UserError("Not a ToteFlow file.", 400);
        // Any other failure is rolled back by the import's transaction and reported as one
        // UserError quoting the underlying message; a UserError passes through unchanged.
        try { ImportRows(o, terminal); }
        catch (Exception e) when (e is not UserError) { throw new UserError($"This file is damaged or from an incompatible version, so nothing was imported ({e.Message}).", 400); }
    }

    /// <summary>Only an actual array contributes entries; anything else gives an empty list.</summary>
    private static List<int> NumList(JsonNode? n) =>
        n is JsonArray arr ? arr.Select(x => (int)Js.Num(x)).ToList() : new List<int>();

    private void ImportRows(JsonObject data, string terminal)
    {
        Tx(() =>
        {
            // Races, runners and tickets are replaced; printer, security and cash-up settings and
            // the audit log are kept.
            Exec("DELETE FROM tickets; DELETE FROM runners; DELETE FROM races;");
            // The event is rebuilt from defaults plus the file's known keys, not from the saved
            // event, then cleaned; a bad ticket price throws and aborts the import.
            SetSetting("event", CleanEvent(Merge(DefaultEvent(), Pick(data["event"], DefaultEvent().Select(k => k.Key)))));
            if (Js.Truthy(data["media"]))
                SetSetting("media", Merge(DefaultMedia(), GetSetting("media", new JsonObject()) as JsonObject,
                    Pick(data["media"], DefaultMedia().Select(k => k.Key))));
            // The cleaned ticket price is the fallback for any race without a positive price of
            // its own.
            var price = Js.Num(GetSetting("event")!["ticketPrice"]);
            var races = (JsonArray)data["races"]!;
            for (var i = 0; i < races.Count; i++)
            {
                var r = races[i] as JsonObject ?? new JsonObject();
                var number = i + 1;
                var rp = Js.Num(r["price"]);
                var status = Js.ToText(r["status"]);
                var runnerNodes = r["runners"] as JsonArray ?? new JsonArray();
                var runners = runnerNodes.Select((xn, k) =>
                {
                    var x = xn as JsonObject ?? new JsonObject();
                    var no = Js.Num(x["no"]);
                    // A runner number of 0 or unreadable takes its 1-based position, e.g. the
                    // third runner without a number becomes 3.
                    if (no == 0 || double.IsNaN(no)) no = k + 1;
                    return new Runner { No = (int)no, Name = Js.Or(x["name"]), Owner = Js.Or(x["owner"]), Odds = Js.IsNull(x["odds"]) ? "" : Js.ToText(x["odds"]), OwnerPaid = Js.IsTrue(x["ownerPaid"]) };
                }).ToList();
                // Placings stay null when not an array, so InsertRace falls back to the winners.
                var placings = r["placings"] is JsonArray parr
                    ? parr.Select(p => p is JsonArray pa ? pa.Select(x => (int)Js.Num(x)).ToList() : new List<int> { (int)Js.Num(p!) }).ToList()
                    : null;
                var cpct = RacePct(r["charityPct"]);
                InsertRace(new Race
                {
                    Id = Js.Truthy(r["id"]) ? Js.ToText(r["id"]) : ToteCore.Uid(), Number = number,
                    Name = Js.Or(r["name"]), Price = rp > 0 ? rp : price,
                    Status = new[] { "upcoming", "open", "closed", "resulted" }.Contains(status) && Js.IsString(r["status"]) ? status : "upcoming",
                    Winners = NumList(r["winners"]), Placings = placings, Abandoned = Js.Truthy(r["abandoned"]),
                    ClosedAt = Js.Truthy(r["closedAt"]) ? (long)Js.Num(r["closedAt"]) : null,
                    ResultAt = Js.Truthy(r["resultAt"]) ? (long)Js.Num(r["resultAt"]) : null,
                    ClosesAt = Js.Truthy(r["closesAt"]) ? (long)Js.Num(r["closesAt"]) : null,
                    Video = Js.Or(r["video"]), Sponsor = Js.Or(r["sponsor"]),
                    Mode = Js.StrictEquals(r["mode"], "fixed") ? "fixed" : "tote",
                    CharityPct = cpct, Runners = runners
                });
            }
            // No tickets array means none. A ticket without a code gets one from ToteCore.CodeFor,
            // one without a check becomes 'XX', status is 'void' only when the file says exactly
            // 'void', and a raceId naming no imported race is refused by the foreign key, aborting
            // the import.
            var tix = data["tickets"] as JsonArray ?? new JsonArray();
            foreach (var t in tix)
            {
                var r = t as JsonObject ?? new JsonObject();
                // Serials come from the file rather than being numbered afresh, so a duplicate
                // serial breaks the primary key and aborts the whole import.
                var serial = (long)Js.Num(r["serial"]);
                var bet = Js.IsString(r["bet"]) && ToteCore.Bets.Contains((string)r["bet"]!) ? (string)r["bet"]! : "win";
                Exec(@"INSERT INTO tickets (serial, code, check_code, race_id, horse, units, price, amount, sold_at, txn, terminal, status, voided_at, void_reason, paid_at, paid_amount, reprints, bet, sel, pay_method, paid_by, odds)
                       VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    serial, Js.Truthy(r["code"]) ? Js.ToText(r["code"]) : ToteCore.CodeFor(serial),
                    Js.Truthy(r["check"]) ? Js.ToText(r["check"]) : "XX", Js.ToText(r["raceId"]), (long)Js.Num(r["horse"]), (long)Js.Num(r["units"]),
                    Js.Num(r["price"]), Js.Num(r["amount"]), Js.Truthy(r["soldAt"]) ? (long)Js.Num(r["soldAt"]) : Js.Now(),
                    Js.Truthy(r["txn"]) ? Js.ToText(r["txn"]) : null, Js.Truthy(r["terminal"]) ? Js.ToText(r["terminal"]) : null,
                    Js.StrictEquals(r["status"], "void") ? "void" : "valid",
                    Js.Truthy(r["voidedAt"]) ? (long)Js.Num(r["voidedAt"]) : null, Js.Truthy(r["voidReason"]) ? Js.ToText(r["voidReason"]) : null,
                    Js.Truthy(r["paidAt"]) ? (long)Js.Num(r["paidAt"]) : null, Js.Truthy(r["paidAmount"]) ? Js.Num(r["paidAmount"]) : 0,
                    Js.Truthy(r["reprints"]) ? (long)Js.Num(r["reprints"]) : 0, bet,
                    Js.Truthy(r["sel"]) ? Json.Str(r["sel"]) : null,
                    Js.StrictEquals(r["payMethod"], "card") ? "card" : "cash", Js.Truthy(r["paidBy"]) ? Js.ToText(r["paidBy"]) : null,
                    Js.Truthy(r["odds"]) ? Js.ToText(r["odds"]) : null);
            }
            // The file's featured race is stored first and then replaced by FixFeatured if it
            // names no imported race.
            SetSetting("featuredRaceId", Js.Truthy(data["featuredRaceId"]) ? data["featuredRaceId"]!.DeepClone() : null);
            FixFeatured();
            // Counts come from the file: every race and every entry in its tickets array.
            Audit("admin.import", $"{races.Count} races, {(data["tickets"] as JsonArray)?.Count ?? 0} tickets", terminal);
        });
    }

    // ---------- file health ----------

    /// <summary>Open a database file read-only and make sure it is a complete, readable tote. Null = good.</summary>
    public static string? Verify(string file)
    {
        // Opens its own read-only connection, so any file, such as a backup copy, can be checked
        // without touching the store's connection.
        try
        {
            using var d = new SqliteConnection(new SqliteConnectionStringBuilder {
                DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            d.Open();
            using var c = d.CreateCommand();
            c.CommandText = "PRAGMA quick_check";
            var q = Convert.ToString(c.ExecuteScalar(), CultureInfo.InvariantCulture);
            // quick_check returns 'ok' for a sound file; otherwise its first message is returned
            // as the problem.
            if (q != "ok") return q;
            // A file that passes the check but has no races table fails here, and the exception
            // message is returned.
            c.CommandText = "SELECT COUNT(*) FROM races";
            c.ExecuteScalar();
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>The same integrity check, but on the database this store has open.</summary>
    public string QuickCheck() { lock (Gate) return Convert.ToString(Scalar("PRAGMA quick_check"), CultureInfo.InvariantCulture)!; }

    /// <summary>Tickets whose race is gone — a sign the tables went through different writers at some point.</summary>
    public long OrphanTickets() => (long)Scalar("SELECT COUNT(*) FROM tickets WHERE race_id NOT IN (SELECT id FROM races)")!;

    /// <summary>Write a complete, defragmented copy of the live database at `file` (nothing may already be there).</summary>
    public void VacuumInto(string file)
    {
        // Single quotes are doubled so the path stays one SQL string literal, e.g. x'y.sqlite
        // becomes x''y.sqlite.
        lock (Gate) Exec("VACUUM INTO '" + file.Replace("'", "''") + "'");
    }

    /// <summary>Save a complete copy of the database now, verify it, and keep the newest `keep`. Returns the file.</summary>
    public string Backup(string dir, string label, int keep = 30)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(dir);
            // Every run of characters other than letters, digits, '_', '.' and '-' becomes one
            // '-', e.g. 'before race 3' gives 'before-race-3'; an empty or null label adds no
            // suffix.
            var tag = Regex.Replace(label ?? "", @"[^\w.-]+", "-");
            if (tag.Length > 60) tag = tag[..60];
            var stamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH-mm-ss", CultureInfo.InvariantCulture); // ':' is not a folder-safe character in a file name
            var stem = Path.Combine(dir, "toteflow-" + stamp + (tag != "" ? "-" + tag : ""));
            var target = stem + ".sqlite";
            // A name already taken gets -2, -3 and so on, so two backups in the same second with
            // the same label do not collide.
            for (var n = 2; System.IO.File.Exists(target); n++) target = stem + "-" + n + ".sqlite";
            VacuumInto(target);
            var bad = Verify(target);
            // A copy that fails Verify is deleted and an IOException is thrown, so a returned path
            // always names a copy that passed the check.
            if (bad != null) { try { System.IO.File.Delete(target); } catch { } throw new IOException($"the backup copy failed its check ({bad})"); }
            // Names written here start with 'toteflow-' and a fixed-width UTC stamp, so ordinal
            // order is oldest first. Every .sqlite file in the folder counts toward keep,
            // including the one just written. Example: keep 30 with 32 files deletes the two that
            // sort first.
            var copies = Directory.GetFiles(dir, "*.sqlite").Select(Path.GetFileName).Select(f => f!).OrderBy(f => f, StringComparer.Ordinal).ToList();
            foreach (var old in copies.Take(Math.Max(0, copies.Count - keep)))
                try { System.IO.File.Delete(Path.Combine(dir, old)); } catch { }
            return target;
        }
    }
}
