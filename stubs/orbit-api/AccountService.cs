// Part of the account service stand-in (see Program.cs): its accounts, devices, tokens and exit
// choice, all kept in memory and computed from each request and accounts.json.
using System.Security.Cryptography;
using System.Text.Json;

namespace OrbitApiStandIn;

public sealed class AccountService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly object gate = new();
    private readonly IReadOnlyList<Node> nodes;
    private readonly List<Account> accounts;
    private readonly Dictionary<string, Grant> grants = new(StringComparer.Ordinal);

    private AccountService(DataFile data)
    {
        nodes = data.Nodes;
        accounts = data.Accounts;
    }

    public static AccountService Load(string path) =>
        new(JsonSerializer.Deserialize<DataFile>(File.ReadAllText(path), Json)
            ?? throw new InvalidDataException("Empty data file: " + path));

    /// <summary>
    /// Billing answers unpaid, so this is the only way an account becomes paid: a test that hosts
    /// the stand-in in its own process calls it. No route, setting or file reaches it.
    /// </summary>
    public void SetPaidUntil(string username, DateTimeOffset paidUntil)
    {
        lock (gate) { Find(username)!.PaidUntil = paidUntil.ToUnixTimeSeconds(); }
    }

    public WebApplication CreateApp(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        app.MapPost("/v1/login", (LoginRequest body) => Answer(() => Login(body)));
        app.MapGet("/v1/accounts/{username}/session", (string username, bool? reselect, HttpRequest request) =>
            Answer(() => Session(username, Bearer(request), reselect == true)));
        app.MapPut("/v1/accounts/{username}/preference", (string username, PreferenceRequest body, HttpRequest request) =>
            Answer(() => Preference(username, Bearer(request), body.NodeId)));
        return app;
    }

    private object Login(LoginRequest body)
    {
        var account = Find(body.Username ?? "");
        if (account is null || account.Password != body.Password)
            throw new Refusal(401, "That username or password was not accepted.");
        RequirePaid(account);
        if (string.IsNullOrWhiteSpace(body.DevicePublicKey))
            throw new Refusal(400, "A device key is required to sign in.");

        // A known key keeps its place; a new one past the limit signs out the oldest device.
        var replaced = false;
        if (!account.Devices.Contains(body.DevicePublicKey))
        {
            if (account.Devices.Count >= account.DeviceLimit)
            {
                var oldest = account.Devices[0];
                account.Devices.RemoveAt(0);
                foreach (var token in grants.Where(pair => pair.Value.Account == account && pair.Value.Device == oldest)
                             .Select(pair => pair.Key).ToList())
                {
                    grants.Remove(token);
                }
                replaced = true;
            }
            account.Devices.Add(body.DevicePublicKey);
        }

        var issued = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var grant = new Grant(account, body.DevicePublicKey, DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds());
        grants[issued] = grant;
        if (account.Selected is null) Select(account);
        return Reply(account, issued, grant, replaced);
    }

    private object Session(string username, string? token, bool reselect)
    {
        var (account, grant) = Authorize(username, token);
        if (reselect || account.Selected is null) Select(account);
        return Reply(account, token!, grant, false);
    }

    private object Preference(string username, string? token, string? nodeId)
    {
        var (account, grant) = Authorize(username, token);
        if (account.PlanCode != "priority" || !account.ServerSelectionEnabled)
            throw new Refusal(403, "Location priority is not enabled for this account.");
        if (nodeId is null)
        {
            account.SelectionMode = "auto";
            account.PreferredRegion = "";
        }
        else
        {
            var node = nodes.FirstOrDefault(item => item.Id == nodeId)
                ?? throw new Refusal(404, "That location is not available.");
            account.SelectionMode = "preferred_region";
            account.PreferredRegion = node.Region;
        }
        Select(account);
        return Reply(account, token!, grant, false);
    }

    private (Account Account, Grant Grant) Authorize(string username, string? token)
    {
        var account = Find(username);
        if (account is null || token is null || !grants.TryGetValue(token, out var grant) || grant.Account != account
            || grant.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            throw new Refusal(401, "This sign-in has ended. Please sign in again.");
        RequirePaid(account);
        return (account, grant);
    }

    private static void RequirePaid(Account account)
    {
        if (account.PaidUntil <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            throw new Refusal(403, "The plan for this account has expired. Renew it to keep using the service.");
    }

    /// <summary>
    /// In preferred_region mode the exit comes from that region's nodes, else from all of them:
    /// good, fair, poor, then the rest, file order on ties (OrderBy is stable).
    /// </summary>
    private void Select(Account account)
    {
        var pool = account.SelectionMode == "preferred_region"
            ? nodes.Where(node => node.Region.Equals(account.PreferredRegion, StringComparison.OrdinalIgnoreCase)).ToList()
            : [];
        account.Selected = (pool.Count > 0 ? pool : nodes)
            .OrderBy(node => node.Quality.ToLowerInvariant() switch { "good" => 0, "fair" => 1, "poor" => 2, _ => 3 })
            .First();
    }

    private object Reply(Account account, string token, Grant grant, bool replacedDevice) => new
    {
        username = account.Username,
        accessToken = token,
        expiresAt = grant.ExpiresAt,
        paidUntil = account.PaidUntil,
        monthlyQuotaBytes = account.MonthlyQuotaBytes,
        usedBytes = account.UsedBytes,
        uploadBytes = account.UploadBytes,
        downloadBytes = account.DownloadBytes,
        planCode = account.PlanCode,
        serverSelectionEnabled = account.ServerSelectionEnabled,
        selectionMode = account.SelectionMode,
        preferredRegion = account.PreferredRegion,
        nodes,
        selected = account.Selected,
        replacedDevice,
    };

    private Account? Find(string username) =>
        accounts.FirstOrDefault(account => account.Username.Equals(username.Trim(), StringComparison.OrdinalIgnoreCase));

    private static string? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
    }

    private IResult Answer(Func<object> call)
    {
        try
        {
            lock (gate) { return Results.Json(call(), Json); }
        }
        catch (Refusal refusal)
        {
            return Results.Json(new { error = refusal.Message }, Json, statusCode: refusal.Status);
        }
    }

    private sealed class Refusal(int status, string message) : Exception(message)
    {
        public int Status { get; } = status;
    }

    private sealed record DataFile(List<Account> Accounts, List<Node> Nodes);
    private sealed record Grant(Account Account, string Device, long ExpiresAt);
    public sealed record LoginRequest(string? Username, string? Password, string? DevicePublicKey, string? DeviceName);
    public sealed record PreferenceRequest(string? NodeId);
    private sealed record Node(string Id, string Name, string Region, string CountryCode, string PublicIp, string Quality,
        string RealityPublicKey, string RealityShortId, string RealitySni, string VlessUuid);

    private sealed class Account
    {
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string PlanCode { get; set; } = "basic";
        public bool ServerSelectionEnabled { get; set; }
        public long? MonthlyQuotaBytes { get; set; }
        public long UsedBytes { get; set; }
        public long UploadBytes { get; set; }
        public long DownloadBytes { get; set; }
        public long PaidUntil { get; set; }
        public int DeviceLimit { get; set; }
        public string SelectionMode { get; set; } = "auto";
        public string PreferredRegion { get; set; } = "";
        public List<string> Devices { get; } = [];
        public Node? Selected { get; set; }
    }
}
