/*
 * Builds the window's three tabs and wires their buttons to MacMachineAccessService,
 * MacLoginSessionService and the account api. On open it loads this computer's access, then the
 * saved computers, then on macOS asks for any missing permissions. Calls on the access page go
 * through RunAccessAsync, which writes either success or the error into one status line. The
 * computers page rebuilds its list from the bootstrap answer after each sign-in, sign-out or saved
 * edit. All calls share one lifetime token, and errors that arrive after the window has closed are
 * not shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerP;

/// <summary>
/// The viewer's main window: this computer's access, the account's saved computers, and the
/// settings page. Closing it cancels the lifetime token that every page's calls use.
/// </summary>
internal sealed class MainWindow : Window
{
    /// <summary>
    /// Cancelled when the window closes; handlers check IsCancellationRequested, so a call that
    /// fails because of that leaves no error text behind.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly MacSenderService _sender = new();
    private readonly MacSettingsPage _settingsPage;
    private readonly SelectableTextBlock _machineIdText;
    private readonly TextBox _passwordBox;
    private readonly MacCheckBox _allowCheckBox;
    private readonly TextBox _aliasBox;
    private readonly TextBlock _accessStatus;
    private readonly TextBlock _computersStatus;
    private readonly MacActionButton _signInButton;
    private readonly ListBox _peerList;
    private readonly StackPanel _peerActions;
    /// <summary>
    /// The last bootstrap answer; null while signed out, while loading or after a failed load, and
    /// OpenChat then does nothing because it needs the chat host and port.
    /// </summary>
    private EViewApiBootstrapResponse? _bootstrap;
    /// <summary>
    /// True only inside ShowAllow, so setting the box from code does not run the IsCheckedChanged
    /// handler and send another request.
    /// </summary>
    private bool _updatingAccess;

    public MainWindow()
    {
        Title = "MyDeskViewer";
        Width = 860;
        Height = 700;
        MinWidth = 640;
        MinHeight = 480;
        RequestedThemeVariant = ThemeVariant.Light;
        Background = Brush("#F6F8FB");

        _machineIdText = new SelectableTextBlock { Text = "...", FontSize = 26, FontWeight = FontWeight.SemiBold, Foreground = Brush("#111827") };
        _passwordBox = InputBox("Access password", 220);
        var generateButton = new MacActionButton("Generate", false, 100, 34);
        // Only fills the box; nothing is stored until Save password is clicked.
        generateButton.Click += (_, _) => _passwordBox.Text = MacMachineAccessService.GeneratePassword();
        var savePasswordButton = new MacActionButton("Save password", true, 130, 34);
        // Afterwards the box shows the password the server returned, not the one typed.
        savePasswordButton.Click += async (_, _) => await RunAccessAsync(async ct =>
            _passwordBox.Text = await MacMachineAccessService.SetPasswordAsync(_passwordBox.Text ?? "", ct), "Access password saved.");
        _allowCheckBox = new MacCheckBox();
        _allowCheckBox.IsCheckedChanged += async (_, _) =>
        {
            if (_updatingAccess) return;
            var requested = _allowCheckBox.IsChecked == true;
            // On success the box shows the server's value; on failure it is set back, so ticking
            // it while the server is unreachable leaves it unticked.
            if (!await RunAccessAsync(async ct => ShowAllow(await MacMachineAccessService.SetAllowWithoutPasswordAsync(requested, ct)),
                    "Access preference saved."))
                ShowAllow(!requested);
        };
        _aliasBox = InputBox("Custom ID", 220);
        var saveAliasButton = new MacActionButton("Save custom ID", true, 140, 34);
        saveAliasButton.Click += async (_, _) => await RunAccessAsync(async ct =>
            _aliasBox.Text = await MacMachineAccessService.SetAliasAsync(_aliasBox.Text ?? "", ct), "Custom ID saved.");
        _accessStatus = MutedText("Loading...");
        var allowLabel = new TextBlock { Text = "Allow access without password prompt", Foreground = Brush("#344054"), VerticalAlignment = VerticalAlignment.Center };
        // Clicking the label toggles the box, which runs the same handler as clicking the box
        // itself.
        allowLabel.PointerPressed += (_, e) =>
        {
            if (!_allowCheckBox.IsEnabled) return;
            _allowCheckBox.IsChecked = _allowCheckBox.IsChecked != true;
            e.Handled = true;
        };
        var accessPage = Page(
            Heading("This computer"),
            MutedText("Others connect to this computer with its machine ID and access password."),
            Label("Machine ID"), _machineIdText,
            Label("Access password"), Row(_passwordBox, generateButton, savePasswordButton),
            Row(_allowCheckBox, allowLabel),
            Label("Custom ID"), Row(_aliasBox, saveAliasButton),
            MutedText("3 to 32 lowercase letters or digits."),
            _accessStatus);

        _computersStatus = MutedText("");
        _signInButton = new MacActionButton("Sign in", true, 110, 34);
        _signInButton.Click += async (_, _) => await SignInAsync();
        _peerList = new ListBox { Width = 560, Height = 320, Background = Brushes.White };
        var addButton = new MacActionButton("Add", true, 90, 34);
        addButton.Click += async (_, _) => await EditPeerAsync(null);
        var editButton = new MacActionButton("Edit", false, 90, 34);
        editButton.Click += async (_, _) =>
        {
            // When nothing is selected, SelectedPeer writes an error status and returns null, so
            // no editor opens.
            if (SelectedPeer() is { } peer)
                await EditPeerAsync(new MacPeerEditorModel(peer.Id, peer.MachineId, peer.UserMachine, peer.OwnName, peer.GroupName, peer.Merge, peer.AccessPassword));
        };
        var chatButton = new MacActionButton("Chat", false, 90, 34);
        chatButton.Click += (_, _) => OpenChat();
        _peerActions = Row(addButton, editButton, chatButton);
        var computersPage = Page(Heading("Computers"), _computersStatus, _signInButton, _peerList, _peerActions);

        // The page gets the sender through a callback, and its sign-out and account switching go
        // back through this window, so the computers tab is reloaded too.
        _settingsPage = new MacSettingsPage(this, _lifetime.Token, () => _sender, SignOutAsync, SwitchAccountAsync);
        var tabs = new TabControl
        {
            Margin = new Thickness(8, 4),
            Items =
            {
                new TabItem { Header = "This computer", Content = accessPage },
                new TabItem { Header = "Computers", Content = computersPage },
                new TabItem { Header = "Settings", Content = _settingsPage }
            }
        };
        // SelectionChanged bubbles up from the lists and boxes inside the tabs too.
        tabs.SelectionChanged += async (_, e) =>
        {
            if (e.Source != tabs) return;
            // Index 2 is the Settings tab; the page is hidden on the other tabs and refreshed from
            // the server each time it is chosen.
            _settingsPage.IsVisible = tabs.SelectedIndex == 2;
            if (_settingsPage.IsVisible) await _settingsPage.RefreshAsync();
        };
        Content = tabs;

        Opened += async (_, _) =>
        {
            // Awaited one after another, so the permissions dialog appears only after both pages
            // have loaded or failed.
            await LoadAccessAsync();
            await LoadComputersAsync();
            if (OperatingSystem.IsMacOS()) await RequestPermissionsAsync();
        };
        Closed += (_, _) => _lifetime.Cancel();
    }

    /// <summary>Shows the macOS permissions setup while a right is missing, then tells the settings page.</summary>
    public async Task RequestPermissionsAsync()
    {
        if (!MacPermissionsSetupWindow.PermissionsGranted())
            await new MacPermissionsSetupWindow(message => StabilityDiagnostics.Write("Permissions", message)).ShowDialog<bool?>(this);
        // Checked again after the dialog, because it can be closed with rights still missing.
        var needed = !MacPermissionsSetupWindow.PermissionsGranted();
        _settingsPage.SetPermissionsNeeded(needed, needed ? "Screen Recording and Accessibility are still needed." : "");
    }

    private async Task LoadAccessAsync()
    {
        try
        {
            var snapshot = await MacMachineAccessService.LoadAsync(_lifetime.Token);
            _machineIdText.Text = snapshot.MachineId;
            _passwordBox.Text = snapshot.Password;
            ShowAllow(snapshot.AllowWithoutPassword);
            // If GetAliasAsync fails, the machine ID and password are already shown and only the
            // status line reports the error.
            _aliasBox.Text = await MacMachineAccessService.GetAliasAsync(_lifetime.Token);
            _accessStatus.Text = "";
        }
        catch (Exception ex)
        {
            if (!_lifetime.IsCancellationRequested) SetStatus(_accessStatus, "Could not load this computer's access: " + ex.Message, true);
        }
    }

    /// <summary>
    /// Runs one access change with the lifetime token and returns whether it succeeded; a caller
    /// uses false to undo what the user changed.
    /// </summary>
    private async Task<bool> RunAccessAsync(Func<CancellationToken, Task> action, string done)
    {
        try
        {
            await action(_lifetime.Token);
            SetStatus(_accessStatus, done, false);
            return true;
        }
        catch (Exception ex)
        {
            if (!_lifetime.IsCancellationRequested) SetStatus(_accessStatus, ex.Message, true);
            return false;
        }
    }

    /// <summary>The server's value is shown, whatever was asked for.</summary>
    private void ShowAllow(bool allow)
    {
        _updatingAccess = true;
        _allowCheckBox.IsChecked = allow;
        _updatingAccess = false;
    }

    /// <summary>
    /// Clears the list and the bootstrap before loading, so a failed or signed-out load never shows
    /// the previous account's computers.
    /// </summary>
    private async Task LoadComputersAsync()
    {
        var signedIn = MacLoginSessionService.IsSignedIn;
        _signInButton.IsVisible = !signedIn;
        // The sign-in button and the list with its buttons are shown in turn, never together.
        _peerList.IsVisible = _peerActions.IsVisible = signedIn;
        _bootstrap = null;
        _peerList.ItemsSource = null;
        if (!signedIn)
        {
            SetStatus(_computersStatus, "Sign in to see the computers saved in your account.", false);
            return;
        }

        try
        {
            using var accountApi = MacLoginSessionService.CreateAuthenticatedApi();
            _bootstrap = await accountApi.GetBootstrapAsync(_lifetime.Token);
            // Each item keeps its peer in Tag, where SelectedPeer finds it again.
            _peerList.ItemsSource = _bootstrap.Peers
                .Select(peer => new ListBoxItem { Content = $"{peer.OwnName}  ·  {peer.MachineId}  ·  {peer.GroupName}", Tag = peer })
                .ToList();
            SetStatus(_computersStatus, $"Signed in as {MacLoginSessionService.Email}.", false);
        }
        catch (EViewApiException ex) when (ex.Code == "unauthorized")
        {
            // The server no longer knows the saved session: sign in again.
            await SignOutAsync();
        }
        catch (Exception ex)
        {
            // Other failures keep the signed-in layout with an empty list and show the error text.
            if (!_lifetime.IsCancellationRequested) SetStatus(_computersStatus, "Could not load computers: " + ex.Message, true);
        }
    }

    private EViewApiPeerDto? SelectedPeer()
    {
        if ((_peerList.SelectedItem as ListBoxItem)?.Tag is EViewApiPeerDto peer) return peer;
        SetStatus(_computersStatus, "Select a computer first.", true);
        return null;
    }

    private async Task EditPeerAsync(MacPeerEditorModel? existing)
    {
        // The list is reloaded only when the editor returns true; Cancel or closing the editor
        // leaves it as it is.
        if (await new MacPeerEditorWindow(existing).ShowDialog<bool?>(this) == true) await LoadComputersAsync();
    }

    private void OpenChat()
    {
        if (SelectedPeer() is not { } peer || _bootstrap is null) return;
        // The peer's Id is passed as an int, and an empty string is sent when no token is saved;
        // the chat window opens without blocking this one.
        new ServerChatWindow(peer.OwnName, _bootstrap.ChatHost, _bootstrap.ChatPort, (int)peer.Id,
            MacLoginSessionService.Token ?? "", MacIdentity.GetBestDeviceId(null)).Show(this);
    }

    private async Task SignInAsync()
    {
        // Reloads only when the dialog returned true, that is, after a session was saved.
        if (await new MacSignInWindow(_lifetime.Token).ShowDialog<bool?>(this) == true) await LoadComputersAsync();
    }

    private async Task SignOutAsync()
    {
        await MacLoginSessionService.SignOutAsync();
        await LoadComputersAsync();
    }

    private async Task SwitchAccountAsync()
    {
        await SignOutAsync();
        // If the new sign-in is cancelled, the window stays signed out.
        await SignInAsync();
        // Queued behind the settings page's own switch, which holds the page busy until it returns.
        Dispatcher.UIThread.Post(() => _ = _settingsPage.RefreshAsync(), DispatcherPriority.Background);
    }

    /// <summary>
    /// Stacks the controls vertically inside a ScrollViewer, so long pages scroll instead of being
    /// cut off.
    /// </summary>
    private static ScrollViewer Page(params Control[] children)
    {
        var panel = new StackPanel { Spacing = 10, Margin = new Thickness(20, 18), MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.AddRange(children);
        return new ScrollViewer { Content = panel };
    }

    private static StackPanel Row(params Control[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.AddRange(children);
        return row;
    }

    private static TextBox InputBox(string watermark, double width) => new()
    {
        Width = width,
        Height = 34,
        Watermark = watermark,
        Background = Brushes.White,
        Foreground = Brush("#111827"),
        BorderBrush = Brush("#D9E1EA")
    };

    private static TextBlock Heading(string text) =>
        new() { Text = text, FontSize = 24, FontWeight = FontWeight.SemiBold, Foreground = Brush("#111827") };

    private static TextBlock Label(string text) =>
        new() { Text = text, FontWeight = FontWeight.SemiBold, FontSize = 12, Foreground = Brush("#344054") };

    private static TextBlock MutedText(string text) =>
        new() { Text = text, FontSize = 12, Foreground = Brush("#667085"), TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Error text gets a different brush from ordinary text, so one line serves both.
    /// </summary>
    private static void SetStatus(TextBlock status, string text, bool error)
    {
        status.Text = text;
        status.Foreground = Brush(error ? "#B42318" : "#667085");
    }

    /// <summary>
    /// A new brush is parsed from the color string on every call.
    /// </summary>
    private static IBrush Brush(string color) => new SolidColorBrush(Color.Parse(color));
}
