// Stand-in for the VPN store's desktop API, which cannot be reached from this machine. It is not
// the store: it serves one account whose keys, locations and preset catalog its caller hands in,
// over plain HTTP on 127.0.0.1, with the paths, fields and status codes that DesktopApi reads. It
// bills nobody: a key is active only where the caller's data says so.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sytalio.Core;

namespace Sytalio.Stubs;

public sealed class StoreStub : IDisposable
{
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    readonly HttpListener listener = new();
    readonly string owner, account;
    readonly List<RemoteKey> keys;
    readonly List<VpnLocation> locations;
    readonly Dictionary<string, List<Preset>> catalog;
    readonly HashSet<string> owned = [], tokens = [];
    readonly Dictionary<string, (string Challenge, string UserCode, string State)> waiting = [];

    /// <summary>
    /// When set, the account turns down every sign-in it is asked to confirm.
    /// </summary>
    public bool DenySignIn { get; set; }
    public string Url { get; }

    /// <summary>
    /// catalog maps a platform ("windows", "macos") to the presets the store offers there.
    /// </summary>
    public StoreStub(string owner, string account, List<RemoteKey> keys, List<VpnLocation> locations, Dictionary<string, List<Preset>> catalog)
    {
        (this.owner, this.account, this.keys, this.locations, this.catalog) = (owner, account, keys, locations, catalog);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Serve();
    }

    /// <summary>
    /// A live token for the account, as a device that signed in earlier holds.
    /// </summary>
    public string IssueToken()
    {
        var token = DesktopApi.Verifier();
        lock (tokens) tokens.Add(token);
        return token;
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            catch (HttpListenerException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        int status;
        JsonNode reply;
        try
        {
            var body = request.HttpMethod != "POST" ? null : request.ContentLength64 > 0 ? JsonNode.Parse(request.InputStream) as JsonObject ?? [] : [];
            var bearer = request.Headers["Authorization"] is { } header && header.StartsWith("Bearer ") ? header[7..] : null;
            lock (tokens) (status, reply) = Route(request.HttpMethod, request.Url!.AbsolutePath, request.QueryString["code"], request.QueryString["platform"], body, bearer);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
        {
            (status, reply) = Error(400, "invalid_request");
        }
        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    (int, JsonNode) Route(string method, string path, string? code, string? platform, JsonObject? body, string? bearer)
    {
        switch (method, path)
        {
            case ("POST", "/api/desktop/authorize"):
                var device = DesktopApi.Verifier();
                var user = new string(RandomNumberGenerator.GetItems<char>("ABCDEFGHIJKLMNOPQRSTUVWXYZ23456789", 10));
                waiting[device] = ((string)body!["challenge"]!, user, "pending");
                return (200, new JsonObject
                {
                    ["device_code"] = device, ["user_code"] = user, ["interval"] = 5,
                    ["verification_uri_complete"] = $"{DesktopApi.Site}/desktop/authorize?code={user}"
                });
            case ("POST", "/desktop/authorize"):
                var pending = waiting.FirstOrDefault(x => x.Value.UserCode == code);
                if (pending.Key == null) return Error(404, "unknown_code");
                waiting[pending.Key] = pending.Value with { State = DenySignIn ? "denied" : "confirmed" };
                return (200, new JsonObject { ["confirmed"] = !DenySignIn });
            case ("POST", "/api/desktop/token"):
                var deviceCode = (string?)body!["device_code"] ?? "";
                if (!waiting.TryGetValue(deviceCode, out var sign)) return Error(400, "expired_token");
                if (sign.State == "pending") return Error(400, "authorization_pending");
                waiting.Remove(deviceCode);
                if (sign.State == "denied") return Error(400, "access_denied");
                if (DesktopApi.Challenge((string?)body["code_verifier"] ?? "") != sign.Challenge) return Error(400, "invalid_grant");
                return (200, new JsonObject { ["access_token"] = IssueToken(), ["token_type"] = "bearer" });
        }
        if (bearer == null || !tokens.Contains(bearer)) return Error(401, "unauthorized");
        switch (method, path)
        {
            case ("GET", "/api/desktop/me"):
                return (200, new JsonObject { ["owner"] = owner, ["account"] = account, ["scope"] = "presets keys" });
            case ("GET", "/api/desktop/keys"):
                return (200, new JsonObject { ["owner"] = owner, ["keys"] = JsonSerializer.SerializeToNode(keys, Json) });
            case ("GET", "/api/desktop/locations"):
                return (200, new JsonObject { ["owner"] = owner, ["locations"] = JsonSerializer.SerializeToNode(locations, Json) });
            case ("GET", "/api/desktop/presets"):
                if (!catalog.TryGetValue(platform ?? "windows", out var offered)) return Error(404, "unknown_platform");
                return (200, new JsonObject { ["presets"] = new JsonArray(offered.Select(Offer).ToArray()) });
            case ("POST", "/api/desktop/keys/location"):
                var key = keys.FirstOrDefault(x => x.Id == (long?)body!["access_key_id"]);
                var location = locations.FirstOrDefault(x => x.Code == (string?)body!["location_code"]);
                if (key == null) return Error(404, "unknown_key");
                if (location == null) return Error(400, "unknown_location");
                (key.LocationCode, key.LocationName) = (location.Code, location.Name);
                return (200, new JsonObject { ["owner"] = owner, ["access_key_id"] = key.Id, ["location_code"] = location.Code });
            case ("POST", "/api/desktop/presets/acquire"):
                var preset = catalog.Values.SelectMany(x => x).FirstOrDefault(x => x.Slug == (string?)body!["slug"]);
                if (preset == null) return Error(404, "unknown_preset");
                if (preset.Revision != (int?)body!["revision"]) return Error(409, "stale_revision");
                owned.Add(preset.Slug);
                return (200, new JsonObject { ["preset"] = Offer(preset) });
            case ("POST", "/api/desktop/logout"):
                tokens.Remove(bearer);
                return (200, new JsonObject { ["revoked"] = true });
        }
        return Error(404, "not_found");
    }

    JsonNode Offer(Preset preset)
    {
        var offer = preset.Copy();
        offer.Owned = owned.Contains(preset.Slug);
        return JsonSerializer.SerializeToNode(offer, Json)!;
    }

    static (int, JsonNode) Error(int status, string error) => (status, new JsonObject { ["error"] = error });

    public void Dispose() => listener.Close();
}
