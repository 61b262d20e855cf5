using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PridaLor;

/// <summary>
/// Client of the account service. Every call answers a whole session, so the window refreshes all
/// of its pages from one reply.
/// </summary>
public sealed class OrbitApi
{
    // The service address is a setting; unset, it is where the local stand-in listens. The
    // trailing slash keeps a base path when the relative routes below are joined to it.
    private readonly HttpClient http = new()
    {
        BaseAddress = new Uri((Environment.GetEnvironmentVariable("ORBIT_API_URL") is { Length: > 0 } url
            ? url : "http://localhost:5080/").TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// Signs in this device. The device key and the machine name let the service count devices
    /// and show this one on the account page.
    /// </summary>
    public Task<ClientSession> LoginAsync(string username, string password) =>
        SendAsync(HttpMethod.Post, "v1/login", null,
            new LoginRequest(username, password, SessionStore.DevicePublicKeyFor(username), Environment.MachineName));

    /// <summary>
    /// True lets the service choose the exit afresh; false keeps the exit it chose last, so a
    /// check while connected does not move the exit shown.
    /// </summary>
    public Task<ClientSession> RefreshAsync(string username, string token, bool reselect) =>
        SendAsync(HttpMethod.Get,
            $"v1/accounts/{Uri.EscapeDataString(username)}/session?reselect={(reselect ? "true" : "false")}", token, null);

    /// <summary>A null node Id is "Auto".</summary>
    public Task<ClientSession> SetPreferenceAsync(string username, string token, string? nodeId) =>
        SendAsync(HttpMethod.Put, $"v1/accounts/{Uri.EscapeDataString(username)}/preference", token,
            new PreferenceRequest(nodeId));

    private async Task<ClientSession> SendAsync(HttpMethod method, string path, string? token, object? body)
    {
        using var request = new HttpRequestMessage(method, path);
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, body.GetType());
        }

        // Network failures and timeouts are not wrapped: the five-minute check keeps a working
        // tunnel up through them.
        using var response = await http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            throw new OrbitApiException(response.StatusCode, await ErrorMessageAsync(response));
        }
        return await response.Content.ReadFromJsonAsync<ClientSession>()
            ?? throw new JsonException("The account service sent an empty session.");
    }

    /// <summary>
    /// The service's own sentence is shown to the user as it is; a body without one gets a plain
    /// sentence naming the status.
    /// </summary>
    private static async Task<string> ErrorMessageAsync(HttpResponseMessage response)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ErrorBody>();
            if (!string.IsNullOrWhiteSpace(error?.Error)) { return error.Error; }
        }
        catch (JsonException) { /* not JSON: fall back to the status */ }
        return $"The account service answered with status {(int)response.StatusCode} ({response.StatusCode}).";
    }

    private sealed record LoginRequest(string Username, string Password, string DevicePublicKey, string DeviceName);
    private sealed record PreferenceRequest(string? NodeId);
    private sealed record ErrorBody([property: JsonPropertyName("error")] string? Error);
}

/// <summary>
/// A refusal is an HTTP failure too, so the five-minute check keeps the tunnel up through an error
/// status, as through an outage, and only a refused sign-in ends it.
/// </summary>
public sealed class OrbitApiException : HttpRequestException
{
    /// <summary>
    /// The status code is kept alongside the message so callers can branch on it without parsing
    /// text.
    /// </summary>
    public OrbitApiException(System.Net.HttpStatusCode statusCode, string message) : base(message, null, statusCode) { StatusCode = statusCode; }
    public new System.Net.HttpStatusCode StatusCode { get; }
    /// <summary>
    /// Both 401 and 403 count as a refused sign-in, so a forbidden response is handled the same as
    /// an unauthorized one.
    /// </summary>
    public bool IsUnauthorized => StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden;
}

public sealed record ClientNode(string Id,string Name,string Region,string CountryCode,string PublicIp,string Quality,string RealityPublicKey,string RealityShortId,string RealitySni,string VlessUuid);
public sealed record ClientSession(string Username,string AccessToken,long ExpiresAt,long PaidUntil,long? MonthlyQuotaBytes,long UsedBytes,long UploadBytes,long DownloadBytes,string PlanCode,bool ServerSelectionEnabled,string SelectionMode,string PreferredRegion,IReadOnlyList<ClientNode> Nodes,ClientNode? Selected,bool ReplacedDevice);
