/*
 * Builds the WinUI controls for one folder pair's edit form: header badges and signs, numbered
 * step cards, the File Protection box, and three stateful editors for File Change Sync, schedule
 * with priority, and sync direction. The static helpers return fresh elements that the caller
 * places and owns. Each editor class builds its controls once in its constructor and exposes them
 * through Root, ScheduleRoot, PriorityRoot or Parts. It keeps the current choice in fields and
 * properties and redraws through a private Show that runs after every edit. Show raises Changed so
 * the owning form can re-read the values; the form pushes outside changes back in through Follow,
 * Instant, Dest, Limited or Set.
 */
using NasSync.Core;
using NasSync.Core.Status;
using NasSync.Core.Sync;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Automation;

namespace NasSync.App.Pages;

// Shared building blocks of the Edit Pair form.
internal static class PairParts
{
    /// <summary>
    /// A 52 by 52 tile with 12-pixel rounded corners and a gradient from the given color, holding a
    /// sign such as FilterSign or FolderGearSign. It is top-aligned, so it stays at the top of
    /// Head's row when the title and subtitle wrap to several lines.
    /// </summary>
    public static Border Badge(FrameworkElement sign, Color color) => new()
    {
        Width = 52, Height = 52, CornerRadius = new CornerRadius(12),
        Background = Mac.Gradient(color), VerticalAlignment = VerticalAlignment.Top,
        Child = sign,
    };

    /// The card header. The subtitle wraps when wrap is set; otherwise it is cut in the middle.
    public static Grid Head(FrameworkElement badge, string title, string subtitle, bool wrap) => Head(badge, title, wrap
        ? Mac.Secondary(subtitle, "MacBody", wrap: true)
        : Mac.Fitted(subtitle, "MacBody", Mac.Cut.Middle, Mac.B("MacSecondaryText")));

