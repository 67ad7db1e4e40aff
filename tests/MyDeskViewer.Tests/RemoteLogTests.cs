/*
 * Tests remote logging over DTLS from end to end. A log line must reach the collector. A statistic
 * must wait in the spool file while the collector is gone or is an impostor with another
 * certificate, and leave the spool once the real collector acknowledges it. Progress is seen
 * through the collector's LineReceived event and through Trace output, where the sender reports
 * reconnects and refused certificates. The test replaces TestEnvironment.Collector, so later tests
 * log to the new collector.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using elmetix;
using StandIn;

namespace MyDeskViewer.Tests;

public class RemoteLogTests
{
    /// <summary>
    /// The spool lies under the temporary home, in the folder TestEnvironment sets as
    /// XDG_DATA_HOME.
    /// </summary>
    private static string SpoolPath => Path.Combine(TestEnvironment.Home, ".local", "share", "elmetix", "elog-v2-stat-spool.jsonl");

    [Fact]
    public async Task LinesAndStatisticsReachOnlyThePinnedCollectorAndLeaveTheSpoolWhenAcknowledged()
    {
        var received = new ConcurrentQueue<string>();
        TestEnvironment.Collector.LineReceived += received.Enqueue;
        await elog.log("RemoteLogTests.cs", "Line", "first remote line", true, "test");
        await TestEnvironment.WaitFor(() => received.Any(x => x.Contains("first remote line")), "the log line");

        // With no collector the sender fails and reconnects, then meets one with another certificate.
        var trace = new TraceCollector();
        Trace.Listeners.Add(trace);
        // Disposing the collector closes its socket, so the sender's next attempt fails and it
        // reconnects.
        TestEnvironment.Collector.Dispose();
        var eventId = Guid.NewGuid().ToString();
        // The collector acks any JSON datagram that has an eventId, and that ack is what must
        // clear the spool entry.
        Assert.True(elogService.TryEnqueueStatistic(JsonSerializer.Serialize(new { eventId, kind = "setup" }), eventId));
        await TestEnvironment.WaitFor(() => trace.Lines.Any(x => x.Contains("reconnect")), "a reconnect");
        var impostorLines = new ConcurrentQueue<string>();
        // The impostor binds the same UDP port with a new self-signed localhost certificate. The
        // sender must refuse it with bad_certificate and send it no lines. The waits here allow 40
        // seconds because of reconnect delays.
        using (var impostor = new LogCollector(TestEnvironment.LogPort, OtherCertificate()))
        {
            impostor.LineReceived += impostorLines.Enqueue;
            await TestEnvironment.WaitFor(() => trace.Lines.Any(x => x.Contains("bad_certificate")), "the pin to refuse the impostor", 40);
        }

        Assert.Empty(impostorLines);
        // The statistic the sender refused to deliver must still be in the spool.
        Assert.Contains(eventId, File.ReadAllText(SpoolPath));

        // The collector is stored back into TestEnvironment so that later tests log to a live
        // collector.
        var collector = TestEnvironment.Collector = new LogCollector(TestEnvironment.LogPort, StandInServer.LoadCertificate());
        collector.LineReceived += received.Enqueue;
        await TestEnvironment.WaitFor(() => received.Any(x => x.Contains(eventId)), "the statistic", 40);
        await TestEnvironment.WaitFor(() => !File.ReadAllText(SpoolPath).Contains(eventId), "the acknowledged statistic to leave the spool");

        // A statistic too large for one datagram leaves the spool and does not hold up later lines.
        var largeId = Guid.NewGuid().ToString();
        // The test checks only that the oversized statistic leaves the spool, not that it arrives,
        // and that a line logged afterwards still gets through.
        Assert.True(elogService.TryEnqueueStatistic(JsonSerializer.Serialize(new { eventId = largeId, data = new string('x', 3000) }), largeId));
        await TestEnvironment.WaitFor(() => !File.ReadAllText(SpoolPath).Contains(largeId), "the large statistic to leave the spool");
        await elog.log("RemoteLogTests.cs", "Line", "line after the large statistic", true, "test");
        await TestEnvironment.WaitFor(() => received.Any(x => x.Contains("line after the large statistic")), "the later log line");
        Trace.Listeners.Remove(trace);
    }

    /// <summary>
    /// A new 2048-bit RSA key, self-signed for CN=localhost and valid from a day ago for 30 days.
    /// The name matches localhost, but the key differs from the pinned certificate's.
    /// </summary>
    private static X509Certificate2 OtherCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    }

    /// <summary>
    /// Records every Trace message so the test can search them for "reconnect" and
    /// "bad_certificate".
    /// </summary>
    private sealed class TraceCollector : TraceListener
    {
        public ConcurrentQueue<string> Lines { get; } = new();

        public override void Write(string? message) => Lines.Enqueue(message ?? "");

        public override void WriteLine(string? message) => Lines.Enqueue(message ?? "");
    }
}
