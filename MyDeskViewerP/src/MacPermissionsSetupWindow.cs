/*
 * A fixed-size Avalonia window that guides the user through granting macOS Screen Recording and
 * Accessibility, and it stays open until the user continues or quits. A two-second dispatcher
 * timer calls UpdateState, which re-reads both permissions through MacPermissions and refreshes
 * the labels, hint and buttons. Once both permissions report granted, UpdateState starts
 * VerifyAsync, which captures a real frame and records whether capture works or whether the app
 * must be restarted. Finish closes with true only after a verified frame, and QuitApp closes with
 * false and shuts down the desktop lifetime. The Closing handler cancels any close that neither
 * path allowed through _completed.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace pl.elmetix.MyDeskViewerP;

/// <summary>
/// Permissions setup page. The user can grant both rights,
/// verify the result and only then continue.
/// </summary>
internal sealed class MacPermissionsSetupWindow : Window
{
    private readonly TextBlock _screenStatus;
    private readonly TextBlock _accessibilityStatus;
    private readonly TextBlock _hint;
    private readonly Button _continue;
    private readonly DispatcherTimer _timer;
    private readonly Button _check;
    private readonly Action<string> _log;
    /// <summary>
    /// Finish and QuitApp set this before calling Close. While it is false, the Closing handler
    /// cancels the close, so the title-bar button cannot dismiss the window.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// Becomes true only when VerifyCaptureAsync reports Verified. UpdateState clears it whenever
    /// the OS stops reporting screen permission.
    /// </summary>
    private bool _verifiedFrame;
    /// <summary>
    /// Stops UpdateState from starting a new probe on every timer tick. It is cleared when screen
    /// permission disappears, so a later re-grant gets a fresh probe.
    /// </summary>
    private bool _probeAttempted;
    /// <summary>
    /// Guards VerifyAsync against overlapping runs. It also disables Verify and Continue while a
    /// probe is in flight.
    /// </summary>
    private bool _probeBusy;
    private string _probeMessage = "";
    /// <summary>
    /// Copied from the probe's TccDenied flag. Only the next completed probe overwrites it, and
    /// while it is true the hint shows restart instructions.
    /// </summary>
    private bool _restartRequired;

    internal MacPermissionsSetupWindow(Action<string> log)
    {
        _log = log;
        Title = "MyDeskViewer — macOS permissions";
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
        Width = 670;
        Height = 610;
        MinWidth = MaxWidth = 670;
        MinHeight = MaxHeight = 610;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brush("#F5F8F6");

        _screenStatus = Status();
        _accessibilityStatus = Status();
        _hint = Status();
        _continue = new Button { Content = "Continue to MyDeskViewer", IsEnabled = false, Padding = new Thickness(17, 11), Background = Brush("#27BF49"), Foreground = Brushes.White };
        _continue.Click += (_, _) => Finish();

        var screen = ActionButton("Open Screen & System Audio Recording");
        screen.Click += (_, _) => {
            log("TCC setup: opening Screen & System Audio Recording");
            // The request is made only when the check fails, but the settings pane opens either
            // way so the user can inspect or change the entry.
            if (!MacPermissions.HasScreenRecordingPermission(log)) MacPermissions.RequestScreenRecordingPermission(log);
            MacPermissions.OpenScreenSettings(log);
            FocusSystemSettings(log);
        };

        var accessibility = ActionButton("Open Accessibility");
        accessibility.Click += (_, _) => {
            log("TCC setup: opening Accessibility");
            if (!MacPermissions.HasAccessibilityPermission(log)) MacPermissions.RequestAccessibilityPermission(log);
            MacPermissions.OpenAccessibilitySettings(log);
            FocusSystemSettings(log);
        };

        _check = ActionButton("Verify actual screen capture");
        _check.Click += async (_, _) => await VerifyAsync();

        var restart = ActionButton("Quit and reopen the app");
        restart.Click += (_, _) => QuitApp();

        var fda = ActionButton("Open Full Disk Access (optional)");
        fda.Click += (_, _) => { log("TCC setup: opening optional Full Disk Access"); MacPermissions.OpenFullDiskAccessSettings(log); FocusSystemSettings(log); };
        var panel = new StackPanel { Margin = new Thickness(27, 24), Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "MyDeskViewer needs two macOS permissions", FontSize = 20, FontWeight = FontWeight.SemiBold, Foreground = Brush("#15251C") });
        panel.Children.Add(new TextBlock { Text = "Before remote desktop sharing starts, enable both permissions under System Settings → Privacy & Security. The app will not continue until both are granted.", TextWrapping = TextWrapping.Wrap, Foreground = Brush("#44564B") });
        panel.Children.Add(new TextBlock { Text = "1. Screen & System Audio Recording — to share your display (we do not capture audio).", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.Medium });
        panel.Children.Add(_screenStatus);
        panel.Children.Add(screen);
        panel.Children.Add(new TextBlock { Text = "2. Accessibility — to allow the remote keyboard and mouse.", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.Medium });
        panel.Children.Add(_accessibilityStatus);
        panel.Children.Add(accessibility);
        // Optional Full Disk Access: lets File Manager open protected folders (e.g. Downloads) without
        // macOS prompting per protected directory. Broad right — stated plainly, never required.
        panel.Children.Add(new TextBlock { Text = "3. Full Disk Access (optional) — allows File Manager to access protected locations such as Downloads without repeated macOS prompts. This grants broad disk access: enable it only if you trust this app and need those folders. It is NOT required to connect.", FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#66746B") });
        panel.Children.Add(fda);
        panel.Children.Add(new TextBlock { Text = "Important: 'Granted' in System Settings is not proof of usable Screen Recording. MyDeskViewer tests ScreenCaptureKit by capturing one actual frame before continuing.", FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#B42318") });
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        buttons.Children.Add(_check); buttons.Children.Add(_continue); buttons.Children.Add(restart);
        panel.Children.Add(buttons);
        panel.Children.Add(_hint);
        Content = new ScrollViewer { Content = panel };

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += (_, _) => UpdateState();
        // The immediate VerifyAsync on open just refreshes the UI and returns when screen
        // permission is not yet reported.
        Opened += (_, _) => { _timer.Start(); UpdateState(); _ = VerifyAsync(); };
        Closed += (_, _) => _timer.Stop();
        Closing += (_, e) => { if (!_completed) { e.Cancel = true; _hint.Text = "Enable both permissions before continuing. Use the two buttons above."; } };
    }

    /// <summary>
    /// Returns true on any non-macOS system. It deliberately discards log output and does not
    /// include frame verification, which Finish checks separately.
    /// </summary>
    internal static bool PermissionsGranted() => !OperatingSystem.IsMacOS() || (MacPermissions.HasScreenRecordingPermission(_ => { }) && MacPermissions.HasAccessibilityPermission(_ => { }));

    private void UpdateState()
    {
        bool screen = MacPermissions.HasScreenRecordingPermission(_log);
        bool ax = MacPermissions.HasAccessibilityPermission(_log);
        // Losing screen permission invalidates any earlier frame test, so the UI falls back to
        // "Required" and a later grant triggers a new probe.
        if (!screen) { _verifiedFrame = false; _probeAttempted = false; }

        // Precedence runs from not granted, to verified, to probing, to granted but unverified.
        // For example, screen granted with a probe running shows "Testing". Only a verified frame
        // turns the label green.
        _screenStatus.Text = !screen ? "✕ Screen Recording: Required"
            : _verifiedFrame ? "✓ Screen Recording: Verified by actual ScreenCaptureKit frame"
            : _probeBusy ? "… Screen Recording: Testing actual capture…"
            : "! Screen Recording: OS says Granted, actual capture NOT verified";
        _accessibilityStatus.Text = ax ? "✓ Accessibility: Granted" : "✕ Accessibility: Required";
        _screenStatus.Foreground = Brush(_verifiedFrame ? "#17773E" : "#B42318");
        _accessibilityStatus.Foreground = Brush(ax ? "#17773E" : "#B42318");
        // All four conditions are needed. An OS "granted" answer alone never enables Continue.
        _continue.IsEnabled = screen && ax && _verifiedFrame && !_probeBusy;
        _check.IsEnabled = !_probeBusy;
        // Restart instructions take priority over every other hint, and a probe's own message is
        // shown only when nothing more specific applies.
        _hint.Text = _restartRequired
            ? _probeMessage + " Close this app completely (including menu bar), then open the SAME installed copy again. Do not repeatedly revoke permissions."
            : _probeBusy ? "Testing ScreenCaptureKit. This usually takes a few seconds."
            : _verifiedFrame && ax ? "Both permissions are effective. You can continue."
            : !string.IsNullOrWhiteSpace(_probeMessage) ? _probeMessage
            : "Grant Screen Recording and Accessibility. Then verify the actual screen capture. System Settings stays in front while you grant access.";

        // The probe starts automatically once per grant cycle. If it returns Verified=false,
        // _probeAttempted stays true, so no retry happens until the user clicks Verify or screen
        // permission drops and returns.
        if (screen && ax && !_probeAttempted && !_probeBusy) _ = VerifyAsync();
    }
    private async Task VerifyAsync()
    {
        // Overlap guard, since the timer, the Opened handler and the Verify button can all call
        // this method.
        if (_probeBusy) return;
        if (!MacPermissions.HasScreenRecordingPermission(_log)) { UpdateState(); return; }
        // Both flags are set before the await, so a timer tick during the capture sees the probe
        // as busy and starts no second one.
        _probeAttempted = true;
        _probeBusy = true;
        UpdateState();
        try
        {
            var result = await MacPermissions.VerifyCaptureAsync(_log);
            _verifiedFrame = result.Verified;
            _restartRequired = result.TccDenied;
            _probeMessage = result.Message;
            _log($"TCC screen probe: verified={result.Verified}, tccDenied={result.TccDenied}, detail={result.Message}");
        }
        catch (Exception e)
        {
            // When the probe throws, _restartRequired keeps its value from the previous probe.
            _verifiedFrame = false;
            _probeMessage = "Screen verification failed: " + e.Message;
            _log("TCC screen probe failed: " + e);
        }
        finally
        {
            // Clearing the busy flag and refreshing here re-enables the buttons whatever the
            // outcome.
            _probeBusy = false;
            UpdateState();
        }
    }
    private void Finish()
    {
        // Permissions are re-read at click time because they may have changed since the last timer
        // tick.
        if (!_verifiedFrame || !PermissionsGranted()) return;
        // _completed must be set before Close, otherwise the Closing handler cancels it.
        _completed = true; Close(true);
    }
    private void QuitApp()
    {
        // The false result lets the caller tell quitting apart from Finish's true. Shutdown is
        // only requested under a classic desktop lifetime.
        _completed = true; Close(false);
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
    }

    private static void FocusSystemSettings(Action<string> log)
    {
        try
        {
            // Runs "open -b" with the System Settings bundle identifier to bring it to the front.
            // The process is not awaited and its handle is disposed at once, and any failure is
            // only logged.
            var psi = new System.Diagnostics.ProcessStartInfo("/usr/bin/open")
            {
                UseShellExecute = false
            };
            psi.ArgumentList.Add("-b");
            psi.ArgumentList.Add("com.apple.systempreferences");
            System.Diagnostics.Process.Start(psi)?.Dispose();
        }
        catch (Exception e)
        {
            log("System Settings focus failed: " + e.Message);
        }
    }

    private static TextBlock Status() => new() { FontSize = 13, Foreground = Brush("#66746B"), TextWrapping = TextWrapping.Wrap };
    private static Button ActionButton(string caption) => new() { Content = caption, Padding = new Thickness(12, 8), Background = Brushes.White, Foreground = Brush("#263A2C") };
    /// <summary>
    /// Parses the hex string on every call. Color.Parse throws if the string is invalid.
    /// </summary>
    private static IBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));
}
