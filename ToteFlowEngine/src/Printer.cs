/*
 * Builds printer command bytes for betting tickets, race and event summaries, cash-up sheets and
 * setup test prints, and sends each as one job to a receipt printer. Each public job method calls
 * Build, which creates a Bytes buffer for the configured profile and paper width, writes the reset
 * first, lets a callback append text and commands through the chainable Bytes methods, and returns
 * the finished array. Send then passes the array over TCP or to a named Windows spooler queue
 * while holding a one-slot semaphore. Ticket layout is split into head, bet body and foot, so
 * several bets can share one header and footer.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace ToteFlow.Engine;

/// <summary>
/// ESC/POS and Star Line Mode receipt printer support: builds the command bytes
/// for tickets and summaries and sends them to the printer.
///
/// <para>In network mode the bytes go over TCP, by default to port 9100. In Windows
/// mode they are handed to the named spooler queue.</para>
///
/// <para>Every job is sent one at a time, so the bytes of two jobs never mix.</para>
///
/// <para>The barcode symbology follows the selected profile: CODE 128 by default,
/// CODE 39 for older printers, and the Star Line barcode command for Star printers.</para>
/// </summary>
public sealed class Printer
{
    /// <summary>
    /// One-slot gate shared by every Send call on this instance. A job waits here until the
    /// previous job has been fully handed over, whichever mode it used.
    /// </summary>
    private readonly SemaphoreSlim chain = new(1, 1);

    /// <summary>
    /// Profile ids here are the values compared in Bytes and Barcode. Their order also fixes the
    /// numbering on the discovery print, so reordering entries changes which number a user picks
    /// for which id.
    /// </summary>
    public static readonly JsonArray Profiles = new()
    {
        new JsonObject { ["id"] = "escpos-128", ["name"] = "ESC/POS — Code 128 (Epson, XPrinter, MUNBYN, Rongta, HOIN, Bixolon, Citizen…)" },
        new JsonObject { ["id"] = "escpos-128-alt", ["name"] = "ESC/POS — Code 128 legacy (no code-set prefix)" },
        new JsonObject { ["id"] = "escpos-39", ["name"] = "ESC/POS — Code 39 (older / budget printers)" },
        new JsonObject { ["id"] = "star-line", ["name"] = "Star Line Mode — Code 128 (Star TSP100/TSP650/TSP700)" },
    };

    /// <summary>
    /// Reads the id of each entry in Profiles order. Discovery walks this sequence.
    /// </summary>
    private static IEnumerable<string> ProfileIds => Profiles.Select(p => (string)p!["id"]!);

    /// <summary>
    /// Takes milliseconds since the Unix epoch, converts to the machine's local time zone and
    /// formats with the invariant culture, so the layout does not change with regional settings.
    /// </summary>
    private static string FmtTime(long ts) =>
        DateTimeOffset.FromUnixTimeMilliseconds(ts).ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text in exact year-month-day form is rewritten as day/month/year. Any other text, including
    /// empty, is returned unchanged rather than failing.
    /// </summary>
    private static string FmtDate(string iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
            : iso;

    /// <summary>
    /// Shortens a string to at most n characters. Math.Max keeps Substring from throwing when n is
    /// negative, for example when a very narrow column budget makes Cols minus an offset fall below
    /// zero; the result is then empty.
    /// </summary>
    private static string Cut(string s, int n) => s.Length <= n ? s : s.Substring(0, Math.Max(0, n));

    /// <summary>The command bytes for one whole job, ready to send to the printer.</summary>
    public sealed class Bytes
    {
        /// <summary>
        /// The profile id this buffer was built for. Barcode falls back to it when no profile is
        /// passed.
        /// </summary>
        public readonly string Profile;
        /// <summary>
        /// Characters per printed line, used by Rule and Lr. A width of exactly 58 gives 32; every
        /// other width, including 80 or a missing value read as 0, gives 48.
        /// </summary>
        public readonly int Cols;
        /// <summary>
        /// True only for the exact id "star-line". It chooses between the two command families in
        /// Init, Align, Bold, Big, Qr and Cut.
        /// </summary>
        private readonly bool star;
        /// <summary>
        /// Accumulates the whole job in order. Nothing is sent until ToArray is called.
        /// </summary>
        private readonly List<byte> b = new();

        public Bytes(string profile, double width)
        {
            Profile = profile;
            star = profile == "star-line";
            Cols = width == 58 ? 32 : 48;
        }

        /// <summary>
        /// Appends mixed arguments in order. Byte arrays and other byte sequences are copied whole;
        /// anything else is converted to an int and cast to one byte. This lets command codes,
        /// computed lengths and data arrays be written in a single call.
        /// </summary>
        public Bytes Raw(params object[] a)
        {
            foreach (var x in a)
            {
                if (x is byte[] bs)
                {
                    b.AddRange(bs);
                }
                else if (x is IEnumerable<byte> ie)
                {
                    b.AddRange(ie);
                }
                else
                {
                    b.Add((byte)Convert.ToInt32(x, CultureInfo.InvariantCulture));
                }
            }

            return this;
        }

        /// <summary>
        /// Lookup by the rune's string form, giving a single byte in the code page that Init
        /// selects. Text consults it before any ASCII fallback, so accented letters listed here
        /// print as themselves.
        /// </summary>
        private static readonly Dictionary<string, byte> PC437 = new()
        {
            ["£"] = 0x9C, ["·"] = 0xFA, ["Ç"] = 0x80, ["ü"] = 0x81, ["é"] = 0x82, ["â"] = 0x83, ["ä"] = 0x84, ["à"] = 0x85,
            ["å"] = 0x86, ["ç"] = 0x87, ["ê"] = 0x88, ["ë"] = 0x89, ["è"] = 0x8A, ["ï"] = 0x8B, ["î"] = 0x8C, ["ì"] = 0x8D,
            ["Ä"] = 0x8E, ["Å"] = 0x8F, ["É"] = 0x90, ["æ"] = 0x91, ["Æ"] = 0x92, ["ô"] = 0x93, ["ö"] = 0x94, ["ò"] = 0x95,
            ["û"] = 0x96, ["ù"] = 0x97, ["ÿ"] = 0x98, ["Ö"] = 0x99, ["Ü"] = 0x9A, ["¢"] = 0x9B, ["¥"] = 0x9D, ["á"] = 0xA0,
            ["í"] = 0xA1, ["ó"] = 0xA2, ["ú"] = 0xA3, ["ñ"] = 0xA4, ["Ñ"] = 0xA5, ["½"] = 0xAB, ["¼"] = 0xAC, ["ß"] = 0xE1,
            ["°"] = 0xF8,
        };

        /// <summary>Typographic punctuation → ASCII equivalents, so names and
        /// venue texts print readably.</summary>
        private static readonly Dictionary<string, string> AsciiLike = new()
        {
            ["‘"] = "'", ["’"] = "'", ["‚"] = ",", ["“"] = "\"", ["”"] = "\"", ["„"] = "\"",
            ["—"] = "-", ["–"] = "-", ["…"] = "...", ["€"] = "EUR", ["×"] = "x", ["→"] = ">",
            ["•"] = "*", ["\u00A0"] = " ",
        };

        /// <summary>
        /// Strip combining marks (é → e).
        /// </summary>
        private static string StripMarks(string ch)
        {
            // Decomposes the character, so an accented letter becomes its base letter followed by
            // combining marks, then keeps everything outside the combining range U+0300–U+036F.
            // For example, "ő" becomes "o".
            var sb = new StringBuilder();
            foreach (var c in ch.Normalize(NormalizationForm.FormD))
            {
                if (c < 0x300 || c > 0x36F) // drop combining marks
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        /// <summary>Print text. International text is mapped to CP437 where possible; otherwise ASCII approximations are used.</summary>
        public Bytes Text(string s)
        {
            // Null prints nothing. Runes are walked rather than chars, so a character outside the
            // basic plane, such as an emoji, is judged once instead of as two surrogate halves.
            foreach (var rune in (s ?? "").EnumerateRunes())
            {
                var code = rune.Value;
                var ch = rune.ToString();
                // Everything below 128, including control characters, is written as its own byte.
                if (code < 128)
                {
                    b.Add((byte)code);
                    continue;
                }

                if (PC437.TryGetValue(ch, out var mapped))
                {
                    b.Add(mapped);
                    continue;
                }

                // Typographic replacements win over mark stripping. "€" becomes "EUR". A character
                // in neither table, such as "Ω", is only passed through StripMarks, which leaves
                // it unchanged.
                if (!AsciiLike.TryGetValue(ch, out var fixedCh))
                {
                    fixedCh = StripMarks(ch);
                }

                // The fallback is used only if every resulting char is printable ASCII. "Ω" fails
                // this check, is below U+2600 and is not ZWJ, so it reaches the '?' at the end.
                if (fixedCh.Length > 0 && fixedCh.All(x => x >= 32 && x <= 126))
                {
                    b.AddRange(fixedCh.Select(x => (byte)x));
                    continue;
                }

                // Symbols and emoji from U+2600 up are dropped rather than printed as '?'.
                if (code >= 0x2600)
                {
                    continue;
                }

                // The joiner between emoji parts is skipped, so a joined emoji sequence leaves no
                // trace on paper.
                if (code == 0x200D) // ZWJ
                {
                    continue;
                }

                b.Add((byte)'?');
            }

            return this;
        }

        /// <summary>
        /// A null argument reaches Text, which treats it as empty, so this prints just a line feed.
        /// </summary>
        public Bytes Line(string? s = "") => Text(s).Raw(0x0A);

        /// <summary>Reset the printer and select its code page.</summary>
        public Bytes Init() =>
            star
                ? Raw(0x1B, 0x40, 0x1B, 0x1D, 0x74, 1)
                : Raw(0x1B, 0x40, 0x1B, 0x74, 0);

        /// <summary>
        /// Any value other than "center" or "right" selects left alignment. Alignment stays in
        /// force on the printer until changed, which is why Header switches back to left
        /// explicitly.
        /// </summary>
        public Bytes Align(string a) => Raw(star ? new object[] { 0x1B, 0x1D, 0x61, a == "center" ? 1 : a == "right" ? 2 : 0 }
                : a == "center" ? new object[] { 0x1B, 0x61, 1 }
                : a == "right" ? new object[] { 0x1B, 0x61, 2 }
                : new object[] { 0x1B, 0x61, 0 });

        /// <summary>
        /// The star-line family uses separate on and off commands, while ESC/POS uses one command
        /// with a flag argument.
        /// </summary>
        public Bytes Bold(bool on) => Raw(star ? new object[] { 0x1B, on ? 0x45 : 0x46 }
                : new object[] { 0x1B, 0x45, on ? 1 : 0 });

        /// <summary>
        /// Double-size text. As with Bold, callers must switch it off again, because the setting
        /// carries over to the following lines.
        /// </summary>
        public Bytes Big(bool on) => Raw(star ? new object[] { 0x1B, 0x69, on ? 1 : 0, on ? 1 : 0 }
                : new object[] { 0x1D, 0x21, on ? 0x11 : 0 });

        /// <summary>
        /// Repeats the string Cols times. With the default dash on 58 mm paper that is 32 dashes,
        /// exactly one full line.
        /// </summary>
        public Bytes Rule(string ch = "-") => Line(string.Concat(Enumerable.Repeat(ch, Cols)));

        /// <summary>Two columns: label and right-aligned value.</summary>
        public Bytes Lr(object l, object r)
        {
            // Both sides are formatted with the invariant culture. Null becomes empty.
            var left = Convert.ToString(l, CultureInfo.InvariantCulture) ?? "";
            var right = Convert.ToString(r, CultureInfo.InvariantCulture) ?? "";
            // At least one space always separates the two sides. With Cols 32, a 15-char label and
            // a 6-char value give 11 spaces and a 32-char line. If the two sides together reach
            // Cols, nothing is trimmed here and the line runs longer, which is why callers shorten
            // names with Cut before passing them.
            var pad = Math.Max(1, Cols - left.Length - right.Length);
            return Line(left + new string(' ', pad) + right);
        }

        /// <summary>
        /// A barcode of the data in the symbology the profile selects. On ESC/POS
        /// printers the bar height and width are set first, and every profile but
        /// the legacy CODE 128 one asks for the digits to be printed below the bars.
        /// </summary>
        public Bytes Barcode(string data, string? profile = null)
        {
            // An explicit profile overrides the buffer's own profile, so one job can print the
            // same data in several symbologies, as Discovery does.
            profile ??= Profile;
            // Each char is cast straight to one byte, so the data is expected to be plain ASCII
            // such as ticket codes.
            var bytes = (data ?? "").Select(c => (byte)c).ToArray();
            // The star-line branch returns early. None of the ESC/POS height, width or
            // text-position settings below are sent for it.
            if (profile == "star-line")
            {
                // Star Line mode barcode command, terminated by RS.
                return Raw(0x1B, 0x62, 54, 50, 50, 0x50, bytes, 0x1E, 0x0A);
            }

            // Height 80 dots, module width 3, text position.
            Raw(0x1D, 0x68, 80, 0x1D, 0x77, 3, 0x1D, 0x48, profile == "escpos-128-alt" ? 0 : 2);
            if (profile == "escpos-39")
            {
                // This form marks the end of the data with a zero byte instead of sending a
                // length.
                Raw(0x1D, 0x6B, 4, bytes, 0);
            }
            else if (profile == "escpos-128-alt")
            {
                // No code-set prefix is written.
                Raw(0x1D, 0x6B, 73, bytes.Length, bytes);
            }
            else
            {
                // The declared length is the data plus the two prefix bytes written before it. A
                // 6-char code such as "1234AK" therefore sends length 8.
                Raw(0x1D, 0x6B, 73, bytes.Length + 2, 123, 66, bytes);
            }

            // The trailing line feed moves the paper past the barcode before the next text.
            return Raw(0x0A);
        }

        /// <summary>A QR code the phone can be pointed at for the results checker.</summary>
        public Bytes Qr(string data)
        {
            // Unlike Barcode, the QR payload is UTF-8 encoded, so non-ASCII text in the URL keeps
            // its bytes.
            var bytes = Encoding.UTF8.GetBytes(data ?? "");
            if (star)
            {
                // The data length is sent as a low byte and a high byte. A 40-byte URL gives 40
                // and 0.
                return Raw(0x1B, 0x1D, 0x79, 0x53, 0x30, 2,
                    0x1B, 0x1D, 0x79, 0x53, 0x31, 1,
                    0x1B, 0x1D, 0x79, 0x53, 0x32, 5,
                    0x1B, 0x1D, 0x79, 0x44, 0x31, 0, bytes.Length & 255, bytes.Length >> 8, bytes,
                    0x1B, 0x1D, 0x79, 0x50, 0x0A);
            }

            // The ESC/POS store-data length counts the payload plus the three bytes that follow
            // the length pair in the same command. A 40-byte URL gives n = 43, written as 43 and
            // 0; a 300-byte payload gives 303, written as 47 and 1.
            var n = bytes.Length + 3;
            return Raw(0x1D, 0x28, 0x6B, 4, 0, 49, 65, 50, 0,
                0x1D, 0x28, 0x6B, 3, 0, 49, 67, 5,
                0x1D, 0x28, 0x6B, 3, 0, 49, 69, 49,
                0x1D, 0x28, 0x6B, n & 255, n >> 8, 49, 80, 48, bytes,
                0x1D, 0x28, 0x6B, 3, 0, 49, 81, 48, 0x0A);
        }

        /// <summary>
        /// Feed and cut. On ESC/POS printers a few lines are fed first so the
        /// cut does not fall on the last printed line.
        /// </summary>
        public Bytes Cut() => Raw(star ? new object[] { 0x1B, 0x64, 3 }
                : new object[] { 0x0A, 0x0A, 0x0A, 0x1D, 0x56, 66, 0 });

        /// <summary>
        /// Returns a separate array of everything appended so far. Build calls it once, after the
        /// callback has finished.
        /// </summary>
        public byte[] ToArray() => b.ToArray();
    }

    /// <summary>
    /// Per-job ticket options. A non-empty Label is printed in the header and also suppresses the
    /// results QR code in TicketBet. Race, when set, replaces the lookup by the ticket's RaceId.
    /// </summary>
    public sealed class TicketOpts
    {
        public bool Reprint;
        public string? Label; // "TEST TICKET" etc, printed above the event name
        public Race? Race;      // when testing there is no race, so use a provided stand-in
    }

    /// <summary>
    /// All bets of one sale on a single slip, sharing one header and footer.
    /// </summary>
    private static void SaleTicket(Bytes b, List<Ticket> tickets, ToteState st, TicketOpts opts)
    {
        // The header is printed once, and a rule goes between bets but not before the first. The
        // totals line sums each ticket's Amount, and there is a single cut for the whole sale.
        TicketHead(b, st, opts);
        for (var i = 0; i < tickets.Count; i++)
        {
            if (i > 0)
            {
                b.Rule();
            }

            TicketBet(b, tickets[i], st, opts);
        }

        b.Rule();
        b.Bold(true).Line($"{tickets.Count} BETS   TOTAL {ToteCore.Money(tickets.Sum(t => t.Amount))}").Bold(false);
        TicketFoot(b, st);
        b.Cut();
    }

    // ------------------------------------------------------------------ tickets

    /// <summary>
    /// Event banner at the top of every ticket.
    /// </summary>
    private static void TicketHead(Bytes b, ToteState st, TicketOpts opts)
    {
        // The banner stays centred. TicketBet switches to centre again itself, so its output does
        // not depend on this.
        var ev = st.Event;
        b.Align("center");
        if (!string.IsNullOrEmpty(opts.Label))
        {
            b.Bold(true).Line(opts.Label).Bold(false);
        }

        if (opts.Reprint)
        {
            b.Bold(true).Line("*** REPRINT ***").Bold(false);
        }

        b.Bold(true).Line(Js.ToText(ev["name"]).ToUpperInvariant()).Bold(false);
        // Venue and formatted date are joined with " - ", and empty parts are dropped first. With
        // only a venue, the line is just the venue; with neither, the line is skipped entirely.
        var line2 = string.Join(" - ", new[] { Js.Or(ev["venue"]), Js.Truthy(ev["date"]) ? FmtDate(Js.ToText(ev["date"])) : "" }.Where(x => x != ""));
        if (line2 != "")
        {
            b.Line(line2);
        }

        b.Rule();
    }

    /// <summary>
    /// Prints a rule, then the optional footer text and charity line, each only when its event
    /// field is set. The cut is left to the caller, so SaleTicket can finish several bets with one
    /// footer.
    /// </summary>
    private static void TicketFoot(Bytes b, ToteState st)
    {
        var ev = st.Event;
        b.Rule();
        if (Js.Truthy(ev["ticketFooter"]))
        {
            b.Line(Js.ToText(ev["ticketFooter"]));
        }

        if (Js.Truthy(ev["charityName"]))
        {
            b.Line("Supporting " + Js.ToText(ev["charityName"]));
        }
    }

    /// <summary>
    /// The bet-specific body of a ticket: race, bet type, horse and the code.
    /// Everything <see cref="TicketSlip"/> prints except the header and footer,
    /// so several tickets can share one of them — see <see cref="SaleTicket"/>.
    /// </summary>
    private static void TicketBet(Bytes b, Ticket t, ToteState st, TicketOpts opts)
    {
        // The race comes from the options first, then from the state by RaceId. If neither exists,
        // a placeholder with number 0 keeps the rest of the layout working.
        var r = opts.Race ?? st.Races.FirstOrDefault(x => x.Id == t.RaceId) ?? new Race { Number = 0 };
        // Prints "?" rather than the placeholder's 0 when the ticket's race cannot be found. A
        // race supplied in the options always shows its own number.
        var raceNo = opts.Race == null && !st.Races.Any(x => x.Id == t.RaceId) ? "?" : r.Number.ToString();
        b.Align("center");
        b.Big(true).Line("RACE " + raceNo).Big(false);
        if (!string.IsNullOrEmpty(r.Name))
        {
            b.Line(r.Name);
        }

        if (!string.IsNullOrEmpty(r.Sponsor) && st.EvNotFalse("ticketShowSponsor"))
        {
            b.Line("Sponsored by " + r.Sponsor);
        }

        // A missing bet type is treated as a win bet. An unknown type with no label prints its own
        // id in upper case.
        var betT = string.IsNullOrEmpty(t.Bet) ? "win" : t.Bet;
        b.Bold(true).Line("*** " + ToteCore.BetLabel.GetValueOrDefault(betT, betT).ToUpperInvariant() + (!string.IsNullOrEmpty(t.Odds) ? " @ " + t.Odds : "") + " ***").Bold(false);
        // Forecast tickets use the first two entries of Sel as first and second place, so Sel must
        // hold at least two numbers when the bet is a forecast.
        if (betT == "forecast" && t.Sel != null)
        {
            // First and second selected in order, each number paired with its horse.
            b.Big(true).Line(t.Sel[0] + " then " + t.Sel[1]).Big(false);
            b.Line("1st " + ToteCore.HorseName(r, t.Sel[0]));
            b.Line("2nd " + ToteCore.HorseName(r, t.Sel[1]));
        }
        else
        {
            b.Big(true).Line("#" + t.Horse).Big(false);
            b.Bold(true).Line(ToteCore.HorseName(r, t.Horse)).Bold(false);
            // The owner line looks up the runner whose number matches the ticket's horse. If no
            // runner matches, or the owner is empty, nothing is printed.
            var own = r.Runners.FirstOrDefault(x => x.No == t.Horse)?.Owner;
            if (!string.IsNullOrEmpty(own) && st.EvNotFalse("ticketShowOwner"))
            {
                b.Line("Owner: " + own);
            }
        }

        b.Line(t.Units + " x " + ToteCore.Money(t.Price) + " = " + ToteCore.Money(t.Amount));
        // Shown only when the odds parse and the event has not turned the option off. The
        // projected return is stake times odds plus one: an Amount of 2 at odds parsed as 3 gives
        // 8.
        var od = ToteCore.ParseOdds(t.Odds);
        if (od != null && st.EvNotFalse("ticketShowOdds"))
        {
            b.Bold(true).Line("Returns " + ToteCore.Money(t.Amount * (od.Value + 1)) + " if it wins").Bold(false);
        }

        // The leading line feed separates the barcode from the text above. The code and check are
        // concatenated, so "1234" and "AK" encode "1234AK".
        b.Raw(10).Barcode(t.Code + t.Check);
        b.Bold(true).Line("TICKET " + t.Code + "   CHECK " + t.Check).Bold(false);
        b.Line(FmtTime(t.SoldAt));
        // Needs a check base URL and no label, so test prints never carry a scannable results
        // link. For code 1234 and check AK, the query becomes "?t=1234&c=AK".
        if (!string.IsNullOrEmpty(st.CheckBase) && string.IsNullOrEmpty(opts.Label))
        {
            b.Raw(10).Qr(st.CheckBase + "?t=" + t.Code + "&c=" + t.Check);
            b.Line("Scan to check results & winnings");
        }
    }

    /// <summary>
    /// One complete ticket with its own cut. Tickets calls it once per bet when bets are not
    /// combined on one slip.
    /// </summary>
    private static void TicketSlip(Bytes b, Ticket t, ToteState st, TicketOpts opts)
    {
        TicketHead(b, st, opts);
        TicketBet(b, t, st, opts);
        TicketFoot(b, st);
        b.Cut();
    }

    // ------------------------------------------------------------------ race / event summary

    private static void Header(Bytes b, ToteState st, string title)
    {
        // Title and event name are centred and bold, with the title also double-size. Unlike
        // TicketHead, the date is printed as stored rather than reformatted.
        var ev = st.Event;
        b.Align("center").Bold(true).Big(true).Line(title).Big(false).Line(Js.ToText(ev["name"])).Bold(false);
        b.Line(string.Join(" - ", new[] { Js.Or(ev["venue"]), Js.Or(ev["date"]) }.Where(x => x != "")));
        // Switching to left alignment here matters, because every following Lr row relies on
        // padding from the left margin.
        b.Line("Printed " + FmtTime(Js.Now())).Align("left").Rule("=");
    }

    /// <summary>
    /// Race totals come from ToteCore.ComputeRace, and this method only lays them out. Results
    /// lines appear only once the race has resulted, and the runner list with units per horse is
    /// always printed.
    /// </summary>
    private static void RaceSummary(Bytes b, Race race, ToteState st)
    {
        var c = ToteCore.ComputeRace(race, st);
        b.Bold(true).Line(ToteCore.RaceLabel(race).ToUpperInvariant()).Bold(false);
        b.Lr("Status", race.Abandoned ? "ABANDONED" : race.Status.ToUpperInvariant());
        b.Lr("Tickets / units", Js.Str(c.Tickets) + " / " + Js.Str(c.Units));
        b.Lr("Pool (all bets)", ToteCore.Money(c.Pool));
        // The win/place and forecast split is shown only when a place or forecast pool exists. A
        // race with win bets only shows just the combined pool.
        if (c.Place.Pool != 0 || c.Forecast.Pool != 0)
        {
            b.Lr("  Win / Place", ToteCore.Money(c.Win.Pool) + " / " + ToteCore.Money(c.Place.Pool));
            b.Lr("  Forecast", ToteCore.Money(c.Forecast.Pool));
        }

        if (c.CarryIn != 0)
        {
            b.Lr("Jackpot rolled in", ToteCore.Money(c.CarryIn));
        }

        b.Lr("Charity " + Js.Str(ToteCore.CharityPctFor(race, st.Event)) + "%", ToteCore.Money(c.CharityDeduction));
        if (c.Resulted)
        {
            var pl = ToteCore.Placings(race);
            // At most the first three positions are printed. Each position can list several horse
            // numbers, and every one of them gets its own line.
            for (var i = 0; i < Math.Min(3, pl.Count); i++)
            {
                foreach (var n in pl[i])
                {
                    // Names are cut to Cols minus 10 so the label and the name fit on one Lr line:
                    // 22 characters on 32-column paper.
                    b.Lr(ToteCore.Ordinal(i + 1) + " #" + n, Cut(ToteCore.HorseName(race, n), b.Cols - 10));
                }
            }

            foreach (var n in race.Winners)
            {
                // Dividends are keyed by the horse number as text. A missing entry or a zero
                // dividend prints "no tickets" instead of an amount.
                b.Lr("  Win dividend #" + n,
                    c.Dividends.TryGetValue(n.ToString(), out var d) && d != 0 ? ToteCore.Money(d) : "no tickets");
            }

            foreach (var n in c.Place.Placed)
            {
                if (c.Place.Pool != 0)
                {
                    b.Lr("  Place dividend #" + n,
                        c.Place.Dividends.TryGetValue(n.ToString(), out var d) && d != 0 ? ToteCore.Money(d) : "no tickets");
                }
            }

            foreach (var k in c.Forecast.Combos)
            {
                if (c.Forecast.Pool != 0)
                {
                    // Combination keys are stored with "-" between horses and printed with ">", so
                    // "3-7" shows as "3>7".
                    b.Lr("  Forecast " + k.Replace("-", ">"),
                        c.Forecast.Dividends.TryGetValue(k, out var d) && d != 0 ? ToteCore.Money(d) : "no tickets");
                }
            }

            if (c.CarryOut != 0)
            {
                b.Lr("Jackpot to next race", ToteCore.Money(c.CarryOut));
            }

            b.Lr("Winnings due", ToteCore.Money(c.PayoutsDue));
            if (c.Breakage != 0)
            {
                b.Lr("Rounding to charity", ToteCore.Money(c.Breakage));
            }

            if (c.Retained != 0)
            {
                b.Lr("Unbacked winner to charity", ToteCore.Money(c.Retained));
            }

            b.Bold(true).Lr("TOTAL TO CHARITY", ToteCore.Money(c.CharityTotal)).Bold(false);
        }

        foreach (var r in race.Runners)
        {
            // The runner name is cut to Cols minus 12, and an unnamed runner prints as "Horse"
            // plus its number. A horse with no entry in the units table shows that table's default
            // value.
            b.Lr(" " + r.No + ". " + Cut(!string.IsNullOrEmpty(r.Name) ? r.Name : "Horse " + r.No, b.Cols - 12),
                Js.Str(c.UnitsByHorse.GetValueOrDefault(r.No.ToString())) + "u");
        }

        b.Rule();
    }

    private static void EndOfEvent(Bytes b, ToteState st)
    {
        // Both the summary and the uncollected list are computed once before printing starts.
        // Per-race summaries are appended after the event totals, in the order the races are
        // stored.
        var s = ToteCore.Summary(st);
        var uncollected = ToteCore.UncollectedWinners(st);
        Header(b, st, "END OF EVENT");
        b.Lr("Tickets sold", Js.Str(s.Tickets));
        b.Lr("Total receipts", ToteCore.Money(s.Receipts));
        b.Lr("  Cash / card", ToteCore.Money(s.CashSales) + " / " + ToteCore.Money(s.CardSales));
        // The bet-type split is printed only when place or forecast bets exist, with each value
        // rounded before it is shown.
        if (s.ByBet["place"] != 0 || s.ByBet["forecast"] != 0)
        {
            b.Lr("  Win/Place/Forecast", string.Join("/", new[] { s.ByBet["win"], s.ByBet["place"], s.ByBet["forecast"] }.Select(v => Js.Str(Js.Round(v)))));
        }

        b.Lr("Winnings due", ToteCore.Money(s.PayoutsDue));
        b.Lr("Winnings paid", ToteCore.Money(s.Paid));
        b.Lr("Uncollected winnings", ToteCore.Money(s.Uncollected));
        if (s.PendingPools != 0)
        {
            b.Lr("Pools not yet resulted", ToteCore.Money(s.PendingPools));
        }

        b.Lr("Voided tickets", Js.Str(s.Voids) + " (" + ToteCore.Money(s.VoidValue) + ")");
        b.Bold(true).Lr("CHARITY TAKINGS", ToteCore.Money(s.Charity)).Bold(false);
        // The prize deduction, the net charity line and the per-owner prize rows appear only when
        // there are owner prizes. A winner's name is used when the owner is empty.
        if (s.OwnerPrizes != 0)
        {
            b.Lr("Owner prizes", "-" + ToteCore.Money(s.OwnerPrizes)).Bold(true).Lr("CHARITY AFTER PRIZES", ToteCore.Money(s.CharityAfterPrizes)).Bold(false);
            foreach (var p in s.OwnerPrizeList)
            {
                foreach (var w in p.Winners)
                {
                    b.Lr("  R" + p.Race.Number + " " + Cut(w.Owner != "" ? w.Owner : w.Name, b.Cols - 14), ToteCore.Money(w.Amount));
                }
            }
        }

        b.Bold(true).Lr("CASH TAKEN - PAID OUT", ToteCore.Money(s.CashInHand)).Bold(false);
        b.Rule("=").Bold(true).Line("BY RACE  (pool / charity)").Bold(false);
        foreach (var (r, c) in s.Races)
        {
            // Only resulted races report charity. Open or abandoned races show 0 so the column
            // does not suggest money has already been allocated.
            b.Lr("R" + r.Number + " " + (r.Abandoned ? "abandoned" : r.Status == "resulted" ? "won #" + string.Join(",#", r.Winners) : r.Status),
                ToteCore.Money(c.Pool) + " / " + ToteCore.Money(c.Resulted ? c.CharityTotal : 0));
        }

        b.Rule("=").Bold(true).Line("UNCOLLECTED WINNING TICKETS").Bold(false);
        if (uncollected.Count == 0)
        {
            b.Line("None");
        }

        foreach (var (tk, amount, r) in uncollected)
        {
            // The race for an uncollected ticket may be null, in which case the "R" prefix prints
            // with no number after it.
            b.Lr(tk.Code + "  R" + r?.Number + " #" + tk.Horse, ToteCore.Money(amount));
        }

        b.Rule("=");
        foreach (var r in st.Races)
        {
            RaceSummary(b, r, st);
        }

        // A blank line, a signature line and the only cut of this long job.
        b.Raw(10).Line("Signed: ______________________").Cut();
    }

    // ------------------------------------------------------------------ jobs

    /// <summary>
    /// Jobs are sent one at a time, so the bytes of two jobs never interleave.
    /// </summary>
    private async Task Send(JsonObject cfg, byte[] buffer)
    {
        // The gate is released in finally, so a failed or timed-out job never blocks later jobs.
        await chain.WaitAsync();
        try
        {
            // Only "network" and "windows" send anything. Any other mode, including a missing one,
            // throws, so the caller can report that printing is not set up here.
            var mode = Js.ToText(cfg["mode"]);
            if (mode == "network")
            {
                await SendNetwork(Js.ToText(cfg["networkHost"]), Js.Num(cfg["networkPort"]), buffer);
            }
            else if (mode == "windows")
            {
                try
                {
                    // Fail with a friendly message rather than let a stalled
                    // spooler hold up every other job for the rest of the event.
                    await Task.Run(() => WinSpool.Print(Js.ToText(cfg["windowsPrinter"]), buffer)).WaitAsync(TimeSpan.FromSeconds(30));
                }
                catch (TimeoutException)
                {
                    throw new Exception("Printer did not respond in time");
                }
            }
            else
            {
                throw new Exception("Printer is set to browser mode.");
            }
        }
        finally
        {
            chain.Release();
        }
    }

    /// <summary>
    /// Sends one buffer over a fresh TCP connection and closes it afterwards. Connection and socket
    /// failures come back as exceptions with short readable messages.
    /// </summary>
    private static async Task SendNetwork(string host, double port, byte[] buffer)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new Exception("Enter the printer IP address on the Printer screen first.");
        }

        // A port of 0, a negative port or one above 65535 falls back to 9100. For example, 70000
        // becomes 9100.
        var p = port > 0 && port < 65536 ? (int)port : 9100;
        using var client = new System.Net.Sockets.TcpClient();
        // One six-second budget covers connect, write and flush together, not six seconds for each
        // step.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
        try
        {
            await client.ConnectAsync(host, p, cts.Token);
            var stream = client.GetStream();
            await stream.WriteAsync(buffer, cts.Token);
            await stream.FlushAsync(cts.Token);
            // Half-close the write side so the printer sees end of data before the
            // socket disposes. Do not then sit waiting for the stream to close,
            // because most printers never close it and the wait runs out.
            client.Client.Shutdown(System.Net.Sockets.SocketShutdown.Send);
        }
        catch (OperationCanceledException)
        {
            // The deadline passing at any step surfaces as this single message naming the host.
            throw new Exception("Printer at " + host + " did not respond");
        }
        catch (System.Net.Sockets.SocketException e)
        {
            throw new Exception("Network printer: " + e.Message);
        }
    }

    /// <summary>Start a command with the reset the printer implements.</summary>
    private static byte[] Build(JsonObject cfg, Action<Bytes> fn)
    {
        // The reset and code-page selection always come first, so each job starts from a known
        // printer state regardless of what a previous job left switched on.
        var b = new Bytes(Js.ToText(cfg["profile"]), Js.Num(cfg["width"])).Init();
        fn(b);
        return b.ToArray();
    }

    /// <summary>
    /// Prints the given tickets as one job, either combined on one slip or as separate slips.
    /// Because all slips share one buffer and one Send, they come out together without other jobs
    /// in between.
    /// </summary>
    public Task Tickets(ToteState st, List<Ticket> tickets, bool reprint = false)
    {
        var cfg = st.Printer;
        var opts = new TicketOpts { Reprint = reprint };
        // Combining needs the event setting, more than one ticket and a fresh sale. Reprints
        // always print each ticket on its own slip.
        var oneSlip = st.EvBool("ticketsOneSlip") && tickets.Count > 1 && !reprint;
        return Send(cfg, Build(cfg, b =>
        {
            if (oneSlip)
            {
                SaleTicket(b, tickets, st, opts);
                return;
            }
            foreach (var t in tickets)
            {
                TicketSlip(b, t, st, opts);
            }
        }));
    }

    /// <summary>
    /// A sample ticket, so a new printer can be set up and checked before the
    /// first race.
    /// </summary>
    public Task Test(ToteState st)
    {
        // The sample race has one runner numbered 7 to match the ticket's horse, so the horse name
        // lookup finds a name. The label prints in the header and keeps the QR code off the test
        // print.
        var cfg = st.Printer;
        var race = new Race { Number = 1, Name = "Printer Test Stakes", Runners = new() { new() { No = 7, Name = "Silks of Saffron" } } };
        return Send(cfg, Build(cfg, b =>
            TicketSlip(b, new() { Horse = 7, Units = 2, Price = 1, Amount = 2, Code = "1234", Check = "AK", SoldAt = Js.Now() },
                st, new TicketOpts { Race = race, Label = "TEST TICKET" })));
    }

    /// <summary>Just codes to scan, so it is obvious at a glance whether the barcode came out or printed as text.</summary>
    public Task BarcodeTest(ToteState st)
    {
        // Uses the configured profile, so this shows whether that profile's barcode command works
        // on the connected printer.
        var cfg = st.Printer;
        return Send(cfg, Build(cfg, b =>
        {
            b.Align("center").Bold(true).Line("BARCODE TEST").Bold(false).Line(Js.ToText(cfg["profile"])).Raw(0x0A);
            foreach (var c in new[] { "0001", "1234", "9876" })
            {
                b.Barcode(c).Raw(0x0A);
            }

            b.Line("Each code should scan as the number").Line("followed by Enter.").Cut();
        }));
    }

    /// <summary>Each barcode format printed once, so the one that works can be chosen without guessing.</summary>
    public Task Discovery(ToteState st)
    {
        // The config is deep-cloned before the profile is forced, so the stored printer settings
        // are not changed. Forcing "escpos-128" makes the reset and text commands use the ESC/POS
        // family, while each Barcode call below passes its own profile id.
        var cfg = (JsonObject)st.Printer.DeepClone();
        cfg["profile"] = "escpos-128";
        return Send(cfg, Build(cfg, b =>
        {
            b.Align("center").Bold(true).Line("PRINTER DISCOVERY").Bold(false)
                .Line("Pick the number whose barcode prints").Line("clean bars and scans correctly.").Raw(0x0A);
            var n = 0;
            foreach (var p in ProfileIds)
            {
                n++;
                // The printed numbers follow the order of Profiles, starting at 1, so with the
                // current list 4 is the star-line barcode.
                b.Bold(true).Line("--- " + n + " ---").Bold(false).Line(p).Barcode("1234", p).Raw(0x0A);
            }

            b.Line("If none work, use Browser mode.").Cut();
        }));
    }

    /// <summary>
    /// Prints one block per row. A row that is not a JSON object is treated as an empty one, so a
    /// malformed row still prints rather than stopping the whole job.
    /// </summary>
    public Task CashUp(ToteState st, JsonArray rows)
    {
        var cfg = st.Printer;
        return Send(cfg, Build(cfg, b =>
        {
            Header(b, st, "CASH UP");
            foreach (var row in rows)
            {
                var o = (row as JsonObject) ?? new();
                b.Bold(true).Line(Js.ToText(o["terminal"], "undefined").ToUpperInvariant()).Bold(false);
                b.Lr("Float", ToteCore.Money(Js.Num(o["float"]))).Lr("Cash sales", ToteCore.Money(Js.Num(o["cashSales"])))
                    .Lr("Card sales", ToteCore.Money(Js.Num(o["cardSales"]))).Lr("Winnings paid", "-" + ToteCore.Money(Js.Num(o["paid"])));
                b.Bold(true).Lr("Expected in drawer", ToteCore.Money(Js.Num(o["expected"]))).Bold(false);
                // The counted amount and the over/short line are printed only when a count was
                // entered. Until then, only the expected drawer total appears.
                if (!Js.IsNull(o["counted"]))
                {
                    b.Lr("Counted", ToteCore.Money(Js.Num(o["counted"]))).Bold(true).Lr("Over / short", ToteCore.Money(Js.Num(o["variance"]))).Bold(false);
                }

                b.Rule();
            }

            b.Raw(10).Line("Counted by: ______________________").Raw(10).Line("Checked by: ______________________").Cut();
        }));
    }

    /// <summary>
    /// One race's summary under its own header, with a cut at the end.
    /// </summary>
    public Task RaceSummaryJob(ToteState st, Race race)
    {
        var cfg = st.Printer;
        return Send(cfg, Build(cfg, b =>
        {
            Header(b, st, "RACE SUMMARY");
            RaceSummary(b, race, st);
            b.Cut();
        }));
    }

    /// <summary>
    /// The whole end-of-event report is sent as one job, so it prints as one unbroken strip with a
    /// single cut.
    /// </summary>
    public Task EndOfEventJob(ToteState st)
    {
        var cfg = st.Printer;
        return Send(cfg, Build(cfg, b => EndOfEvent(b, st)));
    }

    /// <summary>List the printers Windows knows about.</summary>
    public static List<string> ListWindowsPrinters() => WinSpool.List();
}
