/*
 * Keeps one chat connection on a background read loop started by Start. The loop connects,
 * completes TLS and writes the hello line, then reads one JSON line at a time. ready enables
 * sending, error ends the loop, a message is raised and acknowledged, and an ack completes the
 * matching waiting SendAsync call. SendAsync registers a waiter under a fresh id before it writes,
 * and every write shares one lock. Disposing cancels the loop and waits for it to end.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace pl.elmetix.MyDeskViewerP;

/// <summary>
/// Chat through the account's chat server: TLS over TCP, the server certificate validated as
/// usual, one JSON object a line. hello (token, device ID, client name, peer ID) is answered by
/// ready or error; each message carries an id that the remote side acknowledges with an ack.
/// </summary>
internal sealed class ServerChatClient : IAsyncDisposable
{
    private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(5);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Waiters by message id. The read loop completes them with true on an ack, and with false for
    /// any still left when the loop ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _pending = new();
    /// <summary>
    /// Serializes writes from senders and from the read loop's acks, so two JSON lines never
    /// interleave on the stream.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private SslStream? _stream;
    private Task? _run;
    private volatile bool _ready;

    public event Action<string, bool>? StatusChanged;

    public event Action<string>? MessageReceived;

    public bool IsReady => _ready;

    public void Start(string host, int port, string token, string deviceId, string clientName, int peerId)
    {
        // Start may be called only once per client.
        if (_run is not null) throw new InvalidOperationException("The chat client is already started.");
        _run = RunAsync(host, port, new JsonObject
        {
            ["type"] = "hello",
            ["token"] = token,
            ["deviceId"] = deviceId,
            ["clientName"] = clientName,
            ["peerId"] = peerId
        });
    }

    /// <summary>True once the remote side acknowledged the message; false after a time-out or a drop.</summary>
    public async Task<bool> SendAsync(string text)
    {
        if (!_ready) return false;
        var id = Guid.NewGuid().ToString("N");
        // Asynchronous continuations keep the read loop from running the sender's code inline when
        // it completes the waiter.
        var ack = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write, so an ack that arrives before the wait begins still finds
        // it.
        _pending[id] = ack;
        try
        {
            await WriteAsync(new JsonObject { ["type"] = "message", ["id"] = id, ["text"] = text });
            // After five seconds without an ack, WaitAsync throws TimeoutException, and disposal
            // cancels the wait; both end as false.
            return await ack.Task.WaitAsync(AckTimeout, _stop.Token);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or ObjectDisposedException)
        {
            return false;
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    private async Task RunAsync(string host, int port, JsonObject hello)
    {
        var ct = _stop.Token;
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, ct);
            await using var stream = _stream = new SslStream(tcp.GetStream());
            await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
            await WriteAsync(hello);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // ReadLineAsync returns null when the server closes the stream, which ends the loop as
            // a plain disconnect.
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                // A line that is not JSON throws, which ends the connection through the catch
                // below; unknown types are ignored.
                var message = JsonNode.Parse(line);
                switch ((string?)message?["type"])
                {
                    case "ready":
                        _ready = true;
                        StatusChanged?.Invoke("Encrypted chat connected.", true);
                        break;
                    case "error":
                        StatusChanged?.Invoke("Chat refused: " + (string?)message!["message"], false);
                        return;
                    case "message":
                        MessageReceived?.Invoke((string?)message!["text"] ?? "");
                        await WriteAsync(new JsonObject { ["type"] = "ack", ["id"] = (string?)message["id"] });
                        break;
                    case "ack":
                        // An ack for an id that is no longer pending, such as one arriving after
                        // its time-out, is dropped.
                        if (_pending.TryGetValue((string?)message!["id"] ?? "", out var ack)) ack.TrySetResult(true);
                        break;
                }
            }

            StatusChanged?.Invoke("Chat disconnected.", false);
        }
        catch (Exception ex)
        {
            // When disposal caused the failure, no status is raised.
            if (!ct.IsCancellationRequested) StatusChanged?.Invoke("Chat unavailable: " + ex.Message, false);
        }
        finally
        {
            _ready = false;
            foreach (var pending in _pending.Values) pending.TrySetResult(false);
        }
    }

    private async Task WriteAsync(JsonObject message)
    {
        // A write made before the TLS stream exists fails with an IOException.
        var stream = _stream ?? throw new IOException("The chat is not connected.");
        var line = Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
        await _writeLock.WaitAsync(_stop.Token);
        try
        {
            await stream.WriteAsync(line, _stop.Token);
            await stream.FlushAsync(_stop.Token);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        if (_run is not null) await _run;
        _stop.Dispose();
    }
}
