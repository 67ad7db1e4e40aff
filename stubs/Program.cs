// Stand-in server, for development and tests only: it plays the account API, the encrypted chat
// relay and the remote log collector of the real service on this machine, with its state in memory.
using StandIn;

var httpPort = Option("--http", 5080);
var chatPort = Option("--chat", 5443);
var logPort = Option("--log", 34871);
await using var server = StandInServer.Start(httpPort, chatPort, logPort, StandInServer.LoadCertificate());
Console.WriteLine($"Stand-in server: account API http://localhost:{httpPort}/, chat relay localhost:{chatPort} (TLS), log collector udp {logPort} (DTLS).");
await server.WaitForShutdownAsync();

int Option(string name, int fallback)
{
  var index = Array.IndexOf(args, name);
  return index >= 0 && index + 1 < args.Length ? int.Parse(args[index + 1]) : fallback;
}
