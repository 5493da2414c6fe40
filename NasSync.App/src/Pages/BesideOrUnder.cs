/*
 * Lays out two children, with the first beside the second when there's room and above it, centred,
 * when there isn't. MeasureOverride makes the choice and stores it in _beside, and ArrangeOverride
 * then follows it, so arranging relies on a measure pass having run first.
 */
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using U = Microsoft.UI.Xaml;

namespace NasSync.App.Pages;

/// <summary>
/// A control and the chart it's about standing next to each other, with the control on
/// top, centred, once there isn't room for both side by side.
/// </summary>
internal sealed class BesideOrUnder : Panel
{
    /// <summary>
    /// Side by side needs the width left for the second child, after the first child and the gap,
    /// to be at least ListLeast and at least its widest button.
    /// </summary>
    private const double ListLeast = 230;
    private const double Gap = 18;
    private const double UnderGap = 14;

    private bool _beside = true;

    protected override Size MeasureOverride(Size available)
    {
        // With fewer than two children nothing is measured and the panel asks for no space.
        if (Children.Count < 2) return default;
        U.UIElement first = Children[0], chart = Children[1];
        first.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        double firstWidth = first.DesiredSize.Width;
        // Unlimited width always counts as room. With 600 available and a first child 200 wide,
        // 600 - 200 - 18 = 382 fits; at 440 only 222 is left, under 230, so the second child goes
        // underneath.
        _beside = double.IsInfinity(available.Width)
            || available.Width - firstWidth - Gap >= Math.Max(ListLeast, Widest(chart));
        if (_beside)
        {
            double left = double.IsInfinity(available.Width)
                ? double.PositiveInfinity : available.Width - firstWidth - Gap;
            chart.Measure(new(left, double.PositiveInfinity));
            return new(double.IsInfinity(available.Width)
                ? firstWidth + Gap + chart.DesiredSize.Width : available.Width,
                Math.Max(first.DesiredSize.Height, chart.DesiredSize.Height));
        }
        chart.Measure(new(available.Width, double.PositiveInfinity));
        return new(available.Width, first.DesiredSize.Height + UnderGap + chart.DesiredSize.Height);
    }

    /// <summary>
    /// The width of the widest button in a panel, each measured against unlimited width, so
    /// the choice of sitting beside the chart is made on the longest label.
    /// </summary>
    internal static double Widest(U.UIElement list)
    {
        // Only a panel's direct Button children count, and anything else gives 0, which leaves
        // ListLeast to decide.
        double widest = 0;
        if (list is Panel panel)
            foreach (U.Controls.Button button in panel.Children.OfType<U.Controls.Button>())
            {
                button.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
                widest = Math.Max(widest, button.DesiredSize.Width);
            }
        return widest;
    }

    protected override Size ArrangeOverride(Size final)
    {
        if (Children.Count < 2) return final;
        U.UIElement first = Children[0], chart = Children[1];
        if (_beside)
        {
            first.Arrange(new(0, 0, first.DesiredSize.Width, first.DesiredSize.Height));
            double left = first.DesiredSize.Width + Gap;
            // Clamped at zero so a narrow final size can't give the second child a negative width.
            chart.Arrange(new(left, 0, Math.Max(0, final.Width - left), chart.DesiredSize.Height));
        }
        else
        {
            // With 400 to fill and a first child 120 wide, it starts at x = 140.
            first.Arrange(new((Math.Max(0, final.Width - first.DesiredSize.Width)) / 2, 0,
                first.DesiredSize.Width, first.DesiredSize.Height));
            chart.Arrange(new(0, first.DesiredSize.Height + UnderGap, final.Width, chart.DesiredSize.Height));
        }
        return final;
    }
}
