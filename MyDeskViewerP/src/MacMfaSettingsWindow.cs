/*
 * A dialog that turns two-factor authentication off. It checks that a code was entered, asks for
 * confirmation, then calls the authenticated api. It closes with true on success and with false on
 * Cancel.
 */
using Avalonia.Controls;

namespace pl.elmetix.MyDeskViewerP;

/// <summary>
/// Shown while two-factor authentication is on: turns it off with an authenticator or recovery
/// code, after a confirmation. The dialog result is true when 2FA was changed.
/// </summary>
internal sealed class MacMfaSettingsWindow : MacDialogWindow
{
    private readonly CancellationToken _ct;
    private readonly TextBox _codeBox = InputBox("Authenticator or recovery code");
    private readonly MacActionButton _disableButton = new("Disable 2FA", true, 120, 34, false);

    public MacMfaSettingsWindow(CancellationToken ct) : base("Two-factor authentication", 460, 300)
    {
        _ct = ct;
        _disableButton.Click += async (_, _) => await DisableAsync();
        var cancelButton = new MacActionButton("Cancel", false, 90, 34, false);
        cancelButton.Click += (_, _) => Close(false);
        SetBody("2FA is on", "To turn it off, enter a current code from your authenticator app or one of your recovery codes.",
            [_codeBox], cancelButton, _disableButton);
    }

    private async Task DisableAsync()
    {
        var code = (_codeBox.Text ?? "").Trim();
        // Only emptiness is checked, because the box takes recovery codes as well as authenticator
        // codes.
        if (code.Length == 0)
        {
            SetStatus("Enter a code first.", true);
            return;
        }

        // Declining the confirmation leaves the dialog open with nothing changed.
        if (!await MacConfirmWindow.ShowAsync(this, "Disable 2FA", "New sign-ins will no longer ask for a code.", "Disable"))
            return;
        // The button is disabled during the request so a second click cannot send it twice. It is
        // re-enabled only on failure, since success closes the window.
        _disableButton.SetEnabledState(false);
        try
        {
            using var accountApi = MacLoginSessionService.CreateAuthenticatedApi();
            await accountApi.DisableMfaAsync(code, _ct);
            Close(true);
        }
        catch (Exception ex)
        {
            SetStatus("Could not disable 2FA: " + ex.Message, true);
            _disableButton.SetEnabledState(true);
        }
    }
}
