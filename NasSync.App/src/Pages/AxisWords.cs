/*
 * Places chart axis text without overlap. Label builds and measures a TextBlock in advance so its
 * width is known. Put turns each label's anchor and By alignment into a left edge and hands those
 * boxes to AxisLabels.Place with the from–to range and a 6 gap. It then adds each label it gets
 * back to the panel at the returned left and the shared top. Labels must be measured, as Label
 * does, before Put reads their widths.
 */
namespace NasSync.App.Pages;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NasSync.Core.Status;
using Windows.Foundation;

/// <summary>Words that sit on a chart's axis: built but not yet shown, whatever you show them
/// in — one <see cref="Canvas"/> here, a <see cref="Grid"/> chart there. <see cref="AxisLabels"/>
/// says where each one goes; this puts the words where it said.</summary>
internal static class AxisWords {
    /// <summary>Words built but not yet shown: the same panel that lays them out tells how wide
    /// each one is, so where each one starts is decided by what it says, not by its letters.</summary>
    public static TextBlock Label(string text) {
        var label = new TextBlock { Text = text, Style = Ui.StyleOf("SecondaryCaptionText"), TextWrapping = TextWrapping.NoWrap };
        // Infinite room plus NoWrap gives the full one-line width in DesiredSize; without this
        // Measure, DesiredSize stays zero and every label would count as zero wide.
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return label;
    }

    /// <summary>Put the words where they won't collide: each sits where its tick is, shifted by
    /// <see cref="AxisLabels"/> so it ends where the bar above it ends — and pushed the other way
    /// only far enough to clear its neighbour. The panel is the one that drew the chart, so a word
    /// can't stop being inside the axis or slide under the wrong bar.</summary>
    public static void Put(Panel canvas, IReadOnlyList<(TextBlock label, double at, By by)> labels, double from, double to, double top) {
        var boxes = labels.Select(l => {
            double wide = l.label.DesiredSize.Width;
            // Example, width 40 and tick at 100: After starts at 100, Center at 80, and Before
            // (the default branch) at 60.
            double start = l.by switch { By.After => l.at, By.Center => l.at - wide / 2, _ => l.at - wide };
            return (at: start, wide);
        }).ToList();
        // Each returned index refers back to labels, which works because Select and ToList keep
        // boxes in the same order; only labels that Place yields are added to the panel.
        foreach (var (i, at) in AxisLabels.Place(boxes, from, to, 6)) {
            Microsoft.UI.Xaml.Controls.Canvas.SetLeft(labels[i].label, at);
            Microsoft.UI.Xaml.Controls.Canvas.SetTop(labels[i].label, top);
            canvas.Children.Add(labels[i].label);
        }
    }

    /// <summary>The words point at what they measure: the bars they are under, or between them at
    /// a scale's marks on the line.</summary>
    public enum By { After, Center, Before }
}
