/*
 * Keeps the engine's run state: event, printer, media and cashup settings as loose JSON objects,
 * plus typed race and ticket lists. The Json class holds the serializer options used to turn
 * objects into JSON and back.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ToteFlow.Engine;

public class ToteState
{
    // ----- run settings -----
    public string? FeaturedRaceId { get; set; }

    // ----- typed convenience accessors -----
    public double EvNum(string k) => Js.Num(Event[k]);
    public string EvStr(string k) => Js.ToText(Event[k]);
    public bool EvBool(string k) => Js.Truthy(Event[k]);
    /// <summary>
    /// Returns true unless the value is literally JSON false, so a missing or null key counts as
    /// true.
    /// </summary>
    public bool EvNotFalse(string k) => Event[k] is not JsonValue v || v.GetValueKind() != JsonValueKind.False;

    public JsonObject Event { get; set; } = new();
    public JsonObject Printer { get; set; } = new();
    public JsonObject Media { get; set; } = new();
    public JsonObject Cashup { get; set; } = new();

    public List<Race> Races { get; set; } = new();
    public List<Ticket> Tickets { get; set; } = new();

    [JsonIgnore] public string CheckBase { get; set; } = "";

    // per-race calc cache
    [JsonIgnore] internal Dictionary<string, RaceCalc> Cache { get; } = new();
}

public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// <summary>
    /// Copies every setting from Options and only adds indentation.
    /// </summary>
    public static readonly JsonSerializerOptions Pretty = new(Options) { WriteIndented = true };

    public static string Stringify(object? o) => JsonSerializer.Serialize(o, Options);
    public static JsonNode? ToNode(object? o) => JsonSerializer.SerializeToNode(o, Options);
    public static T? To<T>(JsonNode? n) => n == null ? default : JsonSerializer.Deserialize<T>(n, Options);
    /// <summary>
    /// A null node gives the text "null", matching JSON output.
    /// </summary>
    public static string Str(JsonNode? n) => n == null ? "null" : n.ToJsonString(Options);
}
