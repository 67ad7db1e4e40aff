/*
 * Collects an e-mail, a password and an optional two-factor or recovery code, then passes them to
 * MacLoginSessionService.SignInAsync. The dialog closes with true once that call returns. Any
 * exception keeps the dialog open and shows its message as an error status. A busy flag stops a
 * second request while one is running.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace pl.elmetix.MyDeskViewerP;

/// <summary>
/// Account sign-in. The dialog result is true only once a session is saved; the server's error is
/// shown in the dialog.
/// </summary>
internal sealed class MacSignInWindow : MacDialogWindow
{
    private readonly CancellationToken _ct;
    private readonly TextBox _emailBox = InputBox("E-mail");
    private readonly TextBox _passwordBox = InputBox("Password");
    private readonly TextBox _codeBox = InputBox("Only when two-factor authentication is on");
    private readonly MacActionButton _signInButton = new("Sign in", true, 100, 34, false) { IsDefault = true };
    /// <summary>
    /// Set for the length of one request, so a second click or an Enter press (the button is the
    /// default) returns at once.
    /// </summary>
    private bool _busy;

    public MacSignInWindow(CancellationToken ct) : base("Sign in", 440, 410)
    {
        _ct = ct;
        _passwordBox.PasswordChar = '•';
        _signInButton.Click += async (_, _) => await SignInAsync();
        var cancelButton = new MacActionButton("Cancel", false, 90, 34, false);
        cancelButton.Click += (_, _) => Close(false);
        SetBody("Sign in", "Use your MyDeskViewer account.",
            [Label("E-mail"), _emailBox, Label("Password"), _passwordBox, Label("Two-factor code or recovery code"), _codeBox],
            cancelButton, _signInButton);
        Opened += (_, _) => _emailBox.Focus();
    }

    private async Task SignInAsync()
    {
        if (_busy) return;
        _busy = true;
        _signInButton.SetEnabledState(false);
        SetStatus("Signing in...", false);
        try
        {
            // Empty e-mail and password boxes are sent as empty strings; the code box text goes as
            // it is, which may be null.
            await MacLoginSessionService.SignInAsync(_emailBox.Text ?? "", _passwordBox.Text ?? "", _codeBox.Text, _ct);
            Close(true);
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message, true);
        }
        finally
        {
            // Reset even after Close(true), so the flag never stays set.
            _busy = false;
            _signInButton.SetEnabledState(true);
        }
    }

    private static TextBlock Label(string text) =>
        new() { Text = text, Foreground = Brush("#344054"), FontWeight = FontWeight.SemiBold, FontSize = 12 };
}
