using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using OrbitApiStandIn;
using PridaLor;
using Xunit;

namespace PridaLor.Tests;

/// <summary>
/// Drives OrbitApi against the account service stand-in hosted in this process. LoginAsync seals
/// the device key with DPAPI, which Linux lacks, so each test signs in by posting to the
/// stand-in's login itself and hands the token to OrbitApi.
/// </summary>
public class OrbitApiTests : IAsyncLifetime
{
    private readonly AccountService service =
        AccountService.Load(Path.Combine(AppContext.BaseDirectory, "accounts.json"));
    private WebApplication? host;
    private string baseAddress = "";

    public async Task InitializeAsync()
    {
        // The shipped accounts are unpaid; only this call of the test's own sets them paid.
        service.SetPaidUntil("priya", DateTimeOffset.UtcNow.AddDays(30));
        service.SetPaidUntil("ben", DateTimeOffset.UtcNow.AddDays(30));
        host = service.CreateApp("http://127.0.0.1:0");
        await host.StartAsync();
        baseAddress = host.Urls.Single();
        Environment.SetEnvironmentVariable("ORBIT_API_URL", baseAddress);
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("ORBIT_API_URL", null);
        if (host is not null) await host.DisposeAsync();
    }

    private async Task<string> SignInAsync(string username, string password)
    {
        using var http = new HttpClient { BaseAddress = new Uri(baseAddress) };
        using var response = await http.PostAsJsonAsync("v1/login",
            new { username, password, devicePublicKey = "test-device-" + username, deviceName = "tests" });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<ClientSession>())!.AccessToken;
    }

    [Fact]
    public async Task RefreshMapsTheSessionOfEachPlan()
    {
        var api = new OrbitApi();

        var priority = await api.RefreshAsync("priya", await SignInAsync("priya", "priority-pass"), true);
        Assert.Equal("priority", priority.PlanCode);
        Assert.True(priority.ServerSelectionEnabled);
        Assert.Null(priority.MonthlyQuotaBytes);
        Assert.Equal(5, priority.Nodes.Count);
        // Auto takes the first good exit in file order.
        Assert.Equal(new ClientNode("sg-sin-02", "sg-sin-02", "singapore", "SG", "192.0.2.12", "good",
            "Z84J2IelR9ch3k8VtlVhhs5ycBUlXA7wHBWcBrjqnAw", "0c3f5a6e71b2d948", "www.example.com",
            "0f1e2d3c-4b5a-4697-8879-6a5b4c3d2e1f"), priority.Selected);
        Assert.True(priority.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        var basic = await api.RefreshAsync("ben", await SignInAsync("ben", "basic-pass"), false);
        Assert.Equal("basic", basic.PlanCode);
        Assert.Equal(100_000_000_000, basic.MonthlyQuotaBytes);
        Assert.Equal(37_500_000_000, basic.UsedBytes);
        Assert.Equal(5_500_000_000, basic.UploadBytes);
        Assert.Equal(32_000_000_000, basic.DownloadBytes);
    }

    [Fact]
    public async Task PreferenceForANodeThenBackToAuto()
    {
        var api = new OrbitApi();
        var token = await SignInAsync("priya", "priority-pass");

        var preferred = await api.SetPreferenceAsync("priya", token, "dxb-01");
        Assert.Equal("preferred_region", preferred.SelectionMode);
        Assert.Equal("dubai", preferred.PreferredRegion);
        Assert.Equal("dxb-01", preferred.Selected?.Id);

        var auto = await api.SetPreferenceAsync("priya", token, null);
        Assert.Equal("auto", auto.SelectionMode);
        Assert.Equal("sg-sin-02", auto.Selected?.Id);

        // A refusal that is not about the sign-in keeps its status and is not unauthorized.
        var missing = await Assert.ThrowsAsync<OrbitApiException>(() => api.SetPreferenceAsync("priya", token, "nowhere"));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.False(missing.IsUnauthorized);
        // The five-minute check keeps the tunnel up through it, as through an outage.
        Assert.IsAssignableFrom<HttpRequestException>(missing);
        Assert.Equal("That location is not available.", missing.Message);
    }

    [Fact]
    public async Task RefusalsCarryTheServiceSentenceAndCountAsUnauthorized()
    {
        var api = new OrbitApi();

        var refused = await Assert.ThrowsAsync<OrbitApiException>(() => api.RefreshAsync("priya", "not-a-token", true));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.True(refused.IsUnauthorized);
        Assert.Equal("This sign-in has ended. Please sign in again.", refused.Message);

        // An expired plan answers 403, which signs the user out just the same.
        var token = await SignInAsync("ben", "basic-pass");
        service.SetPaidUntil("ben", DateTimeOffset.UtcNow.AddDays(-1));
        var expired = await Assert.ThrowsAsync<OrbitApiException>(() => api.RefreshAsync("ben", token, false));
        Assert.Equal(HttpStatusCode.Forbidden, expired.StatusCode);
        Assert.True(expired.IsUnauthorized);
        Assert.Contains("expired", expired.Message);
    }

    [Fact]
    public async Task AnswerWithoutAnErrorSentenceNamesTheStatus()
    {
        // A base path is kept when the routes are joined to it; nothing answers under this one.
        Environment.SetEnvironmentVariable("ORBIT_API_URL", baseAddress + "/elsewhere");
        var api = new OrbitApi();

        var error = await Assert.ThrowsAsync<OrbitApiException>(() => api.RefreshAsync("priya", "token", true));
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
        Assert.Contains("404", error.Message);
    }
}
