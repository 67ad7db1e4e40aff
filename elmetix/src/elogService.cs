/*
 * Queues log lines and one-time statistics, and sends them to a configured host over DTLS 1.2 on
 * UDP from one background loop. Log lines live only in an in-memory queue. Each statistic is keyed
 * by a GUID event id and is also appended to a JSON-lines spool file under local application data,
 * so it survives a restart until the server acknowledges it. Start runs once: it loads the spool
 * and launches SenderLoopAsync, and Configure, TryEnqueue and TryEnqueueStatistic all call it. The
 * Sync lock guards the host, the port, the pending statistics and the spool file, and the
 * handshake accepts only a server whose leaf certificate hashes to the pinned SHA-256 value.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace elmetix;

public static class elogService
{
  /// <summary>
  /// Bounded at 4096 by TryEnqueue, which drops the oldest entry first, so a stalled connection
  /// loses the earliest logs rather than the newest.
  /// </summary>
  private static readonly ConcurrentQueue<string> LogQueue = new();
  private static readonly object Sync = new();
  private static readonly bool logsLocal = false;
  private static readonly string eLogPrefix = "elogService.cs";
  /// <summary>
  /// 0 until the first Start, then 1 for good; the Interlocked swap lets only one sender loop ever
  /// start.
  /// </summary>
  private static int _started;
  private static string _host = "api.elmetix.example";
  private static int _port = 34871;

  // Server certificate SHA-256 / DER fingerprint.
  private const string ServerCertificateSha256 =
      "fb1d700a0a749616ac32c095c31a82eb6f9745ff6502e8f31f1f6b932e6ef851";

  /* statistie informacje są wysyłane tylko raz do startu całego setupu na jakimś kompie*/
  private static readonly Dictionary<string, string> PendingStatistics =
      new(StringComparer.Ordinal);

  /// <summary>
  /// Set before the file is read, so a failed or partial read is not retried in this process;
  /// guarded by Sync.
  /// </summary>
  private static bool _loaded;

  /// <summary>
  /// Each line holds one serialized SpoolEntry; MarkAcknowledged rewrites the whole file from
  /// PendingStatistics.
  /// </summary>
  private static string SpoolPath => Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "elmetix", "elog-v2-stat-spool.jsonl");

  private sealed record SpoolEntry(string Id, string Payload);

  /// <summary>
  /// The sender loop reads host and port only when it next connects, so a change does not move a
  /// connection that is already open.
  /// </summary>
  public static void Configure(string host = "api.elmetix.example", int port = 34871)
  {
    lock (Sync)
    {
      _host = host;
      _port = port;
    }

    Start();
  }

  public static void Start()
  {
    if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;

    // Loading before the loop starts puts statistics left from an earlier run into
    // PendingStatistics before the first connection.
    lock (Sync) LoadSpool();
    _ = Task.Run(SenderLoopAsync);
  }

  public static bool TryEnqueue(string message)
  {
    // The 7000 limit counts UTF-16 chars, not UTF-8 bytes, so a message can pass here and still be
    // dropped by the loop for exceeding the DTLS send limit.
    if (string.IsNullOrWhiteSpace(message) || message.Length > 7000) return false;

    if (LogQueue.Count >= 4096) LogQueue.TryDequeue(out _);
    LogQueue.Enqueue(message);
    Start();
    return true;
  }

  /* statistie informacje są wysyłane tylko raz do startu całego setupu na jakimś kompie*/
  public static bool TryEnqueueStatistic(string message, string eventId)
  {
    // LoadSpool applies the same GUID check, so every key in PendingStatistics parses as a GUID.
    if (!Guid.TryParse(eventId, out _) ||
        string.IsNullOrWhiteSpace(message) ||
        message.Length > 7000)
      return false;

    lock (Sync)
    {
      LoadSpool();

      // A repeated event id is a no-op that still returns true: the first payload stays and the
      // spool gets no second line.
      if (PendingStatistics.TryAdd(eventId, message))
      {
        try
        {
          Directory.CreateDirectory(Path.GetDirectoryName(SpoolPath)!);
          File.AppendAllText(
              SpoolPath,
              JsonSerializer.Serialize(new SpoolEntry(eventId, message)) +
              Environment.NewLine);
        }
        catch (Exception ex)
        {
          // Undoing the in-memory add keeps the dictionary and the file in step, and the caller
          // sees false.
          PendingStatistics.Remove(eventId);
          Trace.WriteLine($"elogService({logsLocal}) stat spool failed: {ex.Message}");
          return false;
        }
      }
    }

    Start();
    return true;
  }

  private static byte[] GetPinnedCertificateHash()
  {
    // The pin must be exactly 64 hex digits (32 bytes); otherwise every connection attempt throws
    // here and the loop backs off.
    if (ServerCertificateSha256.Length != 64 ||
        !ServerCertificateSha256.All(Uri.IsHexDigit))
    {
      throw new InvalidOperationException(
          "eNetLogger DTLS certificate SHA-256 pin not set in elogService.cs. " +
          "Generate the server certificate and paste its SHA-256 DER fingerprint.");
    }

    return Convert.FromHexString(ServerCertificateSha256);
  }

  /* statistie informacje są wysyłane tylko raz do startu całego setupu na jakimś kompie*/
  private static void LoadSpool()
  {
    if (_loaded) return;
    _loaded = true;

    try
    {
      if (!File.Exists(SpoolPath)) return;
      // Lines that fail to parse or carry a non-GUID id are skipped, and a later line with the
      // same id overwrites an earlier one.
      foreach (var line in File.ReadLines(SpoolPath))
      {
        try
        {
          var entry = JsonSerializer.Deserialize<SpoolEntry>(line);
          if (entry is not null && Guid.TryParse(entry.Id, out _))
            PendingStatistics[entry.Id] = entry.Payload;
        }
        catch (JsonException)
        {
        }
      }
    }
    catch (Exception ex)
    {
      Trace.WriteLine("elogService read spool failed: " + ex.Message);
    }
  }

  /* statistie informacje są wysyłane tylko raz do startu całego setupu na jakimś kompie*/
  private static void MarkAcknowledged(string eventId)
  {
    lock (Sync)
    {
      // An id that is no longer pending leaves the file untouched.
      if (!PendingStatistics.Remove(eventId)) return;

      try
      {
        Directory.CreateDirectory(Path.GetDirectoryName(SpoolPath)!);
        // Writing to a temp file and then moving it over the spool means the old spool is replaced
        // only after the new contents are fully written.
        var tmp = SpoolPath + ".tmp";
        File.WriteAllLines(
            tmp,
            PendingStatistics.Select(p =>
                JsonSerializer.Serialize(new SpoolEntry(p.Key, p.Value))));
        File.Move(tmp, SpoolPath, true);
      }
      catch (Exception ex)
      {
        Trace.WriteLine("elogService ack spool update failed: " + ex.Message);
      }
    }
  }

  private static async Task SenderLoopAsync()
  {
    await elog.log(eLogPrefix, nameof(SenderLoopAsync), nameof(SenderLoopAsync), false, nameof(SenderLoopAsync));
    // Reconnect backoff in ms. It doubles after each failure up to 30000 (1000, 2000, 4000, 8000,
    // 16000, 30000) and resets to 1000 after a successful handshake.
    var delay = 1000;

    while (true)
    {
      DtlsTransport? dtls = null;
      SocketTransport? udp = null;

      try
      {
        string host;
        int port;

        lock (Sync)
        {
          host = _host;
          port = _port;
        }

        // An empty host, possible through Configure, makes the loop poll every 5 s instead of
        // resolving.
        if (string.IsNullOrWhiteSpace(host))
        {
          await Task.Delay(5000).ConfigureAwait(false);
          continue;
        }

        var addresses = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
        // Takes the first IPv4 address, then IPv6; if there is neither, HostNotFound is thrown and
        // the catch turns it into a backoff wait.
        var remote =
            addresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork) ??
            addresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetworkV6) ??
            throw new SocketException((int)SocketError.HostNotFound);

        udp = new SocketTransport(remote, port);

        var client = new CertificatePinnedClient(
            new BcTlsCrypto(new SecureRandom()),
            GetPinnedCertificateHash());

        // Connect runs the full handshake over the UDP transport; a pin or validity failure throws
        // from CertificatePinAuthentication and ends in the catch.
        dtls = new DtlsClientProtocol().Connect(client, udp);
        Trace.WriteLine($"elogService DTLS connected: host={host}, remote={remote}, port={port}");
        delay = 1000;

        var rx = new byte[1500];

        // Each pass sends at most one statistic and then up to 24 queued logs. It sleeps only when
        // both were empty, and any send or receive error leaves through the catch and reconnects.
        while (true)
        {
          string? statId = null;
          string? statPacket = null;

          lock (Sync)
          {
            if (PendingStatistics.Count > 0)
            {
              // Dictionary enumeration order is not defined by contract, so which pending
              // statistic goes first is not fixed.
              var first = PendingStatistics.First();
              statId = first.Key;
              statPacket = first.Value;
            }
          }

          if (statPacket is not null)
          {
            var data = Encoding.UTF8.GetBytes(statPacket);

            // A statistic over the send limit can never be sent, so it leaves the spool as an
            // oversized log message is dropped, and the pass goes on.
            if (data.Length > dtls.GetSendLimit())
            {
              MarkAcknowledged(statId!);
              continue;
            }

            dtls.Send(data, 0, data.Length);

            // Waits up to 1 s for one datagram. A timeout (-1) or an ack for another id leaves the
            // statistic pending, so it is sent again next pass; a reply that is not JSON throws
            // and forces a reconnect.
            var ackLength = dtls.Receive(rx, 0, rx.Length, 1000);
            if (ackLength > 0)
            {
              using var ack = JsonDocument.Parse(rx.AsMemory(0, ackLength));
              var root = ack.RootElement;

              // Only a reply whose type is ack and whose eventId equals the sent id removes the
              // statistic.
              if (root.TryGetProperty("type", out var type) &&
                  type.GetString() == "ack" &&
                  root.TryGetProperty("eventId", out var eventId) &&
                  eventId.GetString() == statId)
              {
                MarkAcknowledged(statId!);
              }
            }
          }

          var sent = 0;
          // A log over the send limit is dequeued and discarded, but it still counts toward the
          // 24.
          while (sent < 24 && LogQueue.TryDequeue(out var message))
          {
            var data = Encoding.UTF8.GetBytes(message);
            if (data.Length <= dtls.GetSendLimit())
              dtls.Send(data, 0, data.Length);

            sent++;
          }

          // The short idle sleep keeps an empty loop from spinning while still picking up new
          // messages within 150 ms.
          if (sent == 0 && statPacket is null)
            await Task.Delay(150).ConfigureAwait(false);
        }
      }
      catch (Exception ex)
      {
        Trace.WriteLine("elogService DTLS reconnect: " + ex.Message);
        await Task.Delay(delay).ConfigureAwait(false);
        delay = Math.Min(30000, delay * 2);
      }
      finally
      {
        // Runs on every exit from the try, so each reconnect starts with a fresh socket and
        // session.
        try { dtls?.Close(); } catch { }
        try { udp?.Close(); } catch { }
      }
    }
  }

  /// <summary>
  /// Limits the handshake to DTLS 1.2 with the single ECDHE-RSA AES-128-GCM suite and hands server
  /// authentication to the pin check.
  /// </summary>
  private sealed class CertificatePinnedClient : DefaultTlsClient
  {
    private readonly byte[] _expectedHash;

    public CertificatePinnedClient(TlsCrypto crypto, byte[] expectedHash) : base(crypto)
    {
      _expectedHash = expectedHash;
    }

    protected override ProtocolVersion[] GetSupportedVersions()
    {
      return [ProtocolVersion.DTLSv12];
    }

    protected override int[] GetSupportedCipherSuites()
    {
      return
      [
          CipherSuite.TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256
      ];
    }

    public override TlsAuthentication GetAuthentication() =>
        new CertificatePinAuthentication(_expectedHash);
  }

  private sealed class CertificatePinAuthentication : TlsAuthentication
  {
    private readonly byte[] _expectedHash;

    public CertificatePinAuthentication(byte[] expectedHash)
    {
      _expectedHash = expectedHash;
    }

    public void NotifyServerCertificate(TlsServerCertificate serverCertificate)
    {
      // Only the first certificate, the leaf, is hashed; the rest of the list is not inspected.
      var chain = serverCertificate.Certificate.GetCertificateList();
      if (chain is null || chain.Length == 0)
        throw new TlsFatalAlert(AlertDescription.bad_certificate);

      var der = chain[0].GetEncoded();
      var actual = SHA256.HashData(der);

      // The fixed-time compare takes the same time wherever the hashes first differ.
      if (!CryptographicOperations.FixedTimeEquals(actual, _expectedHash))
        throw new TlsFatalAlert(AlertDescription.bad_certificate);

      // Pinning does not bypass normal certificate validity requirements.
      using var cert = new X509Certificate2(der);
      // Both bounds are compared in UTC, so the local time zone cannot shift the validity window.
      var now = DateTime.UtcNow;
      if (now < cert.NotBefore.ToUniversalTime() ||
          now > cert.NotAfter.ToUniversalTime())
      {
        throw new TlsFatalAlert(AlertDescription.certificate_expired);
      }
    }

    /// <summary>
    /// Returning null offers no client certificate if the server asks for one.
    /// </summary>
    public TlsCredentials GetClientCredentials(Org.BouncyCastle.Tls.CertificateRequest certificateRequest) => null!;
  }

  private sealed class SocketTransport : DatagramTransport
  {
    private readonly UdpClient _udp;
    /// <summary>
    /// Each UdpClient.Receive overwrites this with the sender of the last datagram.
    /// </summary>
    private IPEndPoint _remote = new(IPAddress.Any, 0);

    public SocketTransport(IPAddress address, int port)
    {
      _udp = new UdpClient(address.AddressFamily);
      // Connecting the UDP socket limits receives to this endpoint and lets Send omit the address.
      _udp.Connect(address, port);
      _remote = new IPEndPoint(address, port);
    }

    public int GetReceiveLimit() => 8192;
    public int GetSendLimit() => 1200;

    public int Receive(byte[] buf, int off, int len, int waitMillis)
    {
      try
      {
        // Floored at 100 ms, so a zero wait still blocks up to 100 ms instead of being read as no
        // timeout. A datagram longer than len is discarded and reported as -1.
        _udp.Client.ReceiveTimeout = Math.Max(100, waitMillis);
        var datagram = _udp.Receive(ref _remote);
        if (datagram.Length > len) return -1;
        Buffer.BlockCopy(datagram, 0, buf, off, datagram.Length);
        return datagram.Length;
      }
      catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
      {
        return -1;
      }
    }

    public int Receive(Span<byte> buf, int waitMillis)
    {
      // Goes through a temporary array so the byte[] overload does the actual receive.
      var datagram = new byte[buf.Length];
      var received = Receive(datagram, 0, datagram.Length, waitMillis);
      if (received > 0) datagram.AsSpan(0, received).CopyTo(buf);
      return received;
    }

    public void Send(byte[] buf, int off, int len)
    {
      // DTLS is expected to fragment within the limit; any larger record fails the send, and the
      // sender loop then reconnects.
      if (len > GetSendLimit())
        throw new IOException("Datagram exceeds MTU.");

      var payload = new byte[len];
      Buffer.BlockCopy(buf, off, payload, 0, len);
      _udp.Send(payload, payload.Length);
    }

    public void Send(ReadOnlySpan<byte> buf)
    {
      var payload = buf.ToArray();
      Send(payload, 0, payload.Length);
    }

    public void Close() => _udp.Dispose();
  }
}
