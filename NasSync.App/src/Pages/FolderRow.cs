/*
 * Lays out a row where child 0 is an icon, child 1 is a paragraph, and the remaining children
 * split into equal halves: visible buttons first, then copies used only for measuring. Measure
 * reads the copies' unconstrained sizes and decides whether all buttons fit beside the paragraph.
 * It then asks CloudDrives.ButtonLines for lines of button indices and stores the side flag, the
 * lines, the line heights and the top height. Arrange must run after Measure, since it reads only
 * that stored state and the buttons' desired sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NasSync.Core;
using Windows.Foundation;
using Windows.UI;

namespace NasSync.App.Pages;

// Icon, paragraph and buttons in one row. Line breaks come from measurement: CloudDrives.ButtonLines.
internal sealed class FolderRow : Panel
{
    // Bottom row left edge: under the paragraph.
    private const double Indent = 38;
    private const double Words = 270;
    private const double Least = 26;
    private const double Spacing = 6;

    private bool _beside;
    private double _top;
    private List<List<int>> _lines = new();
    private double[] _lineHeights = Array.Empty<double>();

    /// <summary>
    /// Children after the icon and paragraph are halved, so an odd extra child is ignored, and
    /// fewer than two children give zero buttons.
    /// </summary>
    private int Folders => Math.Max(0, (Children.Count - 2) / 2);

    protected override Size MeasureOverride(Size available)
    {
        var folders = Folders;
        var probe = new Size(double.PositiveInfinity, double.PositiveInfinity);
        var widths = new double[folders];
        var heights = new double[folders];
        for (var i = 0; i < folders; ++i)
        {
            var folder = Children[2 + folders + i];
            folder.Measure(probe);
            widths[i] = folder.DesiredSize.Width;
            heights[i] = folder.DesiredSize.Height;
        }

        var all = widths.Sum() + Spacing * Math.Max(0, folders - 1);
        // The half-pixel slack absorbs rounding. For example, buttons 80 and 100 wide give all =
        // 186, so the row fits beside the paragraph at widths of 493.5 and up.
        _beside = Words + Indent + all <= available.Width + 0.5;
        var folderWidth = _beside ? double.PositiveInfinity : Math.Max(0, available.Width - Indent);
        _lines = CloudDrives.ButtonLines(widths, folderWidth, Spacing);
        _lineHeights = _lines.Select(l => l.Max(i => heights[i])).ToArray();

        Children[0].Measure(probe);
        Children[1].Measure(new Size(_beside ? Words : folderWidth, double.PositiveInfinity));
        for (var i = 0; i < folders; ++i)
            Children[2 + i].Measure(new Size(folderWidth, double.PositiveInfinity));

        _top = Math.Max(Children[0].DesiredSize.Height, Children[1].DesiredSize.Height);
        // When stacked, each line adds its height plus the spacing above it. A top of 40 and two
        // 32-high lines give 40 + 38 + 38 = 116.
        var folderHeight = _beside ? Math.Max(_top, _lineHeights.DefaultIfEmpty(0).Max())
                                   : _top + _lineHeights.Sum(h => Spacing + h);
        // With unbounded width, the panel reports its natural one-row width instead of infinity.
        return new Size(double.IsInfinity(available.Width) ? Words + Indent + all : available.Width, folderHeight);
    }

    protected override Size ArrangeOverride(Size final)
    {
        // Centres an element vertically in a band of lineHeight, clamped so a taller element
        // starts at the band's top.
        static void Place(UIElement e, double x, double lineHeight, double width)
            => e.Arrange(new Rect(x, Math.Max(0, (lineHeight - e.DesiredSize.Height) / 2), width, e.DesiredSize.Height));

        var folders = Folders;
        var wordHeight = _beside ? final.Height : _top;
        Place(Children[0], 0, wordHeight, Children[0].DesiredSize.Width);
        Place(Children[1], Indent, wordHeight, _beside ? Words : Math.Max(0, final.Width - Indent));

        var y = _beside ? 0 : _top + Spacing;
        for (var line = 0; line < _lines.Count; ++line)
        {
            // Beside the paragraph, a line is right-aligned; otherwise it starts under the paragraph.
            var x = Indent;
            // Starts the line at the right edge, minus its button widths and the gaps between
            // them.
            if (_beside)
                x = final.Width - Spacing * (_lines[line].Count - 1) - _lines[line].Sum(i => Albums(i));
            var lineHeight = _beside ? final.Height : _lineHeights[line];
            foreach (var i in _lines[line])
            {
                var size = Children[2 + i].DesiredSize;
                Children[2 + i].Arrange(new Rect(x, y + (lineHeight - size.Height) / 2, size.Width, size.Height));
                x += size.Width + Spacing;
            }
            y += lineHeight + Spacing;
        }

        for (var i = 0; i < folders; ++i)
            Children[2 + folders + i].Arrange(default);
        return final;
    }

    private double Albums(int i) => Children[2 + i].DesiredSize.Width;
}
