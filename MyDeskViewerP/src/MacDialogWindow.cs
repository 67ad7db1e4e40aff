/*
 * Supplies the shared frame for fixed-size, light-themed dialogs. A subclass passes its title and
 * size to the base constructor, then calls SetBody with its fields and buttons to build the card.
 * It reports progress or errors with SetStatus, on the status line that sits between the fields
 * and the footer. InputBox, Description and Brush give subclasses controls and colours that match
 * the card.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace pl.elmetix.MyDeskViewerP;

/// <summary>
/// The fixed-size frame of the sign-in and 2FA dialogs: a white card with a heading, the fields, a
/// status line and the buttons at its foot.
/// </summary>
internal abstract class MacDialogWindow : Window
{
    protected MacDialogWindow(string title, double width, double height)
    {
        Title = title;
        Width = width;
        Height = height;
        CanResize = false;
        RequestedThemeVariant = ThemeVariant.Light;
        Background = Brush("#F6F8FB");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The status block is created here, so SetStatus works before or after SetBody. MinHeight
        // reserves one line, so a message that appears later does not push the footer down.
        StatusText = new TextBlock { Foreground = Brush("#667085"), TextWrapping = TextWrapping.Wrap, MinHeight = 20 };
    }

    protected TextBlock StatusText { get; }

    /// <summary>
    /// Each call replaces the window content with a new card. The buttons go into a right-aligned
    /// row in the order passed, so a caller that passes Cancel first puts its primary button
    /// rightmost.
    /// </summary>
    protected void SetBody(string heading, string description, Control[] fields, params MacActionButton[] buttons)
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(new TextBlock { Text = heading, FontSize = 20, FontWeight = FontWeight.SemiBold, Foreground = Brush("#111827") });
        body.Children.Add(Description(description));
        body.Children.AddRange(fields);
        body.Children.Add(StatusText);
        var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        footer.Children.AddRange(buttons);
        body.Children.Add(footer);
        Content = new Border
        {
            Margin = new Thickness(16),
            Padding = new Thickness(22, 18),
            Background = Brushes.White,
            BorderBrush = Brush("#E5EAF0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Child = body
        };
    }

    /// <summary>
    /// When error is true the text takes the error colour; when false it goes back to the muted
    /// colour the constructor gave it.
    /// </summary>
    protected void SetStatus(string text, bool error)
    {
        StatusText.Text = text;
        StatusText.Foreground = Brush(error ? "#B42318" : "#667085");
    }

    protected static TextBox InputBox(string watermark) => new()
    {
        Height = 34,
        Watermark = watermark,
        Padding = new Thickness(9, 5),
        Background = Brushes.White,
        Foreground = Brush("#111827"),
        BorderBrush = Brush("#D9E1EA")
    };

    protected static TextBlock Description(string text) =>
        new() { Text = text, Foreground = Brush("#667085"), FontSize = 12, TextWrapping = TextWrapping.Wrap };

    protected static IBrush Brush(string color) => new SolidColorBrush(Color.Parse(color));
}
