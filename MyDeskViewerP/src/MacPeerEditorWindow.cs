/*
 * Collects a computer's name, description, machine ID, optional access password and group, and
 * saves them to the account through an authenticated API client. The constructor builds the form
 * and, when editing, prefills it from an existing model and locks the machine ID. After the window
 * opens, it loads the existing group names as a hint and then focuses the name box. SaveAsync
 * validates the input, fills in defaults, ensures the group exists and upserts the peer. It closes
 * with true only when the server returns a positive id. The _saving flag and the disabled save
 * button keep just one save running at a time, and errors are shown in the status line.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using pl.elmetix.eViewCore;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace pl.elmetix.MyDeskViewerP;

internal sealed class MacPeerEditorWindow : Window
{
    /// <summary>
    /// Null when adding a computer. When set, its PeerId and Merge are copied into the upsert
    /// request; without it, both are sent as 0.
    /// </summary>
    private readonly MacPeerEditorModel? _existing;
    private readonly TextBox _nameBox;
    private readonly TextBox _descriptionBox;
    private readonly TextBox _machineIdBox;
    private readonly TextBox _accessPasswordBox;
    private readonly TextBox _groupBox;
    private readonly TextBlock _availableGroupsText;
    private readonly TextBlock _statusText;
    private readonly MacActionButton _saveButton;
    /// <summary>
    /// Blocks SaveAsync from running again while an earlier save is still awaiting the server.
    /// </summary>
    private bool _saving;

    public MacPeerEditorWindow(MacPeerEditorModel? existing)
    {
        _existing = existing;
        var editing = existing != null;

        Title = editing ? "Edit computer" : "Add computer";
        Width = 520;
        Height = 575;
        MinWidth = 520;
        MinHeight = 575;
        MaxWidth = 520;
        MaxHeight = 575;
        CanResize = false;
        RequestedThemeVariant = ThemeVariant.Light;
        Background = Brush("#F6F8FB");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _nameBox = InputBox("Computer name", existing?.OwnName ?? "");
        _descriptionBox = InputBox("Description", existing?.UserMachine ?? "");
        _machineIdBox = InputBox("Machine ID", existing?.MachineId ?? "");
        // When editing, the machine ID cannot be changed, so the value sent back is the one that
        // was loaded.
        _machineIdBox.IsReadOnly = editing;
        _accessPasswordBox = InputBox("Optional access password", existing?.AccessPassword ?? "");
        // A new computer starts in "All", which is the same default SaveAsync applies when the
        // group box is empty.
        _groupBox = InputBox("Group", existing?.GroupName ?? "All");
        _availableGroupsText = new TextBlock
        {
            Text = "Loading groups...",
            Foreground = Brush("#98A2B3"),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        _statusText = new TextBlock
        {
            Foreground = Brush("#667085"),
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 20,
            Margin = new Thickness(0, 2, 0, 0)
        };
        _saveButton = new MacActionButton(editing ? "Save changes" : "Add computer", true, 128, 34, false);
        // SaveAsync catches its own exceptions, so none escape this async void handler.
        _saveButton.Click += async (_, _) => await SaveAsync();
        var cancelButton = SecondaryActionButton("Cancel", 90);
        cancelButton.Click += (_, _) => Close(false);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 4, 0, 0),
            Children =
            {
                cancelButton,
                _saveButton
            }
        };

        var form = new StackPanel
        {
            Spacing = 7,
            Children =
            {
                Heading(editing ? "Edit computer" : "Add computer"),
                Description(editing ? "Change the saved name, group or access password for this computer." : "Save a computer in your account. Machine ID is required; the remaining fields are optional."),
                Label("Name"), _nameBox,
                Label("Description"), _descriptionBox,
                Label("Machine ID"), _machineIdBox,
                Label("Access password"), _accessPasswordBox,
                new TextBlock { Text = "Optional. If used, enter 3 to 128 characters.", Foreground = Brush("#98A2B3"), FontSize = 11 },
                Label("Group"), _groupBox,
                _availableGroupsText,
                _statusText
            }
        };
        // The star row gives the scrollable form all the height left over after the Auto button
        // row, so the buttons stay in view however tall the form gets.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            RowSpacing = 12
        };
        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = form
        };
        Grid.SetRow(scrollViewer, 0);
        root.Children.Add(scrollViewer);
        Grid.SetRow(buttons, 1);
        root.Children.Add(buttons);
        Content = new Border
        {
            Margin = new Thickness(16),
            Background = Brushes.White,
            BorderBrush = Brush("#E5EAF0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20, 18),
            Child = root
        };

        MacLocalization.TrackTree(this);
        // Groups load after the window is shown, so "Loading groups..." appears first. The name
        // box gets focus only after the load finishes or fails.
        Opened += async (_, _) =>
        {
            await LoadGroupsAsync();
            _nameBox.Focus();
        };
    }

    /// <summary>
    /// Keeps groups with a positive id and a non-blank name, trims them, removes case-insensitive
    /// duplicates (the first one wins) and sorts "All" first, then the rest alphabetically. For
    /// example, "beta", " All ", "Beta", "alpha" becomes "All, alpha, beta".
    /// </summary>
    private async Task LoadGroupsAsync()
    {
        try
        {
            using var apiClient = MacLoginSessionService.CreateAuthenticatedApi();
            var bootstrap = await apiClient.GetBootstrapAsync();
            var groups = bootstrap.Groups
                .Where(x => x.Id > 0 && !string.IsNullOrWhiteSpace(x.Name))
                .Select(x => x.Name.Trim())
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(x => string.Equals(x, "All", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // "All" is added at the front when the server has no such group, so the hint always
            // includes it.
            if (!groups.Any(x => string.Equals(x, "All", StringComparison.OrdinalIgnoreCase)))
            {
                groups.Insert(0, "All");
            }

            _availableGroupsText.Text = $"Existing groups: {string.Join(", ", groups)}";
        }
        catch (Exception ex)
        {
            // A failure here is not fatal: any group name the user types still reaches
            // EnsureGroupAsync when saving.
            _availableGroupsText.Text = "Could not load existing groups. You can still type a group name. " + ex.Message;
        }
    }

    private async Task SaveAsync()
    {
        if (_saving) return;
        var machineId = _machineIdBox.Text?.Trim() ?? "";
        var description = _descriptionBox.Text?.Trim() ?? "";
        var ownName = _nameBox.Text?.Trim() ?? "";
        var accessPassword = _accessPasswordBox.Text?.Trim() ?? "";
        var groupName = _groupBox.Text?.Trim() ?? "";
        // The machine ID is checked first, then the password. The first failure shows its error,
        // focuses the field and stops the save.
        if (machineId.Length == 0)
        {
            SetError("Machine ID is required.");
            _machineIdBox.Focus();
            return;
        }

        // An empty password is allowed. Otherwise, its trimmed length must be between 3 and 128:
        // "ab" is rejected and "abc" is accepted.
        if (accessPassword.Length > 0 && (accessPassword.Length < 3 || accessPassword.Length > 128))
        {
            SetError("Access password must contain 3 to 128 characters.");
            _accessPasswordBox.Focus();
            return;
        }

        // The name falls back to the description, then to the machine ID. For example, a blank
        // name and description with machine ID "123" save the name "123". The description itself
        // may be sent empty.
        if (ownName.Length == 0) ownName = description.Length > 0 ? description : machineId;
        if (groupName.Length == 0) groupName = "All";

        // The flag is set before the first await, so a second click during the save returns at the
        // guard.
        _saving = true;
        _saveButton.SetEnabledState(false);
        // This resets the colour that SetError may have turned red in an earlier attempt.
        _statusText.Foreground = Brush("#667085");
        _statusText.Text = "Saving...";
        try
        {
            using var apiClient = MacLoginSessionService.CreateAuthenticatedApi();
            // The group is resolved first, and the request uses the id and name returned by the
            // server rather than the typed text.
            var group = await apiClient.EnsureGroupAsync(groupName);
            var saved = await apiClient.UpsertPeerAsync(new EViewApiPeerUpsertRequest
            {
                PeerId = _existing?.PeerId ?? 0,
                MachineId = machineId,
                UserMachine = description,
                OwnName = ownName,
                GroupId = group.Id,
                GroupName = group.Name,
                Merge = _existing?.Merge ?? 0,
                AccessPassword = accessPassword
            });
            // A non-positive id is turned into an exception so it reaches the catch block below.
            // The window then stays open and shows the message.
            if (saved.Id <= 0)
            {
                throw new InvalidOperationException("The server did not return a saved computer.");
            }

            Close(true);
        }
        catch (Exception ex)
        {
            SetError("Save error: " + ex.Message);
        }
        finally
        {
            // This runs after a successful Close(true) as well as after an error.
            _saving = false;
            _saveButton.SetEnabledState(true);
        }
    }

    /// <summary>
    /// Shows the message in red. Only SaveAsync switches the colour back to grey, when a new
    /// attempt begins.
    /// </summary>
    private void SetError(string text)
    {
        _statusText.Text = text;
        _statusText.Foreground = Brush("#B42318");
    }

    /// <summary>
    /// The watermark text is shown only while the box is empty.
    /// </summary>
    private static TextBox InputBox(string watermark, string text) => new()
    {
        Height = 34,
        Text = text,
        Watermark = watermark,
        Padding = new Thickness(9, 5),
        Background = Brushes.White,
        Foreground = Brush("#111827"),
        CaretBrush = Brush("#111827"),
        SelectionBrush = Brush("#DCEBFF"),
        SelectionForegroundBrush = Brush("#111827"),
        BorderBrush = Brush("#D9E1EA"),
        BorderThickness = new Thickness(1)
    };

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        Foreground = Brush("#344054"),
        FontWeight = FontWeight.SemiBold,
        FontSize = 12,
        Margin = new Thickness(0, 1, 0, 0)
    };

    private static TextBlock Heading(string text) => new()
    {
        Text = text,
        Foreground = Brush("#111827"),
        FontSize = 22,
        FontWeight = FontWeight.SemiBold
    };

    private static TextBlock Description(string text) => new()
    {
        Text = text,
        Foreground = Brush("#667085"),
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 2)
    };

    private static MacActionButton SecondaryActionButton(string text, double width) =>
        new(text, false, width, 34, false);

    private static IBrush Brush(string color) => new SolidColorBrush(Color.Parse(color));
}
