/*
 * Shows a fixed-size modal dialog over an owner window and turns the user's choice into a bool.
 * ShowAsync builds the window through the private constructor, which lays out the title, a wrapped
 * message and a Cancel/confirm button row. Each button closes the dialog with its own result. The
 * caller awaits ShowDialog, and any outcome other than an explicit true counts as false, including
 * closing the window without pressing a button.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace pl.elmetix.MyDeskViewerP;

internal sealed class MacConfirmWindow : Window
{
    private MacConfirmWindow(string title, string message, string confirmText)
    {
        Title = title;
        // Setting the minimum and maximum sizes to the same values, with CanResize off, pins the
        // window at 430x220.
        Width = 430;
        Height = 220;
        MinWidth = 430;
        MinHeight = 220;
        MaxWidth = 430;
        MaxHeight = 220;
        CanResize = false;
        Background = Brush("#F6F8FB");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var confirm = new MacActionButton(confirmText, true, 100, 34, false);
        // The value given to Close is what ShowDialog<bool?> hands back to ShowAsync.
        confirm.Click += (_, _) => Close(true);
        var cancel = SecondaryActionButton("Cancel", 90);
        cancel.Click += (_, _) => Close(false);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children =
            {
                cancel,
                confirm
            }
        };

        var root = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = title,
                    FontSize = 22,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brush("#111827")
                },
                new TextBlock
                {
                    Text = message,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brush("#667085")
                },
                buttons
            }
        };

        Content = new Border
        {
            Margin = new Thickness(18),
            Padding = new Thickness(22),
            Background = Brushes.White,
            BorderBrush = Brush("#E5EAF0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Child = root
        };
    }

    public static async Task<bool> ShowAsync(Window owner, string title, string message, string confirmText)
    {
        var window = new MacConfirmWindow(title, message, confirmText);
        // Closing the window without a button yields a null bool?, which is not equal to true, so
        // the method returns false.
        return await window.ShowDialog<bool?>(owner) == true;
    }

    private static MacActionButton SecondaryActionButton(string text, double width) =>
        new(text, false, width, 34, false);

    /// <summary>
    /// Color.Parse throws on a malformed string, and every caller here passes a literal hex colour.
    /// Each call creates a new brush.
    /// </summary>
    private static IBrush Brush(string color) => new SolidColorBrush(Color.Parse(color));
}
