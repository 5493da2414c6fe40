/*
 * Two lines that show folders in the room they are given, through the Core rules of FolderPaths:
 * TwoFoldersLine puts two folders on one line with words between them, or each on its own line;
 * NameAndFolderLine puts a name and the folder it is in side by side, cutting the folder before
 * the name. Each works its words out in MeasureOverride from the width offered, measuring the
 * candidates in its own text blocks' font (Mac.Wide), and keeps the last words so an unchanged
 * width changes nothing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NasSync.Core.Status;
using Windows.Foundation;

namespace NasSync.App.Pages;

/// <summary>
/// "First → Second" on one line where it fits, with as much of both paths as the line holds; else
/// the first folder on its own line and the words between with the second under it.
/// </summary>
internal sealed class TwoFoldersLine : Panel
{
    private readonly FolderLine _first, _second;
    private readonly string _between;
    private readonly TextBlock _text;

    public TwoFoldersLine(FolderLine first, string between, FolderLine second, string style, Brush? foreground)
    {
        _first = first;
        _between = between;
        _second = second;
        _text = Mac.Text(first.Whole + between + second.Whole, style, foreground);
        _text.IsTextSelectionEnabled = true;
        ToolTipService.SetToolTip(this, first.Whole + between + second.Whole);
        Children.Add(_text);
    }

    protected override Size MeasureOverride(Size available)
    {
        var words = _first.Whole + _between + _second.Whole;
        if (!double.IsInfinity(available.Width))
        {
            var shown = FolderPaths.TwoFolders(_first, _between, _second, available.Width, s => Mac.Wide(_text, s));
            words = shown.OneLine
                ? shown.FirstText + _between + shown.SecondText
                : shown.FirstText + "\n" + _between + shown.SecondText;
        }
        if (_text.Text != words) _text.Text = words;
        _text.Measure(available);
        return _text.DesiredSize;
    }

    protected override Size ArrangeOverride(Size final)
    {
        _text.Arrange(new Rect(0, 0, final.Width, final.Height));
        return final;
    }
}

/// <summary>
/// A name and, after a gap, the folder it is in, on one line: both whole where they fit, else the
/// folder cut first and the name only when it must. The whole of both is the tooltip once cut.
/// </summary>
internal sealed class NameAndFolderLine : Panel
{
    private readonly TextBlock _name, _folder;
    private readonly string _wholeName;
    private readonly FolderLine _line;
    private readonly double _gap;
    private string? _tip;

    /// <summary>
    /// name and folder are the two text blocks, already styled; the name's own text is the name.
    /// before goes in front of the folder, and gap is the room between the two.
    /// </summary>
    public NameAndFolderLine(TextBlock name, TextBlock folder, string path, string before, int gap)
    {
        _name = name;
        _folder = folder;
        _wholeName = name.Text;
        _line = new FolderLine(FolderPaths.Ways(path), before);
        _gap = path.Length > 0 ? gap : 0;
        name.TextWrapping = folder.TextWrapping = TextWrapping.NoWrap;
        folder.Text = _line.Whole;
        Children.Add(name);
        Children.Add(folder);
    }

    protected override Size MeasureOverride(Size available)
    {
        string name = _wholeName, folder = _line.Whole;
        if (!double.IsInfinity(available.Width))
            (name, folder) = FolderPaths.NameAndFolder(_wholeName, _line, available.Width - _gap,
                s => Mac.Wide(_name, s), s => Mac.Wide(_folder, s));
        if (_name.Text != name) _name.Text = name;
        if (_folder.Text != folder) _folder.Text = folder;
        var tip = name == _wholeName && folder == _line.Whole ? null
            : _wholeName + (_line.Whole.Length > 0 ? "\n" + _line.Whole : "");
        if (tip != _tip) ToolTipService.SetToolTip(this, _tip = tip);
        var free = new Size(double.PositiveInfinity, double.PositiveInfinity);
        _name.Measure(free);
        _folder.Measure(free);
        return new Size(_name.DesiredSize.Width + _gap + _folder.DesiredSize.Width,
            Math.Max(_name.DesiredSize.Height, _folder.DesiredSize.Height));
    }

    protected override Size ArrangeOverride(Size final)
    {
        double height = final.Height;
        _name.Arrange(new Rect(0, (height - _name.DesiredSize.Height) / 2, _name.DesiredSize.Width, _name.DesiredSize.Height));
        _folder.Arrange(new Rect(_name.DesiredSize.Width + _gap, (height - _folder.DesiredSize.Height) / 2,
            _folder.DesiredSize.Width, _folder.DesiredSize.Height));
        return final;
    }
}
