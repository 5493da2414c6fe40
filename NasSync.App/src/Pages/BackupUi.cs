/*
 * Builds the controls for picking and confirming a settings export. Header pairs a part's Icon
 * with its title. Item and ConfirmExportAsync both use TitleLine and DetailLine, so a checkbox and
 * its summary row show the same text. ConfirmExportAsync walks SettingsBackup.Parts in order and
 * gives each part that has chosen items a card with its Header (PartCard). It puts those cards in a
 * scroll area with a fixed note beneath, shows them in a ContentDialog (Sheet), and returns true
 * only for the primary button. The import's summary (ImportDialog) is built from the same two.
 */
namespace NasSync.App.Pages;

using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NasSync.Core;
using Windows.Foundation;
using System.Threading.Tasks;
using Windows.UI;

/// <summary>Pieces of the settings backup's screens: each part's heading and icon, the items
/// you can pick, and the summary shown before an export is saved.</summary>
internal static class BackupUi {
    /// <summary>One part's line: its glyph and its name — title-sized, since it divides the
    /// window and is what a restore dialog is choosing by.</summary>
    public static StackPanel Header(string part, string style = "MacHeadline") {
        // Both children are centred vertically, so a glyph shorter than the title text sits on the
        // text's midline, with 8 between them.
        StackPanel linePanel = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        var glyph = Icon(part);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        linePanel.Children.Add(glyph);
        // The visible name comes from SettingsBackup.TitleOf, not from the raw key; callers may
        // pass a style other than the default.
        var name = Mac.Text(SettingsBackup.TitleOf(part), style);
        name.VerticalAlignment = VerticalAlignment.Center;
        linePanel.Children.Add(name);
        return linePanel;
    }

    /// <summary>
    /// "notes" is the only part drawn as a shape, a Diamond of 15; every other key goes through
    /// Mac.Symbol at 16, and any unlisted key falls to the final default symbol.
    /// </summary>
    public static FrameworkElement Icon(string part)
        => part == "notes" ? Shapes.Diamond(15, Mac.B("MacAccent"))
         : Mac.Symbol(part switch { "nas" => "server.rack", "mount" => "externaldrive.connected.to.line.below",
             "filesync" => "\uE895", "protection" => "\uEA18", _ => "\uE713" }, 16, Mac.B("MacAccent"));

    // An item's title, laid out as a path when it is one; its detail beneath it, split into
    // its parts when it has them, in secondary text.
    internal static FrameworkElement TitleLine(BackupItem item) => !item.TitleIsPath
        ? Mac.Text(item.Title, "MacBody", null, true)
        : Mac.PathLines(item.Title, "MacBody", null, line: 1);

    /// <summary>
    /// The split form wins whenever DetailParts is non-null, whatever Detail holds; only a null
    /// DetailParts falls back to the whole Detail string.
    /// </summary>
    internal static FrameworkElement DetailLine(BackupItem item) => item.DetailParts is { } parts
        ? Mac.PathLines(parts.Item2, "MacCaption", Mac.B("MacSecondaryText"), parts.Item1, parts.Item3, line: 1)
        : Mac.Secondary(item.Detail, "MacCaption", true);

