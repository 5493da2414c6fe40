/*
 * Builds the parts of the file sync page: pair rows that arrange themselves by width and fill
 * status, last-run, sent, savings and run-count fields; a row of overview tiles; and a filter that
 * sorts pairs into groups. The helper classes take their inputs through public fields, which the
 * caller must fill before calling their methods. OverviewTiles and HeaderActions call back into
 * the page through their page field. StopAllAsync asks every running pair to stop, tells the user,
 * sends a stop message, and refreshes the state after a short pause.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using NasSync.Core;
using NasSync.Core.Status;

namespace NasSync.App.Pages;

public sealed partial class FileSyncPage : Page, IShownPage
{
    private sealed partial class PairView
    {
        /// <summary>
        /// Opens the pair menu at the more button. It uses the pair stored in the settings under
        /// p.Id, or p itself when no stored pair has that id.
        /// </summary>
        internal void MoreClicked(object sender, RoutedEventArgs e)
        {
            PairMenu.For(global::NasSync.App.AppState.Current.Settings.FindPair(p.Id) ?? p, page.Changed).ShowAt(more);
        }

        /// <summary>
        /// When the left part, the more button and the log all fit beside the right part,
        /// everything stays on one line. When even the left part and the more button don't fit, the
        /// right part drops to its own second row, spans all three columns and aligns left. In
        /// between, the log is hidden.
        /// </summary>
        internal void RowSizeChanged(object a, SizeChangedEventArgs e)
    {
                // A collapsed log measures zero width, so the widest width seen so far is kept;
                // otherwise hiding the log would make the row look wide enough on the next pass.
                // When logOffered is set, the log never shows and counts as 0.
                logWide = logOffered ? 0 : Math.Max(logWide, log.DesiredSize.Width);
                double need = left.DesiredSize.Width + more.DesiredSize.Width + 16;
                // Example: need 300, logWide 120, spacing 8 and width 420 gives 428 > 420, so the
                // row is not wide. Since 300 <= 420 it is not tight either, so the log collapses
                // and the right part stays in row 0, column 2.
                bool wide = need + logWide + right.Spacing <= e.NewSize.Width;
                bool tight = !wide && need > e.NewSize.Width;
                log.Visibility = !logOffered && (wide || tight) ? Visibility.Visible : Visibility.Collapsed;
                Grid.SetRow(right, tight ? 1 : 0);
                Grid.SetColumn(right, tight ? 0 : 2);
                Grid.SetColumnSpan(right, tight ? 3 : 1);
                right.HorizontalAlignment = tight ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        }

        /// <summary>
        /// The now value picks which view fills the now area: a live run, a busy pair, or the last
        /// run. The fields below it are always filled from the summary and the run records.
        /// </summary>
        internal void Show(global::NasSync.App.AppState st, global::NasSync.Core.Status.PairSummary sum, global::NasSync.Core.Status.LiveRun live, System.Collections.Generic.List<global::NasSync.Core.Sync.RunRecord> runs)
    {
                global::Windows.UI.Color tone = sum.Tone == Tone.Off ? Mac.C("MacSecondaryText") : Mac.ToneColor(sum.Tone);
                // The folder name turns green while the pair is busy or stopping; otherwise it
                // takes the summary's tone.
                folder.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(busy || stopping ? green : tone);

                // The phase is read only for the live view with a live run; in every other case it
                // is empty.
                string phase = now == "live" && live != null ? st.Files.Phase(p.Id) : "";
                var last = st.Files.Last(p.Id);

                if (stepTitle != null && stepDetail != null)
                {
                    string brief = live != null ? live.Brief(phase) : sum.Detail;
                    stepTitle.Text = sum.Words;
                    shownBrief = brief;
                    shownIsName = live != null && live.DetailIsName(phase);
                    Refreshed();

                    // Waiting needs an empty item, not a null one: when Item is null, Item?.Length
                    // == 0 is false. The pair must also have nothing planned. Only then does the
                    // tip explain the scan.
                    bool waiting = phase == "syncing" && live != null && (live.Item?.Length == 0 && live.Planned == 0);
                    // The tip is chosen in this order: the scan explanation, the file name when
                    // the detail is a name, the summary detail when the brief differs from it, and
                    // otherwise a generic line.
                    Mac.LiveTip(status, waiting ? "NAS Sync reads new and changed files on both sides to work out what to copy. Big files on a USB drive or NAS can take a while; nothing is copied until it's done."
                        : live != null && live.DetailIsName(phase) ? Path.GetFileName(live.Item) : brief != sum.Detail ? sum.Detail : "File Sync is working on this pair now");
                }

                if (idleDot != null && idleWords != null)
                {
                    // A muted tone gets a half tint; every other tone gets a solid brush of the
                    // same tone as the folder.
                    idleDot.Fill = sum.Tone == Tone.Off ? Mac.Tint(Mac.C("MacSecondaryText"), 0.5)
                        : new Microsoft.UI.Xaml.Media.SolidColorBrush(tone);
                    idleWords.Text = sum.Words;
                    // An empty detail passes null rather than an empty tip text.
                    Mac.LiveTip(idleWords, sum.Detail.Length > 0 ? sum.Detail : null);
                }

                if (now == "live" && live != null)
                {
                    var (title, phaseWords) = live.Step(phase);
                    nowTitle.Text = title;
                    nowSpeed.Text = live.SpeedWords();
                    nowLine.Show(phaseWords, !live.DetailIsName(phase), live.WidestTitle(phase));
                    // The bar shows only when ItemTotal is positive.
                    nowBar.Visibility = live.ItemTotal > 0 ? Visibility.Visible : Visibility.Collapsed;
                    nowBar.Value = live.Percent;
                    string sentWords = live.SentWords();
                    nowSent(sentWords);
                    AutomationProperties.SetName(nowCaption, sentWords);
                }
                else if (now == "busy")
                {
                    nowTitle.Text = sum.Words;
                    nowCaption.Text = sum.Detail.Length > 0 ? sum.Detail : "Syncing at the same time as other pairs.";
                }
                else if (now == "last" && runs.Count > 0)
                {
                    var r = runs[runs.Count - 1];
                    // Exit 0 gives green, 1 gives orange, and 2 or more gives red. The failure
                    // count below uses the same Exit >= 2 rule.
                    nowIcon.Glyph = r.Exit >= 2 ? "\uEB90" : r.Exit == 1 ? "\uE814" : "\uEC61";
                    nowIcon.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Mac.C(r.Exit >= 2 ? "MacRed" : r.Exit == 1 ? "MacOrange" : "MacGreen"));
                    nowTitle.Text = "Last run " + Words.Ago(r.EndUtc);
                    nowCaption.Text = FileSyncPage.RunWords(r);
                    // A null result shows as empty text, and the line collapses.
                    var waiting = global::NasSync.Core.Status.PairReasons.InUse(st.Files.BusyWaiting(p.Id));
                    nowInUse.Text = waiting ?? "";
                    nowInUse.Visibility = nowInUse.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                }

                // Seconds is in Unix seconds. The relative text works from UTC, while the clock time
                // below uses local time.
                lastValue.Text = last.HasValue ? Words.Ago(DateTimeOffset.FromUnixTimeSeconds(last.Value.Seconds).UtcDateTime) : "Never";
                lastDetail.Text = last.HasValue ? DateTimeOffset.FromUnixTimeSeconds(last.Value.Seconds).LocalDateTime.ToString("t", c) : "";

                // These sums cover every run in the list, whatever its exit code.
                long sentOk = runs.Sum(r => r.Bytes);
                int filesOk = runs.Sum(r => r.Files);
                sentValue.Text = Words.Size(sentOk);
                sentDetail.Text = StatusRules.Count(filesOk, "file");

                long full = runs.Sum(r => r.Full);
                // Savings show only when the full size exceeds what was sent. Example: full 1000
                // MB and sent 250 MB gives Percent(250, 1000) and the size of 750 MB "not sent".
                // Equal values show a dash.
                savingsValue.Text = full > sentOk ? Percent(sentOk, full) : "—";
                savingsDetail.Text = full > sentOk ? Words.Size(full - sentOk) + " not sent" : "None in 24 hours";
                AutomationProperties.SetName(savingsTile, "Block savings: " + savingsValue.Text + ", " + savingsDetail.Text);

                int failures = runs.Count(r => r.Exit >= 2);
                runsValue.Text = runs.Count.ToString("N0", c);
                runsDetail.Text = failures > 0 ? failures.ToString("N0", c) + " failed" : "None failed";
                // The runs tile turns red when any run failed and purple otherwise. The chart
                // below gets the same runs.
                Dash.Tint(runsTile, Mac.C(failures > 0 ? "MacRed" : "MacPurple"));
                page._runChart.Update(runs);
        }
    }

    /// <summary>
    /// Toggle asks the page for the opposite of the current FileSync.Enabled value; neither method
    /// awaits the page call.
    /// </summary>
    private sealed class HeaderActions
    {
        public FileSyncPage page;
        public AppSettings s;

        internal void Toggle()
        {
            page.ToggleAsync(!s.FileSync.Enabled);
        }

        internal void Add()
        {
            page.AddAsync();
        }
    }

    /// <summary>
    /// The caller fills these fields first. sums needs an entry for every pair that gets looked up,
    /// because the Dictionary indexer throws KeyNotFoundException for a missing id.
    /// </summary>
    private sealed class OverviewTiles
    {
        public Dictionary<string, global::NasSync.Core.Status.PairSummary> sums;
        public global::NasSync.App.AppState st;
        public List<Pair> pairs;
        public List<Pair> on;
        public int fine;
        public int busy;
        public bool red;
        public List<Pair> bad;
        public int failed;
        public long sent;
        public IReadOnlyList<global::NasSync.Core.Sync.RunRecord> runs;
        public FileSyncPage page;
        public long full;

        internal bool NeedsAttention(Pair p)
        {
            return sums[p.Id].NeedsAttention;
        }

        internal bool IsBad(Pair p)
        {
            return sums[p.Id].Tone == Tone.Bad;
        }

        internal bool IsSyncing(Pair p)
        {
            return FileSyncPage.IsSyncing(st, p.Id);
        }

        /// <summary>
        /// A null reason adds nothing to the concatenation, so the key changes only with the id,
        /// the name or the reason text.
        /// </summary>
        internal string Key(Pair p)
        {
            return p.Id + p.DisplayName + sums[p.Id].Reason?.Text;
        }

        /// <summary>
        /// Always yields four tiles. The attention tile becomes a clickable button only when bad
        /// holds at least one pair.
        /// </summary>
        internal Microsoft.UI.Xaml.UIElement BuildTiles()
        {
                        var tiles = new List<FrameworkElement>();
                        var c = System.Globalization.CultureInfo.CurrentCulture;

                        // Example: 5 pairs with 4 on shows "5" and "1 paused".
                        tiles.Add(Tile("Pairs", "\uE8B7", Mac.C("MacBlue"), pairs.Count.ToString("N0", c),
                            pairs.Count == on.Count ? "all on" : $"{pairs.Count - on.Count} paused", "TilePairs"));
                        tiles.Add(Tile("In sync", "\uE930", Mac.C("MacGreen"), $"{fine} of {on.Count}",
                            busy > 0 ? $"{busy} syncing now" : "none syncing now", "TileInSync"));

                        var bad = this.bad;
                        var tile = Tile("Needs attention", red ? "\uE783" : "\uE7BA",
                            Mac.C(bad.Count == 0 ? "MacGreen" : red ? "MacRed" : "MacOrange"),
                            bad.Count.ToString("N0", c), bad.Count == 0 ? "all fine" : "click to see", "TileAttention");
                        // With no pair in bad, the attention tile is dimmed, gets its own tip and
                        // name, and the method returns early. The Sent and Savings tiles match the
                        // later path.
                        if (bad.Count == 0) { tile.Opacity = 0.5; ToolTipService.SetToolTip(tile, "No pair needs you right now"); AutomationProperties.SetName(tile, "Needs attention: none"); tiles.Add(tile); tiles.Add(Tile("Sent · 24 hours", "\uE898", Mac.C(failed > 0 ? "MacRed" : "MacTeal"), Words.Size(sent), StatusRules.Count(runs.Count, "run")
                            + (failed > 0 ? $" · {failed} failed" : ""), "TileSent"));
                            tiles.Add(
                            this.SavingsTile());
                            return Dash.Flow(tiles, 120, 10);
                        }

                    var button = new Button { Style = Ui.StyleOf("MacPlainButton"), Content = tile, HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Stretch, Padding = new Thickness(0), CornerRadius = new CornerRadius(10) };
                    // The tip lists at most eight pairs. Example: 11 bad pairs give eight lines
                    // and "and 3 more".
                    ToolTipService.SetToolTip(button, string.Join("\n", bad.Take(8).Select(AttentionLine))
                        + (bad.Count > 8 ? $"\nand {bad.Count - 8} more" : ""));
                    AutomationProperties.SetName(button, $"Needs attention: {bad.Count}. Show the first");
                    button.Click += AttentionClicked;
                    tiles.Add(button);
                    tiles.Add(Tile("Sent · 24 hours", "\uE898", Mac.C(failed > 0 ? "MacRed" : "MacTeal"), Words.Size(sent), StatusRules.Count(runs.Count, "run")
                        + (failed > 0 ? $" · {failed} failed" : ""), "TileSent"));
                    tiles.Add(
            this.SavingsTile());
                    return Dash.Flow(tiles, 120, 10);
        }

        internal string AttentionLine(Pair p)
        {
            return p.DisplayName + ": " + sums[p.Id].Reason?.Text;
        }

        /// <summary>
        /// Selects the first pair in bad and sets the page's focus flag before Rechoose runs. This
        /// relies on bad being non-empty, which holds because the button exists only then.
        /// </summary>
        internal void AttentionClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            FileSyncPage.Choose(bad[0].Id);
            page._focusCursor = true;
            page.Rechoose();
        }

        internal Microsoft.UI.Xaml.Controls.Border SavingsTile()
        {
                        // Uses the same rule as the row tile, but compares the page-wide sent and
                        // full sizes.
                        var savings = Tile("Block savings · 24 hours", "\uE81E", Mac.C("MacGreen"),
                            full > sent ? Percent(sent, full) : "—",
                            full > sent ? Words.Size(full - sent) + " not sent" : "no big file changed", "TileSavings");
                        ToolTipService.SetToolTip(savings, "Big files in one-way pairs send only their changed blocks. "
                            + "This is how much that saved across every pair.");
            return savings;
        }
    }

    /// <summary>
    /// Matching ignores case under the current culture and checks the name, the local path and the
    /// NAS path. An empty f matches every pair, and a null f makes string.Contains throw.
    /// </summary>
    private sealed class GroupFilter
    {
        public string f;
        public Dictionary<string, global::NasSync.Core.Status.PairSummary> sums;
        public List<Pair> rest;
        public List<Group> groups;
        public AppSettings s;

        internal bool Matches(Pair p)
        {
            return p.DisplayName.Contains(f, StringComparison.CurrentCultureIgnoreCase)
                            || p.Local.Contains(f, StringComparison.CurrentCultureIgnoreCase)
                            || p.Nas.Contains(f, StringComparison.CurrentCultureIgnoreCase);
        }

        internal bool NeedsAttention(Pair p)
        {
            return sums[p.Id].NeedsAttention;
        }

        internal bool IsBad(Pair p)
        {
            return sums[p.Id].Tone == Tone.Bad;
        }

        /// <summary>
        /// Pairs are only read from rest, never removed, so one pair can land in several groups. A
        /// group is added only when it has at least one pair, ordered by s.Sorted.
        /// </summary>
        internal void AddGroup(string id, string title, string help, string glyph, string tint, Func<Pair, bool> match)
        {
                            var w = rest.Where(match).ToList();
                            if (w.Count > 0) groups.Add(new Group(id, title, help, glyph, Mac.C(tint), s.Sorted(w)));
        }
    }

    private async Task StopAllAsync()
        {
                var st = AppState.Current;
                // The names are captured before stopping, so the message covers the pairs running
                // at the moment of the click. With no agent, the list is empty.
                var names = st.Agent?.RunningPairs.ToList() ?? new List<string>();
                st.StopClicked(names);
                Log.Write("app", "asked to stop every pair's sync");
                TellRun("Stopping every sync…", names, false,
                    _ => "Stopped. Files already copied stay; the next sync picks up the rest.");
                // The state refreshes only after the stop message is sent and 400 ms have passed.
                await AppState.SendAsync("stop-sync");
                await Task.Delay(400);
                st.Refresh();
        }
}
