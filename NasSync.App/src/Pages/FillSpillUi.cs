/*
 * Builds the Fill & Spill dialogs and the small visual pieces they share, and writes the user's
 * choices back to the pair's stored limit. ConfigureAsync is the entry point for editing a pair.
 * It loops, rebuilding its dialog with the values last typed, until the user saves or cancels. A
 * new or resumed plan first passes through ConfirmSpillAsync, which measures the folder in the
 * background and shows what would move. Saving goes through SaveLimitAsync, which validates the
 * value, forces the pair's mode, logs the change and asks for an immediate sync. SetPausedAsync
 * only toggles a pause suffix on the stored limit, and the same suffix is stripped wherever the
 * plan is compared.
 */
using System.Globalization;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;
using Microsoft.UI.Text;
using NasSync.App.Services;
using NasSync.Core;
using NasSync.Core.Status;

namespace NasSync.App.Pages;

/// <summary>The Fill &amp; Spill dialogs and helpers: the confirmation, the pair's own settings, and the spill log.</summary>
internal static class FillSpillUi
{
    /// <summary>
    /// Layout table for drawn symbols, keyed by glyph name and point size. W and H size the
    /// symbol's cell and Mx, My place the drawing inside it. In SpillLabel, Dy is the cell's top
    /// margin beside the text and Dx is the text's own top margin. A glyph is drawn at a point size
    /// only when that exact pair has an entry here.
    /// </summary>
    private static readonly Dictionary<(string, double), (double W, double H, double Mx, double My, double Dy, double Dx)>
        SpillIcons = new()
        {
            [("arrow.down.to.line", 12)] = (12, 14.5, 1.526, 0.993, 1, 0),
            [("checkmark.seal", 12)] = (16, 16, 1.22, 1.22, 0.3, 0.5),
            [("tray.full", 12)] = (17, 12.5, 1.494, 0.996, 2, 0),
            [("clock", 12)] = (14, 14, 1.024, 0.974, 0.65, 0),
            [("info.circle", 12)] = (14, 14, 1.024, 1.024, 0.65, 0),
            [("checkmark.circle.fill", 13)] = (15, 15, 1.026, 1.026, 1, 0),
            [("xmark.circle.fill", 13)] = (15, 15, 1, 1, 1, 0),
            [("doc", 10)] = (10.5, 12.5, 0.994, 1.017, 0, 0),
            [("checkmark.shield.fill", 30)] = (31, 34.5, 3.53, 2.598, 0, 0),
            [("exclamationmark.triangle.fill", 30)] = (37, 33, 3.081, 2.5, 0, 0),
            [("checkmark.circle.fill", 12)] = (14, 14, 1.01, 1.03, 0.65, 0),
            [("arrow.down.doc.fill", 12)] = (13, 15, 1.5, 1, 0.3, 0),
            [("arrow.right.circle", 12)] = (14, 14, 1, 1, 0.65, 0),
            [("pause.circle", 12)] = (14, 14, 1, 1, 0.65, 0),
        };

    /// <summary>
    /// Divides by 2^30 and keeps one decimal in the user's culture: 1,610,612,736 bytes gives "1.5
    /// GB".
    /// </summary>
    public static string Gb(double bytes) => (bytes / 1_073_741_824.0).ToString("0.0", CultureInfo.CurrentCulture) + " GB";

    /// <summary>
    /// The count gets group separators, and an "s" is added unless it is exactly one: 0 gives "0
    /// files", 1 gives "1 file", and 1234 gives "1,234 files" in an English culture.
    /// </summary>
    public static string Plural(int n, string word) =>
        n.ToString("N0", CultureInfo.CurrentCulture) + " " + word + (n == 1 ? "" : "s");

    public static string Service(Pair p) => CloudDrives.Service(p.Local);

