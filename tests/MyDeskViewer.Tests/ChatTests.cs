using System.Collections.Concurrent;
using pl.elmetix.MyDeskViewerP;
using static MyDeskViewer.Tests.TestEnvironment;

namespace MyDeskViewer.Tests;

public class ChatTests
{
    [Fact]
    public async Task MessagesReachTheOtherClientOfThePeerAndOnlyAnAckConfirmsThem()
    {
        // StartAsync signs in a new account on each call, so the viewer and remote clients join
        // peer 41 under different accounts. The viewer's inbox is not needed.
        var (viewer, _) = await StartAsync(41);
        var (remote, remoteInbox) = await StartAsync(41);
        Assert.True(await viewer.SendAsync("hello from the viewer"));
        // There is no wait here, so the message must already be in the remote inbox when SendAsync
        // has returned true.
        Assert.Equal(["hello from the viewer"], remoteInbox);

        // Alone on a peer, nothing acknowledges the message.
        var (alone, _) = await StartAsync(42);
        // Peer 42 has no other client, so SendAsync is expected to return false rather than throw.
        Assert.False(await alone.SendAsync("anyone there?"));
        foreach (var client in new[] { viewer, remote, alone }) await client.DisposeAsync();
    }

    [Fact]
    public async Task AWrongTokenEndsNotReady()
    {
        await SignInNewAccountAsync();
        using var accountApi = MacLoginSessionService.CreateAuthenticatedApi();
        var bootstrap = await accountApi.GetBootstrapAsync();
        var client = new ServerChatClient();
        var statuses = new ConcurrentQueue<bool>();
        client.StatusChanged += (_, ready) => statuses.Enqueue(ready);
        // The relay does not know this token. The test expects exactly one StatusChanged event,
        // carrying false.
        client.Start(bootstrap.ChatHost, bootstrap.ChatPort, "not-a-session", "1", "test", 41);
        await WaitFor(() => !statuses.IsEmpty, "the chat server's answer");
        // Assert.Single fails if more than one status was raised by the time of the check, for
        // example a true followed by a false.
        Assert.False(Assert.Single(statuses));
        Assert.False(client.IsReady);
        await client.DisposeAsync();
    }

    /// <summary>A client of the saved computer peerId, ready to chat, as ServerChatWindow starts it.</summary>
    private static async Task<(ServerChatClient Client, ConcurrentQueue<string> Inbox)> StartAsync(int peerId)
    {
        await SignInNewAccountAsync();
        using var accountApi = MacLoginSessionService.CreateAuthenticatedApi();
        var bootstrap = await accountApi.GetBootstrapAsync();
        var client = new ServerChatClient();
        var inbox = new ConcurrentQueue<string>();
        client.MessageReceived += inbox.Enqueue;
        // GetBestDeviceId(null) gives this machine's ID, the same value MachineAccessTests checks
        // against the machine snapshot.
        client.Start(bootstrap.ChatHost, bootstrap.ChatPort, MacLoginSessionService.Token!, MacIdentity.GetBestDeviceId(null), "test-chat", peerId);
        // StartAsync returns only once IsReady is true, so callers can send at once. WaitFor gives
        // up with a TimeoutException after 15 seconds.
        await WaitFor(() => client.IsReady, "the chat to be ready");
        return (client, inbox);
    }
}
