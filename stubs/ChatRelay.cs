// Stand-in for the encrypted chat server (see Program.cs): TLS over TCP, one JSON object a line.
// A client says hello with its session token and peer ID; each message goes to the other clients
// of that peer ID, and each ack goes back to the message's sender.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn;

public sealed class ChatRelay : IDisposable
{
  private readonly TcpListener _listener;
  private readonly X509Certificate2 _certificate;
  private readonly Func<string, bool> _isSession;
  private readonly ConcurrentDictionary<Client, int> _clients = new();
  private readonly ConcurrentDictionary<string, Client> _senders = new();

  public ChatRelay(int port, X509Certificate2 certificate, Func<string, bool> isSession)
  {
    _certificate = certificate;
    _isSession = isSession;
    _listener = new TcpListener(IPAddress.Loopback, port);
    _listener.Start();
    _ = AcceptLoopAsync();
  }

  private async Task AcceptLoopAsync()
  {
    try
    {
      while (true) _ = ServeAsync(await _listener.AcceptTcpClientAsync());
    }
    catch (ObjectDisposedException) { }
    catch (SocketException) { }
  }

  private async Task ServeAsync(TcpClient tcp)
  {
    using var _ = tcp;
    await using var ssl = new SslStream(tcp.GetStream());
    var client = new Client(ssl);
    try
    {
      await ssl.AuthenticateAsServerAsync(_certificate);
      using var reader = new StreamReader(ssl, Encoding.UTF8);
      var hello = JsonNode.Parse(await reader.ReadLineAsync() ?? "{}");
      if ((string?)hello?["type"] != "hello" || !_isSession((string?)hello["token"] ?? ""))
      {
        await client.WriteAsync(new { type = "error", message = "The chat session was refused: sign in again." });
        return;
      }

      _clients[client] = (int?)hello["peerId"] ?? 0;
      await client.WriteAsync(new { type = "ready" });
      while (await reader.ReadLineAsync() is { } line)
      {
        var node = JsonNode.Parse(line);
        var id = (string?)node?["id"] ?? "";
        if ((string?)node?["type"] == "message")
        {
          _senders[id] = client;
          foreach (var other in _clients.Where(x => x.Key != client && x.Value == _clients[client]))
            await other.Key.WriteAsync(node);
        }
        else if ((string?)node?["type"] == "ack" && _senders.TryRemove(id, out var sender))
        {
          await sender.WriteAsync(node);
        }
      }
    }
    catch (Exception ex) when (ex is IOException or JsonException or System.Security.Authentication.AuthenticationException)
    {
      Console.WriteLine("chat relay: " + ex.Message);
    }
    finally
    {
      _clients.TryRemove(client, out var _);
    }
  }

  public void Dispose() => _listener.Stop();

  private sealed class Client(Stream stream)
  {
    private readonly SemaphoreSlim _write = new(1, 1);

    public async Task WriteAsync(object message)
    {
      var line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message) + "\n");
      await _write.WaitAsync();
      try
      {
        await stream.WriteAsync(line);
        await stream.FlushAsync();
      }
      catch (IOException) { }
      finally
      {
        _write.Release();
      }
    }
  }
}