    /// <summary>One thing you could carry: what it is and what lives under it where it's
    /// named, an account's workspace under the account.</summary>
    public static CheckBox Item(BackupItem item, bool on, Action<bool> changed) {
        var layout = new StackPanel { Spacing = 1 };
        layout.Children.Add(TitleLine(item));
        // An empty Detail adds no second line, so a detail-less item is one line tall rather than
        // a title over a blank caption.
        if (item.Detail.Length > 0) layout.Children.Add(DetailLine(item));
        // The left margin of 22 indents items beneath their part header. Zero minimums let the box
        // shrink to its content. Top alignment keeps the box level with the title when a detail
        // adds lines.
        var pick = new CheckBox {
            IsChecked = on, Content = layout, MinWidth = 0, MinHeight = 0, Margin = new Thickness(22, 0, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Top };
        // The handlers are attached after IsChecked is set from on, so building the box never
        // calls changed; only later state changes report true or false.
        pick.Checked += (_, _) => changed(true);
        pick.Unchecked += (_, _) => changed(false);
        // The title is the name a screen reader hears; the id built from Id stays stable when
        // titles change, so each Id should be unique to find a single box.
        AutomationProperties.SetName(pick, item.Title);
        AutomationProperties.SetAutomationId(pick, "Export-" + item.Id);
        return pick;
    }

    /// <summary>Show what is about to be written out, part by part, before choosing where to
    /// save it. True when the user goes on to save.</summary>
    public static async Task<bool> ConfirmExportAsync(IReadOnlyList<BackupItem> chosen) {
        StackPanel manifest = new() { Spacing = 12 };
        // Card order follows Parts, not the order of chosen, and only items whose Part equals one
        // of its keys appear in a card.
        foreach (var (key, _, _) in SettingsBackup.Parts) {
            var group = chosen.Where(i => i.Part == key).ToList();
            // A part with nothing chosen gets no card at all.
            if (group.Count == 0) continue;
            List<UIElement> rows = [];
            foreach (var item in group) {
                Grid row = new() { ColumnSpacing = 8 };
                // A fixed 14-wide column holds the check glyph; the star column gives the title
                // and detail the rest of the width.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var check = Mac.Icon("\uE73E", 11, Mac.ForText(Tone.Good));
                check.FontWeight = FontWeights.Bold;
                check.VerticalAlignment = VerticalAlignment.Top;
                // The top margin of 4 lowers the glyph from the row's top edge toward the title's
                // first line.
                check.Margin = new Thickness(0, 4, 0, 0);
                row.Children.Add(check);
                StackPanel body = new() { Spacing = 1 };
                body.Children.Add(TitleLine(item));
                if (item.Detail.Length > 0) body.Children.Add(DetailLine(item));
                Grid.SetColumn(body, 1);
                row.Children.Add(body);
                rows.Add(row);
            }
            // The right side shows the part's own count from StatusRules.Count on the group size,
            // while the dialog heading counts all of chosen.
            manifest.Children.Add(PartCard(key, StatusRules.Count(group.Count, "item"), rows));
        }

        // The note under the list: an icon beside the line saying what is left out.
        Grid note = new() { ColumnSpacing = 8 };
        note.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        note.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var lockIcon = Mac.Icon("\uE72E", 13, Mac.B("MacSecondaryText"));
        lockIcon.VerticalAlignment = VerticalAlignment.Top;
        lockIcon.Margin = new Thickness(0, 3, 0, 0);
        note.Children.Add(lockIcon);
        var noteText = Mac.Secondary("Passwords and your license key are never included.", "MacCallout", true);
        Grid.SetColumn(noteText, 1);
        note.Children.Add(noteText);

        var summary = Mac.Secondary(StatusRules.Count(chosen.Count, "item") + " will be saved to one settings file.", "MacBody", true);
        summary.FontWeight = FontWeights.Normal;
        ContentDialog d = Sheet("Export Settings", summary, manifest, note, "Choose Where to Save", "ExportSummary");
        // Only the primary result counts as going on; Cancel or any other result gives false.
        return await Ui.Present(d, true, false, default(Ui.Place), false, null, null, Ui.Area(24, 16)) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// One part's card in a summary of settings: its header with <paramref name="count"/> at the
    /// right, a line, then the rows.
    /// </summary>
    internal static Border PartCard(string part, string count, IEnumerable<UIElement> rows) {
        StackPanel panel = new() { Spacing = 10 };
        panel.Children.Add(Mac.Spread(Header(part), Mac.Secondary(count, "MacCaption", false)));
        panel.Children.Add(new Border { Height = 1, Background = Mac.B("MacStroke") });
        foreach (var row in rows) panel.Children.Add(row);
        return new Border {
            Padding = new Thickness(14), CornerRadius = new CornerRadius(10),
            Background = Mac.B("MacCard"), BorderBrush = Mac.Edge(0.16), BorderThickness = new Thickness(1), Child = panel };
    }

    /// <summary>
    /// The dialog that sums up an export or an import of settings: the title and the summary
    /// beside the logo, the part cards above the note, and the primary button beside Cancel. The
    /// title is its accessible name.
    /// </summary>
    internal static ContentDialog Sheet(string title, TextBlock summary, StackPanel manifest, FrameworkElement note, string primary, string automationId) {
        // The list scrolls on its own so the dialog's buttons stay on screen; the note sits
        // beneath it, outside the scroll.
        Grid scrolling = new() { RowSpacing = 16, Width = 532 };
        // The star row takes what remains after the auto-sized note, so when height is short only
        // the ScrollViewer shrinks and the note stays whole.
        scrolling.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        scrolling.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        scrolling.Children.Add(new ScrollViewer {
            Content = manifest, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetRow(note, 1);
        scrolling.Children.Add(note);

        // The settings header at a dialog's scale — the logo with the title and the summary
        // beside it.
        Grid head = new() { ColumnSpacing = 14 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.Children.Add(Mac.Feature("NasSync", 52));
        StackPanel titleText = new() { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        titleText.Children.Add(Mac.Text(title, "MacTitle2"));
        titleText.Children.Add(summary);
        Grid.SetColumn(titleText, 1);
        head.Children.Add(titleText);

        // The ContentDialogMaxWidth resource raises the width cap the dialog reads, so the fixed
        // 532-wide content is not squeezed.
        ContentDialog d = new() {
            Title = head, Content = scrolling, PrimaryButtonText = primary, CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary, XamlRoot = Ui.DialogRoot, RequestedTheme = Ui.Theme,
            Resources = { ["ContentDialogMaxWidth"] = 581d } };
        Ui.Tall(d, 640);
        AutomationProperties.SetAutomationId(d, automationId);
        AutomationProperties.SetName(d, title);
        return d;
    }
}
