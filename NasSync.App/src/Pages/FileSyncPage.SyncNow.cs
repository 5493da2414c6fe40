/*
 * Starts one sync pass on request and lays out the one-line status of a running pair. SyncNowAsync
 * snapshots the pairs in scope, sends "sync-now" to the agent, and picks its message from the
 * reply before it refreshes the app state. NowLine is a panel around three text blocks it is
 * given, plus two hidden ones it measures to make its layout choices. Show stores the words and
 * calls Fit, which sets the detail's shown text. MeasureOverride records the chosen layout in
 * _speedUnder and _beside, and ArrangeOverride reads those flags, so a measure must come before
 * each arrange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using NasSync.Core;
using NasSync.Core.Agent;
using NasSync.Core.Status;
using Windows.Foundation;

namespace NasSync.App.Pages;

public sealed partial class FileSyncPage : Page, IShownPage
{
    /// "Sync now" runs one pass over the pairs, tells how it went, and refreshes the state shortly after.
    private async Task SyncNowAsync()
    {
        AppState st = AppState.Current;
        // The pair list is taken before the request is sent, so the message names the pairs that
        // were included when the user asked.
        List<Pair> list = st.Settings.FileSync.Pairs.Where(p => Included(st, p)).ToList();
        // The reply may be null; the ?. turns that into a null verdict, which SyncWords.All still
        // receives.
        AgentReply reply = await AppState.SendAsync("sync-now");
        string verdict = reply?.Answer;
        string text = SyncWords.All(verdict, [.. list.Select(p => p.DisplayName)]);
        // Only "started" and "joined" get a follow-up; any other answer, null included, only shows
        // the text.
        if (reply?.Answer is "started" or "joined")
        {
            HashSet<string> ids = list.Select(p => p.Id).ToHashSet();
            // The callback is given a fresh AppState and keeps only the pairs in this snapshot
            // that are still enabled. For each it yields the display name, whether its file state
            // is "stopped", and its summary.
            TellRun(text, ids, done: true, (AppState now) => SyncWords.Ended([.. now.Settings.FileSync.Pairs.Where((Pair p) => p.Enabled && ids.Contains(p.Id)).Select((Pair p) => (p.DisplayName, now.Files.State(p.Id) == "stopped", now.Summary(p)))]));
        }
        else
        {
            Tell(text);
        }
        // The wait and refresh run on every path, including when the agent did not start a pass.
        await Task.Delay(400);
        st.Refresh();
    }
}

/// The one line on a running pair's card: the step, the detail and the rate. The detail sits beside
/// the step while it fits, else under it; when even the rate no longer fits beside the step, the rate
/// and the detail go under it together.
internal sealed class NowLine : Panel
{
    /// The gap between the first line and the one under it.
    private const double Under = 3;

    private readonly TextBlock _step;

    private readonly TextBlock _detail;

    private readonly TextBlock _speed;

    /// <summary>
    /// Hidden sample of the rate in the rate's style. Its measured width stands in for the rate in
    /// the fit choices, so those choices do not depend on the digits shown at the moment.
    /// </summary>
    private readonly TextBlock _kept;

    /// <summary>
    /// Hidden copy of the step in the step's style, holding the widest step passed to Show.
    /// Widest() takes the larger of this and the current step.
    /// </summary>
    private readonly TextBlock _widest;

    /// <summary>
    /// Set in MeasureOverride and read in ArrangeOverride, together with _beside; they must agree
    /// with the last measure.
    /// </summary>
    private bool _whole;

    private bool _speedUnder;

    /// <summary>
    /// The full detail text; _detail.Text may hold only a cut part of it.
    /// </summary>
    private string _words = "";

    private bool _beside = true;

    public NowLine(TextBlock step, TextBlock detail, TextBlock speed)
    {
        _step = step;
        _detail = detail;
        _speed = speed;
        _kept = new TextBlock
        {
            Text = "0000.0 MB/s",
            Style = speed.Style,
            Opacity = 0.0,
            IsHitTestVisible = false
        };
        _widest = new TextBlock
        {
            Style = step.Style,
            FontWeight = step.FontWeight,
            Opacity = 0.0,
            IsHitTestVisible = false
        };
        // The hidden blocks still take part in layout but are kept out of the automation views.
        AutomationProperties.SetAccessibilityView(_kept, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_widest, AccessibilityView.Raw);
        // The blocks passed in become this panel's children, so they must not already have a
        // parent.
        base.Children.Add(step);
        base.Children.Add(detail);
        base.Children.Add(speed);
        base.Children.Add(_kept);
        base.Children.Add(_widest);
        // A change of width changes the room, so the cut text is worked out again.
        base.SizeChanged += delegate
        {
            Fit();
        };
    }

    /// Sets the words: whole words wrap, the others are fitted to the room. A change of mode or of
    /// the widest step invalidates the measure.
    public void Show(string detail, bool whole, string widest)
    {
        _words = detail;
        if (whole != _whole)
        {
            _whole = whole;
            _detail.TextWrapping = (whole ? TextWrapping.Wrap : TextWrapping.NoWrap);
            _detail.TextTrimming = (whole ? TextTrimming.None : TextTrimming.CharacterEllipsis);
            InvalidateMeasure();
        }
        if (_widest.Text != widest)
        {
            _widest.Text = widest;
            InvalidateMeasure();
        }
        Fit();
    }

    private bool NameUnder(double width)
    {
        // Measures at infinite size first, so the desired widths below are the natural one-line
        // widths for the current text.
        Measured();
        if (_whole)
        {
            // In whole mode the choice is made in MeasureOverride from the detail's own width
            // instead.
            return false;
        }
        return NowBox.NameUnder(width, Widest(), _kept.DesiredSize.Width);
    }

    private bool SpeedUnder(double width)
    {
        Measured();
        return NowBox.SpeedUnder(width, Widest(), _kept.DesiredSize.Width);
    }

    private void Measured()
    {
        Size availableSize = new Size(double.PositiveInfinity, double.PositiveInfinity);
        _step.Measure(availableSize);
        _kept.Measure(availableSize);
        _widest.Measure(availableSize);
    }

    private double Widest()
    {
        return Math.Max(_step.DesiredSize.Width, _widest.DesiredSize.Width);
    }

    /// The whole words when they are shown whole or the panel has no width yet, else what fits the
    /// room the words get, cut in the middle. The automation name always holds the whole words.
    private void Fit()
    {
        AutomationProperties.SetName(_detail, _words);
        if (_whole || ActualWidth <= 0.0)
        {
            _detail.Text = _words;
            return;
        }
        Size availableSize = new Size(double.PositiveInfinity, double.PositiveInfinity);
        _step.Measure(availableSize);
        _speed.Measure(availableSize);
        // If the rate goes under, the detail gets the room beside the sample rate. If only the
        // detail goes under, it gets the full width. Otherwise it gets the room between the step
        // and the rate. One unit is then kept back before the middle cut.
        double room = ((!SpeedUnder(ActualWidth)) ? ((!NameUnder(ActualWidth)) ? NowBox.Room(ActualWidth, _step.DesiredSize.Width, _speed.DesiredSize.Width) : ActualWidth) : NowBox.BesideSpeed(ActualWidth, _kept.DesiredSize.Width));
        _detail.Text = Mac.Fit(_words, room - 1.0, _detail, Mac.Cut.Middle);
    }

    protected override Size MeasureOverride(Size available)
    {
        Size availableSize = new Size(double.PositiveInfinity, double.PositiveInfinity);
        _step.Measure(availableSize);
        _speed.Measure(availableSize);
        _kept.Measure(availableSize);
        _widest.Measure(availableSize);
        _detail.Measure(availableSize);
        Size step = _step.DesiredSize;
        Size speed = _speed.DesiredSize;
        Size detail = _detail.DesiredSize;
        double room = NowBox.Room(available.Width, step.Width, Speed());
        // With infinite width nothing can overflow, so the rate stays on the first line.
        _speedUnder = !double.IsInfinity(available.Width) && SpeedUnder(available.Width);
        if (_speedUnder)
        {
            _beside = false;
            _detail.Measure(new Size(NowBox.BesideSpeed(available.Width, _kept.DesiredSize.Width), double.PositiveInfinity));
            // Two rows: the step, a 3-unit gap, then the taller of the rate and the detail.
            return new Size(available.Width, step.Height + Under + Math.Max(speed.Height, _detail.DesiredSize.Height));
        }
        // Whole words stay beside the step only if their natural width plus one fits the room.
        // Fitted words follow NameUnder.
        _beside = (_whole ? (detail.Width + 1.0 <= room) : (!NameUnder(available.Width)));
        if (_beside)
        {
            if (!_whole)
            {
                _detail.Measure(new Size(room, double.PositiveInfinity));
            }
            // With infinite width the panel asks for step + 8 gap + detail + NowBox.Rest of the
            // rate width. For example, step 120 and detail 200 give 328 plus that rest.
            return new Size((!double.IsInfinity(available.Width)) ? available.Width : (step.Width + 8.0 + detail.Width + NowBox.Rest(Speed())), Math.Max(Math.Max(step.Height, speed.Height), _detail.DesiredSize.Height));
        }
        _detail.Measure(new Size(available.Width, double.PositiveInfinity));
        return new Size(available.Width, Math.Max(step.Height, speed.Height) + Under + _detail.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        Size step = _step.DesiredSize;
        Size speed = _speed.DesiredSize;
        Size kept = _kept.DesiredSize;
        Size widest = _widest.DesiredSize;
        if (_speedUnder)
        {
            // The second row starts below the step plus the 3-unit gap. There the rate and the
            // sample rate sit at the right edge, and the detail takes the room to their left.
            double y = step.Height + Under;
            _step.Arrange(new Rect(0.0, 0.0, step.Width, step.Height));
            _widest.Arrange(new Rect(0.0, 0.0, widest.Width, step.Height));
            _speed.Arrange(new Rect(Math.Max(0.0, final.Width - speed.Width), y, speed.Width, speed.Height));
            _kept.Arrange(new Rect(Math.Max(0.0, final.Width - kept.Width), y, kept.Width, kept.Height));
            _detail.Arrange(new Rect(0.0, y, NowBox.BesideSpeed(final.Width, kept.Width), _detail.DesiredSize.Height));
            return final;
        }
        // Beside, every block spans the full height. Under, the first row is as tall as the taller
        // of the step and the rate.
        double firstRowHeight = (_beside ? final.Height : Math.Max(step.Height, speed.Height));
        _step.Arrange(new Rect(0.0, 0.0, step.Width, firstRowHeight));
        // Math.Max keeps a rate wider than the panel at x = 0 instead of a negative position.
        _speed.Arrange(new Rect(Math.Max(0.0, final.Width - speed.Width), 0.0, speed.Width, firstRowHeight));
        _kept.Arrange(new Rect(Math.Max(0.0, final.Width - kept.Width), 0.0, kept.Width, firstRowHeight));
        _widest.Arrange(new Rect(0.0, 0.0, widest.Width, firstRowHeight));
        // Beside, the detail starts 8 units after the step, matching the gap counted in
        // MeasureOverride.
        _detail.Arrange(_beside ? new Rect(step.Width + 8.0, 0.0, NowBox.Room(final.Width, step.Width, Speed()), firstRowHeight) : new Rect(0.0, firstRowHeight + Under, final.Width, _detail.DesiredSize.Height));
        return final;
    }

    private double Speed()
    {
        // In whole mode the larger of the rate and the sample rate is reserved. For example,
        // widths 52 and 80 give 80, so the room does not grow as the rate gets shorter.
        if (_whole)
        {
            return Math.Max(_speed.DesiredSize.Width, _kept.DesiredSize.Width);
        }
        return _speed.DesiredSize.Width;
    }
}
