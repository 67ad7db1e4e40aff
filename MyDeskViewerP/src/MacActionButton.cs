using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;

namespace pl.elmetix.MyDeskViewerP;

/// <summary>
/// Flat push button: primary green, secondary white. Drawn by its own template, so the theme's
/// hover and pressed colours do not replace these.
/// </summary>
internal sealed class MacActionButton : Button
{
    private readonly bool _primary;
    private bool _pointerOver;

    /// <summary>
    /// The width is a minimum, so a longer or translated text still fits. With alignLeft the button
    /// keeps its own width at the left of a vertical panel; the dialogs' footer rows pass false, as
    /// a horizontal row already gives each button its own width.
    /// </summary>
    public MacActionButton(string text, bool primary, double width, double height, bool alignLeft = true)
    {
        _primary = primary;
        Content = text;
        MinWidth = width;
        Height = height;
        if (alignLeft) HorizontalAlignment = HorizontalAlignment.Left;
        Padding = new Thickness(8, 0);
        FontWeight = FontWeight.SemiBold;
        Template = new FuncControlTemplate<MacActionButton>((button, _) => new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            [!ContentPresenter.ContentProperty] = button[!ContentProperty],
            [!ContentPresenter.BackgroundProperty] = button[!BackgroundProperty],
            [!ContentPresenter.BorderBrushProperty] = button[!BorderBrushProperty],
            [!ContentPresenter.PaddingProperty] = button[!PaddingProperty],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        });

        PointerEntered += (_, _) =>
        {
            _pointerOver = true;
            UpdateVisual();
        };
        PointerExited += (_, _) =>
        {
            _pointerOver = false;
            UpdateVisual();
        };
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsEnabledProperty) UpdateVisual();
        };
        UpdateVisual();
    }

    public string Text
    {
        get => Content as string ?? "";
        set => Content = value;
    }

    /// <summary>The colours follow through the IsEnabled change handler.</summary>
    public void SetEnabledState(bool enabled) => IsEnabled = enabled;

    private void UpdateVisual()
    {
        // Disabled keeps the normal colours, faded; the hover colour shows only while enabled.
        var hover = _pointerOver && IsEnabled;
        Opacity = IsEnabled ? 1 : 0.55;
        Background = Brush(_primary ? hover ? "#178A3C" : "#1FA64A" : hover ? "#F2F4F7" : "#FFFFFF");
        BorderBrush = Brush(_primary ? hover ? "#178A3C" : "#1FA64A" : "#D0D5DD");
        Foreground = _primary ? Brushes.White : Brush("#344054");
    }

    private static IBrush Brush(string color) => new SolidColorBrush(Color.Parse(color));
}
