using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using ToteFlow.Engine;

namespace ToteFlow.Tests;

/// <summary>A real ToteServer on 127.0.0.1 with temp folders, started as the shell starts it, and a client for it.</summary>
public sealed class ServerHarness : IAsyncDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("toteflow-server-").FullName;
    public ToteServer Server = null!;
    public HttpClient Http = null!;
    public readonly List<string> Log = new();

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    public static async Task<ServerHarness> Start(bool trustLocal = true, bool lan = false, int port = 0)
    {
        var h = new ServerHarness();
        h.Server = new ToteServer(new ToteServerOptions
        {
            PublicDir = Path.Combine(AppContext.BaseDirectory, "wwwroot"),
            DataDir = Path.Combine(h.Dir, "data"), MediaDir = Path.Combine(h.Dir, "media"),
            Port = port > 0 ? port : FreePort(), Lan = lan, TrustLocal = trustLocal, Version = "test",
        });
        h.Server.Log += h.Log.Add;
        await h.Server.StartAsync();
        h.Http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
            { BaseAddress = new Uri($"http://127.0.0.1:{h.Server.Port}/") };
        h.Http.DefaultRequestHeaders.Add("X-Terminal", "till1");
        return h;
    }

    public async Task<(HttpStatusCode status, JsonNode? json)> Send(HttpMethod method, string path, object? body = null, string? terminal = null)
    {
        var req = new HttpRequestMessage(method, path);
        if (body != null) req.Content = new StringContent(body is JsonNode n ? n.ToJsonString() : Json.Stringify(body), Encoding.UTF8, "application/json");
        if (terminal != null) { req.Headers.Remove("X-Terminal"); req.Headers.Add("X-Terminal", terminal); }
        var res = await Http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        return (res.StatusCode, text == "" ? null : JsonNode.Parse(text));
    }

    /// <summary>A GET or POST that must succeed.</summary>
    public async Task<JsonNode> Ok(string path, object? body = null, string? terminal = null, bool post = true)
    {
        var (status, json) = await Send(post ? HttpMethod.Post : HttpMethod.Get, path, body, terminal);
        if (status != HttpStatusCode.OK) throw new Exception($"{path}: {(int)status} {json?.ToJsonString()}");
        return json!;
    }

    public Task<JsonNode> Get(string path) => Ok(path, post: false);

    public async Task<JsonObject> Race(int number) =>
        (JsonObject)((JsonArray)(await Get("api/state"))["races"]!).First(r => (int)r!["number"]! == number)!;

    public static JsonObject Line(JsonObject race, int horse, int units, string bet = "win") =>
        new() { ["raceId"] = race["id"]!.ToString(), ["horse"] = horse, ["units"] = units, ["bet"] = bet };

    public async Task<JsonNode> Sell(params JsonObject[] lines) =>
        await Ok("api/sell", new JsonObject { ["lines"] = new JsonArray(lines), ["payMethod"] = "cash", ["requestId"] = "req" + Guid.NewGuid().ToString("N")[..12] });

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await Server.StopAsync();
        try { Directory.Delete(Dir, true); } catch { }
    }
}
