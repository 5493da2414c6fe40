// NasSync for Windows — how fill & spill is doing, over time.
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using NasSync.Core;
using NasSync.Core.Status;
using NasSync.Core.Sync;
namespace NasSync.App.Pages
{
    /// <summary>how fill &amp; spill is doing, over time; folds.</summary>
    internal sealed class SpillTrendPanel : UserControl
    {
        /// <summary>This panel's fold key.</summary>
        private const string FoldKey = "fs.trend";

        /// <summary>
        /// The panel's whole height; Draw subtracts Top and Bottom from it to get the plot height,
        /// 220 − 18 − 24 = 178, and PointAt sizes the hover band from the same sum.
        /// </summary>
        private const double ChartHeight = 220;
        private const double Top = 18; // above the plot area
        private const double Bottom = 24;  // the day labels, below it
        private const double Right = 8;  // right of the plot area
        /// <summary>
        /// Everything under the header that folding hides: the measure row, the legend, the chart
        /// and the footnote.
        /// </summary>
        private readonly StackPanel _open = new() { Spacing = 14 };
        private readonly TextBlock _folded = new() { TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
        private readonly Button _fold = new() { VerticalAlignment = VerticalAlignment.Center };
        private readonly FontIcon _chevron = new();
        /// <summary>
        /// The header's picker slots; ShowBy and ShowRange swap in a freshly built picker each time
        /// a choice changes, so the slot keeps its grid column while its child is replaced.
        /// </summary>
        private readonly Border _bySlot = new() { VerticalAlignment = VerticalAlignment.Center },
            _rangeSlot = new() { VerticalAlignment = VerticalAlignment.Center },
            _metricSlot = new() { VerticalAlignment = VerticalAlignment.Center },
            _hoverPill = Mac.AsCapsule(new Border { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right });
        private readonly TextBlock _hoverText = new() { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// The transparent background lets the host receive pointer events over its empty parts, so
        /// hovering works between bars and lines, not just on drawn shapes.
        /// </summary>
        private readonly ChartArea _chartHost = new() { Height = ChartHeight, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        private readonly Canvas _chart = new();
        /// <summary>
        /// One band reused across draws: Draw clears the canvas and adds it back first, so it
        /// always sits behind the gridlines, bars and lines.
        /// </summary>
        private readonly Rectangle _band = new() { RadiusX = 3, RadiusY = 3, Visibility = Visibility.Collapsed };
        private readonly StackPanel _empty = new() { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            _legend = new() { Orientation = Orientation.Horizontal, Spacing = 16, HorizontalAlignment = HorizontalAlignment.Right };
        private readonly TextBlock _emptyWords = new() { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 460 };
        private readonly TextBlock _footnote = new() { TextWrapping = TextWrapping.Wrap };
        private IReadOnlyList<Pair> _drives = Array.Empty<Pair>();
        /// <summary>
        /// Each drive's latest usage reading, keyed by its Id, filled by Update; null means no
        /// reading, and Data only uses it to stand in for today on the How Full chart.
        /// </summary>
        private Dictionary<string, long?> _used = new();
        /// <summary>
        /// Chooses the wording "the NAS" or "the paired drive" in the footnote, and is part of the
        /// draw key, so a change redraws.
        /// </summary>
        private bool _hasNas = true;
        /// <summary>
        /// _drawn is the key of the last draw, and Draw(false) returns when a new key matches it;
        /// _foldedKey is the last folded line, which spares ShowFolded from setting the same text
        /// again.
        /// </summary>
        private string _drawn = "", _foldedKey = "";
        /// <summary>
        /// Rebuilt on each full draw with one entry per day in the window, even days with no data,
        /// so PointAt can map any x inside the plot to a day.
        /// </summary>
        private readonly List<(double Left, double Right, DateOnly Day)> _slots = new(); // the plot's days, left to right
        /// <summary>
        /// Kept from the last draw so ShowHover reads the same numbers the chart shows, without
        /// calling Data again.
        /// </summary>
        private List<(DateOnly Day, string Series, double Value)> _points = new(); // the drawn chart's numbers
        /// <summary>
        /// Index into _slots of the hovered day; -1 means none. Draw resets it because the slots
        /// are rebuilt.
        /// </summary>
        private int _hover = -1;

        // the window, the measure and the grouping picked on the panel.
        private static int _days = 30;
        /// <summary>
        /// Static like the window above it, so every panel instance shares these picks and they
        /// outlast one panel being unloaded; Money reads _metric for the same reason.
        /// </summary>
        private static string _metric = "spilled";
        private static string _by = "drive";
        /// <summary>
        /// The Tag is what _metric holds and what Data, Draw, Footnote and Money switch on; the
        /// Label is only shown in the segmented picker.
        /// </summary>
        private static readonly (string Label, string Tag)[] Metrics =
        {
            ("Spilled", "spilled"), ("Came In", "in"), ("Files", "files"), ("How Full", "full"),
            ("Speed", "speed"),
        };

        /// <summary>
        /// Builds the header (title, grouping picker, period picker, fold button), then the open
        /// part (measure row, legend, chart host, footnote), and wires hover, resize and fold
        /// events.
        /// </summary>
        public SpillTrendPanel()
        {
            AutomationProperties.SetAutomationId(this, "FillSpillTrend");
            var mine = new StackPanel { Spacing = 14 };
            var header = new Grid { ColumnSpacing = 10 };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var title = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            };
            title.Children.Add(new FontIcon { Glyph = "\uE9D2", FontSize = 16, Foreground = Mac.B("MacText"),
                VerticalAlignment = VerticalAlignment.Center });
            title.Children.Add(Mac.Text("Performance", "MacTitle3"));
            _folded.Style = Ui.StyleOf("MacCalloutSecondary");
            _folded.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(_folded, "FillSpillTrendSubtitle");
            title.Children.Add(_folded);
            // Handled stops the tap from bubbling to parents, so tapping the title only toggles
            // this panel's fold.
            title.Tapped += (_, e) =>
            {
                e.Handled = true;
                Folds.Toggle(FoldKey, Folds.IsClosed(FoldKey));
            };
            header.Children.Add(title);
            ShowBy();
            Grid.SetColumn(_bySlot, 1);
            header.Children.Add(_bySlot);
            ShowRange();
            Grid.SetColumn(_rangeSlot, 2);
            header.Children.Add(_rangeSlot);
            _fold.Content = _chevron;
            _fold.Style = Ui.StyleOf("MacPlainButton");
            _fold.Width = 26;
            _fold.Height = 26;
            _fold.Padding = new Thickness(0);
            _fold.Margin = new Thickness(4, 0, 0, 0);
            _chevron.FontSize = 11;
            _chevron.FontWeight = FontWeights.SemiBold;
            _chevron.Foreground = Mac.B("MacSecondaryText");
            AutomationProperties.SetAutomationId(_fold, "FillSpillTrendFold");
            _fold.Click += (_, _) => Folds.Toggle(FoldKey, Folds.IsClosed(FoldKey));
            Grid.SetColumn(_fold, 3);
            header.Children.Add(_fold);
            mine.Children.Add(header);
            // The picked measure; the hover day, its own row, so neither one shifts the header's height.
            var measureRow = new Grid { ColumnSpacing = 12, Height = 30 };
            measureRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            measureRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ShowMetric();
            measureRow.Children.Add(_metricSlot);
            _hoverText.Style = Ui.StyleOf("MacCaption");
            _hoverText.TextWrapping = TextWrapping.NoWrap;
            AutomationProperties.SetAutomationId(_hoverText, "FillSpillTrendHover");
            _hoverPill.Child = _hoverText;
            Grid.SetColumn(_hoverPill, 1);
            measureRow.Children.Add(_hoverPill);
            _open.Children.Add(measureRow);
            _open.Children.Add(_legend);
            // The band a hovered day sits in, behind the chart's own drawing.
            _band.Style = Ui.StyleOf("ChartHoverBand");
            _chartHost.Children.Add(_chart);
            _empty.Children.Add(new FontIcon { Glyph = "\uE9D2", FontSize = 28, Style = Ui.StyleOf("SecondaryIcon") });
            _emptyWords.Style = Ui.StyleOf("SecondaryText");
            _empty.Children.Add(_emptyWords);
            _chartHost.Children.Add(_empty);
            AutomationProperties.SetAutomationId(_chartHost, "FillSpillTrendChart");
            AutomationProperties.SetName(_chartHost, "Fill & Spill performance chart");
            // A resize forces a full redraw, since X positions, slot widths and the day-label
            // spacing all depend on the host's width.
            _chartHost.SizeChanged += (_, _) => Draw(true);
            // Only the x coordinate matters: a day is picked by its column, whatever the pointer's
            // height.
            _chartHost.PointerMoved += (_, e) => PointAt(e.GetCurrentPoint(_chartHost).Position.X);
            _chartHost.PointerExited += (_, _) => PointAt(null);
            _open.Children.Add(_chartHost);
            _footnote.Style = Ui.StyleOf("SecondaryCaptionText");
            AutomationProperties.SetAutomationId(_footnote, "FillSpillTrendFootnote");
            _open.Children.Add(_footnote);
            mine.Children.Add(_open);
            Content = Mac.Card(mine, Top);
            // Sets the idle hover text and hides the band before any data arrives.
            ShowHover();
            // Subscribes to fold changes only while loaded and drops the handler on Unloaded, so
            // the event doesn't keep an unloaded panel alive; ShowFold runs again on load to catch
            // fold changes made while the panel was away.
            Loaded += (_, _) =>
            {
                Folds.Changed += ShowFold;
                ShowFold();
            };
            Unloaded += (_, _) => Folds.Changed -= ShowFold;
            ShowFold();
        }

        /// <summary>New state: the drives, how full each cloud one is, and what each has spilled.</summary>
        public void Update(AppState st, IReadOnlyList<Pair> drives)
        {
            // Update must run before the chart has anything to show: Draw reads _drives, _used and
            // _hasNas, which are set here.
            _drives = drives;
            _hasNas = st.Settings.Nas.All().Count > 0;
            // Throws if two drives share an Id, since ToDictionary rejects duplicate keys.
            _used = drives.ToDictionary(p => p.Id, p => FillSpill.Used(st.Files, p.Id));
            ShowFolded();
            // Not forced: a state push that leaves the chart's numbers, width, day, theme and NAS
            // presence unchanged leaves the drawing alone.
            Draw(false);
        }

        /// <summary>The panel's look, next to its fold: the chart, its legend, its footnote and the two pickers hide; the folded line shows.</summary>
        private void ShowFold()
        {
            // Folding hides the two pickers along with the open part but not the fold button
            // itself, so the panel can always be reopened.
            var closed = Folds.IsClosed(FoldKey);
            _open.Visibility = closed ? Visibility.Collapsed : Visibility.Visible;
            _bySlot.Visibility = closed ? Visibility.Collapsed : Visibility.Visible;
            _rangeSlot.Visibility = closed ? Visibility.Collapsed : Visibility.Visible;
            _folded.Visibility = closed ? Visibility.Visible : Visibility.Collapsed;
            _chevron.Glyph = closed ? "\uE76C" : "\uE70D";
            var what = closed ? "Show Performance" : "Fold Performance up";
            ToolTipService.SetToolTip(_fold, what + " (Alt-click: every section)");
            AutomationProperties.SetName(_fold, what);
        }

        /// <summary>The folded title's own line: what spilled in the picked period.</summary>
        private void ShowFolded()
        {
            // Only the spilled total is used; with _days = 7 and a total above zero the line reads
            // "· <amount> spilled in the last 7 days".
            var (files, spilled, drives, services) = FillSpill.Recent(SpillStats.Of(_drives), _days);
            var line = spilled > 0
                ? $"· {NasSync.Core.Sync.SpillData.Text(spilled)} spilled in the last {_days} days"
                : $"· nothing spilled in the last {_days} days";
            if (line == _foldedKey)
                return;
            _foldedKey = line;
            _folded.Text = line;
        }

        /// <summary>The grouping picker: one line or bar for each drive, or each service.</summary>
        private void ShowBy()
        {
            // The option lambdas pass the static _by by ref to Pick, which sets it, rebuilds this
            // picker so its check mark moves, and forces a redraw.
            _bySlot.Child = Mac.PopUp(
                _by == "service" ? "By Service" : "By Drive",
                new[]
                {
                    ("By Drive", _by == "drive", (Action)(() => Pick(ref _by, "drive", ShowBy))),
                    ("By Service", _by == "service", (Action)(() => Pick(ref _by, "service", ShowBy))),
                },
                "FillSpillTrendBy", "One line or bar for each cloud drive, or one for each cloud service");
        }

        /// <summary>The period picker: what the next draw covers, how far back it goes.</summary>
        private void ShowRange()
        {
            _rangeSlot.Child = Mac.PopUp(
                $"Last {_days} days",
                new[] { 7, 30, 90 }.Select(n => ($"Last {n} days", n == _days, (Action)(() =>
                {
                    if (n == _days) return;
                    _days = n;
                    // The picker is rebuilt so its label and check follow the new window, and the
                    // folded line is refreshed because it names the day count.
                    ShowRange();
                    ShowFolded();
                    Draw(true);
                }))),
                "FillSpillTrendRange", "Time period for the chart");
        }

        /// <summary>The measure picker across the top of the chart card.</summary>
        private void ShowMetric()
        {
            // The selected index is found from the Tag stored in _metric, so the segment shown as
            // picked always matches the metric Data draws.
            _metricSlot.Child = Mac.Segmented(
                Metrics.Select(m => (m.Label, "")).ToList(),
                Array.FindIndex(Metrics, m => m.Tag == _metric),
                n =>
                {
                    if (Metrics[n].Tag == _metric) return;
                    _metric = Metrics[n].Tag;
                    ShowMetric();
                    Draw(true);
                }, 420, "FillSpillTrendMetric");
        }

        /// <summary>
        /// Shared by the pickers: a repeat pick returns early, otherwise it stores the value,
        /// rebuilds the picker via show, and forces a redraw so the new grouping or choice shows at
        /// once.
        /// </summary>
        private void Pick(ref string choice, string value, Action show)
        {
            if (choice == value) return;
            choice = value;
            show();
            Draw(true);
        }

        /// <summary>"each cloud drive" or "each cloud service": one line or bar, its own color.</summary>
        private string Each => _by == "service" ? "each cloud service" : "each cloud drive";
        /// <summary>Where spilled data goes: the NAS, or the paired drive when there is no NAS at all.</summary>
        private string Where => _hasNas ? "the NAS" : "the paired drive";

        /// <summary>The footnote: what the picked metric shows.</summary>
        private string Footnote => _metric switch
        {
            "in" => "New data that arrived in " + Each + ", per day.",
            "files" => $"Files spilled to {Where} from {Each}, per day.",
            "full" => "How full " + Each + " was after its last sync of the day, against the point where it starts spilling (100%). It's recorded once a day, so the line grows a day at a time.",
            "speed" => $"How fast {Each} spilled, per day: what its runs moved to {Where}, over the time they took, downloads from the cloud included. The Live panel shows the run under way.",
            _ => $"Data moved from {Each} to {Where}, per day, to keep room in the cloud.",
        };

        /// <summary>The chart's numbers and its series: one series per <see cref="_by"/> value (a drive, or a service's drives together).</summary>
        private (List<(DateOnly Day, string Series, double Value)> Points, List<string> Series) Data()
        {
            // The window includes today: with _days = 30, from is 29 days back, so the days from
            // through today are 30 in all.
            var today = SpillDash.Today;
            var from = today.AddDays(-(_days - 1));
            var names = SpillStats.Names(_drives);
            // Series label for a drive: its service when grouping by service, otherwise its name,
            // so several drives of one service sum into a single series.
            string By(Pair p) => _by == "service" ? SpillStats.Service(p) : names[p.Id];
            var series = new List<string>();
            // Series keep the order drives first appear in, without duplicates; that order sets
            // the colors, the legend order and the stacking order of the bars.
            foreach (var p in _drives)
                if (!series.Contains(By(p)))
                    series.Add(By(p));
            var sums = new Dictionary<(string, DateOnly), double>();
            var limits = new Dictionary<(string, DateOnly), double>();
            // Sums a value into its series-day; for How Full readings it also sums the difference
            // of the drive's two LimitGB items, turned into bytes with 1,073,741,824 per GB, so a
            // service's percent is its summed usage over its summed limits. An item pair of 500
            // and 50 adds 450 GB, that is 483,183,820,800 bytes.
            void Add(Pair p, DateOnly day, double v, bool used)
            {
                var key = (By(p), day);
                sums[key] = sums.GetValueOrDefault(key) + v;
                if (used && p.LimitGB is { } lim)
                    limits[key] = limits.GetValueOrDefault(key) + (lim.Item1 - lim.Item2) * 1_073_741_824.0;
            }
            if (_metric == "speed")
            {
                var byId = _drives.ToDictionary(p => p.Id);
                // Speed sums bytes and seconds per series-day and divides once, so it is total
                // moved over total time: runs of 100 MB in 10 s and 100 MB in 90 s give 200 MB /
                // 100 s = 2 MB/s, not the mean of the two run speeds.
                var perDay = new Dictionary<(string, DateOnly), (double Bytes, double Seconds)>();
                // Runs that moved nothing are left out, and so are runs older than the window or
                // for drives not in _drives.
                foreach (var r in SpillStats.Runs.Where(r => r.Bytes > 0))
                {
                    var day = DateOnly.FromDateTime(r.Start.LocalDateTime);
                    if (day < from || !byId.TryGetValue(r.Pair, out var p)) continue;
                    var key = (By(p), day);
                    var o = perDay.GetValueOrDefault(key);
                    perDay[key] = (o.Bytes + r.Bytes, o.Seconds + r.Seconds);
                }
                // Seconds are floored at 1 so a zero-length run can't divide by zero;
                // 3,145,728,000 bytes over 600 s is 5,242,880 bytes per second, which divided by
                // 1,048,576 is 5 MB/s.
                return (perDay.Select(x => (x.Key.Item2, x.Key.Item1, x.Value.Bytes / Math.Max(x.Value.Seconds, 1.0) / (1024.0 * 1024.0)))
                    .OrderBy(x => x.Item1).ThenBy(x => series.IndexOf(x.Item2)).ToList(), series);
            }
            foreach (var p in _drives)
                foreach (var d in SpillStats.Of(p.Id).Where(d => d.Day >= from))
                    switch (_metric)
                    {
                        // A day with no usage reading adds nothing, so the How Full line skips
                        // that day rather than dropping to zero.
                        case "full": if (d.Used is { } u) Add(p, d.Day, u, true); break;
                        case "in": Add(p, d.Day, d.InBytes, false); break;
                        case "files": Add(p, d.Day, d.Files, false); break;
                        default: Add(p, d.Day, d.Spilled, false); break;
                    }
            // Only drives that have a current reading and no saved entry for today get it, so a
            // saved entry for today is never counted twice.
            if (_metric == "full") // the latest reading stands in for today, before tonight's own day exists
                foreach (var p in _drives.Where(p => _used.GetValueOrDefault(p.Id) is { }
                    && !SpillStats.Of(p.Id).Any(d => d.Day == today)))
                    Add(p, today, _used[p.Id]!.Value, true);
            // For How Full, a series-day with no limit, or a summed limit of zero, reads 0% rather
            // than dividing by zero.
            var points = sums.Select(x =>
            {
                if (_metric != "full") return (x.Key.Item2, x.Key.Item1, x.Value);
                var pct = limits.TryGetValue(x.Key, out var cap) && cap > 0 ? x.Value / cap * 100 : 0;
                return (x.Key.Item2, x.Key.Item1, pct);
            })
                .OrderBy(x => x.Item1).ThenBy(x => series.IndexOf(x.Item2)).ToList();
            return (points, series);
        }

        /// <summary>Draws the chart: a line or bars per series, one per day in the window. Skips a draw with the same numbers still up.</summary>
        private void Draw(bool force)
        {
            var w = _chartHost.ActualWidth;
            var (points, series) = Data();
            // The key covers everything the drawing depends on: the numbers, the series, the
            // picks, the whole-pixel width, today, the theme and NAS presence, so Draw(false)
            // redraws when any of them changes.
            var key = string.Join(",", points) + "|" + string.Join(",", series) + "|"
                    + _metric + "|" + _days + "|" + _by + "|" + (int)w + "|" + SpillDash.Today + "|" + Mac.IsDark + "|" + _hasNas;
            if (!force && key == _drawn) return;
            _drawn = key;
            _points = points;
            _footnote.Text = Footnote;
            _chart.Children.Clear();
            _legend.Children.Clear();
            _slots.Clear();
            // The slots are about to be rebuilt, so any old hover index would point at the wrong
            // day; ShowHover hides the band until the pointer moves again.
            _hover = -1;
            ShowHover();

            // How full is a line, not bars, and a 0% reading still counts as something to draw.
            var isFull = _metric == "full";
            var isSpeed = _metric == "speed";
            // For bar metrics, all-zero days count as empty and get the message instead of a flat
            // chart.
            var empty = points.Count == 0
                || (!isFull && points.All(p => p.Value == 0));
            _empty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            _legend.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            if (empty)
            {
                _emptyWords.Text = isFull ? "How full each drive is gets recorded after its next sync, " +
                        "and the line starts from there." :
                    isSpeed ? $"No run spilled anything in the last {_days} days." :
                    $"Nothing in the last {_days} days.";
                AutomationProperties.SetHelpText(_chartHost, _emptyWords.Text);
                return;
            }
            // Colors go by series index, the same index the legend, lines and bar segments use, so
            // a series keeps its color across all three.
            var colors = series.Select((_, i) => SpillStats.ColorAt(i)).ToList();
            for (var i = 0; i < series.Count; i++) // the legend: a key to each series' color
                _legend.Children.Add(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        new Ellipse { Width = 8, Height = 8, Fill = Ui.Brush(colors[i]), VerticalAlignment = VerticalAlignment.Center },
                        new TextBlock { Text = series[i], Style = Ui.StyleOf("SecondaryCaptionText") },
                    },
                });
            // Below 160 pixels the legend is still shown, but the canvas stays cleared and _slots
            // stays empty, so hovering finds no day.
            if (w < 160) return;
            var isFiles = _metric == "files";

            // The scale: round numbers from zero; files step in whole numbers.
            var top = isFull || isSpeed ? points.Max(p => p.Value)
                : points.GroupBy(p => p.Day).Max(g => g.Sum(p => p.Value));
            // The gridlines and axis labels read in the metric's own unit: a percent for How Full, a number for files, MB/s for speed, an amount of data otherwise.
            List<(double Value, string Label)> marks;
            double axisTop;
            if (isSpeed)
            {
                // 15% headroom above the fastest day, with at least 1 so an all-slow chart still
                // gets a usable axis; the step / 1000 slack lets floating-point steps still reach
                // the top mark.
                var (axis, step) = ChartScale.Nice(Math.Max(top * 1.15, 1), 4);
                axisTop = axis;
                marks = new();
                for (double v = 0; v <= axis + step / 1000.0; v += step)
                    marks.Add((v, v.ToString("0.#", CultureInfo.CurrentCulture) + " MB/s"));
            }
            else if (isFull)
            {
                // The axis reaches at least 110 so the 100% spill line always has room above it; a
                // 130% reading raises it to 143 before ChartScale.Nice rounds it.
                var (axis, step) = ChartScale.Nice(Math.Max(110, top * 1.1), 5);
                axisTop = axis;
                marks = new();
                for (double v = 0; v <= axis + step / 1000.0; v += step)
                    marks.Add((v, v.ToString("0", CultureInfo.CurrentCulture) + "%"));
            }
            else if (isFiles)
            {
                var hi = Math.Max(top, 1.0);
                // The step is rounded up to a whole number of at least 1, and the top is the next
                // multiple of it: with 7 files and a returned step of 2.5, the step becomes 3, the
                // top 9, and the marks 0, 3, 6, 9.
                var step = Math.Max(1, Math.Ceiling(ChartScale.Nice(hi, 4).Item2));
                axisTop = Math.Ceiling(hi / step) * step;
                marks = new();
                for (double v = 0; v <= axisTop + 0.001; v += step)
                    marks.Add((v, v.ToString("N0", CultureInfo.CurrentCulture)));
            }
            else
            {
                marks = NasSync.Core.Sync.SpillData.Marks(top);
                // The top of this axis is whatever value the last mark carries.
                axisTop = marks[^1].Value;
            }
            var labels = marks.Select(m => new TextBlock { Text = m.Label, Style = Ui.StyleOf("SecondaryCaptionText"), TextWrapping = TextWrapping.NoWrap }).ToList();
            // Labels are measured before placing so the plot's left edge can clear the widest one.
            foreach (var t in labels) t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The widest label plus 8 pixels, rounded up, becomes the plot's left edge; gridlines
            // start there.
            var left = Math.Ceiling(labels.Max(t => t.DesiredSize.Width) + 8);
            var width = w - left - Right;
            var ph = ChartHeight - Top - Bottom;
            var today = SpillDash.Today;
            var from = today.AddDays(-(_days - 1));
            // Each day gets an equal column; X gives a day's left edge, and Y maps 0 to the plot's
            // bottom (196) and axisTop to its top (18).
            var slot = width / _days;
            double X(DateOnly d) => left + slot * (d.DayNumber - from.DayNumber);
            double Y(double v) => Top + ph * (1 - v / axisTop);

            _chart.Children.Add(_band);
            for (var i = 0; i < marks.Count; i++) // the gridlines: solid at zero, dashed above it
            {
                // Rounding and adding half a pixel lands a 1-pixel stroke on a pixel's middle, so
                // it stays sharp instead of blurring across two rows.
                var y = Math.Round(Y(marks[i].Value)) + 0.5;
                var line = new Line { X1 = left, X2 = left + width, Y1 = y, Y2 = y, StrokeThickness = 1,
                    Style = Ui.StyleOf("ChartGridLine") };
                if (marks[i].Value > 0) line.StrokeDashArray = new DoubleCollection { 2, 3 };
                _chart.Children.Add(line);
                Canvas.SetLeft(labels[i], left - 8 - labels[i].DesiredSize.Width);
                // The label sits 9 pixels above the line, so a caption line roughly centers on it.
                Canvas.SetTop(labels[i], y - 9);
                _chart.Children.Add(labels[i]);
            }
            // The day labels along the bottom, spaced so none of them run into the next.
            bool Fits(int n) => slot * n >= 52 && _days / n <= 8;
            // With 30 days at 20 pixels per day, 1 and 2 are too close and 3 gives 10 labels, so 5
            // is chosen; the loop then labels the days 29, 24, 19, 14, 9 and 4 back from today.
            var every = new[] { 1, 2, 3, 5, 7, 10, 14, 15, 30 }.FirstOrDefault(Fits, 30);
            var daysLabels = new List<(TextBlock, double, AxisWords.By)>();
            for (var back = _days - 1; back >= 0; back -= every)
            {
                var day = today.AddDays(-back);
                daysLabels.Add((AxisWords.Label(day.ToString("MMM d", CultureInfo.CurrentCulture)), X(day) + slot / 2, AxisWords.By.Center));
            }
            AxisWords.Put(_chart, daysLabels, 0, w, Top + ph + 5);
            // A slot for every day of the window, data or not, so hovering an empty day still
            // reports it.
            for (var i = 0; i < _days; i++)
            {
                var day = from.AddDays(i);
                _slots.Add((X(day), X(day) + slot, day));
            }

            if (isFull || isSpeed) // the point it starts spilling at, and a line or dot per drive
            {
                if (isFull)
                {
                    // The dashed line at 100% marks where spilling starts, with its caption placed
                    // 16 pixels above it.
                    var cap = Math.Round(Y(100)) + 0.5;
                    _chart.Children.Add(new Line
                    {
                        X1 = left, X2 = left + width, Y1 = cap, Y2 = cap, StrokeThickness = 1,
                        StrokeDashArray = new DoubleCollection { 4, 3 },
                        Stroke = Mac.B("MacSecondaryText"),
                    });
                    _chart.Children.Add(new TextBlock
                    {
                        Text = "Spills above this line",
                        Style = Ui.StyleOf("SecondaryCaptionText"),
                        FontSize = 11,
                    });
                    Canvas.SetLeft(_chart.Children.Last(), left + 2);
                    Canvas.SetTop(_chart.Children.Last(), cap - 16);
                }
                for (var s = 0; s < series.Count; s++)
                {
                    var pts = points.Where(p => p.Series == series[s])
                        .Select(p => new Point(X(p.Day) + slot / 2, Y(p.Value))).ToList();
                    var col = Ui.Brush(colors[s]);
                    // A lone reading gets no line; its dot still shows it.
                    if (pts.Count > 1)
                    {
                        var line = new Polyline
                        {
                            Stroke = col, StrokeThickness = 2,
                            StrokeLineJoin = PenLineJoin.Round,
                            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                        };
                        foreach (var pt in pts) line.Points.Add(pt);
                        _chart.Children.Add(line);
                    }
                    // Dots go on every point, so a series with a single day stays visible.
                    var ink = new ChartInk();
                    foreach (var pt in pts)
                        ink.Dot(pt, 6, col);
                    ink.DrawInto(_chart);
                }
            }
            else
            {
                // Bars take 69% of the day's column, held between 2 and 28 pixels, and are
                // centered in it.
                var barw = Math.Max(2, Math.Min(28, slot * 0.69));
                var ink = new ChartInk();
                foreach (var g in points.GroupBy(p => p.Day))
                {
                    var x = X(g.Key) + (slot - barw) / 2;
                    double bottom = 0;
                    // Segments stack bottom up in series order; series with no positive value that
                    // day are left out, so gaps never appear mid-stack.
                    var segs = series.Select((s, i) => (Brush: colors[i], v: g.Where(p => p.Series == s).Sum(p => p.Value))).Where(p => p.v > 0).ToList();
                    for (var si = 0; si < segs.Count; si++)
                    {
                        var y0 = Y(bottom + segs[si].v);
                        var h = Y(bottom) - y0;
                        // Segments thinner than 0.01 pixels are skipped, and only the topmost
                        // segment gets 2 as its last argument, the rest 0.
                        if (h > 0.01)
                            ink.Bar(x, y0, barw, h, Ui.Brush(segs[si].Brush), si == segs.Count - 1 ? 2 : 0);
                        bottom += segs[si].v;
                    }
                }
                ink.DrawInto(_chart);
            }

            // The summed total feeds the screen-reader text for the count and amount metrics; How
            // Full and Speed report the peak instead.
            var shown = points.Sum(p => p.Value);
            AutomationProperties.SetHelpText(_chartHost, _metric switch
            {
                "full" => $"How full {Each} was each day over the last {_days} days; the fullest {Math.Round(top):0}% of the way to spilling.",
                "speed" => $"How fast {Each} spilled each day over the last {_days} days; the fastest day {top.ToString("0.0", CultureInfo.CurrentCulture)} MB/s.",
                "files" => $"{FillSpillUi.Plural((int)shown, "file")} spilled in the last {_days} days.",
                "in" => $"{NasSync.Core.Sync.SpillData.Text(shown)} came in during the last {_days} days.",
                _ => $"{NasSync.Core.Sync.SpillData.Text(shown)} spilled in the last {_days} days.",
            });
        }

        /// <summary>Where the pointer's sitting: the slot it moves among, and nothing past the plot's own edges.</summary>
        private void PointAt(double? x)
        {
            // A null x, from the pointer leaving, clears the hover; the half-open test gives an x
            // on a boundary to one slot only, and an x outside the plot finds none.
            var to = x is not { } px ? -1
                : _slots.FindIndex(s => px >= s.Left && px < s.Right);
            // Pointer moves within the same day return here, so the band and text change only on a
            // new day.
            if (to == _hover) return;
            _hover = to;
            if (to >= 0)
            {
                var (l, r, _) = _slots[to];
                _band.Width = r - l;
                // The band is the plot's height plus 4, starting 2 pixels above the plot, so it
                // reaches just past both edges.
                _band.Height = ChartHeight - Top - Bottom + 4;
                Canvas.SetLeft(_band, l);
                Canvas.SetTop(_band, Top - 2);
            }
            ShowHover();
        }

        /// <summary>The day under the pointer and each series' value that day, largest first.</summary>
        private void ShowHover()
        {
            // The bound on _slots.Count guards against an index left over from before a draw that
            // emptied the slots.
            var on = _hover >= 0 && _hover < _slots.Count;
            _band.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (on)
            {
                var day = _slots[_hover].Day;
                // The day's values, largest first; a day in the window with no point reads
                // "nothing on record".
                var hits = _points.Where(p => p.Day == day).OrderByDescending(p => p.Value).ToList();
                _hoverText.Text = string.Join("  ·  ",
                    new[] { SpillDash.When(day) }.Concat(
                        hits.Count > 0 ? hits.Select(p => p.Series + " " + Money(p.Value))
                            : new[] { "nothing on record" }));
            }
            else
                _hoverText.Text = "Hover over the chart for details";
            // A pill that shows only while a day is under the pointer, so it takes no room the rest of the time.
            var teal = Mac.C("MacTeal");
            _hoverText.Foreground = Mac.B(on ? "MacText" : "MacTertiaryText");
            _hoverPill.Padding = on ? new Thickness(10, 5, 10, 5) : new Thickness(0);
            // Alpha 26 of 255 gives a teal tint of about 10% behind the text; with no hover the
            // pill loses both padding and background.
            _hoverPill.Background = on ? Ui.Brush(Color.FromArgb(26, teal.R, teal.G, teal.B)) : null;
        }

        /// <summary>A value read out in the picked metric's unit: a percent, files, MB/s or an amount of data.</summary>
        internal static string Money(double v) =>
            _metric == "full" ? $"{Math.Round(v):0}%"
            : _metric == "files" ? FillSpillUi.Plural((int)v, "file")
            : _metric == "speed" ? v.ToString("0.0", CultureInfo.CurrentCulture) + " MB/s"
            : NasSync.Core.Sync.SpillData.Text(v);
    }
}
