/*
 * Provides two WPF layout helpers for a preview area: a decorator that hands its width to one
 * child but reports zero height to its parent, so tall content scrolls inside rather than growing
 * the layout, and a multi-value converter that turns an available height minus a margin into a max
 * height.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ObneTec.Client.Views;

public sealed class HeightNeutralHost : Decorator
{
    protected override Size MeasureOverride(Size availableSize)
    {
        if (Child == null)
        {
            return new Size(0, 0);
        }

        // Infinite height lets the child report its full natural height without being clamped.
        Child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        // Do not expose the child's desired height to the outer Grid/Border.
        // ScrollViewer editors must be scrolled internally; the parent only controls width.
        return new Size(double.IsInfinity(availableSize.Width) ? Child.DesiredSize.Width : availableSize.Width, 0);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The child gets whatever height the parent assigns, not its desired height.
        Child?.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
        return finalSize;
    }
}

public sealed class PreviewMaxHeightConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        var availableHeight = values is { Length: > 0 } && values[0] is double height && double.IsFinite(height)
            ? height
            : 0;
        var margin = values is { Length: > 1 } && values[1] is Thickness thickness
            ? thickness
            : default;

        // A missing, non-double or non-finite first value becomes 0, so the target property keeps
        // its current value.
        if (availableHeight <= 0)
        {
            return Binding.DoNothing;
        }

        // Example: height 300 with margin top 10 and bottom 20 gives 270; height 50 with the same
        // margin gives 40.
        return Math.Max(40, availableHeight - margin.Top - margin.Bottom);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
