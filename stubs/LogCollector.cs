// Stand-in for the remote log collector (see Program.cs): DTLS 1.2 over UDP through BouncyCastle,
// one client session at a time. Prints each line it receives and acks each JSON datagram that
// names an eventId.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace StandIn;

public sealed class LogCollector : IDisposable
{
  private readonly ServerTransport _transport;
  private readonly BcTlsCrypto _crypto = new(new SecureRandom());
  private readonly Certificate _certificate;
  private readonly AsymmetricKeyParameter _key;
  private volatile bool _stopped;

  public LogCollector(int port, X509Certificate2 certificate)
  {
    _certificate = new Certificate([_crypto.CreateCertificate(certificate.RawData)]);
    _key = DotNetUtilities.GetRsaKeyPair(certificate.GetRSAPrivateKey()!).Private;
    _transport = new ServerTransport(port);
    new Thread(Run) { IsBackground = true, Name = "log collector" }.Start();
  }

  public event Action<string>? LineReceived;

  private void Run()
  {
    var buffer = new byte[8192];
    while (!_stopped)
    {
      try
      {
        _transport.BeginSession();
        var dtls = new DtlsServerProtocol().Accept(new CollectorServer(_crypto, _certificate, _key), _transport);
        // The session ends when another client starts a handshake: the sender opens a new socket on
        // each reconnect.
        while (!_stopped && !_transport.NewPeer)
        {
          var length = dtls.Receive(buffer, 0, buffer.Length, 1000);
          if (length <= 0) continue;
          var line = Encoding.UTF8.GetString(buffer, 0, length);
          Console.WriteLine("log: " + line);
          LineReceived?.Invoke(line);
          if (EventId(line) is { } eventId)
          {
            var ack = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { type = "ack", eventId }));
            dtls.Send(ack, 0, ack.Length);
          }
        }
      }
      catch (Exception ex) when (!_stopped)
      {
        Console.WriteLine("log collector: session ended: " + ex.Message);
      }
      catch
      {
      }
    }
  }

  private static string? EventId(string line)
  {
    try
    {
      using var json = JsonDocument.Parse(line);
      return json.RootElement.ValueKind == JsonValueKind.Object &&
             json.RootElement.TryGetProperty("eventId", out var id)
          ? id.ToString()
          : null;
    }
    catch (JsonException)
    {
      return null;
    }
  }

  public void Dispose()
  {
    _stopped = true;
    _transport.Shutdown();
  }

  private sealed class CollectorServer(BcTlsCrypto crypto, Certificate certificate, AsymmetricKeyParameter key)
      : DefaultTlsServer(crypto)
  {
    protected override ProtocolVersion[] GetSupportedVersions() => [ProtocolVersion.DTLSv12];

    protected override int[] GetSupportedCipherSuites() => [CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256];

    public override int GetHandshakeTimeoutMillis() => 5000;

    protected override TlsCredentialedSigner GetRsaSignerCredentials() => new BcDefaultTlsCredentialedSigner(
        new TlsCryptoParameters(m_context), crypto, key, certificate,
        SignatureAndHashAlgorithm.GetInstance(HashAlgorithm.sha256, SignatureAlgorithm.rsa));
  }

  /// <summary>A UDP socket that talks to one client at a time, the one whose datagram came first.</summary>
  private sealed class ServerTransport : DatagramTransport
  {
    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private EndPoint? _peer;
    private byte[]? _pending;

    public ServerTransport(int port) => _socket.Bind(new IPEndPoint(IPAddress.Any, port));

    public bool NewPeer { get; private set; }

    /// <summary>Waits for a client's first datagram; the handshake time-out starts only then.</summary>
    public void BeginSession()
    {
      NewPeer = false;
      if (_pending is not null) return;
      _peer = null;
      while (!Read(1000))
      {
      }
    }

    public int GetReceiveLimit() => 8192;

    public int GetSendLimit() => 1200;

    public int Receive(byte[] buf, int off, int len, int waitMillis) => Receive(buf.AsSpan(off, len), waitMillis);

    public int Receive(Span<byte> buf, int waitMillis)
    {
      if (!Read(waitMillis) || NewPeer) return -1;
      var data = _pending!;
      _pending = null;
      if (data.Length > buf.Length) return -1;
      data.CopyTo(buf);
      return data.Length;
    }

    /// <summary>
    /// True when a datagram is waiting. One from another client ends this session: it is kept for
    /// the next session's handshake.
    /// </summary>
    private bool Read(int waitMillis)
    {
      if (_pending is not null) return true;
      if (!_socket.Poll(TimeSpan.FromMilliseconds(Math.Max(1, waitMillis)), SelectMode.SelectRead)) return false;
      var datagram = new byte[8192];
      EndPoint from = new IPEndPoint(IPAddress.Any, 0);
      var length = _socket.ReceiveFrom(datagram, ref from);
      _pending = datagram[..length];
      if (_peer is not null && !_peer.Equals(from)) NewPeer = true;
      _peer = from;
      return true;
    }

    public void Send(byte[] buf, int off, int len) => Send(buf.AsSpan(off, len));

    public void Send(ReadOnlySpan<byte> buf)
    {
      if (_peer is not null) _socket.SendTo(buf, _peer);
    }

    /// <summary>BouncyCastle closes the transport when a session fails; the socket outlives sessions.</summary>
    public void Close()
    {
    }

    public void Shutdown() => _socket.Close();
  }
}
