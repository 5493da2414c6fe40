/*
 * Draws a cloud drive's use against its plan as one bar: a track for the whole plan, a fill for
 * what is used, and a mark where spilling starts. The fill is green while the use stays under the
 * mark and orange past it. The parts are laid out in ArrangeOverride from the width given, so the
 * bar follows its card's width.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace NasSync.App.Pages;

/// <summary>
/// The used part of a Fill & Spill plan, with the spill line marked on it. With nothing measured
/// yet the track shows empty.
/// </summary>
internal sealed class UsageBar : Panel
{
    private const double BarHeight = 8, MarkHeight = 14, MarkWidth = 2;

    private readonly double _used, _limit, _keep;
    private readonly Border _track, _fill;
    private readonly Rectangle _mark;

    /// <summary>
    /// used is the drive's use in bytes (null when not measured yet), limit the plan and keep the
    /// spill line, both in bytes.
    /// </summary>
    public UsageBar(long? used, double limit, double keep)
    {
        _used = used ?? 0;
        _limit = limit;
        _keep = keep;
        var over = used is { } u && u > keep;
        _track = new Border { CornerRadius = new CornerRadius(BarHeight / 2), Background = Mac.Wash(0.08) };
        _fill = new Border
        {
            CornerRadius = new CornerRadius(BarHeight / 2),
            Background = Mac.B(over ? "MacOrange" : "MacGreen"),
        };
        _mark = new Rectangle { Fill = Mac.B("MacSecondaryText"), RadiusX = 1, RadiusY = 1 };
        Children.Add(_track);
        Children.Add(_fill);
        Children.Add(_mark);
        AutomationProperties.SetName(this, used is { } v
            ? $"{FillSpillUi.Gb(v)} used of {FillSpillUi.Gb(limit)}, spills above {FillSpillUi.Gb(keep)}"
            : "Not measured yet");
        AutomationProperties.SetAutomationId(this, "FillSpillBar");
    }

    /// <summary>Where a number of bytes falls along the bar, from 0 to 1.</summary>
    private double Share(double bytes) => _limit > 0 ? Math.Clamp(bytes / _limit, 0, 1) : 0;

    protected override Size MeasureOverride(Size available)
    {
        foreach (var child in Children) child.Measure(available);
        return new Size(double.IsInfinity(available.Width) ? 0 : available.Width, MarkHeight);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double top = (MarkHeight - BarHeight) / 2, width = final.Width;
        _track.Arrange(new Rect(0, top, width, BarHeight));
        // A use above zero shows at least as a dot, so it never reads as nothing.
        double filled = _used > 0 ? Math.Max(BarHeight, width * Share(_used)) : 0;
        _fill.Arrange(new Rect(0, top, Math.Min(width, filled), BarHeight));
        double at = Math.Clamp(width * Share(_keep) - MarkWidth / 2, 0, Math.Max(0, width - MarkWidth));
        _mark.Arrange(new Rect(at, 0, MarkWidth, MarkHeight));
        return final;
    }
}
