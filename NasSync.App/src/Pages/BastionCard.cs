/*
 * Renders one vault as a foldable card whose content depends on whether it is locked, and rebuilds
 * that content only when a signature of everything it shows has changed. Update reads the store
 * and settings, compares the signature with the last one, and either rebuilds through Build or
 * just refreshes the auto-lock countdown through Tick. Build assembles a header plus foldable
 * sections whose bodies are created only while open, each fold keyed by the card key plus a
 * suffix. The file list survives rebuilds and is dropped only when the vault is locked. Every
 * button action is posted through Later, and Run forces a full rebuild once the action ends,
 * whether it succeeded or threw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NasSync.Core;
using NasSync.Core.Bastion;
using NasSync.Core.Browser;
using NasSync.Core.Status;
using NasSync.Core.Storage;
using Windows.UI;

namespace NasSync.App.Pages;

/// <summary>
/// One Bastion as a card: its locked or unlocked state and, unlocked, its files,
/// its space, what was moved in, and its copies on the NAS.
/// </summary>
internal sealed class BastionCard : UserControl
{
    /// <summary>
    /// Vault id; every store lookup and every fold key is derived from it.
    /// </summary>
    private readonly string _id;
    /// <summary>
    /// The file list kept across rebuilds so its browsing position survives; created on first
    /// display of the files section and cleared when the vault is locked.
    /// </summary>
    private BastionFileList _files;
    /// <summary>
    /// The border currently holding the file list; FilesPart detaches the list from it before
    /// handing the list to a new border.
    /// </summary>
    private Border _filesHost;
    /// <summary>
    /// Countdown text that Tick updates; Header sets it to null on every rebuild and only creates
    /// it while unlocked, idle and with auto-lock on.
    /// </summary>
    private TextBlock _countdown;
    /// <summary>
    /// Signature of the last build; starts empty, so the first Update always builds.
    /// </summary>
    private string _key = "";

    public BastionCard(string id)
    {
        _id = id;
        AutomationProperties.SetAutomationId(this, "BastionCard");
    }

    public string Id => _id;
    /// <summary>
    /// Prefix of all fold keys of this card: the card itself uses it bare, its sections add
    /// ".files", ".space" and so on.
    /// </summary>
    private string Key => "bastion." + _id;

    /// <summary>
    /// Rebuilds only when the signature differs or force is set; otherwise just the countdown text
    /// is refreshed.
    /// </summary>
    public void Update(bool force = false)
    {
        // A vault that is no longer in the store leaves the card as it was.
        var b = BastionStore.Find(_id);
        if (b == null) return;
        var open = BastionStore.IsOpen(_id);
        // Locking drops the file list, so the next unlock starts with a freshly created one.
        if (!open) { _files = null; _filesHost = null; }
        var one = BastionStore.State.Get(_id);
        var st = BastionStore.Stats(_id);
        var rec = BastionStore.Record(_id);
        var p = AppState.Current.Settings.Protect;
        // The signature joins every value the card shows, including the fold state of the card and
        // of each section, and ends with a five-minute bucket of wall time, so texts such as "ago"
        // times are rebuilt at least every five minutes when Update is called. For example, 12:03
        // and 12:04 share a bucket; at 12:05 the number grows by one and the card rebuilds.
        var sig = string.Join("|", b.Name, b.PcFolder, b.NasFolder, b.Hello, b.Saved, b.AutoLock,
            BastionStore.Status(b), open, BastionStore.Busy(_id), BastionStore.Size(_id), st?.At.Ticks,
            rec?.Events.Count, rec?.Points.Count, BastionStore.Measuring(_id), one.Pending,
            one.CopiedAt, one.Copies.Count, one.PasswordSet,
            AppState.Current.Basic, BastionStore.HelloAvailable, p.On, p.Bastion, AppState.Current.Protect.LastBastion(_id),
            string.Join(",", new[] { "", ".files", ".space", ".activity", ".copies", ".security", ".settings" }
                        .Select(k => Folds.IsClosed(Key + k))),
            (long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMinutes / 5);
        if (!force && sig == _key) { Tick(); return; }
        _key = sig;
        Content = Build(b, open);
        Tick();
    }

    public void FilesChanged() => _files?.Reload();
    public void CatchUp() => _files?.CatchUp();
    public void JobMoved() => _files?.ShowJob();

    /// <summary>
    /// Works out the seconds left before auto-lock as AutoLock minutes minus the time since last
    /// use, clamped at zero. With AutoLock 10 and 125 s since last use: 600 − 125 = 475 s, and
    /// ceiling(475 / 60) gives "Locks in 8 min"; any value below 60, including zero, shows "under a
    /// minute".
    /// </summary>
    public void Tick()
    {
        // Nothing to do while no countdown was built, that is when locked, busy or with auto-lock
        // off.
        if (_countdown == null) return;
        var b = BastionStore.Find(_id);
        if (b == null) return;
        var left = Math.Max(0, b.AutoLock * 60 - (DateTime.UtcNow - BastionStore.LastUse(_id)).TotalSeconds);
        _countdown.Text = left < 60 ? "Locks in under a minute"
            : $"Locks in {(int)Math.Ceiling(left / 60)} min";
    }

    // MARK: The whole card

    private Border Build(BastionInfo b, bool open)
    {
        var light = BastionStore.Status(b);
        var busy = BastionStore.Busy(_id) != null;
        // With a Good or Neutral status tone a folded card is unfolded again before building, so
        // only a card in another tone stays folded.
        if (light.Tone is Tone.Good or Tone.Off && Folds.IsClosed(Key)) Folds.Set([Key], false);
        var closed = Folds.IsClosed(Key);
        var sections = new StackPanel { Spacing = 14 };
        sections.Children.Add(Header(b, light, open, busy, closed));
        // Folded, the card shows only its header; everything below is built only when unfolded.
        if (!closed)
        {
            sections.Children.Add(Mac.Divider());
            sections.Children.Add(Where(b, open));
            // In Basic mode a vault that already has a NAS folder gets a note instead of its NAS
            // copy section.
            if (AppState.Current.Basic && b.NasFolder.Length > 0)
                sections.Children.Add(LicenseUi.ProNote("A copy on the NAS",
                    "This PC's Bastion keeps working. Its copy on the NAS catches up when Pro is back."));
            // Files, space and activity exist only while unlocked; locked, a single panel with an
            // Unlock button stands in for them.
            if (open)
            {
                sections.Children.Add(Mac.Divider());
                sections.Children.Add(Section(".files", "Files", "\uE8B7",
                    null, FilesPart));
                sections.Children.Add(Mac.Divider());
                sections.Children.Add(Section(".space", "Space", "\uE9D2",
                    SpaceTools(b), () => SpacePart(b)));
                sections.Children.Add(Mac.Divider());
                sections.Children.Add(Section(".activity", "Activity", "\uE81C",
                    null, ActivityPart));
                if (b.NasFolder.Length > 0 && !AppState.Current.Basic)
                {
                    sections.Children.Add(Mac.Divider());
                    sections.Children.Add(Section(".copies", "NAS copy", "externaldrive.connected.to.line.below",
                        null, CopiesPart));
                }
            }
            else
            {
                sections.Children.Add(Mac.Divider());
                sections.Children.Add(LockedPanel(b, busy));
            }
            sections.Children.Add(Mac.Divider());
            // The check tool is offered only while unlocked, since it reads every file back.
            sections.Children.Add(Section(".security", "Security", "\uEA18",
                open ? SecurityTools(b, busy) : null, () => SecurityPart(b)));
            sections.Children.Add(Mac.Divider());
            sections.Children.Add(Section(".settings", "Settings", "\uE713",
                null, () => SettingsPart(b, busy)));

            var changePassword = Mac.Button("Change Password", () => Later(() => BastionStore.ChangePasswordAsync(b)),
                "MacButton", !busy, null);
            AutomationProperties.SetAutomationId(changePassword, "BastionChangePassword");
            var remove = Mac.Button("Remove", () => Later(() => BastionStore.RemoveAsync(b)),
                "MacButton", !busy,
                "Stop using it in NAS Sync. The Bastion itself stays where it is.");
            AutomationProperties.SetAutomationId(remove, "BastionRemove");
            var actions = new Grid();
            actions.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            actions.Children.Add(Mac.Line(changePassword, remove));
            // The Lock button sits at the right of the action row only while unlocked; the Unlock
            // button lives in the locked panel, or in the header when folded.
            if (open)
            {
                var main = MainButton(b, true, busy);
                Grid.SetColumn(main, 1);
                actions.Children.Add(main);
            }
            sections.Children.Add(actions);
        }
        return Mac.Card(sections, 18);
    }

    /// <summary>
    /// Header row: a foldable left part with the feature mark, name and scope, and a right part
    /// with the countdown, the status pill, the main button when folded, and the chevron. The left
    /// part and the chevron both toggle the same fold key.
    /// </summary>
    private Grid Header(BastionInfo b, Light light, bool open, bool busy, bool closed)
    {
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // The transparent background makes the whole grid area receive pointer input, so a click
        // between the texts still folds.
        var folding = new Grid { ColumnSpacing = 12, Background = new SolidColorBrush(Colors.Transparent) };
        folding.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        folding.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        folding.Children.Add(Mac.Feature("Bastion", closed ? 36 : 48));
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var name = Mac.Text(b.Name, "MacTitle3", null, true);
        AutomationProperties.SetAutomationId(name, "BastionName");
        text.Children.Add(name);
        var scope = Mac.Secondary(b.NasFolder.Length == 0 ? "Encrypted, on this PC" : "Encrypted, on this PC and the NAS",
            "MacCallout", false);
        scope.TextWrapping = TextWrapping.Wrap;
        scope.TextTrimming = TextTrimming.None;
        text.Children.Add(scope);
        Grid.SetColumn(text, 1);
        folding.Children.Add(text);
        Mac.Foldable(folding, Key, closed);
        row.Children.Add(folding);

        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // Reset here so Tick never writes to the countdown of an earlier build.
        _countdown = null;
        if (open && !busy && b.AutoLock > 0)
        {
            _countdown = Mac.Secondary("", "MacCaption", false);
            var tip = Mac.Line(Mac.Icon("\uE916", 11, null), _countdown);
            tip.Spacing = 4;
            ToolTipService.SetToolTip(tip, $"It locks itself {b.AutoLock} minutes after it was last used: unlocked, a file in it opened or changed, or browsed in NAS Sync");
            AutomationProperties.SetAutomationId(_countdown, "BastionCountdown");
            right.Children.Add(tip);
        }
        var pill = Mac.Pill(light.Words, light.Tone, busy, false);
        AutomationProperties.SetAutomationId(pill, "BastionStatus");
        right.Children.Add(pill);
        // Folded, the body and its buttons are not built, so the Lock or Unlock button moves into
        // the header.
        if (closed) right.Children.Add(MainButton(b, open, busy));
        var chevron = new Grid { Background = new SolidColorBrush(Colors.Transparent),
            Children = { Mac.Chevron(closed) } };
        Mac.Foldable(chevron, Key, closed);
        right.Children.Add(chevron);
        Grid.SetColumn(right, 1);
        row.Children.Add(right);
        return row;
    }

    /// <summary>
    /// Lock or Unlock depending on open; a successful unlock also unfolds the card so its contents
    /// show at once.
    /// </summary>
    private Button MainButton(BastionInfo b, bool open, bool busy)
    {
        var main = open
            ? Mac.Button("Lock", () => Later(() => BastionStore.LockAsync(b)), "MacProminentButton", !busy, null)
            : Mac.Button("Unlock", () => Later(async () =>
            {
                if (await BastionStore.UnlockAsync(b)) Folds.Set([Key], false);
            }), "MacProminentButton", !busy, null);
        AutomationProperties.SetAutomationId(main, open ? "BastionLock" : "BastionUnlock");
        return main;
    }

    /// <summary>
    /// Location rows: the PC bundle always, then either a reason for no NAS copy or the NAS bundle
    /// with its copy state, and finally the size, or "…" until the store has one.
    /// </summary>
    private StackPanel Where(BastionInfo b, bool open)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(BundleRow("On this PC", b.Bundle));
        if (b.NasFolder.Length == 0)
            panel.Children.Add(Mac.Row("On the NAS",
                AppState.Current.Basic ? "Part of NAS Sync Pro" : "No copy"));
        else
        {
            panel.Children.Add(BundleRow("On the NAS", b.NasBundle));
            panel.Children.Add(Mac.Row("NAS copy", NasCopyText(open)));
        }
        panel.Children.Add(Mac.Row("Size", BastionStore.Size(_id) is { } n ? Words.Gb(n) : "…"));
        return panel;
    }

    /// <summary>
    /// Path row with a button that shows the path in File Explorer. The path text width follows the
    /// row: row width minus the 100-wide label, the column spacing and 36 for the button, clamped
    /// to 40–560. A 500-wide row with spacing 12 gives 500 − 100 − 12 − 36 = 352.
    /// </summary>
    private static Grid BundleRow(string label, string path)
    {
        var pathText = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var text = Mac.PathLines(path, "MacBody", null, "", "", "", 1, true, path);
        text.MaxWidth = 560;
        pathText.Children.Add(text);
        var show = Mac.PlainIcon("\uE721", "Show in File Explorer", () => AppState.ShowInExplorer(path), 24, 12);
        show.Margin = new(0, -4, 0, -4);
        pathText.Children.Add(show);
        var row = Mac.Row(label, pathText, 100);
        row.SizeChanged += (_, e) => text.MaxWidth = Math.Clamp(e.NewSize.Width - 100 - row.ColumnSpacing - 36, 40, 560);
        return row;
    }

    /// <summary>
    /// Pending while unlocked means the copy is made at lock time; pending while locked means it is
    /// waiting for the NAS. Not pending, the time of the last copy is shown, or the lock-time
    /// wording if no copy has been made.
    /// </summary>
    private string NasCopyText(bool open)
    {
        var one = BastionStore.State.Get(_id);
        if (one.Pending) return open ? "Brought up to date when it locks" : "Waiting for the NAS";
        return one.CopiedAt is { } at ? "Up to date · " + Words.AgoNamed(at) : "Brought up to date when it locks";
    }

    /// <summary>
    /// Three columns: a fixed 40-wide padlock drawing, the explanation taking the rest, and the
    /// Unlock button.
    /// </summary>
    private Border LockedPanel(BastionInfo b, bool busy)
    {
        var row = new Grid { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new() { Width = new(40) });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var drawn = Shapes.Padlock(26, Mac.B("MacSecondaryText"), false);
        drawn.HorizontalAlignment = HorizontalAlignment.Center;
        drawn.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(drawn);
        var words = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Mac.Text("Locked", "MacHeadline"));
        words.Children.Add(Mac.Secondary("Unlock it to see its files, how its space is used, and what was moved in. That record is kept inside the Bastion, encrypted with everything else.",
            "MacCallout", true));
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        var main = MainButton(b, false, busy);
        Grid.SetColumn(main, 2);
        row.Children.Add(main);
        return new Border { Padding = new(14), CornerRadius = new(10), Background = Mac.Wash(0.04), Child = row };
    }

    /// <summary>
    /// Builds one foldable section under the key Key + suffix. The tools and the body appear only
    /// while it is open, and the body is created by calling content only then, so folded sections
    /// cost nothing.
    /// </summary>
    private StackPanel Section(string suffix, string title, string glyph, UIElement tools,
        Func<UIElement> content)
    {
        var key = Key + suffix;
        var closed = Folds.IsClosed(key);
        var column = new StackPanel { Spacing = 10 };
        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var lineContent = Mac.Line(Mac.Symbol(glyph, 14, Mac.B("MacText")), Mac.Text(title, "MacHeadline"));
        var line = new Grid { Background = new SolidColorBrush(Colors.Transparent), Children = { lineContent } };
        Mac.Foldable(line, key, closed);
        header.Children.Add(line);
        if (!closed && tools != null)
        {
            // Grid.SetColumn takes a FrameworkElement, so tools must be one.
            Grid.SetColumn((FrameworkElement)tools, 1);
            header.Children.Add(tools);
        }
        var chevron = new Grid { Background = new SolidColorBrush(Colors.Transparent), Children = { Mac.Chevron(closed) } };
        Mac.Foldable(chevron, key, closed);
        Grid.SetColumn(chevron, 2);
        header.Children.Add(chevron);
        column.Children.Add(header);
        if (!closed) column.Children.Add(content());
        return column;
    }

    // MARK: Files

    private UIElement FilesPart()
    {
        // The same list is reused across rebuilds; a XAML element can have only one parent, so it
        // is removed from the previous border before being placed in a new one.
        _files ??= new BastionFileList(_id);
        if (_filesHost != null) _filesHost.Child = null;
        _filesHost = new Border { Child = _files };
        return _filesHost;
    }

    // MARK: Space

    private StackPanel SpaceTools(BastionInfo b)
    {
        // While the store is measuring, a spinner shows before the measure button.
        var cluster = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (BastionStore.Measuring(_id)) cluster.Children.Add(Mac.Spinner(13));
        cluster.Children.Add(Mac.PlainIcon("\uE72C", "Measure again",
            () => BastionStore.Measure(b), 26, 13));
        return cluster;
    }

    /// <summary>
    /// Shows three figure tiles from the last measurement, then the kind bar when there are bytes,
    /// a growth chart once there are at least two record points, and the largest files. With no
    /// measurement yet only a spinner and "Measuring…" show.
    /// </summary>
    private UIElement SpacePart(BastionInfo b)
    {
        var st = BastionStore.Stats(_id);
        if (st == null) return Mac.Line(Mac.Spinner(13), Mac.Secondary("Measuring…", "MacBody", false));

        var figures = new StackPanel { Spacing = 14 };

        var inIt = Dash.Tile("In it", "\uE8C8", Mac.C("MacTeal"), out var inItFigure, out var inItWhere,
            "BastionInIt");
        inItFigure.Text = Words.Gb((long)st.Bytes);
        inItWhere.Text = StatusRules.Count(st.Files, "file") + " in " + StatusRules.Count(st.Folders, "folder");
        var room = Dash.Tile("Room to grow", "\uE898", Mac.C("MacBlue"), out var roomFigure, out var roomWhere, null);
        roomFigure.Text = Words.Gb((long)st.Free);
        roomWhere.Text = "limited by this PC's free space";
        var onPc = Dash.Tile("On this PC", "\uEDA2", Mac.C("MacGray"), out var onPcFigure, out var onPcWhere, null);
        // Same size value as in the location rows, with "…" until it is known.
        onPcFigure.Text = BastionStore.Size(_id) is { } n ? Words.Gb(n) : "…";
        onPcWhere.Text = "encrypted, with its Trash";
        figures.Children.Add(Dash.Flow([inIt, room, onPc], 150, 10));

        if (st.Bytes > 0) figures.Children.Add(Kinds(st));
        var record = BastionStore.Record(_id);
        if (record?.Points is { Count: >= 2 })
            figures.Children.Add(new BastionGrowthChart(record.Points));
        if (st.Largest.Count > 0) figures.Children.Add(Largest(st));
        return figures;
    }

    /// <summary>
    /// Proportional bar of space per file kind plus a legend. Each kind's star width is at least
    /// 1/200 of the total, so tiny kinds stay visible: with 200 GB in all, a 0.1 GB kind is drawn
    /// as if it held 1 GB. MinWidth 2 keeps even that visible on narrow cards.
    /// </summary>
    private static StackPanel Kinds(BastionStats st)
    {
        var bar = new StackPanel { Spacing = 8 };
        var track = new Grid { Height = 14, ColumnSpacing = 2 };
        for (var i = 0; i < st.Kinds.Count; i++)
        {
            var kind = st.Kinds[i];
            track.ColumnDefinitions.Add(new() { Width = new(Math.Max(kind.Bytes, st.Bytes / 200), GridUnitType.Star), MinWidth = 2 });
            var first = i == 0;
            var last = i == st.Kinds.Count - 1;
            // CornerRadius runs top-left, top-right, bottom-right, bottom-left, so the first piece
            // rounds its left end and the last its right end; a single kind gets all four corners
            // rounded.
            var piece = new Border
            {
                Background = Ui.Brush(KindColor(kind.Name)),
                CornerRadius = new(first ? 7 : 0, last ? 7 : 0, last ? 7 : 0, first ? 7 : 0)
            };
            ToolTipService.SetToolTip(piece, $"{kind.Name}: {Words.Gb((long)kind.Bytes)}, {StatusRules.Count(kind.Files, "file")}");
            Grid.SetColumn(piece, i);
            track.Children.Add(piece);
        }
        // The track carries the whole breakdown as its accessible name, since its pieces have only
        // tooltips.
        AutomationProperties.SetName(track, string.Join(", ", st.Kinds.Select(k => k.Name + " " + Words.Gb((long)k.Bytes))));
        bar.Children.Add(track);
        var legend = new List<FrameworkElement>();
        foreach (var kind in st.Kinds)
        {
            var figure = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            figure.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new(3),
                Background = Ui.Brush(KindColor(kind.Name)), VerticalAlignment = VerticalAlignment.Center });
            figure.Children.Add(Mac.Text(kind.Name, "MacCallout"));
            figure.Children.Add(Mac.Secondary(Words.Gb((long)kind.Bytes), "MacCallout", false));
            legend.Add(figure);
        }
        bar.Children.Add(Dash.Flow(legend, 230, 6));
        return bar;
    }

    private static Color KindColor(string kind) => StorageColors.Rgb(FileKinds.ColorOf(kind));

    /// <summary>
    /// Lists at most six of the largest files; clicking one unfolds the files section and points
    /// the file list at that file's folder.
    /// </summary>
    private StackPanel Largest(BastionStats st)
    {
        var column = new StackPanel { Spacing = 4 };
        column.Children.Add(Mac.Text("Largest files", "MacCaptionSecondary", null, false, FontWeights.SemiBold));
        foreach (var f in st.Largest.Take(6))
        {
            // Splits at the last '/': "Photos/2020/a.jpg" gives name "a.jpg" and folder
            // "Photos/2020", shown as "Photos\2020". A path without '/' gives index −1 + 1 = 0, so
            // the whole path is the name and the folder is empty.
            var name = f.Path[(f.Path.LastIndexOf('/') + 1)..];
            var folder = f.Path.Contains('/') ? f.Path[..f.Path.LastIndexOf('/')] : "";
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.Children.Add(new Image { Source = BrowserShell.Icon(new(f.Path, name, false, false, false)), Width = 16, Height = 16 });
            var where = new NameAndFolderLine(Mac.Text(name, "MacBody"),
                new() { Style = Ui.StyleOf("MacCaption"), Foreground = Mac.B("MacTertiaryText") },
                folder.Replace('/', '\\'), "", 8);
            Grid.SetColumn(where, 1);
            row.Children.Add(where);
            var size = Mac.Secondary(Words.Gb((long)f.Bytes), "MacBody", false);
            Grid.SetColumn(size, 2);
            row.Children.Add(size);
            var patch = new Button { Style = Ui.StyleOf("MacPlainButton"), Content = row,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new(4, 2, 4, 2) };
            ToolTipService.SetToolTip(patch, "Show its folder above");
            AutomationProperties.SetName(patch, name + ", " + Words.Gb((long)f.Bytes));
            patch.Click += (_, _) =>
            {
                if (Folds.IsClosed(Key + ".files")) Folds.Set([Key + ".files"], false);
                // _files stays null until the files section has been shown once while unlocked; in
                // that case the navigation is skipped.
                _files?.Go(folder, f.Path);
            };
            column.Children.Add(patch);
        }
        return column;
    }

    // MARK: Activity

    private UIElement ActivityPart()
    {
        // In and out totals cover only the last 30 days, while "last unlocked" takes the latest
        // unlock over the whole record and the recent list shows the eight newest moves of any
        // age.
        var all = BastionStore.Record(_id)?.Events ?? [];
        var moves = all.Where(e => e.Kind is "in" or "out").ToList();
        var since = DateTime.UtcNow.AddDays(-30);
        var recent = moves.Where(e => e.At >= since).ToList();
        var ins = recent.Where(e => e.Kind == "in").ToList();
        var outs = recent.Where(e => e.Kind == "out").ToList();
        var column = new StackPanel { Spacing = 14 };

        var inTile = Dash.Tile("In, last 30 days", "\uE896", Mac.C("MacTeal"), out var inFigure, out var inWhere,
            "BastionIn30");
        inFigure.Text = StatusRules.Count(ins.Sum(e => e.Files), "file");
        inWhere.Text = Words.Gb((long)ins.Sum(e => e.Bytes));
        var outTile = Dash.Tile("Out, last 30 days", "\uE898", Mac.C("MacOrange"), out var outFigure, out var outWhere, null);
        outFigure.Text = StatusRules.Count(outs.Sum(e => e.Files), "file");
        outWhere.Text = Words.Gb((long)outs.Sum(e => e.Bytes));
        var opens = all.Where(e => e.Kind == "unlocked").ToList();
        var opensTile = Dash.Tile("Unlocked, last 30 days", "\uE785", Mac.C("MacPurple"),
            out var opensFigure, out var opensWhere, null);
        opensFigure.Text = StatusRules.Count(opens.Count(e => e.At >= since), "time");
        // With no unlock recorded, a single space fills the line.
        opensWhere.Text = opens.Count > 0 ? "last " + Words.AgoNamed(opens.Max(e => e.At)) : " ";
        column.Children.Add(Dash.Flow([inTile, outTile, opensTile], 150, 10));

        // The day chart is built only when there were moves in the last 30 days.
        if (recent.Count > 0) column.Children.Add(new BastionDayChart(recent));

        var shown = moves.OrderByDescending(e => e.At).Take(8).ToList();
        if (shown.Count == 0) column.Children.Add(Mac.Secondary("Files you move or copy in show here, with when they came in and from where.", "MacCallout", true));
        else
        {
            var list = new StackPanel { Spacing = 6 };
            list.Children.Add(Mac.Text("Recent", "MacCaptionSecondary", null, false, FontWeights.SemiBold));
            foreach (var e in shown) list.Children.Add(EventLine(e));
            column.Children.Add(list);
        }
        return column;
    }

    /// <summary>
    /// One recent move: direction mark, "Moved/Copied n file(s) in from/out to" with its place, an
    /// optional checked mark, up to four names, the time ago with the full local time as tooltip,
    /// and the size when above zero.
    /// </summary>
    private static Grid EventLine(BastionEvent e)
    {
        // N0 uses the current culture's digit grouping; exactly one file takes the singular.
        var files = e.Files.ToString("N0", CultureInfo.CurrentCulture) + (e.Files == 1 ? " file" : " files");
        var (what, icon, color) = e.Kind == "out"
            ? ((e.Moved ? "Moved" : "Copied") + " " + files + " out to ", "\uE898", Mac.C("MacOrange"))
            : ((e.Moved ? "Moved" : "Copied") + " " + files + " in from ", "\uE896", Mac.C("MacTeal"));
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new() { Width = new(18) });
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new() { Width = new(64) });
        var mark = Mac.Icon(icon, 14, Ui.Brush(color));
        mark.VerticalAlignment = VerticalAlignment.Top;
        mark.Margin = new(0, 2, 0, 0);
        row.Children.Add(mark);
        var words = new StackPanel { Spacing = 1 };
        var place = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var where = Mac.PathLines(e.Place, "MacBody", null, what, "", "", 1, true, null);
        where.MaxWidth = 520;
        place.Children.Add(where);
        row.SizeChanged += (_, s) => where.MaxWidth =
            Math.Clamp(s.NewSize.Width - 18 - 64 - 3 * row.ColumnSpacing - 90, 40, 520);
        if (e.Checked)
        {
            var ok = Mac.Icon("\uEC61", 12, Mac.B("MacGreen"));
            ToolTipService.SetToolTip(ok, "Every byte was checked");
            place.Children.Add(ok);
        }
        words.Children.Add(place);
        if (e.Names.Count > 0)
            words.Children.Add(new TextBlock
            {
                Text = string.Join(", ", e.Names.Take(4)) + (e.Names.Count > 4 || e.Files > e.Names.Count ? ", …" : ""),
                Style = Ui.StyleOf("MacCaptionSecondary"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap
            });
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        var when = Mac.Secondary(Words.AgoNamed(e.At), "MacCaption");
        when.VerticalAlignment = VerticalAlignment.Top;
        ToolTipService.SetToolTip(when, e.At.ToLocalTime().ToString("f"));
        Grid.SetColumn(when, 2);
        row.Children.Add(when);
        if (e.Bytes > 0)
        {
            var size = Mac.Secondary(Words.Gb((long)e.Bytes), "MacCaption");
            size.HorizontalAlignment = HorizontalAlignment.Right;
            size.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(size, 3);
            row.Children.Add(size);
        }
        // The accessible name is the action text alone, for example "Copied 3 files in from ".
        AutomationProperties.SetName(row, what);
        return row;
    }

    // MARK: Copies

    private UIElement CopiesPart()
    {
        // Copies are read as oldest first: the last entry is the one shown as "Last copied". The
        // usual duration is the median over successful copies only, while the byte total and the
        // failure count cover every copy kept.
        var copies = BastionStore.State.Get(_id).Copies;
        if (copies.Count == 0) return Mac.Secondary("Each time it locks, the changed parts are copied to the NAS. Those copies show here.", "MacCallout", true);
        var good = copies.Where(c => c.Ok).ToList();
        var last = copies[^1];
        var column = new StackPanel { Spacing = 14 };
        var last1 = Dash.Tile("Last copied", "\uE823", last.Ok ? Mac.C("MacGreen") : Mac.C("MacOrange"),
            out var last1Figure, out var last1Where, "BastionLastCopied");
        last1Figure.Text = Words.AgoNamed(last.At);
        last1Where.Text = last.Ok ? "up to date" : "didn't finish";
        var took = Dash.Tile("Usually takes", "\uE916", Mac.C("MacTeal"), out var tookFigure, out var tookWhere, null);
        // The median takes the element at Count / 2 of the sorted durations, the upper middle for
        // an even count: 10, 20, 30 and 40 s give index 2, so "30 s". With no successful copy a
        // dash shows.
        tookFigure.Text = good.Count == 0 ? "–" : Secs(good.Select(c => c.Seconds).OrderBy(s => s).ElementAt(good.Count / 2));
        tookWhere.Text = "only the changed parts are copied";
        var used = Dash.Tile($"Copied, last {copies.Count} times", "\uE898", Mac.C("MacBlue"), out var usedFigure, out var usedWhere, null);
        usedFigure.Text = Words.Gb((long)copies.Sum(c => c.Bytes));
        usedWhere.Text = $"{copies.Count - good.Count} didn't finish";
        column.Children.Add(Dash.Flow([last1, took, used], 150, 10));
        column.Children.Add(new BastionCopyChart(copies));
        return column;
    }

    /// <summary>
    /// Below 60 seconds shows whole seconds; otherwise minutes rounded with Math.Round's default
    /// half-to-even, so 90 s gives 1.5 and then "2 min", and 150 s gives 2.5 and then also "2 min".
    /// </summary>
    private static string Secs(double t) => t < 60
        ? $"{(int)Math.Round(t)} s"
        : $"{(int)Math.Round(t / 60)} min";

    // MARK: Security

    private StackPanel SecurityTools(BastionInfo b, bool busy)
    {
        // Unlike the other actions, this one is not posted through Later, so no forced rebuild
        // follows when it ends.
        var check = Mac.Button("Check for Problems", () => BastionStore.CheckAsync(b), "MacButton",
            !busy, "Read every file in it back and check each one, byte for byte");
        AutomationProperties.SetAutomationId(check, "BastionCheck");
        return Mac.Line(check);
    }

    /// <summary>
    /// Static facts plus the file protection line. When protection is on for vaults, the last
    /// result from LastBastion is read as (time, files checked, files kept out); with no result it
    /// says none yet, and with protection off it says files aren't checked.
    /// </summary>
    private StackPanel SecurityPart(BastionInfo b)
    {
        var column = new StackPanel { Spacing = 10 };
        var facts = new StackPanel { Spacing = 6 };
        facts.Children.Add(Mac.Row("Encryption", "AES-256 (GCM), in NAS Sync's own encrypted folder"));
        var ways = new List<string> { "Password" };
        if (b.Hello) ways.Add("Windows Hello");
        if (b.Saved) ways.Add("Credential Manager");
        facts.Children.Add(Mac.Row("Unlocks with", string.Join(" · ", ways)));
        facts.Children.Add(Mac.Row("Password",
            BastionStore.State.Get(_id).PasswordSet is { } made ? "Set " + Words.AgoNamed(made) : "Set when it was made"));
        // With auto-lock off, only the text for zero is shown, without the sleep or lock addition.
        facts.Children.Add(Mac.Row("Locks", b.AutoLock == 0 ? BastionInfo.LockText(0)
            : BastionInfo.LockText(b.AutoLock) + ", and when the PC sleeps or locks"));
        var p = AppState.Current.Settings.Protect;
        var check = p.On && p.Bastion
            ? (AppState.Current.Protect.LastBastion(_id) is { } r
                ? "Checked " + StatusRules.Count(r.Item2, "file") + " going in " + Words.AgoLong(r.Item1)
                    + (r.Item3 == 0 ? ", nothing found" : $", {r.Item3} kept out")
                : "Checks files going in (none yet)")
            : "Off: files going in aren't checked";
        facts.Children.Add(Mac.Row("File Protection", check));
        column.Children.Add(facts);
        column.Children.Add(Mac.Secondary("Nobody can open it without its password, NAS Sync included." + (b.NasFolder.Length == 0 ? ""
            : " Its copy on the NAS is encrypted the same way and brought up to date each time it locks."), "MacCallout", true));
        return column;
    }

    // MARK: Settings

    private StackPanel SettingsPart(BastionInfo b, bool busy)
    {
        // NAS folder buttons, the auto-lock choice and the two unlock options. Each change is
        // posted through Later, so the card rebuilds when it finishes.
        var column = new StackPanel { Spacing = 8 };
        var nasButtons = new List<UIElement> { Mac.Button(
            b.NasFolder.Length == 0 ? "Choose a NAS Folder" : "Change",
            () => Later(() => BastionStore.ChooseNasFolderAsync(b)), "MacButton", !busy, null) };
        // Stop is offered only when a NAS folder is set; the first button either chooses a folder
        // or changes it.
        if (b.NasFolder.Length > 0)
            nasButtons.Add(Mac.Button("Stop", () => Later(() => BastionStore.StopNasCopyAsync(b)), "MacButton",
                !busy, "Stop keeping a copy on the NAS. The copy already there stays."));
        AutomationProperties.SetAutomationId(nasButtons[0], "BastionNasFolder");
        column.Children.Add(Mac.Row("Copy on the NAS", Mac.Line(nasButtons.ToArray()), 120));
        var popup = Mac.PopUp(BastionInfo.LockText(b.AutoLock),
            BastionInfo.LockChoices.Select(m => (BastionInfo.LockText(m), m == b.AutoLock,
                (Action)(() => Later(() => BastionStore.SetAutoLockAsync(b, m))))),
            "BastionAutoLock");
        popup.HorizontalAlignment = HorizontalAlignment.Left;
        column.Children.Add(Mac.Row("Lock", popup, 120));
        var hello = Mac.CheckBox("Unlock with Windows Hello", b.Hello,
            on => Later(() => BastionStore.SetUnlockAsync(b, on, b.Saved)), "BastionHello",
            BastionStore.HelloAvailable || b.Hello,
            BastionStore.HelloAvailable ? "Unlock with your face, fingerprint or PIN instead of typing the password" : "This PC has no Windows Hello set up");
        column.Children.Add(hello);
        var saved = new StackPanel { Spacing = 2 };
        saved.Children.Add(Mac.CheckBox("Unlock without asking (password saved in Credential Manager)", b.Saved,
            on => Later(() => BastionStore.SetUnlockAsync(b, b.Hello, on)), "BastionSaved",
            true, null));
        var note = Mac.Secondary("Anyone who can sign in to this PC as you could open it.", "MacCaption", true);
        note.Margin = new(20, 0, 0, 0);
        saved.Children.Add(note);
        column.Children.Add(saved);
        return column;
    }


    // MARK: Doing

    private void Later(Func<Task> act) => GuardedQueue.Post(DispatcherQueue, () => _ = Run(act));

    /// <summary>
    /// Later posts the action to this control's dispatcher queue and discards the resulting task.
    /// Run awaits it, and the finally block forces a full rebuild whether the action succeeded or
    /// threw, since button states and texts depend on the store's new state.
    /// </summary>
    private async Task Run(Func<Task> act)
    {
        try { await act(); }
        finally { Update(force: true); }
    }
}
