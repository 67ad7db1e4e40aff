/*
 * Builds a settings page: a hidden Avalonia grid holding a scrollable column of sections for
 * interface language, account actions, account-stored connection and clipboard preferences, local
 * Mac diagnostics and two-factor authentication. The language choice and the two diagnostic
 * switches take effect at once through MacLocalization and MacRuntimeDiagnostics. The
 * account-stored preferences are loaded by RefreshAsync and sent back only when Save settings is
 * clicked. The refresh, save, account and 2FA actions share the _busy flag and SetEnabled, so only
 * one of them runs at a time, and each reports into its own status text. A cancellation of the
 * lifetime token ends any of these actions without a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewerP;

internal sealed class MacSettingsPage : Grid
{
    private readonly Window _owner;

    /// <summary>
    /// Passed to every API call and 2FA dialog; handlers catch an OperationCanceledException
    /// silently only while this token is cancelled.
    /// </summary>
    private readonly CancellationToken _lifetimeToken;

    private readonly ScrollViewer _scrollViewer;

    private readonly TextBlock _loadStatus;

    private readonly ComboBox _languageComboBox;

    private readonly TextBlock _languageSaveStatus;

    /// <summary>
    /// Raised while RefreshAsync writes the selected language, so the SelectionChanged handler does
    /// not save that programmatic change as a new preference.
    /// </summary>
    private bool _languageChanging;

    private readonly MacCheckBox _betaUpdatesCheckBox;

    private readonly MacCheckBox _sessionTimeoutCheckBox;

    private readonly ComboBox _sessionTimeoutComboBox;

    private readonly ComboBox _qualityComboBox;

    /// <summary>
    /// Same instances used as the quality combo's ItemsSource; RefreshAsync selects an entry by
    /// searching this list for a matching ProfileId.
    /// </summary>
    private readonly List<QualityOption> _qualityOptions;

    private readonly MacCheckBox _clipboardSyncCheckBox;

    private readonly MacCheckBox _clipboardNotifyCheckBox;

    private readonly TextBlock _saveStatus;

    private readonly TextBlock _mfaStatus;

    private readonly MacActionButton _mfaButton;

    private readonly MacActionButton _saveSettingsButton;

    private readonly MacActionButton _switchAccountButton;

    private readonly MacActionButton _signOutButton;

    private readonly MacCheckBox _debugLoggingCheckBox;

    private readonly MacCheckBox _forceRelayCheckBox;

    private readonly MacActionButton _permissionsButton;

    private readonly TextBlock _permissionsStatus;

    /// <summary>
    /// Raised while RefreshAsync copies the current runtime state into the debug and relay
    /// checkboxes, so their IsCheckedChanged handlers neither call the setters again nor overwrite
    /// the permissions status.
    /// </summary>
    private bool _updatingLocalPreferences;

    private readonly TextBlock _accountActionStatus;

    /// <summary>
    /// Supplied by the owner and required; the constructor throws ArgumentNullException for null
    /// here and for the switch-account callback.
    /// </summary>
    private readonly Func<Task> _signOutAction;

    private readonly Func<Task> _switchAccountAction;

    /// <summary>
    /// 2FA state from the last successful RefreshAsync; ChangeMfaAsync uses it to choose between
    /// the settings dialog and the setup flow.
    /// </summary>
    private bool _mfaEnabled;

    /// <summary>
    /// Guard shared by refresh, save, switch account, sign out and 2FA; each returns immediately
    /// while it is set. The permissions request and the local checkbox handlers ignore it.
    /// </summary>
    private bool _busy;

    public MacSettingsPage(Window owner, CancellationToken lifetimeToken, Func<MacSenderService> senderProvider, Func<Task> signOutAction, Func<Task> switchAccountAction)
    {
        _owner = owner;
        _lifetimeToken = lifetimeToken;
        _signOutAction = signOutAction ?? throw new ArgumentNullException(nameof(signOutAction));
        _switchAccountAction = switchAccountAction ?? throw new ArgumentNullException(nameof(switchAccountAction));
        // The page starts hidden and shows no account values until RefreshAsync has run.
        IsVisible = false;
        Margin = new Thickness(20.0, 18.0, 20.0, 14.0);
        _loadStatus = MutedText("Loading settings...");
        _languageSaveStatus = MutedText("");
        _languageComboBox = new ComboBox
        {
            Width = 295.0,
            Height = 34.0,
            ItemsSource = MacLocalization.LanguageOptions,
            SelectedItem = MacLocalization.CurrentOption
        };
        // Changing the selection saves the language at once, with no Save click; when SetLanguage
        // fails, its error text is shown under the combo instead.
        _languageComboBox.SelectionChanged += (_, _) =>
        {
            if (!_languageChanging && _languageComboBox.SelectedItem is MacLocalization.LanguageOption option)
            {
                if (MacLocalization.SetLanguage(option.Code, out string saveError))
                {
                    _languageSaveStatus.Text = MacLocalization.T("Language preference saved.");
                }
                else
                {
                    _languageSaveStatus.Text = $"Could not save language: {saveError}";
                }
            }
        };
        _betaUpdatesCheckBox = PlainCheckBox();
        _sessionTimeoutCheckBox = PlainCheckBox();
        // Holds the ints 1 to 360. RefreshAsync selects the normalized server value, which
        // displays only if it is one of these ints.
        _sessionTimeoutComboBox = new ComboBox
        {
            Width = 90.0,
            Height = 32.0,
            ItemsSource = Enumerable.Range(1, 360).ToArray()
        };
        _qualityOptions = BuildQualityOptions();
        _qualityComboBox = new ComboBox
        {
            Width = 150.0,
            Height = 32.0,
            ItemsSource = _qualityOptions
        };
        _clipboardSyncCheckBox = PlainCheckBox();
        _clipboardNotifyCheckBox = PlainCheckBox();
        _saveStatus = MutedText("");
        _mfaStatus = MutedText("Loading 2FA status...");
        _mfaButton = new MacActionButton("Enable 2FA", primary: true, 120.0, 34.0);
        _mfaButton.Click += async (_, _) => await ChangeMfaAsync();
        _saveSettingsButton = new MacActionButton("Save settings", primary: true, 125.0, 34.0);
        _saveSettingsButton.Click += async (_, _) => await SaveSettingsAsync();
        _switchAccountButton = new MacActionButton("Switch account", primary: false, 155.0, 34.0);
        _switchAccountButton.Click += async (_, _) => await SwitchAccountAsync();
        _signOutButton = new MacActionButton("Sign out", primary: false, 110.0, 34.0);
        _signOutButton.Click += async (_, _) => await SignOutAsync();
        _accountActionStatus = MutedText("");
        _permissionsStatus = MutedText("");
        _debugLoggingCheckBox = PlainCheckBox();
        // Both diagnostic checkboxes start from the current local runtime state, not from account
        // settings.
        _debugLoggingCheckBox.IsChecked = MacRuntimeDiagnostics.DebugEnabled;
        // Applies the switch immediately. An exception from the setter is shown in the permissions
        // status instead of escaping the event handler.
        _debugLoggingCheckBox.IsCheckedChanged += (_, _) =>
        {
            if (_updatingLocalPreferences)
            {
                return;
            }
            try
            {
                MacRuntimeDiagnostics.SetDebugEnabled(_debugLoggingCheckBox.IsChecked == true);
                _permissionsStatus.Text = MacRuntimeDiagnostics.DebugEnabled
                    ? $"Debug ON; local log: {MacRuntimeDiagnostics.LocalLogPath}"
                    : "Debug OFF. Network diagnostic logging stopped.";
            }
            catch (Exception ex)
            {
                _permissionsStatus.Text = $"Could not switch debug: {ex.Message}";
            }
        };
        _forceRelayCheckBox = PlainCheckBox();
        _forceRelayCheckBox.IsChecked = MacRuntimeDiagnostics.ForceRelayOnly;
        // Same pattern as the debug switch; the status text says the route applies only to
        // sessions started afterwards.
        _forceRelayCheckBox.IsCheckedChanged += (_, _) =>
        {
            if (_updatingLocalPreferences)
            {
                return;
            }
            try
            {
                MacRuntimeDiagnostics.SetForceRelayOnly(_forceRelayCheckBox.IsChecked == true);
                _permissionsStatus.Text = "Network route preference saved. Applies to new sessions.";
            }
            catch (Exception ex)
            {
                _permissionsStatus.Text = $"Could not change route: {ex.Message}";
            }
        };
        _permissionsButton = new MacActionButton("Request permissions", primary: false, 170.0, 34.0);
        _permissionsButton.Click += async (_, _) => await RequestPermissionsFromSettingsAsync();
        // The left margin of 28 places the minutes picker under the label of the timeout checkbox
        // above it.
        StackPanel sessionTimeoutRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10.0,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(28.0, 2.0, 0.0, 0.0)
        };
        sessionTimeoutRow.Children.Add(_sessionTimeoutComboBox);
        sessionTimeoutRow.Children.Add(new TextBlock
        {
            Text = "minutes",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("#667085")
        });
        StackPanel content = new StackPanel
        {
            Spacing = 16.0,
            MaxWidth = 720.0
        };
        content.Children.Add(new TextBlock
        {
            Text = "Settings",
            FontSize = 24.0,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush("#111827")
        });
        content.Children.Add(new TextBlock
        {
            Text = "Application and account preferences.",
            Foreground = Brush("#667085"),
            FontSize = 13.0
        });
        // Sits above all sections, so load progress and load errors appear at the top of the page.
        content.Children.Add(_loadStatus);
        content.Children.Add(Section("Interface language", "Choose a language for this Mac. Automatic follows the macOS system language; no account is required.", new StackPanel
        {
            Spacing = 8.0,
            Children = { _languageComboBox, _languageSaveStatus }
        }));
        content.Children.Add(Section("Account", "Change or sign out of your MyDeskViewer account. Remote access by Machine ID remains available.", new StackPanel
        {
            Spacing = 8.0,
            Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10.0,
                        Children = { _switchAccountButton, _signOutButton }
                    },
                    _accountActionStatus
                }
        }));
        content.Children.Add(Section("Connection and updates", "These preferences are stored on your MyDeskViewer account and follow you between clients.", new StackPanel
        {
            Spacing = 10.0,
            Children =
                {
                    CheckRow(_betaUpdatesCheckBox, "Allow beta updates"),
                    CheckRow(_sessionTimeoutCheckBox, "Disconnect inactive viewer sessions (off = never disconnect)"),
                    sessionTimeoutRow,
                    SettingRow("Default connection quality", _qualityComboBox)
                }
        }));
        // Built here but added after the diagnostics section, so on screen the Clipboard card
        // follows the Mac diagnostics card.
        StackPanel clipboardBody = new StackPanel
        {
            Spacing = 8.0,
            Children =
                {
                    CheckRow(_clipboardSyncCheckBox, "Enable clipboard synchronization"),
                    CheckRow(_clipboardNotifyCheckBox, "Always show Copy notification")
                }
        };
        content.Children.Add(Section("Mac diagnostics and permissions", "These switches are LOCAL to this Mac; no account sync or app restart is needed for Debug. Relay-only is for VMware/NAT diagnostics and affects new sessions.", new StackPanel
        {
            Spacing = 9.0,
            Children = { CheckRow(_debugLoggingCheckBox, "Enable debug logging (live)"), CheckRow(_forceRelayCheckBox, "Force server RELAY (VMware/NAT)"), _permissionsButton, _permissionsStatus }
        }));
        content.Children.Add(Section("Clipboard", "Synchronize text clipboard during remote sessions. Guest sessions always keep text clipboard available.", clipboardBody));
        content.Children.Add(Section("Two-factor authentication (MFA)", "Protect new account sign-ins with an authenticator app or a recovery code.", new StackPanel
        {
            Spacing = 8.0,
            Children = { _mfaStatus, _mfaButton }
        }));
        content.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12.0,
            Margin = new Thickness(0.0, 0.0, 0.0, 8.0),
            Children = { _saveSettingsButton, _saveStatus }
        });
        // Vertical scrolling only; horizontal scrolling is disabled, so content wider than the
        // viewport is not scrollable, and MaxWidth 720 keeps the column from growing past that
        // width.
        _scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = content
        };
        Children.Add(_scrollViewer);
        // Called after every control is in the tree; RefreshAsync calls it again after
        // re-selecting the language.
        MacLocalization.TrackTree(this);
    }

    /// <summary>
    /// Does nothing while another action holds _busy. It first re-syncs the local controls
    /// (language, debug, relay) under their suppression flags and scrolls to the top. It then locks
    /// the account controls and loads settings and 2FA status through one authenticated API object.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_busy)
        {
            return;
        }
        // Setting the flag before assigning SelectedItem, and clearing it right after, keeps this
        // re-sync from saving the language again.
        _languageChanging = true;
        _languageComboBox.SelectedItem = MacLocalization.CurrentOption;
        _languageChanging = false;
        MacLocalization.TrackTree(this);
        _updatingLocalPreferences = true;
        _debugLoggingCheckBox.IsChecked = MacRuntimeDiagnostics.DebugEnabled;
        _forceRelayCheckBox.IsChecked = MacRuntimeDiagnostics.ForceRelayOnly;
        _updatingLocalPreferences = false;
        // Each refresh starts the page scrolled to the top.
        _scrollViewer.Offset = new Vector(0.0, 0.0);
        _busy = true;
        SetEnabled(enabled: false);
        _loadStatus.Text = "Loading settings...";
        _loadStatus.Foreground = Brush("#667085");
        try
        {
            using api accountApi = MacLoginSessionService.CreateAuthenticatedApi();
            EViewApiSettingsDto settings = await accountApi.GetSettingsAsync(_lifetimeToken);
            _betaUpdatesCheckBox.IsChecked = settings.AllowBetaUpdates;
            _sessionTimeoutCheckBox.IsChecked = settings.SessionTimeoutEnabled;
            // The timeout minutes are normalized before selection so the value can match an item
            // in the 1 to 360 list.
            _sessionTimeoutComboBox.SelectedItem = EViewSessionTimeout.Normalize(settings.SessionTimeoutMinutes);
            int quality = EViewDefaultStreamQuality.Normalize(settings.DefaultStreamQualityProfileId);
            // First throws if no option has the normalized id; that exception lands in the general
            // catch below as a load error.
            _qualityComboBox.SelectedItem = _qualityOptions.First(x => x.ProfileId == quality);
            // The clipboard flags are normalized once, and both checkboxes are then derived from
            // the same value.
            int flags = EViewClipboardOptions.Normalize(settings.ClipboardOptions);
            _clipboardSyncCheckBox.IsChecked = EViewClipboardOptions.IsSynchronizationEnabled(flags);
            _clipboardNotifyCheckBox.IsChecked = EViewClipboardOptions.IsAlwaysShowCopyNotificationEnabled(flags);
            // Settings are written to the controls before this second call. If the 2FA request
            // fails, those values stay and the load error is shown.
            EViewApiMfaStatusResponse mfa = await accountApi.GetMfaStatusAsync(_lifetimeToken);
            _mfaEnabled = mfa.Enabled;
            _mfaStatus.Text = mfa.Enabled ? "Enabled." : "Disabled.";
            _mfaStatus.Foreground = Brush(mfa.Enabled ? "#1E7A48" : "#667085");
            _mfaButton.Text = mfa.Enabled ? "Disable 2FA" : "Enable 2FA";
            // An empty text hides the loading message after a full successful load.
            _loadStatus.Text = "";
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _loadStatus.Text = "Could not load settings: " + ex.Message;
            _loadStatus.Foreground = Brush("#B42318");
        }
        finally
        {
            // Runs on success, error and cancellation alike, so the controls are never left
            // locked.
            _busy = false;
            SetEnabled(enabled: true);
        }
    }

    /// <summary>
    /// Shows the permissions button only when needed. The status text is rewritten only when
    /// visibility flips or the text is empty, so a message from a debug or relay toggle or a failed
    /// request stays. Example: two calls in a row with needed true and non-empty text leave the
    /// first detail in place.
    /// </summary>
    internal void SetPermissionsNeeded(bool needed, string detail)
    {
        bool wasVisible = _permissionsButton.IsVisible;
        _permissionsButton.IsVisible = needed;
        if (wasVisible != needed || _permissionsStatus.Text == "")
        {
            _permissionsStatus.Text = needed ? detail : "macOS permissions verified";
        }
    }

    /// <summary>
    /// Locks only its own button and does not use _busy, so it can run alongside a load or save. It
    /// does nothing unless the owner is a MainWindow.
    /// </summary>
    private async Task RequestPermissionsFromSettingsAsync()
    {
        _permissionsButton.SetEnabledState(enabled: false);
        try
        {
            if (_owner is MainWindow mainWindow) await mainWindow.RequestPermissionsAsync();
        }
        catch (Exception ex)
        {
            _permissionsStatus.Text = "Permissions check failed: " + ex.Message;
        }
        finally
        {
            _permissionsButton.SetEnabledState(enabled: true);
        }
    }

    /// <summary>
    /// Runs the owner's switch-account callback under the shared busy guard and reports the outcome
    /// in the account status line.
    /// </summary>
    private async Task SwitchAccountAsync()
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        SetEnabled(enabled: false);
        _accountActionStatus.Text = "Switching account...";
        _accountActionStatus.Foreground = Brush("#667085");
        try
        {
            // Any exception from the callback, except a cancellation of the lifetime token, is
            // shown as a switch-account error.
            await _switchAccountAction();
            _accountActionStatus.Text = "Account action completed.";
            _accountActionStatus.Foreground = Brush("#1E7A48");
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _accountActionStatus.Text = "Switch-account error: " + ex.Message;
            _accountActionStatus.Foreground = Brush("#B42318");
        }
        finally
        {
            _busy = false;
            SetEnabled(enabled: true);
        }
    }

    /// <summary>
    /// Same flow as SwitchAccountAsync, running the sign-out callback instead.
    /// </summary>
    private async Task SignOutAsync()
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        SetEnabled(enabled: false);
        _accountActionStatus.Text = "Signing out...";
        _accountActionStatus.Foreground = Brush("#667085");
        try
        {
            await _signOutAction();
            _accountActionStatus.Text = "Signed out.";
            _accountActionStatus.Foreground = Brush("#1E7A48");
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _accountActionStatus.Text = "Sign-out error: " + ex.Message;
            _accountActionStatus.Foreground = Brush("#B42318");
        }
        finally
        {
            _busy = false;
            SetEnabled(enabled: true);
        }
    }

    /// <summary>
    /// Reads every account-synced control and sends one update. All five Specified flags are true,
    /// so each of these preferences overwrites the server value. Settings are not reloaded
    /// afterwards, so the page shows the values as the user left them.
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        SetEnabled(enabled: false);
        _saveStatus.Text = "Saving...";
        _saveStatus.Foreground = Brush("#667085");
        try
        {
            // With no timeout selected, 20 is sent; otherwise the selection is normalized first.
            int sessionTimeoutMinutes = _sessionTimeoutComboBox.SelectedItem is int minutes ? EViewSessionTimeout.Normalize(minutes) : 20;
            QualityOption? option = _qualityComboBox.SelectedItem as QualityOption;
            // With no quality option selected, profile id 0 is sent, which is the id of the Auto
            // entry built by BuildQualityOptions.
            int profileId = option?.ProfileId ?? 0;
            // Starts from a base value of 1, then sets or clears the synchronization and
            // copy-notification flags from the two checkboxes.
            int clipboardOptions = 1;
            clipboardOptions = EViewClipboardOptions.SetFlag(clipboardOptions, EViewClipboardOptions.Synchronization, _clipboardSyncCheckBox.IsChecked == true);
            clipboardOptions = EViewClipboardOptions.SetFlag(clipboardOptions, EViewClipboardOptions.AlwaysShowCopyNotification, _clipboardNotifyCheckBox.IsChecked == true);
            using api accountApi = MacLoginSessionService.CreateAuthenticatedApi();
            await accountApi.UpdateSettingsAsync(new EViewApiSettingsUpdateRequest
            {
                AllowBetaUpdatesSpecified = true,
                AllowBetaUpdates = _betaUpdatesCheckBox.IsChecked == true,
                SessionTimeoutEnabledSpecified = true,
                SessionTimeoutEnabled = _sessionTimeoutCheckBox.IsChecked == true,
                SessionTimeoutMinutesSpecified = true,
                SessionTimeoutMinutes = sessionTimeoutMinutes,
                DefaultStreamQualityProfileIdSpecified = true,
                DefaultStreamQualityProfileId = profileId,
                ClipboardOptionsSpecified = true,
                ClipboardOptions = clipboardOptions
            }, _lifetimeToken);
            _saveStatus.Text = "Saved.";
            _saveStatus.Foreground = Brush("#1E7A48");
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _saveStatus.Text = "Save error: " + ex.Message;
            _saveStatus.Foreground = Brush("#B42318");
        }
        finally
        {
            _busy = false;
            SetEnabled(enabled: true);
        }
    }

    /// <summary>
    /// Opens the 2FA dialog that matches the last loaded state, then reloads the page so the status
    /// and the button label reflect any change made in the dialog.
    /// </summary>
    private async Task ChangeMfaAsync()
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        SetEnabled(enabled: false);
        try
        {
            if (_mfaEnabled)
            {
                // The settings dialog is used when 2FA is enabled; otherwise the setup flow is
                // shown.
                await new MacMfaSettingsWindow(_lifetimeToken).ShowDialog<bool>(_owner);
            }
            else
            {
                await MacMfaSetupWindow.ShowAsync(_owner, _lifetimeToken);
            }
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // If the RefreshAsync in finally loads successfully, it replaces this error with the
            // Enabled or Disabled status.
            _mfaStatus.Text = "Could not change 2FA settings: " + ex.Message;
            _mfaStatus.Foreground = Brush("#B42318");
        }
        finally
        {
            // _busy must be cleared before RefreshAsync runs, because RefreshAsync returns without
            // loading while _busy is set.
            _busy = false;
            SetEnabled(enabled: true);
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Toggles only the account-synced inputs and the four action buttons. The language combo, the
    /// diagnostic checkboxes and the permissions button stay usable during a load or save.
    /// </summary>
    private void SetEnabled(bool enabled)
    {
        _betaUpdatesCheckBox.IsEnabled = enabled;
        _sessionTimeoutCheckBox.IsEnabled = enabled;
        _sessionTimeoutComboBox.IsEnabled = enabled;
        _qualityComboBox.IsEnabled = enabled;
        _clipboardSyncCheckBox.IsEnabled = enabled;
        _clipboardNotifyCheckBox.IsEnabled = enabled;
        _saveSettingsButton.SetEnabledState(enabled);
        _mfaButton.SetEnabledState(enabled);
        _switchAccountButton.SetEnabledState(enabled);
        _signOutButton.SetEnabledState(enabled);
    }

    private static MacCheckBox PlainCheckBox()
    {
        return new MacCheckBox();
    }

    /// <summary>
    /// Three columns: the checkbox, a 9-pixel gap, then a wrapping label that takes the rest of the
    /// width. enabledText only changes the label colour.
    /// </summary>
    private static Grid CheckRow(MacCheckBox checkBox, string text, bool enabledText = true)
    {
        Grid grid = new Grid();
        grid.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(GridLength.Auto),
            new ColumnDefinition(new GridLength(9.0)),
            new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
        };
        grid.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(checkBox);
        TextBlock textBlock = new TextBlock
        {
            Text = text,
            Foreground = Brush(enabledText ? "#344054" : "#98A2B3"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        // Clicking the label toggles the checkbox when it is enabled, which raises the same
        // IsCheckedChanged handlers as a direct click. Marking the event handled stops it from
        // bubbling further.
        textBlock.PointerPressed += (_, e) =>
        {
            if (checkBox.IsEnabled)
            {
                checkBox.IsChecked = !(checkBox.IsChecked == true);
                e.Handled = true;
            }
        };
        Grid.SetColumn(textBlock, 2);
        grid.Children.Add(textBlock);
        return grid;
    }

    /// <summary>
    /// Wraps a body in a white rounded card, with a bold title and a wrapping grey description
    /// above it.
    /// </summary>
    private static Border Section(string title, string description, Control body)
    {
        return new Border
        {
            Background = Brushes.White,
            BorderBrush = Brush("#E5EAF0"),
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(12.0),
            Padding = new Thickness(20.0),
            Child = new StackPanel
            {
                Spacing = 9.0,
                Children =
                    {
                        new TextBlock
                        {
                            Text = title,
                            FontSize = 16.0,
                            FontWeight = FontWeight.SemiBold,
                            Foreground = Brush("#111827")
                        },
                        new TextBlock
                        {
                            Text = description,
                            FontSize = 12.0,
                            Foreground = Brush("#667085"),
                            TextWrapping = TextWrapping.Wrap
                        },
                        body
                    }
            }
        };
    }

    /// <summary>
    /// The label sits in a fixed 220-pixel column and the control fills the rest, so rows built
    /// here line up.
    /// </summary>
    private static Grid SettingRow(string label, Control control)
    {
        Grid grid = new Grid();
        grid.ColumnDefinitions = new ColumnDefinitions
        {
            new ColumnDefinition(new GridLength(220.0)),
            new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
        };
        grid.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = Brush("#344054"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    /// <summary>
    /// Small grey wrapping text, used for every status line on the page.
    /// </summary>
    private static TextBlock MutedText(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = Brush("#667085"),
            FontSize = 12.0,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Produces 11 entries: Auto with id 0, then P1 to P10, where each entry's id equals its
    /// number. For example, profile id 3 selects the entry shown as P3.
    /// </summary>
    private static List<QualityOption> BuildQualityOptions()
    {
        List<QualityOption> list = new List<QualityOption> { new QualityOption(0, "Auto") };
        for (int i = 1; i <= 10; i++)
        {
            list.Add(new QualityOption(i, $"P{i}"));
        }
        return list;
    }

    /// <summary>
    /// Parses the hex colour string and returns a new brush on every call.
    /// </summary>
    private static IBrush Brush(string color)
    {
        return new SolidColorBrush(Color.Parse(color));
    }

    /// <summary>
    /// Overriding ToString makes the combo box display Name; ProfileId is the value that is saved
    /// and looked up.
    /// </summary>
    private sealed record QualityOption(int ProfileId, string Name)
    {
        public override string ToString()
        {
            return Name;
        }
    }
}
