using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PridaLor;

/// <summary>
/// Manages the embedded sing-box process. sing-box uses the extracted wintun.dll
/// to create and own its own wintun adapter.
/// Its Clash API is used for readiness checks and live traffic counters.
/// </summary>
public sealed class Engine
{
	public static readonly Engine Instance = new();

	private static readonly string DataDir = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZenteTix");
	private static readonly string EngineDir = Path.Combine(DataDir, "engine");
	private static readonly string LegacyEngineDir = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Orbit", "engine");
	private static readonly string ConfigPath = Path.Combine(DataDir, "config.json");
	private static readonly string EngineLog = Path.Combine(DataDir, "engine.log");

	private HttpClient? http;
	private System.Diagnostics.Process? proc;
	private ProcessJob? processJob;
	private CancellationTokenSource? trafficCts;
	private volatile bool ready;

	/// <summary>(upBytesPerSec, downBytesPerSec) — fired from a background thread.</summary>
	public event Action<long, long>? TrafficUpdated;
	public event Action? UnexpectedExit;

	public async Task StartAsync(ClientNode node, CancellationToken cancellationToken = default)
	{
		// Tear down any previous engine first, so its config, job, HTTP client and traffic loop
		// never outlive the new start.
		Stop();
		EnsureSecureDirectories();
		// Stray engines must be stopped before extraction, because a running sing-box.exe keeps
		// its file open and the overwrite in ExtractAssets would then fail.
		KillStrays();
		ExtractAssets();

		// The OS picks a free loopback port, and it is released again so sing-box can bind it from
		// the config.
		string endpoint = ReserveLoopbackEndpoint();
		// 32 random bytes give a 64-character lowercase hex secret, sent as a Bearer token on
		// every Clash API call.
		string secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
		var client = new HttpClient { BaseAddress = new Uri($"http://{endpoint}") };
		client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", secret);
		http = client;
		// The config holds the API secret, so it is deleted once the API answers, on Stop and on
		// process exit.
		File.WriteAllText(ConfigPath, ConfigFactory.Build(node, endpoint, secret));

		var psi = new System.Diagnostics.ProcessStartInfo
		{
			FileName = Path.Combine(EngineDir, "sing-box.exe"),
			Arguments = $"run -c \"{ConfigPath}\"",
			WorkingDirectory = EngineDir,
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardError = true,
			RedirectStandardOutput = true,
		};
		var started = System.Diagnostics.Process.Start(psi)
			?? throw new Exception("failed to start engine process");
		try
		{
			// If attaching to the job fails, the already started engine is killed and disposed
			// before rethrowing, so no untracked process is left behind.
			var job = new ProcessJob();
			job.Add(started);
			processJob = job;
		}
		catch
		{
			try { if (!started.HasExited) started.Kill(entireProcessTree: true); }
			catch { /* already exited */ }
			started.Dispose();
			throw;
		}
		proc = started;
		// Cleared before the Exited handler is attached, so an exit during startup is reported
		// only through the exception from the polling loop.
		ready = false;
		started.EnableRaisingEvents = true;
		started.Exited += (_, _) =>
		{
			// A superseded process can exit after another one has been attached.
			if (!ReferenceEquals(proc, started)) return;
			proc = null;
			trafficCts?.Cancel();
			trafficCts = null;
			TryDeleteConfig();
			processJob?.Dispose();
			processJob = null;
			http?.Dispose();
			http = null;
			// Only an engine that had become ready raises UnexpectedExit. An engine that exits during
			// startup is still read and disposed by the polling loop.
			if (ready)
			{
				try { started.Dispose(); }
				catch { /* best-effort cleanup */ }
				UnexpectedExit?.Invoke();
			}
			ready = false;
		};

		// Drain stdout/stderr so the pipe never fills up and blocks the process. The two streams
		// arrive on different threads, so the appends take turns.
		var log = new StringBuilder();
		started.OutputDataReceived += (_, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
		started.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
		started.BeginOutputReadLine();
		started.BeginErrorReadLine();

		// Poll the Clash API until it answers (cheapest readiness signal available).
		for (int i = 0; i < 40; i++)
		{
			// A cancelled start stops its own unready engine, so neither the process nor the config
			// file holding the secret outlives it. An engine started since then is left alone.
			if (cancellationToken.IsCancellationRequested && ReferenceEquals(proc, started)) Stop();
			cancellationToken.ThrowIfCancellationRequested();
			if (started.HasExited)
			{
				// The parameterless wait also lets the output handlers finish, so the log is whole.
				started.WaitForExit();
				try { File.WriteAllText(EngineLog, log.ToString()); } catch { /* best-effort diagnostic */ }
				int exitCode = started.ExitCode;
				started.Dispose();
				throw new Exception(FirstErrorLine(log.ToString()) ?? $"engine exited with code {exitCode}");
			}
			try
			{
				using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
				timeout.CancelAfter(TimeSpan.FromMilliseconds(700));
				using var resp = await client.GetAsync("/version", timeout.Token);
				if (resp.IsSuccessStatusCode)
				{
					// By now the engine has loaded its config, so the file holding the secret can
					// go.
					TryDeleteConfig();
					ready = true;
					StartTrafficLoop();
					return;
				}
			}
			catch { /* not up yet */ }
			// A cancel ends the wait early without throwing, so the check at the top stops the engine.
			await Task.WhenAny(Task.Delay(250, cancellationToken));
		}

		// Stop the unready engine so a failed start leaves nothing running.
		Stop();
		throw new Exception("engine did not become ready in 10s (see engine.log)");
	}

	public void Stop()
	{
		trafficCts?.Cancel();
		trafficCts = null;
		ready = false;
		// proc is cleared before the kill, so the Exited handler sees a different reference and
		// skips its own cleanup and UnexpectedExit.
		var eng = proc;
		proc = null;
		if (eng != null)
		{
			try { if (!eng.HasExited) eng.Kill(entireProcessTree: true); }
			catch { /* already exited */ }
			// Bounded wait so Stop cannot hang on an engine that will not exit.
			try { eng.WaitForExit(2000); }
			catch { /* already exited */ }
			try { eng.Dispose(); }
			catch { /* best-effort cleanup */ }
		}
		processJob?.Dispose();
		processJob = null;
		http?.Dispose();
		http = null;
		TryDeleteConfig();
	}

	public bool IsRunning => proc is { HasExited: false };

	/// <summary>Measures the delay in milliseconds through the selected location.</summary>
	public async Task<long> VerifyRouteAsync(CancellationToken cancellationToken = default)
	{
		var client = http ?? throw new InvalidOperationException(
			"The connection engine is not running.");

		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		// Two seconds more than the 6000 ms the engine is given, so its own timeout answer can
		// still arrive.
		timeout.CancelAfter(TimeSpan.FromSeconds(8));
		const string destination = "https://www.gstatic.com/generate_204";
		string encoded = Uri.EscapeDataString(destination);
		using var response = await client.GetAsync(
			$"/proxies/REALITY/delay?url={encoded}&timeout=6000",
			timeout.Token);
		if (!response.IsSuccessStatusCode)
			throw new HttpRequestException(
				"The selected location did not complete its connection check.");

		string body = await response.Content.ReadAsStringAsync(timeout.Token);
		using var document = JsonDocument.Parse(body);
		// A missing, non-integer or non-positive delay counts as a failed check.
		if (!document.RootElement.TryGetProperty("delay", out var value) ||
			!value.TryGetInt64(out long delay) ||
			delay <= 0)
			throw new InvalidDataException(
				"The selected location returned an invalid connection check.");
		return delay;
	}

	/// <summary>Currently selected automatic outlet name. Null means sing-box has
	/// not yet chosen one or the read-only query failed.</summary>
	public async Task<string?> GetAutoSelectionAsync()
	{
		try
		{
			var client = http;
			if (client == null) return null;
			string text = await client.GetStringAsync("/proxies/AUTO");
			return System.Text.Json.Nodes.JsonNode.Parse(text)?["now"]?.GetValue<string>();
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// /traffic is a streaming NDJSON endpoint.
	/// Each line: {"up":123,"down":456}.
	/// </summary>
	private void StartTrafficLoop()
	{
		// Only one traffic stream runs at a time.
		trafficCts?.Cancel();
		var cts = new CancellationTokenSource();
		trafficCts = cts;
		_ = Task.Run(async () =>
		{
			try
			{
				var client = http;
				if (client == null) return;
				using var resp = await client.GetAsync(
					"/traffic", HttpCompletionOption.ResponseHeadersRead, cts.Token);
				await using var stream = await resp.Content.ReadAsStreamAsync(cts.Token);
				using var reader = new StreamReader(stream);
				while (!cts.IsCancellationRequested)
				{
					string? line = await reader.ReadLineAsync(cts.Token);
					// End of stream ends the loop for good; nothing here reopens it.
					if (line == null) break;
					var node = System.Text.Json.Nodes.JsonNode.Parse(line);
					// A missing field is reported as 0.
					TrafficUpdated?.Invoke(node?["up"]?.GetValue<long>() ?? 0,
										   node?["down"]?.GetValue<long>() ?? 0);
				}
			}
			catch { /* normal on disconnect/cancel */ }
		}, cts.Token);
	}

	private static void ExtractAssets()
	{
		var asm = System.Reflection.Assembly.GetExecutingAssembly();
		foreach (var (resName, fileName) in new[]
		{
			("engine.sing-box.exe", "sing-box.exe"),
			("engine.wintun.dll",   "wintun.dll"),
		})
		{
			string dest = Path.Combine(EngineDir, fileName);
			// A unique name in the same folder keeps the move a rename on one volume, and
			// CreateNew refuses a file that already exists.
			string temporary = Path.Combine(EngineDir, $".{fileName}.{Guid.NewGuid():N}.tmp");
			using var stream = asm.GetManifestResourceStream(resName)
				?? throw new Exception("embedded resource missing: " + resName);
			try
			{
				using (var copy = new FileStream(
					temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
				{
					stream.CopyTo(copy);
					copy.Flush(flushToDisk: true);
				}
				File.Move(temporary, dest, overwrite: true);
				// The first resource stream is used up by the copy, so a fresh one is opened for
				// hashing.
				using var expectedStream = asm.GetManifestResourceStream(resName)
					?? throw new Exception(
						"embedded resource missing during verification: " + resName);
				// FileShare.Read keeps the installed file from being written while it is hashed.
				using var installed = new FileStream(
					dest, FileMode.Open, FileAccess.Read, FileShare.Read);
				byte[] expected = SHA256.HashData(expectedStream);
				byte[] actual = SHA256.HashData(installed);
				if (!CryptographicOperations.FixedTimeEquals(expected, actual))
				{
					// A file that fails the check is removed so it is never started.
					File.Delete(dest);
					throw new CryptographicException(
						"runtime asset verification failed: " + fileName);
				}
			}
			finally
			{
				try
				{
					if (File.Exists(temporary)) File.Delete(temporary);
				}
				catch { /* temporary remains inside the machine-scoped data directory */ }
			}
		}
	}

	private static void EnsureSecureDirectories()
	{
		EnsureSecureDirectory(DataDir);
		EnsureSecureDirectory(EngineDir);
	}

	private static void EnsureSecureDirectory(string path)
	{
		// A junction or symlink here could send the writes somewhere else, so it is refused.
		if (Directory.Exists(path) &&
			(File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
			throw new IOException("Refusing unsafe runtime directory: " + path);

		Directory.CreateDirectory(path);
		var admins = new System.Security.Principal.SecurityIdentifier(
			System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
		var system = new System.Security.Principal.SecurityIdentifier(
			System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
		var security = new System.Security.AccessControl.DirectorySecurity();
		// Inherited rules are dropped, leaving only Administrators and SYSTEM with access; the ACL
		// is reset on every start, including for existing folders.
		security.SetAccessRuleProtection(true, false);
		security.SetOwner(admins);
		security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
			admins,
			System.Security.AccessControl.FileSystemRights.FullControl,
			System.Security.AccessControl.InheritanceFlags.ContainerInherit |
				System.Security.AccessControl.InheritanceFlags.ObjectInherit,
			System.Security.AccessControl.PropagationFlags.None,
			System.Security.AccessControl.AccessControlType.Allow));
		security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
			system,
			System.Security.AccessControl.FileSystemRights.FullControl,
			System.Security.AccessControl.InheritanceFlags.ContainerInherit |
				System.Security.AccessControl.InheritanceFlags.ObjectInherit,
			System.Security.AccessControl.PropagationFlags.None,
			System.Security.AccessControl.AccessControlType.Allow));
		new DirectoryInfo(path).SetAccessControl(security);
	}

	/// <summary>Reserve a concrete ephemeral loopback port for the Clash API.</summary>
	private static string ReserveLoopbackEndpoint()
	{
		var listener = new System.Net.Sockets.TcpListener(
			System.Net.IPAddress.Loopback, 0);
		listener.Start();
		try
		{
			int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
			return $"127.0.0.1:{port}";
		}
		finally
		{
			listener.Stop();
		}
	}

	private static void KillStrays()
	{
		// Only kill OUR copy of sing-box (started from the engine dir), never a
		// user's own install running from somewhere else.
		foreach (var p in System.Diagnostics.Process.GetProcessesByName("sing-box"))
		{
			try
			{
				// MainModule can throw for processes of other users; the catch skips those.
				var path = p.MainModule?.FileName;
				// Kill only asks for the exit, so a bounded wait follows until the executable is released.
				if (path != null && path.StartsWith(EngineDir, StringComparison.OrdinalIgnoreCase))
				{
					p.Kill(entireProcessTree: true);
					p.WaitForExit(2000);
				}
				else if (path != null &&
					path.StartsWith(LegacyEngineDir, StringComparison.OrdinalIgnoreCase))
				{
					// Also stop a copy started from the older per-user engine directory.
					p.Kill(entireProcessTree: true);
					p.WaitForExit(2000);
				}
			}
			catch { /* already exited / access denied — ignore */ }
			finally { p.Dispose(); }
		}
	}

	private static string? FirstErrorLine(string log) =>
		log.Split('\n').FirstOrDefault(l => l.Contains("FATAL") || l.Contains("ERROR") || l.Contains("error"))?.Trim();

	private static void TryDeleteConfig()
	{
		try { if (File.Exists(ConfigPath)) File.Delete(ConfigPath); }
		catch { /* best-effort cleanup */ }
	}
}
