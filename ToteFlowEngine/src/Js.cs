using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ToteFlow.Engine;

/// <summary>
/// Semantics helpers that reproduce JavaScript behavior where it is observable
/// in output formats or persisted plans:
///   - numbers are doubles; rounding is Math.floor(x)+0.5 (NOT away-from-zero);
///   - toFixed is decimal correctly-rounding of the double's exact value
///     (away from zero on ties, no banker's rounding), via BigInteger;
///   - truthiness/String() follow JS rules.
/// </summary>
public static class Js {
  private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

  /// <summary>Math.round: floor(x + 0.5), so ties go toward +Infinity and -2.5 → -2.</summary>
  public static double Round(double x) {
    if (double.IsNaN(x) || double.IsInfinity(x)) return x;
    double f = Math.Floor(x);
    // Compares x - floor(x) rather than computing floor(x + 0.5), because that sum rounds
    // 0.49999999999999994 up to 1.0. Example: -2.5 gives floor -3 with a difference of 0.5, so the
    // result is -2.
    if (x - f >= 0.5) f += 1;
    return f;
  }

  /// <summary>
  /// JS Number.prototype.toFixed: decimal representation of the double's exact
  /// binary value, rounded half AWAY FROM ZERO at <paramref name="digits"/>.
  /// </summary>
  public static string ToFixed(double x, int digits) {
    if (double.IsNaN(x)) return "NaN";
    // Like JS, magnitudes of 1e21 and above ignore digits and use the String() form.
    if (Math.Abs(x) >= 1e21) return Str(x);

    bool neg = x < 0;
    double m = Math.Abs(x);
    // Splits m exactly into sig * 2^exp. Example: 0.5 has expBits 1022, sig 2^52 once the hidden
    // bit is added, and exp -53.
    long bits = BitConverter.DoubleToInt64Bits(m);
    int expBits = (int)((bits >> 52) & 0x7ff);
    long sig = bits & 0xFFFFFFFFFFFFF;
    int exp;
    // Subnormals have no hidden bit and share the minimum exponent -1074.
    if (expBits == 0) { exp = 1 - 1075; }
    else { sig |= 0x10000000000000L; exp = expBits - 1075; }

    BigInteger scale = BigInteger.Pow(10, digits);
    BigInteger scaled;
    if (exp >= 0) {
      // Integral values need no rounding, so this product is exact.
      scaled = new BigInteger(sig) * BigInteger.Pow(2, exp) * scale;
    } else {
      BigInteger num = new BigInteger(sig) * scale;
      BigInteger den = BigInteger.Pow(2, -exp);
      BigInteger q = BigInteger.DivRem(num, den, out BigInteger rem);
      scaled = q;
      // Because the exact binary value is rounded, 1.005 with 2 digits gives "1.00", since that
      // double lies just below 1.005.
      if (rem * 2 >= den) scaled += 1; // away-from-zero on exact ties
    }

    string s = scaled.ToString(Inv);
    if (digits > 0) {
      // Pads so at least one digit precedes the point. Scaled 5 with digits 2 becomes "005", then
      // "0.05".
      if (s.Length <= digits) s = new string('0', digits - s.Length + 1) + s;
      s = s[..^digits] + "." + s[^digits..];
    }
    if (neg && scaled != 0) s = "-" + s;
    // x < 0 but scaled rounds to 0: JS (-0.04).toFixed(1) === "-0.0"
    else if (neg && x != 0) s = "-" + s; // covers |x| in (0, 0.5/scale)
    return s;
  }

  /// <summary>
  /// JS String(number): drops ".0" for integral values below 1e21, uses
  /// exponent notation for >= 1e21, "Infinity"/"-Infinity".
  /// </summary>
  public static string Str(double x) {
    if (double.IsNaN(x)) return "NaN";
    if (double.IsPositiveInfinity(x)) return "Infinity";
    if (double.IsNegativeInfinity(x)) return "-Infinity";
    // Also catches -0, which String() prints as "0".
    if (x == 0) return "0";
    // BigInteger prints every digit of integral values below 1e21, where "R" would switch to
    // exponent form above about 1e15.
    if (x == Math.Floor(x) && Math.Abs(x) < 1e21)
      return new BigInteger(x).ToString(Inv);
    // shortest round-trip ("R") digits for the rest, written as JS writes them. "R" uses an
    // exponent only from 1e21 up (integral) and below 1e-4; JS writes 1e-5 and 1e-6 plain
    // (0.00001) and the others with a lower-case, unpadded exponent (1e-7, 1.5e+300).
    string r = x.ToString("R", Inv);
    int e = r.IndexOf('E');
    if (e < 0) return r;
    int n = int.Parse(r[(e + 1)..], Inv);
    if (n > 0 || n < -6) return r[..e] + (n > 0 ? "e+" : "e-") + Math.Abs(n);
    return (x < 0 ? "-0." : "0.") + new string('0', -n - 1) + r[..e].Replace(".", "").TrimStart('-');
  }

