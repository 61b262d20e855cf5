// A stand-in for the sing-box engine, not the engine: it creates no adapter and carries no
// traffic. Started as Engine starts it (run -c <config>), it reads the config that ConfigFactory
// wrote and serves, on its Clash API address, the calls that Engine makes: /version,
// /proxies/{tag}, /proxies/{tag}/delay and /traffic. It runs until it is killed.
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

JsonNode config;
string controller, secret;
try
{
    var path = args.Length == 3 && args[0] == "run" && args[1] == "-c"
        ? args[2]
        : throw new ArgumentException("usage: sing-box run -c <config.json>");
    config = JsonNode.Parse(File.ReadAllText(path)) ?? throw new InvalidDataException("empty config");
    var api = config["experimental"]?["clash_api"] ?? throw new InvalidDataException("config has no experimental.clash_api");
    controller = api["external_controller"]?.GetValue<string>() ?? throw new InvalidDataException("clash_api has no external_controller");
    secret = api["secret"]?.GetValue<string>() ?? "";
}
catch (Exception ex)
{
    // Engine shows the first FATAL line when the process exits during start.
    Console.Error.WriteLine("FATAL " + ex.Message);
    return 1;
}

var outbounds = config["outbounds"]?.AsArray().OfType<JsonObject>().ToList() ?? [];
var listener = new HttpListener();
listener.Prefixes.Add($"http://{controller}/");
listener.Start();
using var web = new HttpClient();
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => ServeAsync(context));
}

async Task ServeAsync(HttpListenerContext context)
{
    var response = context.Response;
    try
    {
        if (context.Request.Headers["Authorization"] != "Bearer " + secret)
        {
            await ReplyAsync(response, 401, new { message = "Unauthorized" });
            return;
        }
        var segments = context.Request.Url!.AbsolutePath.Trim('/').Split('/');
        var outbound = segments is ["proxies", var tag, ..]
            ? outbounds.FirstOrDefault(item => item["tag"]?.GetValue<string>() == Uri.UnescapeDataString(tag))
            : null;
        switch (segments)
        {
            case ["version"]:
                await ReplyAsync(response, 200, new { version = "stand-in", premium = false });
                break;
            case ["proxies", _] or ["proxies", _, "delay"] when outbound is null:
                await ReplyAsync(response, 404, new { message = "Resource not found" });
                break;
            case ["proxies", _]:
                var type = outbound!["type"]?.GetValue<string>();
                // A urltest group answers its first member as the one in use.
                var now = type == "urltest" ? outbound["outbounds"]?[0]?.GetValue<string>() : null;
                await ReplyAsync(response, 200, new { name = outbound["tag"]?.GetValue<string>(), type, now });
                break;
            case ["proxies", _, "delay"]:
                await DelayAsync(context);
                break;
            case ["traffic"]:
                await TrafficAsync(response);
                break;
            default:
                await ReplyAsync(response, 404, new { message = "Resource not found" });
                break;
        }
    }
    catch
    {
        // The client went away, for example when Engine stops the traffic stream.
    }
    finally
    {
        try { response.Close(); } catch { }
    }
}

// Times a real GET of the url. The stand-in has no tunnel, so the request goes out directly.
async Task DelayAsync(HttpListenerContext context)
{
    var url = context.Request.QueryString["url"];
    var timeout = int.TryParse(context.Request.QueryString["timeout"], out var ms) ? ms : 5000;
    var clock = Stopwatch.StartNew();
    try
    {
        using var cancel = new CancellationTokenSource(timeout);
        using var answer = await web.GetAsync(url, cancel.Token);
        await ReplyAsync(context.Response, 200, new { delay = Math.Max(1, clock.ElapsedMilliseconds) });
    }
    catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidOperationException)
    {
        await ReplyAsync(context.Response, 504, new { message = "Timeout or failure: " + ex.Message });
    }
}

// One line a second with this machine's bytes sent and received in that second.
async Task TrafficAsync(HttpListenerResponse response)
{
    response.ContentType = "application/json";
    response.SendChunked = true;
    var (sent, received) = Counters();
    while (true)
    {
        await Task.Delay(1000);
        var (nowSent, nowReceived) = Counters();
        var line = JsonSerializer.Serialize(new { up = nowSent - sent, down = nowReceived - received }) + "\n";
        (sent, received) = (nowSent, nowReceived);
        await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(line));
        await response.OutputStream.FlushAsync();
    }
}

static (long Sent, long Received) Counters()
{
    long sent = 0, received = 0;
    foreach (var network in NetworkInterface.GetAllNetworkInterfaces()
                 .Where(item => item.NetworkInterfaceType != NetworkInterfaceType.Loopback))
    {
        var statistics = network.GetIPStatistics();
        sent += statistics.BytesSent;
        received += statistics.BytesReceived;
    }
    return (sent, received);
}

static async Task ReplyAsync(HttpListenerResponse response, int status, object body)
{
    response.StatusCode = status;
    response.ContentType = "application/json";
    var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
    await response.OutputStream.WriteAsync(bytes);
}
