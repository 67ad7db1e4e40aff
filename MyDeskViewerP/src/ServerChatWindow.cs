/*
 * A chat window laid out entirely in code that drives a ServerChatClient: the client is started
 * once when the window opens and disposed when it closes. Client status and incoming-message
 * events are posted to the UI dispatcher before they touch controls. Sending trims the entry,
 * checks readiness and a 640-byte UTF-8 limit, shows the text as a right-aligned bubble, then
 * waits for the client's confirmation with Send disabled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace pl.elmetix.MyDeskViewerP;

internal sealed class ServerChatWindow : Window
{
    private readonly ServerChatClient _chat = new();
    private readonly TextBlock _status;
    private readonly TextBox _entry;
    private readonly Button _send;
    private readonly StackPanel _messages;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Stays 0 until the first Opened event and is then set to 1, so the Interlocked.Exchange check
    /// starts the client at most once even if Opened fires again.
    /// </summary>
    private int _started;

    internal ServerChatWindow(string title, string host, int port, int peerId, string token, string deviceId)
    {
        Title = "Chat - " + title;
        Width = 354; Height = 445; MinWidth = 320; MinHeight = 290;
        Background = Brush("#F4F7F5");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _status = new TextBlock { Text = "Connecting to encrypted chat...", FontSize = 12, Foreground = Brush("#536058"), TextWrapping = TextWrapping.Wrap };
        _messages = new StackPanel { Spacing = 7, Margin = new Thickness(6) };
        _scroll = new ScrollViewer { Content = _messages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _entry = new TextBox { Watermark = "Message", MinHeight = 36, AcceptsReturn = false };
        _send = new Button { Content = "Send", Background = Brush("#27BF49"), Foreground = Brushes.White, IsEnabled = false, Padding = new Thickness(13, 7), MinHeight = 36 };
        // Only Enter with no modifiers sends; marking it handled keeps the TextBox from acting on
        // that key as well.
        _entry.KeyDown += async (_, e) => { if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None) { e.Handled = true; await SendAsync(); } };
        _send.Click += async (_, _) => await SendAsync();
        var input = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        input.Children.Add(_entry); Grid.SetColumn(_send, 1); input.Children.Add(_send);
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), RowSpacing = 9, Margin = new Thickness(12) };
        root.Children.Add(_status);
        Grid.SetRow(_scroll, 1); root.Children.Add(_scroll);
        Grid.SetRow(input, 2); root.Children.Add(input);
        Content = root;
        // Posting lets these handlers run on the UI thread whichever thread raises them, and Send
        // stays enabled only while the client reports ready.
        _chat.StatusChanged += (message, ready) => Dispatcher.UIThread.Post(() => { _status.Text = message; _send.IsEnabled = ready; });
        _chat.MessageReceived += text => Dispatcher.UIThread.Post(() => AddMessage(text, false));
        Opened += (_, _) =>
        {
            if (Interlocked.Exchange(ref _started, 1) != 0) return;
            try { _chat.Start(host, port, token, deviceId, Environment.MachineName + "-chat", peerId); }
            catch (Exception ex) { _status.Text = "Chat unavailable: " + ex.Message; }
        };
        // The dispose task is not awaited, so closing is not held up by the disconnect.
        Closed += (_, _) => _chat.DisposeAsync().AsTask();
    }

    private async Task SendAsync()
    {
        var text = (_entry.Text ?? "").Trim();
        if (text.Length == 0 || !_chat.IsReady) return;
        // The limit counts bytes, not characters: "ą" takes 2 bytes, so 321 of them make 642 bytes
        // and are rejected even though that is only 321 characters; the text stays in the entry.
        if (System.Text.Encoding.UTF8.GetByteCount(text) > 640) { _status.Text = "Message exceeds 640 UTF-8 bytes."; return; }
        _entry.Text = "";
        // The bubble is shown before confirmation, and a failed send adds a notice rather than
        // removing it.
        AddMessage(text, true);
        _send.IsEnabled = false;
        var sent = await _chat.SendAsync(text);
        _send.IsEnabled = _chat.IsReady;
        if (!sent) AddMessage("Message was not confirmed by the remote computer.", false);
    }

    private void AddMessage(string text, bool outgoing)
    {
        var bubble = new Border
        {
            Background = Brush(outgoing ? "#27BF49" : "#FFFFFF"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 7),
            HorizontalAlignment = outgoing ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            MaxWidth = 293,
            Child = new TextBlock { Text = text, Foreground = Brush(outgoing ? "#FFFFFF" : "#19211C"), TextWrapping = TextWrapping.Wrap, FontSize = 13 }
        };
        _messages.Children.Add(bubble);
        // Background priority lets layout measure the new bubble first so Extent includes it;
        // Math.Max keeps the offset at 0 when content is shorter than the viewport.
        Dispatcher.UIThread.Post(() => _scroll.Offset = new Vector(_scroll.Offset.X, Math.Max(0, _scroll.Extent.Height - _scroll.Viewport.Height)), DispatcherPriority.Background);
    }

    private static IBrush Brush(string color) => new SolidColorBrush(Color.Parse(color));
}
