/*
 * Arranges two elements in a Grid, either side by side or stacked. The constructor adds both
 * children and applies the side-by-side layout. After that, either SizeChanged (the default) or
 * MeasureOverride (when wholeRight) decides whether to stack and calls Lay. Lay rebuilds the
 * definitions only when that decision changes. The left element is never repositioned, so it stays
 * in row 0, column 0; only the right element moves.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace NasSync.App.Pages;

/// <summary>
/// Two-column dashboard layout: a fixed-width left column beside a star-width
/// right column that takes the rest of the width.
///
/// Below <see cref="_narrowBelow"/> the two stack instead: left on top, right below.
/// Narrowing is driven by <c>SizeChanged</c>.
/// </summary>
internal sealed class DashSplit : Grid
{
    private readonly FrameworkElement _right;
    private readonly double _leftWidth;
    private readonly double _narrowBelow;
    private readonly bool _wholeRight;
    /// <summary>
    /// Nullable so the first Lay call always applies, since null equals neither true nor false.
    /// </summary>
    private bool? _narrow;

    public DashSplit(
        FrameworkElement left,
        FrameworkElement right,
        double leftWidth = 360,
        double narrowBelow = 800,
        bool wholeRight = false)
    {
        _right = right;
        _leftWidth = leftWidth;
        _narrowBelow = narrowBelow;
        _wholeRight = wholeRight;
        ColumnSpacing = 28;
        RowSpacing = 16;
        Children.Add(left);
        Children.Add(right);
        if (!wholeRight)
            SizeChanged += (_, e) => Lay(e.NewSize.Width < narrowBelow, leftWidth);
        // Starts side by side, so the grid has its definitions before the first size event.
        Lay(false, leftWidth);
    }

    /// <summary>
    /// When <c>wholeRight</c>, measure the right element first against an unbounded size
    /// so narrowing is decided by its own desired width (at least 380) plus the left
    /// column and the spacing, and not only by the fixed breakpoint.
    /// </summary>
    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
    {
        // An unbounded width gives nothing to compare against, so the current layout is kept.
        if (_wholeRight && !double.IsInfinity(available.Width))
        {
            _right.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            var rightDesired = System.Math.Max(380, _right.DesiredSize.Width);
            // With defaults and a right element wanting 500: 360 + 28 + 500 = 888, so widths below
            // 888 stack. A right element wanting 300 is raised to 380, giving 768, and the 800
            // breakpoint governs.
            var requiredWidth = _leftWidth + ColumnSpacing + rightDesired;
            Lay(available.Width < System.Math.Max(_narrowBelow, requiredWidth), _leftWidth);
        }

        return base.MeasureOverride(available);
    }

    private void Lay(bool narrow, double leftWidth)
    {
        // Skips the rebuild on every resize that keeps the same mode.
        if (_narrow == narrow) return;
        _narrow = narrow;
        ColumnDefinitions.Clear();
        RowDefinitions.Clear();
        if (narrow)
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Right goes below left in the single star column; both rows size to content.
            SetColumn(_right, 0);
            SetRow(_right, 1);
        }
        else
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(leftWidth) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            SetColumn(_right, 1);
            SetRow(_right, 0);
        }
    }
}
