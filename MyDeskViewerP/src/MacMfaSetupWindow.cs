/*
 * Walks the user through enabling two-factor authentication. When the window opens, BeginAsync
 * fetches a secret and otpauth link from the account api and enables the Enable button.
 * EnableAsync sends the 6-digit code and, on success, switches the dialog to a finished state that
 * shows the recovery codes. _enabled carries the outcome to the close button.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace pl.elmetix.MyDeskViewerP;

/// <summary>
/// Turns two-factor authentication on: the server's secret goes into an authenticator app, one
/// 6-digit code from it enables 2FA, and the recovery codes are shown once.
/// </summary>
internal sealed class MacMfaSetupWindow : MacDialogWindow
{
    private readonly CancellationToken _ct;
    private readonly TextBox _secretBox = ReadOnlyBox("Loading...");
    private readonly TextBox _codeBox = InputBox("6-digit code");
    private readonly TextBox _recoveryBox = ReadOnlyBox("");
    /// <summary>
    /// Enable stays disabled until BeginAsync has shown the secret, so no code can be sent before
    /// setup has started.
    /// </summary>
    private readonly MacActionButton _enableButton = new("Enable", true, 100, 34, false) { IsEnabled = false };
    private readonly MacActionButton _closeButton = new("Cancel", false, 90, 34, false);
    private bool _enabled;

    private MacMfaSetupWindow(CancellationToken ct) : base("Enable 2FA", 520, 560)
    {
        _ct = ct;
        _codeBox.MaxLength = 6;
        _recoveryBox.IsVisible = false;
        _enableButton.Click += async (_, _) => await EnableAsync();
        // Closes with _enabled, which is false until an enable call reports success.
        _closeButton.Click += (_, _) => Close(_enabled);
        SetBody("Enable two-factor authentication", "1. Add this secret or otpauth link to your authenticator app.",
            [_secretBox, Description("2. Enter the 6-digit code the app shows."), _codeBox, _recoveryBox],
            _closeButton, _enableButton);
        Opened += async (_, _) => await BeginAsync();
    }

    /// <summary>True when 2FA was enabled.</summary>
    public static async Task<bool> ShowAsync(Window owner, CancellationToken ct) =>
        await new MacMfaSetupWindow(ct).ShowDialog<bool?>(owner) == true;

    private async Task BeginAsync()
    {
        try
        {
            using var accountApi = MacLoginSessionService.CreateAuthenticatedApi();
            var setup = await accountApi.BeginMfaSetupAsync(_ct);
            _secretBox.Text = $"Secret: {setup.Secret}{Environment.NewLine}{setup.OtpAuthUri}";
            _enableButton.SetEnabledState(true);
            _codeBox.Focus();
        }
        catch (Exception ex)
        {
            // Clears the Loading text. The Enable button stays disabled, so after a failure only
            // Cancel remains useful.
            _secretBox.Text = "";
            SetStatus("Could not start 2FA setup: " + ex.Message, true);
        }
    }

    private async Task EnableAsync()
    {
        var code = (_codeBox.Text ?? "").Trim();
        // Anything other than exactly six ASCII digits is rejected before any call, for example
        // "12345" or "12a456".
        if (code.Length != 6 || !code.All(char.IsAsciiDigit))
        {
            SetStatus("Enter the 6-digit code from your authenticator app.", true);
            return;
        }

        _enableButton.SetEnabledState(false);
        try
        {
            using var accountApi = MacLoginSessionService.CreateAuthenticatedApi();
            var result = await accountApi.EnableMfaAsync(code, _ct);
            _enabled = result.Enabled;
            // The form switches to a finished state: Enable is hidden, the code box is locked and
            // Cancel is relabelled Done, so that button now closes with the result.
            _enableButton.IsVisible = false;
            _codeBox.IsEnabled = false;
            _closeButton.Text = "Done";
            SetStatus("2FA is on. Keep these recovery codes safe; each one works once.", false);
            _recoveryBox.Text = string.Join(Environment.NewLine, result.RecoveryCodes);
            _recoveryBox.IsVisible = true;
        }
        catch (Exception ex)
        {
            SetStatus("Could not enable 2FA: " + ex.Message, true);
            _enableButton.SetEnabledState(true);
        }
    }

    /// <summary>
    /// These boxes are read-only, multi-line and monospace, so the secret, link and recovery codes
    /// can be selected and copied.
    /// </summary>
    private static TextBox ReadOnlyBox(string text) => new()
    {
        Text = text,
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        FontFamily = new FontFamily("monospace"),
        Background = Brush("#F9FAFB")
    };
}
