/*
 * Lays out its children in lines, left to right, starting a new line when the next child no longer
 * fits: buttons and pills that wrap instead of running off a narrow card. Between is the gap
 * beside each child and Below the gap between lines; Right puts each line against the right edge.
 * MeasureOverride breaks the children into lines and stores them, and ArrangeOverride places
 * them, so arranging relies on a measure pass having run first.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace NasSync.App.Pages;

/// <summary>
/// A row of buttons or pills that wraps onto more lines when there isn't room for all of them.
/// Collapsed children take no room.
/// </summary>
internal sealed class TagRow : Panel
{
    private readonly List<List<UIElement>> _lines = [];

    /// <summary>The gap between two children on a line.</summary>
    public int Between { get; set; }

    /// <summary>The gap between two lines.</summary>
    public int Below { get; set; }

    /// <summary>True to put each line against the right edge instead of the left.</summary>
    public bool Right { get; set; }

    protected override Size MeasureOverride(Size available)
    {
        _lines.Clear();
        double widest = 0, height = 0, x = 0, tallest = 0;
        List<UIElement>? line = null;
        foreach (var child in Children)
        {
            child.Measure(new Size(available.Width, double.PositiveInfinity));
            if (child.Visibility == Visibility.Collapsed) continue;
            var size = child.DesiredSize;
            // A child that would run past the right edge starts the next line; the first child of
            // a line always stays on it, however wide.
            if (line == null || x + Between + size.Width > available.Width)
            {
                if (line != null)
                {
                    widest = Math.Max(widest, x);
                    height += tallest + Below;
                }
                line = [];
                _lines.Add(line);
                x = size.Width;
                tallest = size.Height;
            }
            else
            {
                x += Between + size.Width;
                tallest = Math.Max(tallest, size.Height);
            }
            line.Add(child);
        }
        if (line == null) return default;
        widest = Math.Max(widest, x);
        height += tallest;
        // With Right, the row fills the width it is given, so its lines can reach the right edge.
        return new Size(Right && !double.IsInfinity(available.Width) ? available.Width : widest, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double y = 0;
        foreach (var line in _lines)
        {
            double tallest = line.Max(c => c.DesiredSize.Height);
            double used = line.Sum(c => c.DesiredSize.Width) + Between * (line.Count - 1);
            double x = Right ? Math.Max(0, final.Width - used) : 0;
            foreach (var child in line)
            {
                var size = child.DesiredSize;
                // Each child is centred on its line.
                child.Arrange(new Rect(x, y + (tallest - size.Height) / 2, size.Width, size.Height));
                x += size.Width + Between;
            }
            y += tallest + Below;
        }
        // Collapsed children are arranged to nothing.
        foreach (var child in Children)
            if (child.Visibility == Visibility.Collapsed) child.Arrange(default);
        return final;
    }
}
