// Stand-in server (see Program.cs): starts its three parts, sharing one certificate.
using System.Security.Cryptography.X509Certificates;

namespace StandIn;

public sealed class StandInServer : IAsyncDisposable
{
  private readonly WebApplication _web;
  private readonly ChatRelay _chat;
  private readonly LogCollector _log;

  private StandInServer(WebApplication web, ChatRelay chat, LogCollector log)
  {
    _web = web;
    _chat = chat;
    _log = log;
  }

  /// <summary>The self-signed certificate for localhost kept beside this program.</summary>
  public static X509Certificate2 LoadCertificate() => X509Certificate2.CreateFromPemFile(
      Path.Combine(AppContext.BaseDirectory, "localhost.crt"),
      Path.Combine(AppContext.BaseDirectory, "localhost.key"));

  public static StandInServer Start(int httpPort, int chatPort, int logPort, X509Certificate2 certificate)
  {
    var builder = WebApplication.CreateSlimBuilder();
    builder.Logging.ClearProviders();
    builder.WebHost.UseUrls($"http://localhost:{httpPort}");
    var web = builder.Build();
    var accounts = new AccountApi("localhost", chatPort);
    accounts.Map(web);
    web.StartAsync().GetAwaiter().GetResult();
    var chat = new ChatRelay(chatPort, certificate, accounts.IsSession);
    var log = new LogCollector(logPort, certificate);
    return new StandInServer(web, chat, log);
  }

  /// <summary>Ends on Ctrl+C or SIGTERM.</summary>
  public Task WaitForShutdownAsync() => _web.WaitForShutdownAsync();

  public async ValueTask DisposeAsync()
  {
    _log.Dispose();
    _chat.Dispose();
    await _web.DisposeAsync();
  }
}
