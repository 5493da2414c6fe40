/*
 * Lays out two pieces on one line: the first at the left, the second at the right end. When the
 * line is too narrow for both, the second goes under the first, at the left. MeasureOverride
 * makes the choice and stores it in _beside, and ArrangeOverride then follows it, so arranging
 * relies on a measure pass having run first.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace NasSync.App.Pages;

/// <summary>
/// A name and what it is doing on one line, as on the Overview cards' rows: the name at the left
/// and its state at the right, or the state under the name when they don't both fit.
/// </summary>
internal sealed class SplitLine : Panel
{
    private const double Gap = 10;
    private const double UnderGap = 2;

    private bool _beside = true;

    /// <summary>
    /// Both pieces become this panel's children, so they must not already have a parent.
    /// </summary>
    public SplitLine(FrameworkElement first, FrameworkElement second)
    {
        Children.Add(first);
        Children.Add(second);
    }

    protected override Size MeasureOverride(Size available)
    {
        UIElement first = Children[0], second = Children[1];
        var free = new Size(double.PositiveInfinity, double.PositiveInfinity);
        first.Measure(free);
        second.Measure(free);
        double both = first.DesiredSize.Width + Gap + second.DesiredSize.Width;
        // Unlimited width always counts as room. A name 180 wide and a state 120 wide share a line
        // of 310 or more; at 300 the state goes under.
        _beside = double.IsInfinity(available.Width) || both <= available.Width;
        if (_beside)
            return new Size(double.IsInfinity(available.Width) ? both : available.Width,
                Math.Max(first.DesiredSize.Height, second.DesiredSize.Height));
        // Under each other each piece gets the whole width, so a long name can wrap.
        var line = new Size(available.Width, double.PositiveInfinity);
        first.Measure(line);
        second.Measure(line);
        return new Size(available.Width, first.DesiredSize.Height + UnderGap + second.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        UIElement first = Children[0], second = Children[1];
        if (_beside)
        {
            double height = final.Height;
            double right = second.DesiredSize.Width;
            // The state keeps its own width at the right end; the name has the rest, both centred
            // on the line.
            first.Arrange(new Rect(0, (height - first.DesiredSize.Height) / 2,
                Math.Max(0, final.Width - right - Gap), first.DesiredSize.Height));
            second.Arrange(new Rect(Math.Max(0, final.Width - right), (height - second.DesiredSize.Height) / 2,
                right, second.DesiredSize.Height));
        }
        else
        {
            first.Arrange(new Rect(0, 0, final.Width, first.DesiredSize.Height));
            second.Arrange(new Rect(0, first.DesiredSize.Height + UnderGap, final.Width, second.DesiredSize.Height));
        }
        return final;
    }
}