    // `line` decides how the second line cuts: the filters line keeps this wrapped Secondary, and
    // the folders line keeps its middle ellipsis, which reads better than a cut at the edge.
    public static Grid Head(FrameworkElement badge, string title, FrameworkElement line)
    {
        // Column 0 is Auto and sized by the badge, and column 1 is Star and takes the remaining
        // width. That limits the text stack, so the wrapping title and the wrapped or middle-cut
        // subtitle line can react to the card's width.
        var row = new Grid { ColumnSpacing = 14 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(badge);
        var text = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Mac.Text(title, "MacTitle2", wrap: true));
        text.Children.Add(line);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Three white bars, each 2.2 pixels tall, stacked 3.8 pixels apart and centered, so each
    /// shorter bar sits in the middle of the one above it.
    /// </summary>
    public static FrameworkElement FilterSign()
    {
        var stack = new StackPanel
        {
            Spacing = 3.8, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Widths shrink from top to bottom: 24, then 19.5, then 14.5.
        foreach (var width in new double[] { 24, 19.5, 14.5 })
        {
            stack.Children.Add(new Border
            {
                Width = width, Height = 2.2, CornerRadius = new CornerRadius(1.1),
                Background = new SolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        }
        return stack;
    }

    /// <summary>
    /// A white glyph sits at the bottom left of a 31 by 25 grid. A 15 by 15 disc with a bold white
    /// glyph sits at the top right, and its negative margins let it overhang the grid a little.
    /// </summary>
    public static FrameworkElement FolderGearSign(Color badge)
    {
        // Moves a channel toward 255 by 0.22 times 0.66, which is 14.52 percent of the gap. For
        // example, 100 becomes 100 + 155 × 0.1452 = 122.506, which rounds to 123. A channel of 255
        // stays at 255.
        static byte Mix(byte value) => (byte)Math.Round(value + (255 - value) * 0.22 * 0.66);
        var sign = new Grid { Width = 31, Height = 25, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        sign.Children.Add(new FontIcon { Glyph = "\uE8B7", FontSize = 25, Foreground = new SolidColorBrush(Colors.White), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, -2) });
        // The disc uses the badge color lightened per channel by Mix, with full opacity, so it
        // stands apart from the badge's own gradient.
        var outlineColor = Color.FromArgb(255, Mix(badge.R), Mix(badge.G), Mix(badge.B));
        var gear = new Grid { Width = 15, Height = 15, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -3, -2, 0) };
        gear.Children.Add(new Ellipse { Fill = new SolidColorBrush(outlineColor) });
        gear.Children.Add(new FontIcon { Glyph = "\uE713", FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = new SolidColorBrush(Colors.White) });
        sign.Children.Add(gear);
        return sign;
    }

    /// <summary>
    /// A numbered step: an accent-colored 24-pixel circle with the number, a one-line headline, and
    /// a wrapping caption, above a rounded, lightly washed panel that holds the content in order.
    /// With no content, the empty panel is still drawn.
    /// </summary>
    public static StackPanel Step(int number, string title, string subtitle, params UIElement[] content)
    {
        var stack = new StackPanel { Spacing = 8 };
        var head = new Grid { ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var circle = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
            Background = Mac.B("MacAccent"), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = number.ToString(System.Globalization.CultureInfo.CurrentCulture),
                FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                Foreground = new SolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        head.Children.Add(circle);
        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Mac.Text(title, "MacHeadline", wrap: false));
        text.Children.Add(Mac.Secondary(subtitle, "MacCaption", wrap: true));
        Grid.SetColumn(text, 1);
        head.Children.Add(text);
        stack.Children.Add(head);
        var body = new StackPanel { Spacing = 10 };
        foreach (var visual in content) body.Children.Add(visual);
        // The panel fill and its border use light washes at 0.035 and 0.07, and a 1-pixel border
        // outlines the box.
        stack.Children.Add(new Border
        {
            Child = body, Padding = Mac.EdgePadding(14),
            CornerRadius = new CornerRadius(10),
            Background = Mac.Wash(0.035), BorderBrush = Mac.Wash(0.07), BorderThickness = new Thickness(1),
        });
        return stack;
    }

    /// <summary>
    /// Labels never wrap, so text longer than the 90-pixel width does not fit the column.
    /// </summary>
    private static TextBlock Label(string text)
    {       // the rows line up because every label shares this width
        var label = Mac.Text(text, wrap: false);
        label.Width = 90;
        label.VerticalAlignment = VerticalAlignment.Center;
        return label;
    }

    /// An hour of the day, in the 24-hour or 12-hour style of the user's culture.
    public static string Hour(int h)
    {
        // The choice depends only on whether the culture's short time pattern contains an
        // uppercase H. For example, h = 13 gives "13:00" in a 24-hour culture and "1 PM" in en-US.
        // Minutes are always shown as 00 in the 24-hour style and left out in the other.
        var info = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat;
        var sample = DateTime.Today.AddHours(h);
        return sample.ToString(info.ShortTimePattern.Contains('H', StringComparison.Ordinal)
            ? "HH:mm" : "h tt", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// The Protect checkbox plus a line under it saying what File Protection does for the pair,
    /// read from the File Protection settings. The Mass-change guard applies to every pair either way.
    public static StackPanel ProtectBox(CheckBox protect, AppSettings settings)
    {
        // Builds the sentence from the current settings only. It is not refreshed later, so the
        // caller must rebuild the box to reflect changed settings.
        var theChecks = settings.Protect;
        var covers = new List<string>();
        // The malware-hash check counts only when protection is on and its sync check is on. The
        // ransomware clause depends only on Ransom.
        if (theChecks.On && theChecks.Sync) covers.Add("checks new and changed files against hashes reported as malware");
        if (theChecks.Ransom) covers.Add($"pauses the pair if {theChecks.RansomMin} or more changed files look encrypted by ransomware");
        // The method only dresses the checkbox the caller passes in. Its checked state stays with
        // the caller.
        protect.Content = Mac.Text("Protect this pair with File Protection", wrap: true);
        AutomationProperties.SetAutomationId(protect, "PairProtect");
        ToolTipService.SetToolTip(protect, "File Protection checks this pair before each sync. Set what it does on the File Protection page.");
        var box = new StackPanel { Spacing = 4, Children = { protect } };
        // With both checks on and a RansomMin of 5, the line reads "Before each sync, File
        // Protection checks new and changed files against hashes reported as malware, and pauses
        // the pair if 5 or more changed files look encrypted by ransomware." It then adds the
        // Mass-change guard sentence.
        var line = Mac.Secondary(covers.Count == 0
            ? "File Protection's checks are turned off on its page, so it does nothing for any pair right now."
            : "Before each sync, File Protection " + string.Join(", and ", covers) + ". The Mass-change guard covers every pair either way.",
            "MacCaption", wrap: true);
        // The caption is indented 20 pixels from the checkbox's left edge.
        line.Margin = new Thickness(20, 0, 0, 0);
        box.Children.Add(line);
        return box;
    }

    /// The File Change Sync checkbox and its note, shared by both pairing flows.
    public sealed class InstantBox
    {
        private readonly CheckBox _box = new()
        {
            Content = Mac.Text("File Change Sync", wrap: true),
        };
        private readonly TextBlock _note = Mac.Secondary("", "MacCaption", wrap: true);
        /// <summary>
        /// Passed in at construction and never changed; Syncs requires it to be true.
        /// </summary>
        private readonly bool _all;
        private string _mode;
        private string _dest;
        /// <summary>
        /// Names passed to InstantWords for the note and tooltip. Follow compares them by ordinal
        /// sequence to decide whether to redraw.
        /// </summary>
        private IReadOnlyList<string> _quiet;
        private bool _showing; // set while Show writes the checkbox

        public InstantBox(bool on, string mode, string dest, bool all,
            IReadOnlyList<string>? quiet = null)
        {
            // The constructor does not raise Changed. The caller reads On or Syncs directly for
            // the starting state.
            On = on; _mode = mode; _dest = dest; _all = all;
            _quiet = quiet ?? Array.Empty<string>();
            AutomationProperties.SetAutomationId(_box, "PairInstant");
            AutomationProperties.SetAutomationId(_note, "PairInstantNote");
            Root = new StackPanel { Spacing = 4, Children = { _box } };
            _note.Margin = new Thickness(20, 0, 0, 0);
            Root.Children.Add(_note);
            // Both events go through Set, which ignores them while Show is writing IsChecked.
            _box.Checked += (_, _) => Set(true);
            _box.Unchecked += (_, _) => Set(false);
            Show();
        }

        public StackPanel Root { get; }
        public bool On { get; private set; }

        /// <summary>
        /// True only when the user ticked the box, _all was set at construction, and the mode is
        /// not one of PairModes.ToPcSide's modes.
        /// </summary>
        public bool Syncs => On && _all && !PairModes.ToPcSide(_mode);

        public event Action? Changed;

        /// <summary>
        /// The owning form calls this when the direction, destination name or quiet list changes. A
        /// null quiet keeps the previous list. When nothing differs, it returns early, so the note
        /// and tooltip are not rebuilt. It never raises Changed, because On does not change here.
        /// </summary>
        public void Follow(string mode, string dest, IReadOnlyList<string>? quiet = null)
        {
            if (quiet is null) quiet = _quiet;
            if (mode == _mode && dest == _dest && quiet.SequenceEqual(_quiet, StringComparer.Ordinal)) return;
            (_mode, _dest, _quiet) = (mode, dest, quiet);
            Show();
        }

        private void Set(bool on)
        {
            // Without this guard, a disabled box being set to unchecked would clear On and raise
            // Changed, as if the user had turned it off.
            if (_showing) return; // IsChecked is set from Show below; don't loop back through here
            On = on;
            Show();
            // Changed fires only for the user's own ticks, after the note already shows the new
            // state.
            Changed?.Invoke();
        }

        private void Show()
        {
            // When ToPcSide is true, the box is disabled and shows unchecked whatever On holds.
            bool enabled = !PairModes.ToPcSide(_mode);
            _showing = true;
            _box.IsEnabled = enabled;
            _box.IsChecked = enabled && On;
            _showing = false;
            // The note and tooltip are given On, not the displayed tick, so InstantWords sees the
            // user's choice along with the mode.
            _note.Text = InstantWords.Help(On, _mode, _dest, _all, _quiet);
            ToolTipService.SetToolTip(_box, InstantWords.Tip(On, _mode, _dest, _all, _quiet));
        }
    }

    /// The Priority and Schedule rows of the pair sheet.
    public sealed class Options
    {
        private readonly Border _priority = new();
        private readonly TextBlock _priorityNote = Mac.Secondary("", "MacCaption", wrap: true);
        private readonly List<CheckBox> _days = new();
        /// <summary>
        /// The interval values behind _every's items, index for index, so a selected index maps
        /// straight back to seconds.
        /// </summary>
        private int[] _choices;

        private readonly MacPopUp _every = new();
        private readonly MacPopUp _when = new();
        private readonly MacPopUp _from = new(), _to = new();
        private readonly TextBlock _and = Mac.Text("and", wrap: false);
        private readonly TextBlock _caption = Mac.Secondary("", "MacCaption", wrap: true);
        /// <summary>
        /// Whether File Change Sync is on, which Schedule.Caption uses in the summary. It starts
        /// true until the form sets Instant.
        /// </summary>
        private bool _instant = true;
        private readonly bool _basic;

        /// <summary>
        /// Hour indexes from 0 to 23, matching the item order of _from and _to. The defaults 1 and
        /// 6 apply only when the pair has no saved hours.
        /// </summary>
        public int From { get; private set; } = 1;
        public int To { get; private set; } = 6;

        /// p is the pair being edited; its days, hours and priority fill the rows.
        public Options(Pair p, bool basic, int interval)
        {
            _basic = basic; Low = p.Priority == "low";
            Days = Schedule.NormalDays(p.Days);
            IntervalSeconds = interval;
            // The parsed pair is divided by 60 to give hour indexes, so values of 1380 and 360
            // give From 23 and To 6. When parsing fails, HoursOn stays false and the defaults
            // remain.
            if (Schedule.ParseHours(p.Hours) is var (a, b)) { HoursOn = true; From = a / 60; To = b / 60; }

            ScheduleRoot = new StackPanel { Spacing = 10 };
            if (basic) ScheduleRoot.Children.Add(ProNote(
                "Days and sync hours are part of NAS Sync Pro. In Basic the free pair syncs every day, at any time."));
            var dayRow = new Grid { ColumnSpacing = 8 };
            dayRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            dayRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Width 90 matches every other Label, so the Days pills line up with the rows above them.
            var dayLabel = Label("Days");
            dayLabel.VerticalAlignment = VerticalAlignment.Top;
            dayLabel.Margin = new Thickness(0, 5, 0, 0);     // level with the first row of pills
            dayRow.Children.Add(dayLabel);
            var dayPills = new TagRow { Between = 12, Below = 4 };
            foreach (int day in Schedule.AllDays)
            {
                // An empty Days list ticks every pill, so a pair with no saved days starts with
                // all seven chosen.
                var pill = Mac.CheckBox(Schedule.DayShort(day), Days.Count == 0 || Days.Contains(day),
                    _ => ReadDays(), "PairDay" + Schedule.DayShort(day));
                // screen readers say the whole day name, not the short label
                AutomationProperties.SetName(pill, Schedule.DayName(day));
                _days.Add(pill);
                dayPills.Children.Add(pill);
            }
            Grid.SetColumn(dayPills, 1);
            dayRow.Children.Add(dayPills);
            ScheduleRoot.Children.Add(dayRow);
            // Without the appended value, IndexOf would return -1 for a saved interval that is not
            // in the standard list, and the picker would show nothing.
            _choices = Mac.IntervalChoices.Contains(interval) ? Mac.IntervalChoices
                : Mac.IntervalChoices.Append(interval).ToArray();   // a custom interval stays representable
            var everyRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            everyRow.Children.Add(Label("How often"));
            foreach (int seconds in _choices) _every.Items.Add(Words.Every(seconds));
            _every.SelectedIndex = Array.IndexOf(_choices, interval);
            AutomationProperties.SetAutomationId(_every, "PairInterval");
            AutomationProperties.SetName(_every, "How often");
            ToolTipService.SetToolTip(_every, "How often the schedule syncs this pair" + (basic ? "" : " on the days chosen") + ". It's also what finds the changes made on the other side.");
            everyRow.Children.Add(_every);
            ScheduleRoot.Children.Add(everyRow);
            var hoursRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            hoursRow.Children.Add(Label("Sync hours"));
            _when.Items.Add("Any time");
            _when.Items.Add("Only between");
            _when.SelectedIndex = HoursOn ? 1 : 0;
            AutomationProperties.SetAutomationId(_when, "PairHours");
            ToolTipService.SetToolTip(_when,
                "Limit when this pair syncs, for example overnight so big transfers don't compete " +
                "with your daytime work. Sync Now always runs.");
            hoursRow.Children.Add(_when);
            // Items 0 through 23 are hours, so SelectedIndex is the hour itself.
            for (int h = 0; h < 24; h++) { _from.Items.Add(Hour(h)); _to.Items.Add(Hour(h)); }
            _from.SelectedIndex = From; _to.SelectedIndex = To;
            ToolTipService.SetToolTip(_from, "Syncing starts at this time");
            ToolTipService.SetToolTip(_to, "Syncing stops at this time (it can be the next morning, like 11 PM to 6 AM)");
            AutomationProperties.SetAutomationId(_from, "PairHoursFrom");
            AutomationProperties.SetAutomationId(_to, "PairHoursTo");
            _and.VerticalAlignment = VerticalAlignment.Center;
            hoursRow.Children.Add(_from); hoursRow.Children.Add(_and); hoursRow.Children.Add(_to);
            ScheduleRoot.Children.Add(hoursRow);
            AutomationProperties.SetAutomationId(_caption, "PairScheduleCaption");
            ScheduleRoot.Children.Add(_caption);

            PriorityRoot = new StackPanel { Spacing = 10 };
            if (basic) PriorityRoot.Children.Add(ProNote(
                "Low Priority is part of NAS Sync Pro. In Basic the free pair syncs at normal priority."));
            var priorityRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            priorityRow.Children.Add(Label("Priority"));
            ToolTipService.SetToolTip(_priority,
                "Normal syncs at full speed. Low syncs in the background, so this PC stays " +
                "responsive while big folders copy.");
            priorityRow.Children.Add(_priority);
            PriorityRoot.Children.Add(priorityRow);
            PriorityRoot.Children.Add(_priorityNote);

            // The handlers are attached after the initial selections, so setting them up does not
            // run Show early. Show runs once at the end instead.
            _every.SelectionChanged += (_, _) =>
            {
                // An index of -1 is ignored, so IntervalSeconds keeps its last value.
                if (_every.SelectedIndex >= 0) { IntervalSeconds = _choices[_every.SelectedIndex]; Show(); }
            };
            _when.SelectionChanged += (_, _) => { HoursOn = _when.SelectedIndex == 1; Show(); };
            // Clamping treats a cleared selection (-1) as hour 0.
            _from.SelectionChanged += (_, _) => { From = Math.Max(0, _from.SelectedIndex); Show(); };
            _to.SelectionChanged += (_, _) => { To = Math.Max(0, _to.SelectedIndex); Show(); };
            Show();
        }

        public StackPanel ScheduleRoot { get; }
        public StackPanel PriorityRoot { get; }
        public bool Low { get; private set; }
        public List<int> Days { get; private set; }
        public bool NoDays { get; private set; }
        public int IntervalSeconds { get; private set; }
        public bool HoursOn { get; private set; }
        /// <summary>
        /// From 23 and To 6 give "23:00-06:00". With hours off, the result is empty.
        /// </summary>
        public string Hours => HoursOn ? $"{From:00}:00-{To:00}:00" : "";
        /// <summary>
        /// The setter redraws only on a real change, so setting the same value does not raise
        /// Changed.
        /// </summary>
        public bool Instant { get => _instant; set { if (value != _instant) { _instant = value; Show(); } } }
        /// <summary>
        /// False when no day is ticked, or when the hour window starts and ends at the same hour.
        /// Show shows the matching warning in the caption.
        /// </summary>
        public bool Valid => !NoDays
            && (!HoursOn || From != To);

        public event Action? Changed;

        /// <summary>
        /// Reads the pills by position: pill i stands for the i-th entry of Schedule.AllDays, in
        /// the order the constructor added them.
        /// </summary>
        private void ReadDays()
        {
            var chosen = Schedule.AllDays.Where((_, i) => _days[i].IsChecked == true).ToList();
            // NoDays is set only here, so it stays false until the user first clicks a day.
            NoDays = chosen.Count == 0;
            Days = Schedule.NormalDays(chosen);
            Show();
        }

        private void Show()
        {
            // The segmented control is rebuilt on every Show with the current selection. Its
            // callback sets Low and calls Show again, which replaces the control that raised it.
            var priority = Mac.Segmented(new[] { ("Normal", ""), ("Low", "") }, Low ? 1 : 0,
                i => { Low = i == 1; Show(); }, 180, id: "PairPriority");
            // In Basic, the control accepts clicks only while Low is selected. A user can switch
            // back to Normal once, and then it locks at half opacity.
            priority.IsHitTestVisible = !_basic || Low;   // Low is Pro; dimmed in Basic
            priority.Opacity = _basic && !Low ? 0.5 : 1;
            _priority.Child = priority;
            _priorityNote.Text = Low
                ? "Syncs in the background: this PC stays responsive while big folders copy, and syncs may take longer."
                : "Syncs at full speed.";

            var window = HoursOn ? Visibility.Visible : Visibility.Collapsed;
            _from.Visibility = _and.Visibility = _to.Visibility = window;
            // In Basic, the picker is enabled only while "Only between" is on, so it can be set to
            // Any time but not back.
            _when.IsEnabled = !_basic || HoursOn;   // "Only between" is Pro
            for (int i = 0; i < _days.Count; i++)   // in Basic, the chosen days are locked
            {
                // In Basic, ticked days cannot be unticked. Unticked days stay clickable.
                bool locked = _basic && _days[i].IsChecked == true;
                _days[i].IsEnabled = !locked;
                ToolTipService.SetToolTip(_days[i], locked
                    ? "Choosing the days is part of NAS Sync Pro"
                    : "Sync on " + Schedule.DayName(i + 1) + "s");
            }

            bool problem = NoDays || (HoursOn && From == To);
            // The warnings take priority over the summary. No days is checked first, then equal
            // hours, and only when both pass does Schedule.Caption describe the interval, days,
            // hours and File Change Sync.
            _caption.Text = NoDays ? "Choose at least one day."
                : HoursOn && From == To ? "Choose two different times."
                : Schedule.Caption(Words.Every(IntervalSeconds), Days, Hours, _instant, _basic);
            _caption.Foreground = problem ? Mac.ForText(Tone.Warn) : Mac.B("MacSecondaryText");
            // Raised after every redraw, including the constructor's first one, when no handler is
            // attached yet.
            Changed?.Invoke();
        }

        private static Grid ProNote(string text)
        {
            // The icon has an Auto column and the note has a Star column, so the blue text wraps
            // beside a top-aligned icon.
            var row = new Grid { ColumnSpacing = 6 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var icon = Mac.Icon("\uE734", 12, Mac.ForText(Tone.Busy));
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(0, 1, 0, 0);     // the glyph's optical center, not its box
            row.Children.Add(icon);
            var note = Mac.Text(text, "MacCaption", Mac.ForText(Tone.Busy), wrap: true);
            Grid.SetColumn(note, 1);
            row.Children.Add(note);
            return row;
        }
    }

    /// The two-way / one-way / move choice and its explanation.
    public sealed class Direction
    {
        public Direction(string mode, bool callout)
        {
            _radios = new MacRadioGroup();
            _age = new MacPopUp { VerticalAlignment = VerticalAlignment.Center };
            _ageRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // A move mode selects the Move radio. Any other mode has "-keep" removed, so
            // "to-pc-keep" selects "to-pc" and ticks _keep below.
            string chosen = PairModes.IsMoveMode(mode) ? MoveDirection : mode.Replace("-keep", "", StringComparison.Ordinal);
            _keep = new CheckBox { IsChecked = mode.EndsWith("-keep", StringComparison.Ordinal) };
            AutomationProperties.SetAutomationId(_keep, "PairNeverDelete");
            AutomationProperties.SetAutomationId(_radios, "PairDirection");
            AutomationProperties.SetAutomationId(_age, "PairMoveAge");
            ToolTipService.SetToolTip(_radios, "Two-way copies changes both ways. One-way makes one side follow the other. Move empties " +
                "the PC folder into the destination; the explanation below says exactly what happens.");
            ToolTipService.SetToolTip(_age, "Files changed in the last 10 minutes always wait, so nothing being saved or downloaded moves. Choose an age to keep recent files on this PC longer.");
            foreach (int days in PairModes.MoveAgeChoices)
                _age.Items.Add(days == 0 ? "As soon as they're copied" : "Older than " + PairModes.MoveAgeText(days));
            // An age not found in MoveAgeChoices falls back to the first choice.
            _age.SelectedIndex = Math.Max(0, Array.IndexOf(PairModes.MoveAgeChoices, PairModes.MoveDays(mode)));
            var label = Mac.Text("Move files:", wrap: false);
            label.VerticalAlignment = VerticalAlignment.Center;
            _ageRow.Children.Add(label);
            _ageRow.Children.Add(_age);
            _locked = FillSpillUi.Label("Set by Fill & Spill: spilled files must never be deleted from the destination.",
                "\uE72E", Mac.B("MacSecondaryText"), null, "MacCaption");
            _explain = Mac.Secondary("", callout ? "MacCallout" : "MacCaption", wrap: true);
            // Fill runs before the selection is set, so it adds the four items and restores the
            // initial index of -1.
            Fill();
            // An unknown mode string selects the first option, "both".
            _radios.SelectedIndex = Math.Max(0, Array.IndexOf(Directions, chosen));
            _radios.SelectionChanged += (_, _) => Show();
            _keep.Checked += (_, _) => Show(); _keep.Unchecked += (_, _) => Show();
            _age.SelectionChanged += (_, _) => Show();
            // The order in which the form lays out the direction controls.
            Parts = new UIElement[] { _radios, _keep, _ageRow, _locked, _explain };
            Show();
        }

        public UIElement[] Parts { get; }
        public event Action? Changed;
        /// <summary>
        /// The index of each entry matches the radio text at the same position in Fill.
        /// </summary>
        private static readonly string[] Directions = { "both", "to-nas", "to-pc", MoveDirection };
        /// <summary>
        /// With nothing selected, this reads as "both".
        /// </summary>
        public string Chosen => Directions[Math.Max(0, _radios.SelectedIndex)];
        public string Mode
        {
            get
            {
                // Limited wins over every control, so the radios, tick and age are ignored while
                // it is set.
                if (_limited) return "to-nas-keep";
                // "both" ignores the Never delete tick even if it is checked. One-way choices
                // append "-keep" when ticked, so "to-nas" becomes "to-nas-keep". Move encodes the
                // selected age through PairModes.MoveMode.
                return Chosen switch { "both" => "both", MoveDirection => PairModes.MoveMode(PairModes.MoveAgeChoices[Math.Max(0, _age.SelectedIndex)]), _ => Chosen + (_keep.IsChecked == true ? "-keep" : "") };
            }
        }
        public const string MoveDirection = "to-nas-move";

        // The destination name is part of each option, so a change to it rewrites the options in
        // place and keeps the selection.
        public string Dest
        {
            get => _dest;
            // Setting the same name does nothing.
            set { if (value != _dest) { _dest = value; Fill(); Show(); } }
        }
        private void Fill()
        {
            // Until Dest is set, the options read with the placeholder "destination".
            string d = _dest;
            var texts = new[] { "Two-way  ⇄", "One-way: PC → " + d, "One-way: " + d + " → PC",
                "Move: PC → " + d + " (removes files from this PC once they're copied)" };
            // The index is read before any item is rewritten and restored afterwards.
            int keep = _radios.SelectedIndex;
            for (int i = 0; i < texts.Length; i++)
            {
                // the order of texts is the order of Directions, which Mode reads the selection back through
                if (_radios.Items.Count <= i) _radios.Items.Add(texts[i]);
                else if (_radios.Items[i] != texts[i]) _radios.Items[i] = texts[i];
            }
            _radios.SelectedIndex = keep;   // keep the selection across the rewrite
        }

        /// Limited: the mode is fixed to one-way to the destination, never deleting there.
        public bool Limited { get => _limited; set { _limited = value; Show(); } }

        /// <summary>
        /// An unknown direction selects "both". This method does not change the move age.
        /// </summary>
        public void Set(string direction, bool keep)    // loads the saved (or drafted) state
        {
            _keep.IsChecked = keep;
            _radios.SelectedIndex = Math.Max(0, Array.IndexOf(Directions, direction));
            Show();
        }

        private readonly MacRadioGroup _radios;
        private readonly CheckBox _keep;
        private readonly MacPopUp _age;
        private readonly StackPanel _ageRow;
        private string _dest = "destination";
        private readonly Microsoft.UI.Xaml.FrameworkElement _locked;
        private readonly TextBlock _explain;
        /// <summary>
        /// _updating is true only while Show runs and blocks the re-entrant calls that its own
        /// control changes trigger.
        /// </summary>
        private bool _limited, _updating;

        private void Show()    // guarded, since rewriting the controls fires their change events
        {
            if (_updating) return;
            _updating = true;
            try
            {
                string chosen = Chosen;
                bool move = chosen == MoveDirection;
                _radios.IsEnabled = !_limited;
                _ageRow.Visibility = move ? Visibility.Visible : Visibility.Collapsed;
                _keep.Visibility = move ? Visibility.Collapsed : Visibility.Visible;
                (string carrier, string ownFolder) away = chosen == "to-pc" ? (_dest, "PC") : ("PC", _dest);   // the source side, the side where nothing is deleted
                _keep.Content = Mac.Text($"Never delete on the {away.ownFolder}: files deleted on the {away.carrier} are archived on the {away.ownFolder}", wrap: true);
                ToolTipService.SetToolTip(_keep, $"Only for one-way pairs. New and changed files on the " +
                    $"{away.carrier} are copied to the {away.ownFolder}, but nothing is ever deleted on the " +
                    $"{away.ownFolder}, so it keeps every file that was ever there, like a backup.");
                // The tick applies only to the one-way choices, and never while Limited is set. It
                // is hidden for Move by the visibility line above.
                _keep.IsEnabled = chosen != "both" && !_limited;
                _locked.Visibility = _limited ? Visibility.Visible : Visibility.Collapsed;
                // Mode respects Limited, so the explanation describes the mode that will actually
                // be saved.
                _explain.Text = PairDialog.Explain(Mode, _dest);
            }
            finally { _updating = false; }
            // Raised after the flag is cleared, so each outer call raises Changed once, and a
            // handler that changes these controls gets a full redraw.
            Changed?.Invoke();
        }
    }
}
