using System.Text.Json;

namespace PridaLor;

/// <summary>
/// Writes the sing-box configuration for one exit: a tun inbound that takes the system's traffic,
/// the REALITY outbound to the node behind the AUTO url test that Engine reads, and the Clash API
/// that Engine polls for readiness, route checks and traffic.
/// </summary>
public static class ConfigFactory
{
	public static string Build(ClientNode node, string endpoint, string secret)
	{
		var config = new
		{
			dns = new
			{
				// The resolver is dialled through AUTO, so names resolve through the tunnel.
				servers = new object[]
				{
					new { type = "tls", tag = "remote", server = "1.1.1.1", detour = "AUTO" },
				},
			},
			inbounds = new object[]
			{
				// sing-box creates its own wintun adapter here and routes the system through it.
				new { type = "tun", tag = "tun-in", address = new[] { "172.19.0.1/30" }, auto_route = true },
			},
			outbounds = new object[]
			{
				new
				{
					type = "vless",
					tag = "REALITY",
					server = node.PublicIp,
					// The node carries no port; every exit listens on 443.
					server_port = 443,
					uuid = node.VlessUuid,
					flow = "xtls-rprx-vision",
					tls = new
					{
						enabled = true,
						server_name = node.RealitySni,
						utls = new { enabled = true, fingerprint = "chrome" },
						reality = new { enabled = true, public_key = node.RealityPublicKey, short_id = node.RealityShortId },
					},
				},
				new { type = "urltest", tag = "AUTO", outbounds = new[] { "REALITY" } },
				new { type = "direct", tag = "direct" },
			},
			route = new
			{
				rules = new object[]
				{
					// DNS queries from the adapter are recognised and answered by the dns block
					// above.
					new { action = "sniff" },
					new { protocol = "dns", action = "hijack-dns" },
					// The exit itself is reached directly, or the tunnel would carry itself.
					new { ip_cidr = new[] { node.PublicIp }, outbound = "direct" },
				},
				final = "AUTO",
				// Direct traffic leaves through the physical adapter, not back into the tun.
				auto_detect_interface = true,
			},
			experimental = new
			{
				clash_api = new { external_controller = endpoint, secret },
			},
		};
		return JsonSerializer.Serialize(config);
	}
}
