/*
 * Headless Avalonia tests of the settings page and the main window. Each test builds a
 * MacSettingsPage in a shown Window and refreshes it, then drives controls by their visible
 * labels. It checks the page text against what the account API or local files hold. The tests
 * cover saving account settings, the interface language, debug logging with redaction and
 * rotation, setting up and removing two-factor sign-in, sign-out, and the permissions check.
 * Controls are found through the logical tree by exact text, so a changed label breaks the lookup
 * before any assertion runs.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using OtpNet;
using pl.elmetix.eViewCore;
using pl.elmetix.MyDeskViewerP;
using static MyDeskViewer.Tests.TestEnvironment;

namespace MyDeskViewer.Tests;

public class SettingsTests
{
    [AvaloniaFact]
    public async Task RefreshShowsTheAccountValuesAndSaveWritesWhatThePageShows()
    {
        await SignInNewAccountAsync();
        using var accountApi = MacLoginSessionService.CreateAuthenticatedApi();
        // Each field is sent with its Specified flag set. After RefreshAsync the page must show
        // these server values.
        await accountApi.UpdateSettingsAsync(new EViewApiSettingsUpdateRequest
        {
            AllowBetaUpdatesSpecified = true, AllowBetaUpdates = true,
            SessionTimeoutEnabledSpecified = true, SessionTimeoutEnabled = true,
            SessionTimeoutMinutesSpecified = true, SessionTimeoutMinutes = 45,
            DefaultStreamQualityProfileIdSpecified = true, DefaultStreamQualityProfileId = 7,
            ClipboardOptionsSpecified = true, ClipboardOptions = 2
        }, default);
        var (_, page) = await OpenPageAsync();
        // By these assertions, ClipboardOptions 2 shows as sync off with the Copy notification on.
        // Below, ticking both boxes saves 3 and clearing both saves 0.
        Assert.Equal((true, true, false, true),
            (CheckBox(page, "Allow beta updates").IsChecked, CheckBox(page, "Disconnect inactive viewer sessions (off = never disconnect)").IsChecked,
             CheckBox(page, "Enable clipboard synchronization").IsChecked, CheckBox(page, "Always show Copy notification").IsChecked));
        var combos = page.GetLogicalDescendants().OfType<ComboBox>().ToList();
        // Combo boxes are taken by position: the second holds the timeout in minutes and the third
        // the quality profile, shown as "P7" for profile 7.
        Assert.Equal((45, "P7"), (combos[1].SelectedItem, combos[2].SelectedItem?.ToString()));

        // Each pass sets both clipboard boxes, saves, and checks that only ClipboardOptions
        // changed while the other values stay as set above.
        foreach (var (ticked, expected) in new[] { (true, 3), (false, 0) })
        {
            CheckBox(page, "Enable clipboard synchronization").IsChecked = ticked;
            CheckBox(page, "Always show Copy notification").IsChecked = ticked;
            Click(Button(page, "Save settings"));
            await WaitFor(() => Shows(page, "Saved."), "the save");
            var saved = await accountApi.GetSettingsAsync(default);
            Assert.Equal((expected, 45, 7, true), (saved.ClipboardOptions, saved.SessionTimeoutMinutes, saved.DefaultStreamQualityProfileId, saved.AllowBetaUpdates));
            // Clearing the "Saved." text lets the next pass wait for a new confirmation instead of
            // the old one.
            Find<TextBlock>(page, x => x.Text == "Saved.").Text = "";
        }
    }

    [AvaloniaFact]
    public async Task ChoosingPolskiTranslatesThePageAndEnglishBringsItBack()
    {
        var (_, page) = await OpenPageAsync();
        // The language combo is the one whose ItemsSource is the shared options list itself.
        var languages = Find<ComboBox>(page, x => x.ItemsSource == MacLocalization.LanguageOptions);
        languages.SelectedItem = MacLocalization.LanguageOptions.First(x => x.Name == "Polski");
        // Selecting a language translates the page and reports the saved preference at once, with
        // no click on Save.
        Assert.True(Shows(page, "Ustawienia") && Shows(page, "Zapisano preferencję języka.") && !Shows(page, "Settings"));
        Assert.Equal("Zapisz ustawienia", Find<MacActionButton>(page, x => x.Text.StartsWith("Zapisz")).Text);

        languages.SelectedItem = MacLocalization.LanguageOptions.First(x => x.Name == "English");
        Assert.True(Shows(page, "Settings") && Shows(page, "Interface language") && !Shows(page, "Ustawienia"));
        // Switching back also restores CurrentOption to English, which the other tests need
        // because they find controls by English labels.
        Assert.Equal("English", MacLocalization.CurrentOption.Name);
    }

    [AvaloniaFact]
    public async Task DebugSwitchWritesARedactedStabilityLogAndMarkerAndRotationWork()
    {
        var (_, page) = await OpenPageAsync();
        var debug = CheckBox(page, "Enable debug logging (live)");
        var log = MacRuntimeDiagnostics.LocalLogPath;
        // Turning the switch on shows the path of the local log.
        debug.IsChecked = true;
        Assert.True(Shows(page, "Debug ON; local log: " + log));
        // The password's key stays in the log but its value becomes [REDACTED], and the bearer
        // token never reaches the file.
        StabilityDiagnostics.Write("Test", "sign-in password=hunter2 done");
        Assert.Contains("password=[REDACTED] done", File.ReadAllText(log));
        Assert.DoesNotContain("hunter2", File.ReadAllText(log));
        StabilityDiagnostics.Write("Test", "request Authorization: Bearer abc123 sent");
        Assert.DoesNotContain("abc123", File.ReadAllText(log));

        debug.IsChecked = false;
        // With the switch off and no marker file, nothing is written to the log.
        StabilityDiagnostics.Write("Test", "written while off");
        Assert.DoesNotContain("written while off", File.ReadAllText(log));
        CheckBox(page, "Force server RELAY (VMware/NAT)").IsChecked = true;
        Assert.True(Shows(page, "Network route preference saved. Applies to new sessions.") && MacRuntimeDiagnostics.ForceRelayOnly);
        var preferences = File.ReadAllText(Path.Combine(MacLocalPreferences.DataDirectory, "preferences.json"));
        // Preferences keep booleans as the strings "true" and "false".
        Assert.Contains("\"debugLogging\":\"false\"", preferences);
        Assert.Contains("\"forceRelayOnly\":\"true\"", preferences);

        // The marker file turns logging on without the switch; a full log is rotated.
        var marker = Path.Combine(Home, ".debug");
        File.WriteAllText(marker, "");
        // The 8 MiB log (8 × 1024 × 1024 = 8,388,608 bytes) is moved whole to log.previous, and
        // the next line starts a new log.
        File.WriteAllBytes(log, new byte[8 * 1024 * 1024]);
        StabilityDiagnostics.Write("Test", "after rotation");
        // Deleting the marker right after the write turns logging off again for the tests that
        // follow.
        File.Delete(marker);
        Assert.Equal(8 * 1024 * 1024, new FileInfo(log + ".previous").Length);
        Assert.Contains("after rotation", File.ReadAllText(log));
    }

    [AvaloniaFact]
    public async Task TwoFactorIsEnabledWithACodeThenAskedAtSignInAndDisabledAfterConfirming()
    {
        // The account has a known password so the test can sign in again once 2FA is on.
        var email = await SignInNewAccountAsync("mfa-password");
        var (owner, page) = await OpenPageAsync();
        Click(Button(page, "Enable 2FA"));
        // The setup dialog opens as a window owned by the page's owner window.
        await WaitFor(() => owner.OwnedWindows.Count == 1, "the 2FA setup");
        var setup = Dialog(owner);
        await WaitFor(() => Find<TextBox>(setup, x => x.IsReadOnly).Text!.StartsWith("Secret: "), "the secret");
        // The first line of the read-only box is "Secret: " followed by the Base32 secret, which
        // Otp.NET uses to compute the current six-digit code.
        var secret = Find<TextBox>(setup, x => x.IsReadOnly).Text!.Split(Environment.NewLine)[0]["Secret: ".Length..];
        var totp = new Totp(Base32Encoding.ToBytes(secret));
        Box(setup, "6-digit code").Text = totp.ComputeTotp();
        Click(Button(setup, "Enable"));
        await WaitFor(() => setup.GetLogicalDescendants().OfType<MacActionButton>().Any(x => x.Text == "Done"), "the recovery codes");
        var recoveryCodes = setup.GetLogicalDescendants().OfType<TextBox>().Last().Text!.Split(Environment.NewLine);
        // Enabling shows eight recovery codes, one per line.
        Assert.Equal(8, recoveryCodes.Length);
        Click(Button(setup, "Done"));
        await WaitFor(() => Shows(page, "Enabled.") && Button(page, "Disable 2FA").IsEnabled, "2FA on");

        await MacLoginSessionService.SignOutAsync();
        // After sign-out, the password alone is refused with mfa_required. A recovery code passed
        // as the third argument lets the sign-in through.
        var refused = await Assert.ThrowsAsync<EViewApiException>(() => MacLoginSessionService.SignInAsync(email, "mfa-password", null, default));
        Assert.Equal("mfa_required", refused.Code);
        await MacLoginSessionService.SignInAsync(email, "mfa-password", recoveryCodes[0], default);

        await page.RefreshAsync();
        Click(Button(page, "Disable 2FA"));
        await WaitFor(() => owner.OwnedWindows.Count == 1, "the 2FA settings");
        var settings = Dialog(owner);
        // Turning 2FA off takes an authenticator code, then a second confirmation dialog owned by
        // the settings dialog.
        Box(settings, "Authenticator or recovery code").Text = totp.ComputeTotp();
        Click(Button(settings, "Disable 2FA"));
        await WaitFor(() => settings.OwnedWindows.Count == 1, "the confirmation");
        Click(Button(Dialog(settings), "Disable"));
        await WaitFor(() => Shows(page, "Disabled."), "2FA off");
    }

    [AvaloniaFact]
    public async Task SignOutLeavesCreateAuthenticatedApiRefusing()
    {
        await SignInNewAccountAsync();
        var oldToken = MacLoginSessionService.Token;
        var (_, page) = await OpenPageAsync();
        Click(Button(page, "Sign out"));
        await WaitFor(() => Shows(page, "Signed out."), "the sign-out");
        // After sign-out CreateAuthenticatedApi throws, and the server refuses the old token with
        // unauthorized, so the session also ended on the server.
        Assert.Throws<InvalidOperationException>(() => MacLoginSessionService.CreateAuthenticatedApi());
        using var stale = new api(oldToken);
        Assert.Equal("unauthorized", (await Assert.ThrowsAsync<EViewApiException>(() => stale.GetSettingsAsync(default))).Code);
    }

    [AvaloniaFact]
    public async Task MainWindowStartsWithThisMachineAndVerifiesPermissionsForTheSettingsPage()
    {
        var window = new MainWindow();
        window.Show();
        var machineId = MacIdentity.GetBestDeviceId(null);
        // The main window must show this machine's ID in its first SelectableTextBlock.
        await WaitFor(() => Find<SelectableTextBlock>(window, _ => true).Text == machineId, "this machine's ID");
        var page = Find<MacSettingsPage>(window, _ => true);
        Click(Button(page, "Request permissions"));
        await WaitFor(() => Shows(page, "macOS permissions verified"), "the permissions check");
        // Once the permissions are verified, the request button is hidden.
        Assert.False(Button(page, "Request permissions").IsVisible);
    }

    private static async Task<(Window Owner, MacSettingsPage Page)> OpenPageAsync()
    {
        var owner = new Window();
        // The page gets a factory for a new MacSenderService, MacLoginSessionService.SignOutAsync,
        // and a callback that does nothing.
        var page = new MacSettingsPage(owner, default, () => new MacSenderService(), MacLoginSessionService.SignOutAsync, () => Task.CompletedTask);
        owner.Content = page;
        owner.Show();
        page.IsVisible = true;
        await page.RefreshAsync();
        return (owner, page);
    }

    /// <summary>
    /// A label's checkbox is the only MacCheckBox in the same Grid as the TextBlock with that exact
    /// text. Single throws if the grid holds none or more than one.
    /// </summary>
    private static MacCheckBox CheckBox(MacSettingsPage page, string label) =>
        ((Grid)Find<TextBlock>(page, x => x.Text == label).Parent!).Children.OfType<MacCheckBox>().Single();
}
