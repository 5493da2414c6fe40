/*
 * Holds one text block and shrinks it, down to a given share of its size, when its line is wider
 * than the room it is given; past that share the text is cut with "…". Measure finds the scale
 * and stores it, and Arrange lays the text out at its unscaled width and draws it scaled, so
 * arranging relies on a measure pass having run first.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace NasSync.App;

/// <summary>
/// A one-line text that gets smaller, to at least <c>least</c> of its size, rather than wrap or
/// be cut when its card is narrow. Figures on the narrow cards use it.
/// </summary>
internal sealed class ShrinkToFit : Panel
{
    private readonly TextBlock _text;
    private readonly double _least;
    private readonly ScaleTransform _scale = new();

    /// <summary>
    /// The text block becomes this panel's child, so it must not already have a parent.
    /// </summary>
    public ShrinkToFit(TextBlock text, double least)
    {
        _text = text;
        _least = Math.Clamp(least, 0.1, 1);
        text.TextWrapping = TextWrapping.NoWrap;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        text.RenderTransform = _scale;
        Children.Add(text);
    }

    protected override Size MeasureOverride(Size available)
    {
        _text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var natural = _text.DesiredSize;
        // Fits as it is, or there is no limit: full size.
        if (double.IsInfinity(available.Width) || natural.Width <= available.Width)
        {
            _scale.ScaleX = _scale.ScaleY = 1;
            return natural;
        }
        // A text 200 wide in 150 of room is drawn at 0.75; with least 0.85 it stays at 0.85 and
        // is laid out in 150 / 0.85 = 176, where it is cut.
        var scale = Math.Max(_least, available.Width / Math.Max(1, natural.Width));
        _scale.ScaleX = _scale.ScaleY = scale;
        _text.Measure(new Size(available.Width / scale, double.PositiveInfinity));
        return new Size(Math.Min(available.Width, _text.DesiredSize.Width * scale), _text.DesiredSize.Height * scale);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var scale = _scale.ScaleX;
        // The text is arranged at its unscaled size; the transform draws it smaller from the
        // top-left corner, which is where the scaled size was reserved.
        _text.Arrange(new Rect(0, 0, final.Width / scale, Math.Max(final.Height / scale, _text.DesiredSize.Height)));
        return final;
    }
}
