// Stand-in for the sing-box tunnel router, which this machine does not have. It is not a router:
// no tunnel and no routing. Given `run -c <config>`, it serves the config's controller (the Clash
// API) behind its secret, answers GET /version, and for GET /proxies/vpn/delay opens a TCP
// connection to the vpn outbound's server within the given timeout.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

if (args is not ["run", "-c", var file])
{
    Console.Error.WriteLine("usage: sing-box run -c <config>");
    return 1;
}
var config = JsonNode.Parse(File.ReadAllText(file))!;
var api = config["experimental"]!["clash_api"]!;
var secret = (string)api["secret"]!;
var vpn = config["outbounds"]!.AsArray().First(x => (string?)x!["tag"] == "vpn")!;
var listener = new HttpListener();
listener.Prefixes.Add($"http://{(string)api["external_controller"]!}/");
listener.Start();
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(async () =>
    {
        var (status, body) = await Reply(context.Request);
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    });
}

async Task<(int, JsonNode)> Reply(HttpListenerRequest request)
{
    if (request.Headers["Authorization"] != "Bearer " + secret) return (401, new JsonObject { ["message"] = "Unauthorized" });
    if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/version") return (200, new JsonObject { ["version"] = "stand-in" });
    if (request.HttpMethod != "GET" || request.Url!.AbsolutePath != "/proxies/vpn/delay") return (404, new JsonObject { ["message"] = "Resource not found" });
    var watch = Stopwatch.StartNew();
    using var limit = new CancellationTokenSource(int.TryParse(request.QueryString["timeout"], out var timeout) ? timeout : 5000);
    using var client = new TcpClient();
    try { await client.ConnectAsync((string)vpn["server"]!, (int)vpn["server_port"]!, limit.Token); }
    catch (Exception error) when (error is SocketException or OperationCanceledException) { return (504, new JsonObject { ["message"] = "Timeout" }); }
    return (200, new JsonObject { ["delay"] = watch.ElapsedMilliseconds });
}
