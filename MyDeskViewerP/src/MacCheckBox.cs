/*
 * A square checkbox built from a bordered box whose inner square acts as the check mark. A click,
 * Space or Enter flips the state through the IsChecked setter. The setter always repaints, but
 * raises IsCheckedChanged only when the value really changes. Hover, leaving and IsEnabled changes
 * repaint through UpdateVisual, which picks colors by disabled first, then checked, then hover.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace pl.elmetix.MyDeskViewerP;

internal sealed class MacCheckBox : Border
{
    private readonly Border _mark;
    private bool _isChecked;
    private bool _pointerOver;

    public event EventHandler? IsCheckedChanged;

    public bool? IsChecked
    {
        get => _isChecked;
        set
        {
            // Null is stored as unchecked, so the getter never returns null.
            var next = value ?? false;
            // Setting the current value again repaints but raises no event.
            if (_isChecked == next)
            {
                UpdateVisual();
                return;
            }

            _isChecked = next;
            UpdateVisual();
            IsCheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public MacCheckBox()
    {
        Width = 19;
        Height = 19;
        MinWidth = 19;
        MinHeight = 19;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        CornerRadius = new CornerRadius(4);
        BorderThickness = new Thickness(1.5);
        // With the 1.5 border on each side, the inner mark is 19 - 3 - 8 = 8 pixels square.
        Padding = new Thickness(4);
        Focusable = true;

        _mark = new Border
        {
            CornerRadius = new CornerRadius(1.5),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        Child = _mark;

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

        PointerPressed += (_, e) =>
        {
            if (!IsEnabled) return;
            IsChecked = !_isChecked;
            // Marking the press handled stops it bubbling to parent controls.
            e.Handled = true;
        };

        KeyDown += (_, e) =>
        {
            if (!IsEnabled) return;
            if (e.Key is Key.Space or Key.Enter)
            {
                IsChecked = !_isChecked;
                e.Handled = true;
            }
        };

        // Repaints on IsEnabled changes, since the disabled look is drawn here and not by a style.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsEnabledProperty)
                UpdateVisual();
        };

        UpdateVisual();
    }

    private void UpdateVisual()
    {
        // The disabled look takes precedence over checked and hover, and its reduced opacity is
        // reset to 1 below.
        if (!IsEnabled)
        {
            Background = Brush("#F2F4F7");
            BorderBrush = Brush("#D0D5DD");
            _mark.Background = _isChecked ? Brush("#98A2B3") : Brushes.Transparent;
            Opacity = 0.78;
            return;
        }

        Opacity = 1;
        if (_isChecked)
        {
            Background = Brush("#1FA64A");
            // Hover only darkens the border; the fill stays the same.
            BorderBrush = Brush(_pointerOver ? "#178A3C" : "#1FA64A");
            _mark.Background = Brushes.White;
            return;
        }

        Background = Brushes.White;
        BorderBrush = Brush(_pointerOver ? "#98A2B3" : "#C9D2DE");
        _mark.Background = Brushes.Transparent;
    }

    private static IBrush Brush(string color) =>
        new SolidColorBrush(Color.Parse(color));
}
