// A stand-in for the account service, not the service. The real one signs users in, bills them
// and commands the VPN exits; this console program only answers the client's three calls, from the
// accounts and exits in accounts.json beside it, so that the client can run against this machine.
// Billing answers unpaid: every shipped account's plan has expired.
//
// Usage: OrbitApiStandIn [url]   (default http://localhost:5080/)
using OrbitApiStandIn;

var url = args.Length > 0 ? args[0] : "http://localhost:5080/";
var service = AccountService.Load(Path.Combine(AppContext.BaseDirectory, "accounts.json"));
service.CreateApp(url).Run();
