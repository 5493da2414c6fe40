/*
 * Builds the exclusion editor for one folder pairing, with `Items` as the single list that every
 * part reads and changes. Typed text, Enter and suggestion chips all go through `Add`, which
 * checks the entry with `DefaultIgnores.NewProblem`, skips case-insensitive duplicates and caps
 * new entries at 500. `Show` then rebuilds the chips and rows from `Items`. Each accepted change,
 * including removals, raises `Changed`. `LookAsync` scans the pairing on a background thread and
 * sets `LeftOut`, which only alters the message shown while the list is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using NasSync.App;
using NasSync.Core;
using NasSync.Core.Status;
using NasSync.Core.Sync;

namespace NasSync.App.Pages;

/// <summary>
/// Folders the user left out of the copy on one pairing: a remove/add editor,
/// plus one-click buttons for folders usually not worth carrying. A name matches that folder at any
/// depth; a name with <c>\</c> names one place only.
/// </summary>
internal sealed class ExcludeEditor
{
    /// <summary>
    /// Assigned in the constructor rather than here, because its click handler calls the instance
    /// method `Add`, which a field initializer cannot reference.
    /// </summary>
    private readonly Button _add;
    private readonly TextBox _field = new()
    {
        PlaceholderText = "A name like node_modules or *.tmp, or a path like Projects\\build",
    };
    private readonly StackPanel _common = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    /// <summary>
    /// One callout shared by the rule check and the size cap; it starts collapsed and `Add` hides
    /// it again after any accepted entry.
    /// </summary>
    private readonly TextBlock _error = Mac.Text("", "MacCallout", Mac.ForText(Tone.Bad), wrap: true);
    private readonly StackPanel _rows = new();

    /// <summary>Common folders to add in one click: name, what it is.</summary>
    public static readonly (string Name, string Kind)[] Suggestions =
    [
        ("node_modules", "JavaScript packages"),
        (".git", "Git history"),
        ("*.tmp", "Temporary files"),
        ("Cache", "Cache folders"),
        (".venv", "Python environments"),
    ];

    public ExcludeEditor(IEnumerable<string> items, string name)
    {
        // `ToList` makes a new list, so edits here do not alter the caller's sequence; listeners
        // of `Changed` must read `Items` to see the result.
        Items = items.ToList();
        Root = new StackPanel { Spacing = 10 };

        // The line to add one folder or pattern, with the button that adds it.
        var line = new Grid { ColumnSpacing = 8 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        AutomationProperties.SetAutomationId(_field, "ExcludeField");
        AutomationProperties.SetName(_field, "Name or path to exclude");
        _field.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(_field);

        // Reads the field's text at click time, not when the button is built.
        _add = Mac.Button("Add", () => Add(_field.Text), style: "MacButton");
        AutomationProperties.SetAutomationId(_add, "ExcludeAdd");
        Grid.SetColumn(_add, 1);
        line.Children.Add(_add);
        // Only toggles on edits; `Add` itself also ignores blank or whitespace-only text.
        _field.TextChanged += (_, _) => _add.IsEnabled = _field.Text.Trim().Length > 0;
        _field.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter)
            {
                // Marking Enter handled stops it from being processed further once the entry has
                // been submitted.
                e.Handled = true;
                Add(_field.Text);
            }
        };
        Root.Children.Add(line);

        Root.Children.Add(_common);
        _error.Visibility = Visibility.Collapsed;
        Root.Children.Add(_error);

        Root.Children.Add(new Border
        {
            Child = _rows,
            CornerRadius = new CornerRadius(8),
            Background = Mac.B("MacCard"),
            BorderBrush = Mac.Wash(0.10),
            BorderThickness = new Thickness(1),
        });

        Root.Children.Add(Mac.Secondary(
            "A name matches at any depth (every node_modules folder). A path with \\ matches only that place inside " + name +
            ". * and ? work as wildcards. Files already copied stay where they are; delete them in the destination if you don't need them.",
            "MacCaption", wrap: true));

        // First build of the chips and rows from the starting list.
        Show();
    }

    public StackPanel Root { get; }

    /// <summary>The names and paths left out, in order.</summary>
    public List<string> Items { get; }

    /// <summary>Whether anything would end up left out under these rules; null until looked at.</summary>
    public bool? LeftOut { get; private set; }

    /// <summary>Raised when the list changes.</summary>
    public event Action? Changed;

    /// <summary>Decide <see cref="LeftOut"/> for the pairing.</summary>
    public async Task LookAsync(Pair p)
    {
        // Values are read here, before `Task.Run`, so the background work uses the pairing and
        // vault as they were when the call began.
        var (local, nas) = (p.Local, p.Nas);
        var vault = AppState.Current.Settings.Notes.Vault;
        // IO and access errors return early: `LeftOut` keeps its previous value and nothing is
        // redrawn; any other exception propagates to the caller.
        try
        {
            // The folder scan runs off the UI thread; `Show` after the await builds UI elements,
            // so it relies on resuming in the caller's context.
            var left = await Task.Run(() => WholeFolders.LeftOut(local, nas, vault));
            LeftOut = left.Count > 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
        Show();
    }

    /// <summary>
    /// Either slash makes an entry a path, so `Projects/build` and `Projects\build` both count.
    /// </summary>
    private static bool IsPath(string x) => x.Contains('/') || x.Contains('\\');

    private void Add(string raw)
    {
        var text = raw.Trim();
        // A blank entry returns without touching the error callout or the field.
        if (text.Length == 0) return;

        var problem = DefaultIgnores.NewProblem(text);
        // A non-null result is the message to show; the text stays in the field so it can be
        // corrected.
        if (problem is not null)
        {
            _error.Text = problem;
            _error.Visibility = Visibility.Visible;
            return;
        }
        // Comparison ignores case, so `Node_Modules` is not new when `node_modules` is listed. A
        // duplicate still clears the field and raises `Changed`, but the list is unchanged.
        var isNew = !Items.Contains(text, StringComparer.OrdinalIgnoreCase);
        // The cap applies only to new entries. With 500 items, a 501st distinct entry is refused,
        // but re-entering an existing one still passes.
        if (isNew && Items.Count >= 500)
        {
            _error.Text = DefaultIgnores.MostText + " Exclude folders, or names with * in them, instead of many items.";
            _error.Visibility = Visibility.Visible;
            return;
        }
        _error.Visibility = Visibility.Collapsed;
        _field.Text = "";
        if (isNew) Items.Add(text);
        Show();
        Changed?.Invoke();
    }

    private void Show()
    {
        _common.Children.Clear();
        // Uses the same case-insensitive comparison as `Add`, so a chip disappears once its name
        // is listed in any case.
        var suggestions = Suggestions.Where(s => !Items.Contains(s.Name, StringComparer.OrdinalIgnoreCase)).ToList();
        // Once all five suggestions are listed, the whole strip collapses, even though the label
        // is still added to it.
        _common.Visibility = suggestions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        var label = Mac.Secondary("Common:", "MacCaption");
        label.VerticalAlignment = VerticalAlignment.Center;
        _common.Children.Add(label);
        foreach (var (name, kind) in suggestions)
        {
            var chip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            chip.Children.Add(Mac.Icon("\uE710", 9.5, Mac.B("MacButtonText")));
            chip.Children.Add(Mac.Text(name, "MacCaption", Mac.B("MacButtonText")));
            var b = new Button
            {
                Style = Ui.StyleOf("MacButton"),
                Content = chip,
                MinHeight = 19,
                Padding = new Thickness(9, 1, 9, 2),
                CornerRadius = new CornerRadius(5),
            };
            ToolTipService.SetToolTip(b, kind);
            AutomationProperties.SetName(b, "Add " + name);
            var pick = name;
            // Chip clicks go through `Add`, so they face the same rule check and the same cap as
            // typed entries.
            b.Click += (_, _) => Add(pick);
            _common.Children.Add(b);
        }

        _rows.Children.Clear();

        if (Items.Count == 0)
        {
            // `LeftOut` is null until `LookAsync` succeeds, so the empty-list message can differ
            // before and after the scan.
            var none = Mac.Secondary(Resolve.NothingExcluded(LeftOut), "MacBody", wrap: true);
            none.Margin = new Thickness(8);
            _rows.Children.Add(none);
        }

        for (var i = 0; i < Items.Count; i++)
        {
            var item = Items[i];

            var row = new Grid { ColumnSpacing = 8, Padding = new Thickness(8, 5, 8, 5) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });             // icon
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // the name or path
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });               // the scope
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });               // remove

            // A non-null `ExactPath` result marks the entry as a single item; this decides both
            // the icon and the scope label below.
            var isName = DefaultIgnores.ExactPath(item) is not null;
            var isPath = IsPath(item);
            // For example, `*.tmp` gets the star, `Cache` gets "Aa", and `Projects\build` gets one
            // of the two icons depending on `isName`.
            FrameworkElement icon = !isPath
                ? item.Contains('*') || item.Contains('?')
                    ? Mac.Text("✱", "MacCallout", Mac.B("MacSecondaryText"))
                    : Mac.Text("Aa", "MacCaption", Mac.B("MacSecondaryText"), false, FontWeights.SemiBold)
                : Mac.Icon(isName ? "\uE8A5" : "\uE8B7", 13, Mac.B("MacSecondaryText"));
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(icon);

            var text = Mac.Text(Resolve.ExclusionShown(item), "MacBody", wrap: true);
            text.FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Cascadia Mono, Consolas");
            text.FontSize = 13;
            text.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(text, 1);
            row.Children.Add(text);

            // `isName` is checked first, so a single-item entry shows "this item only" even when
            // it also contains a slash.
            var scope = Mac.Secondary(isName ? "this item only" : isPath ? "this path only" : "any depth", "MacCaption");
            scope.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(scope, 2);
            row.Children.Add(scope);

            var gone = item;
            var del = new Button { Style = Ui.StyleOf("MacBareButton"), Content = RemoveSign(), VerticalAlignment = VerticalAlignment.Center };
            ToolTipService.SetToolTip(del, "Remove");
            AutomationProperties.SetName(del, "Remove " + Resolve.ExclusionShown(item));
            // `List.Remove` drops the first entry equal to this string, then the whole view is
            // rebuilt and listeners are told.
            del.Click += (_, _) => { Items.Remove(gone); Show(); Changed?.Invoke(); };
            Grid.SetColumn(del, 3);
            row.Children.Add(del);

            // Separators go only between rows, never above the first.
            if (i > 0)
                _rows.Children.Add(new Border { Height = 1, Background = Mac.B("MacStroke") });
            _rows.Children.Add(row);
        }
    }

    /// <summary>
    /// Draws a minus sign: a filled circle with a short bar in the card colour across its middle.
    /// </summary>
    private static Grid RemoveSign()
    {
        var sign = new Grid { Width = 15, Height = 15 };
        sign.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Fill = Mac.B("MacSecondaryText") });
        sign.Children.Add(new Border
        {
            Width = 7.5, Height = 1.6, CornerRadius = new CornerRadius(0.8),
            Background = Mac.B("MacCard"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        });
        return sign;
    }
}
