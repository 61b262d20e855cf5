using System.Text.Json;
using PridaLor;
using Xunit;

namespace PridaLor.Tests;

/// <summary>
/// Build must carry the node's connection fields into the REALITY outbound, list that outbound
/// alone in the AUTO group, and set the local controller address and secret.
/// </summary>
public class ConfigFactoryTests
{
    [Fact]
    public void BuildCarriesTheNodeTheAutoGroupAndTheApi()
    {
        var node = new ClientNode("tyo-01", "tyo-01", "tokyo", "JP", "198.51.100.21", "good",
            "fC7yJp0kD2vQm8WsX4nR1tB6uH9eL3aZ5gK0oI2cV8M", "a1b2c3d4", "www.example.org",
            "5d8f1c2a-9e3b-4a7d-8c6f-2b1e0d9c8a7f");

        // Parsing first makes malformed JSON fail here, before any field is read.
        using var config = JsonDocument.Parse(ConfigFactory.Build(node, "127.0.0.1:45123", "secret-64"));

        var outbounds = config.RootElement.GetProperty("outbounds").EnumerateArray().ToList();
        // Single fails when Build emits no REALITY outbound or more than one.
        var reality = outbounds.Single(item => item.GetProperty("tag").GetString() == "REALITY");
        Assert.Equal("vless", reality.GetProperty("type").GetString());
        Assert.Equal("198.51.100.21", reality.GetProperty("server").GetString());
        Assert.Equal("5d8f1c2a-9e3b-4a7d-8c6f-2b1e0d9c8a7f", reality.GetProperty("uuid").GetString());
        var tls = reality.GetProperty("tls");
        Assert.Equal("www.example.org", tls.GetProperty("server_name").GetString());
        Assert.Equal("fC7yJp0kD2vQm8WsX4nR1tB6uH9eL3aZ5gK0oI2cV8M", tls.GetProperty("reality").GetProperty("public_key").GetString());
        Assert.Equal("a1b2c3d4", tls.GetProperty("reality").GetProperty("short_id").GetString());

        var auto = outbounds.Single(item => item.GetProperty("tag").GetString() == "AUTO");
        Assert.Equal("urltest", auto.GetProperty("type").GetString());
        // Exactly one member, so AUTO can never pick an outbound other than the node.
        Assert.Equal(["REALITY"], auto.GetProperty("outbounds").EnumerateArray().Select(item => item.GetString()));

        var api = config.RootElement.GetProperty("experimental").GetProperty("clash_api");
        Assert.Equal("127.0.0.1:45123", api.GetProperty("external_controller").GetString());
        Assert.Equal("secret-64", api.GetProperty("secret").GetString());
    }
}
