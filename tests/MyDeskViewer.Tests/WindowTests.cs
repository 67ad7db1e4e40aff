/*
 * Headless Avalonia tests of smaller windows and controls. They cover the peer editor adding and
 * editing a computer, its input checks, and whether its Polish button text fits. They also cover
 * the confirm dialog's result and the custom checkbox's rules for events and input. Editor tests
 * sign in a new account first and check the results through the peers and groups in the account
 * API's bootstrap.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using pl.elmetix.MyDeskViewerP;
using static MyDeskViewer.Tests.TestEnvironment;

namespace MyDeskViewer.Tests;

public class WindowTests
{
    [AvaloniaFact]
    public async Task PeerEditorAddsAComputerThenEditsItUnderTheSameIds()
    {
        await SignInNewAccountAsync();
        var add = new MacPeerEditorWindow(null);
        add.Show();
        // The groups hint shows the editor has loaded the account's groups, with only "All" there.
        await WaitFor(() => Shows(add, "Existing groups: All"), "the groups hint");
        Box(add, "Machine ID").Text = "555111222";
        // With the group left empty and no computer name, the next assertions expect the group
        // "All" and the machine ID used as the name.
        Box(add, "Group").Text = "";
        await SaveAndWaitForClose(add, "Add computer");

        using var accountApi = MacLoginSessionService.CreateAuthenticatedApi();
        var added = Assert.Single((await accountApi.GetBootstrapAsync()).Peers);
        Assert.Equal(("555111222", "555111222", "All"), (added.MachineId, added.OwnName, added.GroupName));

        // The existing peer's fields are passed in, including its Id, so saving updates that peer
        // rather than adding a new one.
        var edit = new MacPeerEditorWindow(new MacPeerEditorModel(added.Id, added.MachineId, added.UserMachine, added.OwnName, added.GroupName, added.Merge, added.AccessPassword));
        edit.Show();
        // The machine ID cannot be changed while editing.
        Assert.True(Box(edit, "Machine ID").IsReadOnly);
        Box(edit, "Computer name").Text = "Office";
        Box(edit, "Group").Text = "Work";
        await SaveAndWaitForClose(edit, "Save changes");

        var bootstrap = await accountApi.GetBootstrapAsync();
        var edited = Assert.Single(bootstrap.Peers);
        // The Id is unchanged, and the new group "Work" exists on the server with an Id matching
        // the peer's GroupId.
        Assert.Equal((added.Id, "555111222", "Office", "Work"), (edited.Id, edited.MachineId, edited.OwnName, edited.GroupName));
        Assert.Contains(bootstrap.Groups, x => x.Name == "Work" && x.Id == edited.GroupId);
    }

    [AvaloniaFact]
    public async Task PeerEditorRefusesAnEmptyMachineIdAndAShortPassword()
    {
        await SignInNewAccountAsync();
        var window = new MacPeerEditorWindow(null);
        window.Show();
        Box(window, "Computer name").Text = "Laptop";
        // The message is checked with no wait, so the check runs before any request to the server.
        Click(Button(window, "Add computer"));
        Assert.True(Shows(window, "Machine ID is required."));
        Box(window, "Machine ID").Text = "555111333";
        Box(window, "Optional access password").Text = "ab";
        Click(Button(window, "Add computer"));
        // "ab" is two characters, under the three-character minimum named in the message.
        Assert.True(Shows(window, "Access password must contain 3 to 128 characters."));
        // A refused save keeps the window open and adds no peer.
        Assert.True(window.IsVisible);
        using var accountApi = MacLoginSessionService.CreateAuthenticatedApi();
        Assert.Empty((await accountApi.GetBootstrapAsync()).Peers);
    }

    [AvaloniaFact]
    public void PeerEditorButtonShowsItsWholePolishText()
    {
        // The out value is not needed. English is restored in finally so that later tests still
        // find their English labels.
        MacLocalization.SetLanguage("pl", out _);
        try
        {
            var window = new MacPeerEditorWindow(null);
            window.Show();
            var label = Button(window, "Dodaj komputer").GetVisualDescendants().OfType<TextBlock>().Single();
            // The width the label got in layout is compared with the width it wants given
            // unlimited space. A smaller layout width would mean the text is cut off.
            var shown = label.Bounds.Width;
            label.Measure(Size.Infinity);
            Assert.True(label.DesiredSize.Width <= shown, $"{label.DesiredSize.Width} > {shown}");
        }
        finally
        {
            MacLocalization.SetLanguage("en", out _);
        }
    }

    [AvaloniaFact]
    public async Task ConfirmWindowIsTrueOnlyForItsConfirmButton()
    {
        var owner = new Window();
        owner.Show();
        // Three ways to end the dialog: only the confirm button named by the last argument gives
        // true, while Cancel and closing the window give false.
        foreach (var (action, expected) in new (Action<Window>, bool)[]
                 {
                     (dialog => Click(Button(dialog, "Remove")), true),
                     (dialog => Click(Button(dialog, "Cancel")), false),
                     (dialog => dialog.Close(), false)
                 })
        {
            // The task is awaited only after the action on the dialog, which is found as the
            // owner's last owned window.
            var result = MacConfirmWindow.ShowAsync(owner, "Remove computer", "Remove it?", "Remove");
            action(Dialog(owner));
            Assert.Equal(expected, await result);
        }
    }

    [AvaloniaFact]
    public void CheckBoxChangesOnlyOnARealChangeAndIgnoresInputWhileDisabled()
    {
        var checkBox = new MacCheckBox();
        var window = new Window { Content = checkBox, Width = 100, Height = 100 };
        window.Show();
        var changes = 0;
        checkBox.IsCheckedChanged += (_, _) => changes++;
        // Setting the value the checkbox already has raises no IsCheckedChanged event.
        checkBox.IsChecked = false;
        Assert.Equal(0, changes);

        // The click lands at (9, 9) inside the checkbox, translated to window coordinates. A left
        // press toggles it to true and raises one change.
        window.MouseDown(checkBox.TranslatePoint(new Point(9, 9), window)!.Value, MouseButton.Left);
        Assert.Equal((true, 1), (checkBox.IsChecked, changes));
        checkBox.Focus();
        // Space toggles the focused checkbox back to false.
        window.KeyPress(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
        Assert.Equal((false, 2), (checkBox.IsChecked, changes));

        checkBox.IsEnabled = false;
        // While the checkbox is disabled, neither Enter nor a click changes its value or raises
        // the event.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "");
        window.MouseDown(checkBox.TranslatePoint(new Point(9, 9), window)!.Value, MouseButton.Left);
        Assert.Equal((false, 2), (checkBox.IsChecked, changes));
    }

    private static async Task SaveAndWaitForClose(Window window, string saveText)
    {
        var closed = false;
        // Closed is subscribed before the click so that a save which closes the window at once is
        // not missed.
        window.Closed += (_, _) => closed = true;
        Click(Button(window, saveText));
        await WaitFor(() => closed, "the editor to save and close");
    }
}
