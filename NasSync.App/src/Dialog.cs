/*
 * Holds one dialog's content as init-only properties with defaults, so a caller sets only what
 * differs from an OK/Cancel dialog. ListCount and PathIn derive display details from those
 * properties each time they're read. Showing and HideOver are set while the dialog is up, so Hide
 * can take down whatever is presenting it.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace NasSync.App;

/// <summary>A dialog's content, which <c>Ui.ShowAsync</c> puts on screen. <see cref="Secondary"/>
/// is a middle choice; <see cref="Field"/> is a control shown under <see cref="FieldLabel"/>;
/// <see cref="Footer"/> and <see cref="Accessory"/> are extra elements; <see cref="Hide"/>
/// takes the dialog down while it shows.
/// </summary>
public sealed class Dialog
{
    /// <summary>
    /// ListCount compares against this, and &amp;&amp; binds tighter than ||. So an unwrapped list
    /// of 8 items gives null and one of 9 gives "9 items", while a wrapping list shows its count
    /// from 2 items on.
    /// </summary>
    public const int ListRows = 8;

    public const int LongSubtitle = 360;

    public const double SubtitleBox = 160;

    public const double Width = 460;

    public string Badge { get; init; } = "\uE946";
    public Color Tint { get; init; } = Ui.Blue;
    public string Icon { get; init; } = "NasSync";
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public IReadOnlyList<(string Label, string Value)> Facts { get; init; } = System.Array.Empty<(string, string)>();
    public IReadOnlyList<string> Points { get; init; } = System.Array.Empty<string>();
    public string PointsTitle { get; init; } = "";
    public IReadOnlyList<string> Steps { get; init; } = System.Array.Empty<string>();
    public string StepsTitle { get; init; } = "";
    public IReadOnlyList<string> List { get; init; } = System.Array.Empty<string>();

    /// <summary>The list's item count when it runs past <see cref="ListRows"/>, or wraps
    /// with more than one item; else null.</summary>
    public string? ListCount => List.Count > ListRows || ListWraps && List.Count > 1 ? $"{List.Count:N0} items" : null;
    public string ListTitle { get; init; } = "";
    public string Callout { get; init; } = "";
    public string Primary { get; init; } = "OK";
    public string Close { get; init; } = "Cancel";
    public string FieldLabel { get; init; } = "";
    public Control? Field { get; init; }
    public UIElement? Footer { get; init; }
    public UIElement? Accessory { get; init; }

    internal ContentDialog? Showing { get; set; }
    internal System.Action? HideOver { get; set; }

    /// <summary>
    /// Calls both hooks; either may be null, and a missing one doesn't stop the other from running.
    /// </summary>
    public void Hide()
    {
        Showing?.Hide();
        HideOver?.Invoke();
    }

    public IReadOnlyCollection<string> PathFacts { get; init; } = new HashSet<string>();

    /// <summary>The path a label's fact holds in its text.</summary>
    public IReadOnlyDictionary<string, string> PathsInFacts { get; init; } = new Dictionary<string, string>();

    /// <summary>The text that follows a label's path in its fact.</summary>
    public IReadOnlyDictionary<string, string> PathsAfter { get; init; } = new Dictionary<string, string>();

    /// <summary>Splits a fact's value at the last place its label's path (with the text
    /// after it) appears, else null.</summary>
    internal static (string Head, string Path, string Tail)? PathIn(Dialog d, string label, string value)
    {
        // A label with no path, or with an empty one, gives null, so an empty search string never
        // splits a value.
        if (!d.PathsInFacts.TryGetValue(label, out var boilerplate) || boilerplate.Length == 0)
            return null;
        // The search includes the after-text, but the cut takes only the path's length, leaving
        // that text at the start of Tail. For example, path "D:\Docs" with after-text " (shared)"
        // in "to D:\Docs (shared)" gives Head "to ", Path "D:\Docs" and Tail " (shared)".
        var i = value.LastIndexOf(boilerplate + d.PathsAfter.GetValueOrDefault(label, ""), System.StringComparison.Ordinal);
        return i < 0 ? null : (value[..i], boilerplate, value[(i + boilerplate.Length)..]);
    }

    public bool Warning { get; init; }

    /// <summary>Wraps <see cref="List"/>'s lines.</summary>
    public bool ListWraps { get; init; }

    public string? Secondary { get; init; }
    public bool Destructive { get; init; }
    public Ui.Place SecondaryPlace { get; init; }

    public bool ListPaths { get; init; }
}