  /// <summary>Emulates JS Number(v) for scalar JSON values (and 0/1-element arrays); NaN otherwise.</summary>
  public static double Num(JsonNode? v) {
    switch (v) {
      case null: return 0;
      case JsonValue val: {
        switch (val.GetValueKind()) {
          case JsonValueKind.Number: return val.Deserialize<double>();
          case JsonValueKind.True: return 1;
          case JsonValueKind.False: return 0;
          case JsonValueKind.String: return NumStr(val.GetValue<string>());
          case JsonValueKind.Null: return 0;
          default: return double.NaN;
        }
      }
      case JsonArray arr:
        // [] converts to 0 and [x] to Number(x), as JS converts arrays through their joined text.
        // Longer arrays are NaN.
        return arr.Count == 0 ? 0 : arr.Count == 1 ? Num(arr[0]) : double.NaN;
      default: return double.NaN;
    }
  }

  public static double NumStr(string s) {
    // Empty and whitespace-only strings convert to 0, as in JS.
    s = (s ?? "").Trim();
    if (s.Length == 0) return 0;
    if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
        && long.TryParse(s[2..], NumberStyles.HexNumber, Inv, out long h)) return h;
    if (s == "Infinity" || s == "+Infinity") return double.PositiveInfinity;
    if (s == "-Infinity") return double.NegativeInfinity;
    // Thousands separators are not accepted, so "1,000" is NaN.
    return double.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                           Inv, out double d) ? d : double.NaN;
  }

  /// <summary>JS truthiness for JSON plan values: NaN and 0 are falsey, arrays/objects are truthy.</summary>
  public static bool Truthy(JsonNode? v) {
    switch (v) {
      case null: return false;
      case JsonValue val:
        switch (val.GetValueKind()) {
          case JsonValueKind.Null: return false;
          case JsonValueKind.False: return false;
          case JsonValueKind.True: return true;
          case JsonValueKind.Number: {
            double d = val.Deserialize<double>();
            return d != 0 && !double.IsNaN(d);
          }
          // Only the empty string is falsey; "0" and "false" are truthy.
          case JsonValueKind.String: return val.GetValue<string>().Length > 0;
          default: return true;
        }
      default: return true; // empty arrays/objects are truthy in JS
    }
  }

  /// <summary>Emulates JS String(v) for scalar JSON values (and comma-joined arrays); ifNull covers undefined/null.</summary>
  public static string ToText(JsonNode? v, string ifNull = "") {
    switch (v) {
      case null: return ifNull;
      case JsonValue val:
        switch (val.GetValueKind()) {
          case JsonValueKind.String: return val.GetValue<string>();
          case JsonValueKind.Number: return Str(val.Deserialize<double>());
          case JsonValueKind.True: return "true";
          case JsonValueKind.False: return "false";
          case JsonValueKind.Null: return ifNull;
          default: return ifNull;
        }
      case JsonArray arr:
        // Null elements render as empty, so [1,null,2] gives "1,,2". Nested arrays flatten through
        // the recursion.
        return string.Join(",", arr.Select(x => x == null ? "" : ToText(x)));
      default: return "[object Object]";
    }
  }

  /// <summary>
  /// JS expression `v || ""`: falsey values (including a stored 0) collapse to "";
  /// otherwise String(v). Call sites that want plain String() without the wrap
  /// use ToText directly. "Infinity" and "NaN" are truthy strings and render verbatim.
  /// </summary>
  public static string Or(JsonNode? v) => !Truthy(v) ? "" : ToText(v);

  public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
  public static bool IsString(JsonNode? v) => v is JsonValue j && j.GetValueKind() == JsonValueKind.String;
  public static bool IsNumber(JsonNode? v) => v is JsonValue j && j.GetValueKind() == JsonValueKind.Number;
  public static bool IsTrue(JsonNode? v) => v is JsonValue j && j.GetValueKind() == JsonValueKind.True;
  public static bool IsNull(JsonNode? v) => v is null || (v is JsonValue j && j.GetValueKind() == JsonValueKind.Null);

  public static bool StrictEquals(JsonNode? v, object choice) {
    if (choice is string s) return IsString(v) && v!.GetValue<string>() == s;
    // Only string, double and int choices can match. Numbers compare as doubles, so 1 matches 1.0.
    if (choice is double or int) return IsNumber(v) && v!.Deserialize<double>() == Convert.ToDouble(choice, Inv);
    return false;
  }

  public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

  /// <summary>new Date(ts).toISOString()</summary>
  public static string Iso(long ts) =>
    DateTimeOffset.FromUnixTimeMilliseconds(ts).UtcDateTime
      .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", Inv);

  public static string Base36(long n) {
    if (n == 0) return "0";
    var sb = new StringBuilder();
    bool neg = n < 0;
    n = Math.Abs(n);
    // Prepending puts the most significant digit first: 36 gives "10", 35 gives "z".
    for (; n > 0; n /= 36) sb.Insert(0, "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(n % 36)]);
    return (neg ? "-" : "") + sb;
  }

  /// <summary>structuredClone of a plan node.</summary>
  public static JsonNode? Clone(JsonNode? n) => n?.DeepClone();

  public static JsonNode? Parse(string s) {
    // Malformed input and the literal null both yield null, so callers cannot tell them apart.
    try { return JsonNode.Parse(s); } catch { return null; }
  }
}