    /// <summary>A three-step line: cloud drive fills, passes your limit, oldest files spill.</summary>
    public static Border Diagram(string service = "your cloud drive")
    {
        var g = new Grid { ColumnSpacing = 4 };
        // Adds one centred column: the icon, a semi-bold title, then a smaller wrapped caption.
        void Step(int col, FrameworkElement icon, string title, string detail)
        {
            var f = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
            icon.HorizontalAlignment = HorizontalAlignment.Center; icon.VerticalAlignment = VerticalAlignment.Center;
            // The icon sits in a fixed 26-high cell, so titles line up across steps even though
            // the three icons differ in size.
            f.Children.Add(new Grid { Height = 26, Children = { icon } });
            var t = Mac.Text(title, "MacCaption", null, false, FontWeights.SemiBold); t.HorizontalAlignment = HorizontalAlignment.Center;
            f.Children.Add(t);
            var d = Mac.Secondary(detail, "MacCaption", wrap: true);
            d.TextAlignment = TextAlignment.Center; Mac.Size(d, 11);
            f.Children.Add(d);
            Grid.SetColumn(f, col);
            g.Children.Add(f);
        }

        void Arrow(int col)
        {
            var a = new FontIcon { Glyph = "\uE76C", FontSize = 10, Foreground = Mac.B("MacTertiaryText"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 10, 0, 0) };
            Grid.SetColumn(a, col);
            g.Children.Add(a);
        }

        // Five columns, star, auto, star, auto, star: the steps in columns 0, 2 and 4 share the
        // width equally, and the arrows in 1 and 3 take only their own width.
        foreach (var w in new double[] { 1, 0, 1, 0, 1 })
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = w > 0 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        Step(0, Shapes.Cloud(20, Mac.B("MacBlue")), "1. It fills", "New files arrive in " + service);
        Arrow(1);
        Step(2, Shapes.Gauge(17, Mac.B("MacOrange")), "2. It hits your limit", "Plan size minus the space to keep free");
        Arrow(3);
        Step(4, Shapes.DriveAdd(19.2, Mac.B("MacTeal"), true), "3. Oldest files spill", "They move to the paired NAS folder or drive");

        // The three step colours faded to 7%, 6% and 8%.
        var band = new Border
        {
            Child = g,
            Background = new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0.5),
                EndPoint = new Windows.Foundation.Point(1, 0.5),
                GradientStops =
                {
                    new GradientStop { Color = Fade(Mac.C("MacBlue"), 0.07), Offset = 0 },
                    new GradientStop { Color = Fade(Mac.C("MacOrange"), 0.06), Offset = 0.5 },
                    new GradientStop { Color = Fade(Mac.C("MacTeal"), 0.08), Offset = 1 }
                }
            },
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(6, 10, 6, 10)
        };
        return band;
    }

    /// <summary>
    /// Keeps the colour's RGB and sets alpha to round(a × 255): 0.07 gives 17.85, rounded to 18.
    /// </summary>
    private static Windows.UI.Color Fade(Windows.UI.Color c, double a) =>
        Windows.UI.Color.FromArgb((byte)Math.Round(a * 255), c.R, c.G, c.B);

    /// <summary>
    /// Glyph-and-text row: a 13-point font icon top-aligned with a 2-pixel drop, then text wrapping
    /// in the remaining width.
    /// </summary>
    public static Grid Label(string text, string glyph, Brush color,
        Brush textColor = null, string style = "MacCallout")
    {
        var g = new Grid { ColumnSpacing = 6 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(new FontIcon
        {
            Glyph = glyph, FontSize = 13, Foreground = color,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0)
        });
        // With no textColor, the text takes the icon's brush.
        var t = Mac.Text(text, style, textColor ?? color, true);
        Grid.SetColumn(t, 1);
        g.Children.Add(t);
        return g;
    }

    // The drawn symbol in its own W x H cell at its offset, drawn at its point size.
    private static Grid SpillIcon(string glyph, double font, Brush color)
    {
        // The dictionary indexer throws KeyNotFoundException for a glyph and size pair not in the
        // table.
        var icon = SpillIcons[(glyph, font)];
        var m = Mac.Drawn(glyph, font, color);
        m.HorizontalAlignment = HorizontalAlignment.Left;
        m.VerticalAlignment = VerticalAlignment.Top;
        m.Margin = new Thickness(icon.Mx, icon.My, 0, 0);
        // Layout rounding is off on both the drawing and its cell, so fractional offsets such as
        // 1.526 are kept rather than snapped to whole pixels.
        m.UseLayoutRounding = false;
        return new Grid
        {
            Width = icon.W,
            Height = icon.H,
            UseLayoutRounding = false,
            Children = { m }
        };
    }

    internal static Grid SpillLabel(string text, string glyph, Brush iconColor, Brush textColor, string style)
    {
        // Only the "MacBody" style draws at 13 points; every other style uses 12. For example,
        // "checkmark.circle.fill" has both a 12 and a 13 entry, while "info.circle" works only
        // with a non-body style.
        var font = style == "MacBody" ? 13 : 12;
        var icon = SpillIcons[(glyph, font)];
        var g = new Grid { ColumnSpacing = 8 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var slot = SpillIcon(glyph, font, iconColor);
        // Top-aligned and nudged down by the icon's own offset, so it sits on the first line of the text.
        slot.VerticalAlignment = VerticalAlignment.Top; slot.Margin = new Thickness(0, icon.Dy, 0, 0);
        g.Children.Add(slot);
        var t = Mac.Text(text, style, textColor, true);
        t.Margin = new Thickness(0, icon.Dx, 0, 0);
        Grid.SetColumn(t, 1);
        g.Children.Add(t);
        return g;
    }

    /// <summary>The whole spill log, or one cloud drive's part of it, opened with the app it is set to.</summary>
    public static void ShowSpilledFiles(string only = null)
    {
        // The whole log sits in the app's logs folder under a fixed name, and the per-drive copies
        // are carved from it.
        var file = Path.Combine(AppPaths.LogsFolder, "spilled_to_nas.log");
        try
        {
            // A missing log is created with a one-line note, so opening it always shows something.
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(AppPaths.LogsFolder);
                File.WriteAllText(file, "Nothing has spilled to the NAS yet.\n");
            }

            if (only is not null)
            {
                // One cloud drive's section: its lines are written to a copy in the temp folder.
                var dir = Path.Combine(Path.GetTempPath(), "NAS Sync Spilled Files");
                Directory.CreateDirectory(dir);
                var bad = Path.GetInvalidFileNameChars();
                // Characters not allowed in file names become '-': a name "A/B" gives "A-B.log".
                // The same name reuses and overwrites the same copy.
                var carved = Path.Combine(dir, string.Concat(only.Select(c => bad.Contains(c) ? '-' : c)) + ".log");
                // The copy holds only the lines SpilledLines picks for that drive. file is
                // switched to it only after the write succeeds.
                File.WriteAllText(carved, NasSync.Core.Sync.FillSpill.SpilledLines(File.ReadAllText(file), only));
                file = carved;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A locked or read-only log is still opened.
        }
        // Runs after any caught failure too. Whichever path was last assigned is opened: the whole
        // log if creating or carving failed.
        AppState.OpenFile(file);
    }

    /// <summary>
    /// Counts what the move would take, then asks to confirm it.
    /// True only when confirmed and the caller is still open.
    /// </summary>
    public static Task<bool> ConfirmMoveAsync(string source, string dest, int days, string name,
        IEnumerable<string> excludes, Func<bool> open = null)
    {
        // The whole count-then-ask sequence runs inside PairAsk.OneAsync, with false as its first
        // argument.
        return PairAsk.OneAsync(false, async () =>
        {
            // With no open callback, the caller is treated as open throughout.
            var still = open ?? (() => true);
            var vault = AppState.Current.Settings.Notes.Vault;
            // Counting runs with skips for the excluded paths and the notes vault. Progress
            // reports pass the running count with 0 as the second value, and the still callback
            // goes to the counter alongside the stop token.
            var count = await PairAsk.CountedAsync(Counting.Move(),
                new NasSync.Core.Sync.MoveFound(NasSync.Core.Sync.MoveLook.Skipped, null), still,
                (progress, stop) => NasSync.Core.Sync.MoveAsk.Count(source, days,
                NasSync.Core.Sync.WholeFolders.Skips(source, "", excludes, vault), n => progress(n, 0), stop));
            var go = false;
            // A null count, or a caller closed while counting, skips the question and the result
            // is false. With days ≤ 0 the age wording is left empty.
            if (count != null && still())
                go = await Ui.ShowAsync(PairAsk.Move(NasSync.Core.Sync.MoveAsk.Text(name, dest,
                         days > 0 ? PairModes.MoveAgeText(days) : "", count))) == ContentDialogResult.Primary;
            // still() is checked again after the answer, so a caller closed while the question was
            // open gets false even after a confirm.
            return go && still();
        });
    }

    /// <summary>
    /// The confirmation before Fill &amp; Spill is switched on: what the rules do, where the spilled files go,
    /// and what will move right now if the next sync runs with this plan.
    /// Answered true, that plan should be set; the limit is already validated.
    /// </summary>
    public static async Task<bool> ConfirmSpillAsync(string service, string folder, string nas, string plan, string free,
        bool firstSync, IEnumerable<string> excludes = null)
    {
        var dest = NasSync.Core.Sync.FillSpill.DestLabel(nas, AppState.Current.Settings.Nas.Host);
        // root and rest feed the heading: the service, an arrow, then the NAS destination split in
        // two parts.
        var (root, rest) = NasSync.Core.Sync.FillSpill.DestParts(nas, AppState.Current.Settings.Nas.Host);
        // The limit is already validated by the caller; these still parse in case a test calls this directly.
        int.TryParse(plan.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var planGb);
        // NumberStyles.None allows digits only: no sign, spaces inside, or separators. A failed
        // parse leaves 0, so for example an empty plan reads as 0 GB. The limit shown is plan
        // minus free: plan 200 and free 5 gives 195 GB.
        int.TryParse(free.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var freeGb);
        // Captured by the Unchecked handler below, so unticking the box disables the primary
        // button again only when files would move.
        var moveFiles = 0;   // the preview's answer, kept for the confirm box's Enabled rule
        var icon = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Child = SpillIcon("checkmark.shield.fill", 30, Mac.B("MacTeal"))
        };
        var head = new Grid { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.Children.Add(icon);
        var ht = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        ht.Children.Add(Mac.Text("Confirm Fill & Spill", "MacTitle2"));
        ht.Children.Add(Mac.PathLines(root, "MacBody", Mac.B("MacSecondaryText"),
            service + "  →  ", rest, rest));
        Grid.SetColumn(ht, 1);
        head.Children.Add(ht);

        var body = new StackPanel { Spacing = 14, Width = 532 };
        body.Children.Add(head);
        var summary = new StackPanel { Spacing = 8 };
        var measuring = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        measuring.Children.Add(Mac.Spinner(14));
        measuring.Children.Add(Mac.Secondary("Measuring " + service + "…", "MacBody"));
        summary.Children.Add(measuring);
        body.Children.Add(summary);

        var rules = new StackPanel { Spacing = 6 };
        void Bullet(string glyph, string text) =>
            rules.Children.Add(SpillLabel(text, glyph, Mac.ForText(Mac.C("MacTeal")), Mac.B("MacText"), "MacCallout"));
        Bullet("arrow.down.to.line",
            $"From now on, whenever {service} holds more than {planGb - freeGb} GB, its oldest files (by date modified) move to {dest} until {freeGb} GB is free.");
        Bullet("checkmark.seal",
            $"A file is removed from {service} only after {dest} has a copy with the same size and date.");
        Bullet("tray.full", $"Spilled files stay in {dest}. They don't come back to {service} unless you copy them back.");
        Bullet("clock", "Files changed in the last day never spill. Removed files sit in " + service + "'s own trash for about 30 days.");
        body.Children.Add(new Border
        {
            Child = rules,
            Background = Mac.Wash(0.04), CornerRadius = new CornerRadius(10), Padding = new Thickness(12)
        });
        // Hidden until the preview finds files to move; with nothing to move it never appears.
        var understood = new CheckBox { Visibility = Visibility.Collapsed }; // caption set after measuring
        AutomationProperties.SetAutomationId(understood, "SpillUnderstood");
        body.Children.Add(understood);
        var dialog = new ContentDialog
        {
            Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = "Turn On Fill & Spill",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.None,
            IsPrimaryButtonEnabled = false,   // turning it on spills files: the box must be ticked first
            XamlRoot = Ui.DialogRoot,
            RequestedTheme = Ui.Theme
        };
        dialog.Resources["ContentDialogMaxWidth"] = 581d;
        AutomationProperties.SetName(dialog, "Confirm Fill & Spill");
        // Ticking always enables the primary button; unticking enables it only when the preview
        // found nothing to move.
        understood.Checked += (_, _) => dialog.IsPrimaryButtonEnabled = true;
        understood.Unchecked += (_, _) => dialog.IsPrimaryButtonEnabled = moveFiles == 0;
        // The measurement starts only once the dialog is on screen, so the spinner shows while the
        // folder is walked.
        dialog.Opened += async (_, _) =>
        {
            var vault = AppState.Current.Settings.Notes.Vault;
            // PreviewSpill runs on the thread pool with the same skips as syncing and 2^30 as
            // bytes per GB. The await resumes on the UI thread, so the handler can change the
            // dialog's controls.
            var look = await Task.Run(() => NasSync.Core.Sync.FillSpill.PreviewSpill(folder, planGb, freeGb,
                NasSync.Core.Sync.WholeFolders.Skips(folder, "", excludes ?? Array.Empty<string>(), vault), 1_073_741_824.0));
            summary.Children.Clear();
            // An unavailable folder leaves the primary button disabled, so only Cancel closes the
            // dialog.
            if (look == null)
            {
                var red = Mac.ForText(Mac.C("MacRed"));
                summary.Children.Add(SpillLabel("The folder isn't available.", "xmark.circle.fill",
                    red, red, "MacBody"));
                return;
            }
            // Stored before the branches, so the Unchecked handler sees the measured count.
            moveFiles = look.MoveFiles;

            // Nothing over the limit: the button is enabled at once and no checkbox is shown.
            if (look.MoveFiles == 0)
            {
                var green = Mac.ForText(Mac.C("MacGreen"));
                summary.Children.Add(SpillLabel(
                    $"Nothing spills right now: {service} holds {Gb(look.Used)}, below the {planGb - freeGb} GB limit.",
                    "checkmark.circle.fill", green, green, "MacBody"));
                dialog.IsPrimaryButtonEnabled = true;           // nothing is at risk: one button is enough
                return;
            }

            // Files will move: the shield becomes an orange warning triangle and the text below
            // spells out the amount.
            icon.Child = SpillIcon("exclamationmark.triangle.fill", 30, Mac.B("MacOrange"));
            var t = new TextBlock { TextWrapping = TextWrapping.Wrap, Style = Ui.StyleOf("MacBody") };
            t.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = (firstSync ? "After the first sync has copied everything to " + dest : "After the next sync")
                       + ", about "
            });
            t.Inlines.Add(new Microsoft.UI.Xaml.Documents.Bold { Inlines = { new Microsoft.UI.Xaml.Documents.Run { Text = Gb(look.MoveBytes) } } });
            t.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = " in " });
            t.Inlines.Add(new Microsoft.UI.Xaml.Documents.Bold { Inlines = { new Microsoft.UI.Xaml.Documents.Run { Text = Plural(look.MoveFiles, "file") } } });
            t.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = $" will move out of {service} to {dest}. {service} holds {Gb(look.Used)} now."
            });
            summary.Children.Add(t);
            // Oldest and Newest are Unix seconds, shown through ShortDate as local month, day and
            // year.
            summary.Children.Add(Mac.Secondary(
                $"These are its oldest files, last changed between {ShortDate(look.Oldest)} and {ShortDate(look.Newest)}.",
                "MacBody", wrap: true));
            var panel = new StackPanel { Spacing = 3 };
            foreach (var (path, size) in look.Sample)
            {
                var row = new Grid { ColumnSpacing = 6 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var doc = SpillIcon("doc", 10, Mac.B("MacSecondaryText"));
                doc.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(doc);
                var nm = Mac.PathLines(path, "MacCaption");
                Grid.SetColumn(nm, 1); row.Children.Add(nm);
                var sz = Mac.Secondary(NasSync.Core.Status.Words.Size(size), "MacCaption");
                Grid.SetColumn(sz, 2); row.Children.Add(sz);
                panel.Children.Add(row);
            }
            // Past 8 files, the remainder is given as a count: 20 files to move gives "and 12
            // more".
            if (look.MoveFiles > 8) panel.Children.Add(Mac.Secondary(
                "and " + (look.MoveFiles - 8).ToString("N0", CultureInfo.CurrentCulture) + " more", "MacCaption"));
            summary.Children.Add(new Border
            {
                Child = panel,
                Background = Mac.Tint(Mac.C("MacOrange"), 0.14),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(10)
            });
            // RecentOnly adds a note that the folder stays over the limit, because the rest
            // changed in the last day.
            if (look.RecentOnly) summary.Children.Add(SpillLabel(
                "Even after that, " + service + " stays over the limit: the rest changed in the last day, so it waits.",
                "info.circle", Mac.ForText(Mac.C("MacOrange")), Mac.ForText(Mac.C("MacOrange")), "MacCallout"));
            // The caption repeats the exact count and size, so ticking it confirms those numbers.
            understood.Content = new TextBlock
            {
                Text = $"I understand that {Plural(look.MoveFiles, "file")} ({Gb(look.MoveBytes)}) will be removed from {service} and kept only in {dest}.",
                TextWrapping = TextWrapping.Wrap
            };
            understood.Visibility = Visibility.Visible;
            // The button names the amount and turns orange, but stays disabled until the box is
            // ticked.
            dialog.PrimaryButtonText = "Spill " + Gb(look.MoveBytes) + " and Turn On";
            dialog.PrimaryButtonStyle = Ui.StyleOf("MacOrangeProminentButton");
        };
        // Only the primary button confirms; Cancel and any other close give false.
        return await Ui.Present(dialog, true, false, Ui.Place.Middle, false, ContentDialogButton.Primary, null,
            Ui.Area(24, 14)) == ContentDialogResult.Primary;
    }

    /// <summary>The pair's own Fill &amp; Spill settings: plan size, keep-free, and Remove to switch it off.</summary>
    public static async Task ConfigureAsync(Pair pair, Action changed)
    {
        // A Basic licence can still open a pair that already has a limit, to change or remove it;
        // only adding a new one asks for Pro.
        if (AppState.Current.Basic && pair.Limit.Length == 0)
        {
            await LicenseUi.NeedsProAsync("Fill & Spill");
            return;
        }
        var service = FillSpillUi.Service(pair) ?? "The cloud drive";
        PairMenu.DestKind(pair, AppState.Current.Settings);
        var limit = pair.LimitGB;
        var on = limit != null;
        // LimitGB holds the plan and keep-free amounts, written with the invariant culture to
        // match how the boxes parse them. With no limit, the plan starts empty and keep-free
        // starts at 5.
        var plan = limit?.Item1.ToString(CultureInfo.InvariantCulture) ?? "";
        var freeGb = limit?.Item2.ToString(CultureInfo.InvariantCulture) ?? "5";
        var note = "";   // the validation message, shown under the boxes on a failed save
        // Each pass builds a fresh dialog from the values last typed and shows the last error. A
        // cancelled confirmation or a refused save goes round again; success or Cancel leaves.
        while (true)
        {
        // A pair not already in to-nas-keep gets a warning that saving switches its mode.
        var box = new LimitBox(service, pair.Local, on, plan, freeGb, pair.Excludes,
            pair.Mode != "to-nas-keep" ? "Saving changes this pair to One-way: Cloud → NAS with Never Delete on the NAS, so spilled files are never deleted there." : null);
        var dest = NasSync.Core.Sync.FillSpill.DestLabel(pair.Nas, AppState.Current.Settings.Nas.Host);
        var (spillRoot, spillRest) = NasSync.Core.Sync.FillSpill.DestParts(pair.Nas, AppState.Current.Settings.Nas.Host);

        var content = new StackPanel { Spacing = 16, Width = 552 };
        var head = new StackPanel { Spacing = 4 };
        head.Children.Add(Mac.Text("Configure Fill & Spill", "MacTitle2"));
        head.Children.Add(new TwoFoldersLine(new FolderLine(FolderPaths.Ways(pair.Local), pair.DisplayName + ": "),
            "  →  ", new FolderLine(FolderPaths.Ways(spillRoot), "", spillRest), "MacCallout",
            Mac.B("MacSecondaryText")));
        content.Children.Add(head);
        content.Children.Add(new Border
        {
            Child = box.Root, Background = Mac.Wash(0.035), CornerRadius = new CornerRadius(10), Padding = new Thickness(14)
        });

        // The spilled-files row appears only once the pair has moved at least one file. Its date
        // comes from LastMove and is left out when that returns null.
        var moved = AppState.Current.Files.MovedCount(pair.Id);
        if (moved > 0)
        {
            var shown = NasSync.Core.Sync.FillSpill.LastMove(AppState.Current.Files, pair.Id);
            var line = new Grid { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.Children.Add(Shapes.Drive(14.6, Mac.B("MacSecondaryText"), true));
            var stat = Mac.Text(FillSpillUi.Plural(moved, "file")
                + " spilled to the NAS so far" + (shown == null ? "" : $", last on {Mac.When(shown.Value.Item1.UtcDateTime)}") + ".", "MacCallout", null, true);
            stat.VerticalAlignment = VerticalAlignment.Center;   // beside the two-line button, not hung above its first line
            Grid.SetColumn(stat, 1); line.Children.Add(stat);
            // Opens the whole log, not only this pair's part.
            var open = Mac.Button("Show Spilled Files", () => FillSpillUi.ShowSpilledFiles(), "MacButton", true);
            Grid.SetColumn(open, 2); line.Children.Add(open);
            content.Children.Add(line);
        }

        // A paused pair's plan is kept, so this dialog is how it is switched on again; the note says so.
        if (pair.LimitPaused)
        {
            var grey = Mac.B("MacSecondaryText");
            content.Children.Add(FillSpillUi.SpillLabel(
                "Fill & Spill is switched off on the Fill & Spill page. Saving here switches it back on.",
                "pause.circle", grey, grey, "MacCallout"));
        }

        var err = Mac.Text(note, "MacCallout", Mac.ForText(Mac.C("MacRed")), true);
        err.Visibility = note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        content.Children.Add(err);

        var dialog = new ContentDialog
        {
            Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Ui.DialogRoot,
            RequestedTheme = Ui.Theme
        };
        // Remove is offered only when the pair already has a stored limit.
        if (limit != null) dialog.SecondaryButtonText = "Remove Fill & Spill";
        dialog.Resources["ContentDialogMaxWidth"] = 601d;
        AutomationProperties.SetName(dialog, "Configure Fill & Spill");
        // Save needs a valid plan; switched off, it only makes sense when there is a plan to remove.
        void Refresh() => dialog.IsPrimaryButtonEnabled = box.On
            ? NasSync.Core.Sync.FillSpill.LimitProblem(box.Plan, box.Free) == null
            : limit != null;
        // Refresh runs on every edit and once now, so the button state is right from the first
        // frame.
        box.Changed += Refresh;
        Refresh();
        Ui.Look(dialog, true, false, Ui.Place.Middle, false, null, null, Ui.Area(24, 16));
        dialog.SecondaryButtonStyle = Ui.StyleOf("MacTrashButton");  // the trash wash in place of the default's grey
        var remove = false;
        // Removing asks a second question before this dialog closes.
        dialog.SecondaryButtonClick += async (s, a) =>
        {
            // Cancelling the click keeps this dialog open behind the question, so answering No
            // returns to it unchanged.
            a.Cancel = true;
            if (await Ui.ShowAsync(new Dialog
            {
                Badge = "\uE738",
                Tint = Ui.Orange,
                Title = "Remove Fill & Spill from " + pair.DisplayName + "?",
                Subtitle = "Nothing more spills from this folder.",
                Points = new[]
                {
                    "Its plan size and keep-free settings are deleted.",
                    "Files that already spilled stay in " + dest + "."
                },
                Callout = "To only pause it, use the switch on the Fill & Spill page instead.",
                Primary = "Remove"
            }) != ContentDialogResult.Primary) return;
            // The flag, not the dialog result, marks a removal, since the dialog is closed with
            // Hide rather than by a button result.
            remove = true;
            dialog.Hide();
        };
        var result = await dialog.ShowAsync();

        // The typed values are read back, so a reopened dialog shows what the user entered, not
        // the stored plan.
        on = box.On;
        plan = box.Plan;
        freeGb = box.Free;
        // A removal saves an empty limit and ends at once, whatever was typed.
        if (remove)
        {
            await SaveLimitAsync(pair, "", changed);
            return;
        }
        // Cancel, or a close with no button, drops the edits without saving.
        if (result != ContentDialogResult.Primary) return;

        // Switched off, the new value is empty, so Save clears the plan. Refresh allows that only
        // when a plan existed.
        var newLimit = on ? NasSync.Core.Sync.FillSpill.LimitValue(plan, freeGb) : "";
        // A new plan, or a paused one switched back on, is confirmed first; cancelling reopens this dialog.
        var saveBase = (pair.Limit?.Replace(":paused", "", StringComparison.Ordinal) ?? "");
        // The stored value loses its pause suffix before the comparison, so resuming an unchanged
        // plan still counts as resuming. An unchanged, unpaused plan saves without asking.
        if (on && (newLimit != saveBase || pair.LimitPaused))
        {
            // Declining the confirmation reopens the settings with the typed values kept.
            if (!await FillSpillUi.ConfirmSpillAsync(service, pair.Local, pair.Nas, plan, freeGb, false, pair.Excludes)) continue;
        }
        // A refused plan's text becomes the note shown in red on the next pass.
        var error = await SaveLimitAsync(pair, newLimit, changed);
        if (error != null) { note = error; continue; }
        break;
        }
    }

    /// <summary>
    /// Saves the plan: the pair becomes to-nas-keep while Fill &amp; Spill is on, then the limit itself is stored,
    /// and an immediate sync starts so a limit typed below today's usage begins spilling now instead of at the next timer tick.
    /// Returns the problem text when the plan is refused.
    /// </summary>
    public static async Task<string> SaveLimitAsync(Pair pair, string limit, Action changed)
    {
        // An empty limit leaves the mode as it is; any plan forces to-nas-keep, so files spilled
        // to the NAS are never deleted there.
        var mode = limit.Length == 0 ? pair.Mode : "to-nas-keep";
        // The shared problem text for the plan, then any clash with the other pairs.
        var problem = NasSync.Core.Sync.FillSpill.LimitError(limit, mode)
                   ?? NasSync.Core.Sync.PairClash.LimitProblem(pair, limit, AppState.Current.Settings);
        // Nothing is stored when a problem is found; the caller shows the text instead.
        if (problem != null) return problem;

        await AppState.Current.ChangeAsync(s =>
        {
            var p = s.FindPair(pair.Id);
            // The stored pair is matched by Id inside the change; if it no longer exists, nothing
            // is written.
            if (p != null) { p.Limit = limit; p.Mode = mode; }
        });
        // Every colon in the limit is replaced: "200:5" reads as "(200 GB plan, keep free 5 GB)".
        Log.Write("app", limit.Length == 0
            ? pair.DisplayName + ": Fill & Spill is off. Files that already spilled stay on the NAS."
            : pair.DisplayName + ": Fill & Spill is on (" + limit.Replace(":", " GB plan, keep free ", StringComparison.Ordinal) + " GB). It's checked after every sync; one is running now.");
        // Only a set plan asks for a sync now; clearing one does not.
        if (limit.Length > 0) await AppState.SendAsync("sync-now", pair.Id);
        changed();
        return null;
    }

    /// <summary>
    /// Switches Fill &amp; Spill off or back on: the mark on the stored plan, nothing else.
    /// </summary>
    public static async Task SetPausedAsync(Pair pair, bool paused, Action changed)
    {
        // Only the pause suffix changes; the mode and the plan amounts stay as they are.
        await AppState.Current.ChangeAsync(s =>
        {
            var p = s.FindPair(pair.Id);
            // A pair with no plan is left alone, yet the log line is still written and changed is
            // still called.
            if (p != null && p.Limit.Length > 0)
            {
                // Stripping first keeps the suffix single: pausing twice gives "200:5:paused",
                // never "200:5:paused:paused".
                var strip = p.Limit.Replace(":paused", "", StringComparison.Ordinal);
                p.Limit = paused ? strip + ":paused" : strip;
            }
        });
        Log.Write("app", paused
            ? pair.DisplayName + ": Fill & Spill is switched off. Its settings are kept; nothing spills until it's on again."
            : pair.DisplayName + ": Fill & Spill is on again.");
        changed();
    }

    /// <summary>A Unix time as a local date, month first ("Aug 22, 2026").</summary>
    internal static string ShortDate(long t) => DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime.ToString("MMM d, yyyy", CultureInfo.CurrentCulture);
}
