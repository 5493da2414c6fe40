// Hand-drawn SwiftUI ProgressView(.linear) look: a rounded track with an
// accent fill, and an accent bar that runs across the whole track whenever
// the value is indeterminate.
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;

namespace NasSync.App;

/// <summary>ProgressView(.linear): the "MacTrack" track, rounded at the
/// height, with a "MacAccent" fill. Draws itself from the Value/Minimum/
/// Maximum/IsIndeterminate properties; grows to the real width.</summary>
public sealed class MacBar : Grid
{
    /// <summary>
    /// Bar height, which is also the minimum fill width and the base for both corner radii.
    /// </summary>
    readonly double _high;
    readonly Border _fill = new Border { HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Shifts the fill sideways; only the indeterminate sweep moves it, and Stop puts it back to 0.
    /// </summary>
    readonly TranslateTransform _run = new TranslateTransform();
    /// <summary>
    /// Non-null exactly while a sweep is running; the page-switch check compares this with whether
    /// the bar is shown.
    /// </summary>
    Storyboard _running;
    double _value;
    double _minimum = 0;
    double _maximum = 1;
    bool _indeterminate;

    public MacBar(bool small = false)
    {
        // Bar height: 6 when small, 8 regular.
        _high = small ? 6 : 8;
        Height = _high;
        VerticalAlignment = VerticalAlignment.Center;
        // The track is one pixel shorter than the bar and centred, so the fill overlaps it by half
        // a pixel at top and bottom.
        Children.Add(new Border   // track
        {
            Height = _high - 1, CornerRadius = new CornerRadius((_high - 1) / 2),
            Background = Mac.B("MacTrack"), VerticalAlignment = VerticalAlignment.Center,
        });
        _fill.CornerRadius = new CornerRadius(_high / 2);
        _fill.Background = Mac.B("MacAccent");
        _fill.RenderTransform = _run;
        Children.Add(_fill);
        // Draw needs a real width, so it reruns on load and on resize; Unloaded stops the sweep so
        // no storyboard keeps running on a removed bar.
        SizeChanged += (_, _) => Draw();
        Unloaded += (_, _) => Stop();
        Loaded += (_, _) => Draw();

        // Start or stop the running bar when its page is shown or hidden.
        Ui.FollowPageSwitches(this, () =>
        {
            // Redraws only when the running state disagrees with visibility, meaning a sweep must
            // start or stop.
            if (_indeterminate && (_running is not null) != Ui.Shown(this)) Draw();
        });
        RegisterPropertyChangedCallback(VisibilityProperty, (_, _) =>
        {
            if (Visibility == Visibility.Visible) Draw(); else Stop();
        });
    }

    public double Minimum { get => _minimum; set { _minimum = value; Draw(); } }
    public double Maximum { get => _maximum; set { _maximum = value; Draw(); } }
    public double Value { get => _value; set { _value = value; Draw(); } }
    public bool IsIndeterminate
    {
        get => _indeterminate;
        // Ignoring same-value sets keeps a running sweep from restarting at its first frame.
        set { if (_indeterminate != value) { _indeterminate = value; Draw(); } }
    }
    public Brush Foreground { get => _fill.Background; set => _fill.Background = value; }

    void Draw()
    {
        double width = ActualWidth;
        // Before layout the width is 0 and nothing is drawn; Loaded or SizeChanged calls back
        // later.
        if (width <= 0) return;
        // The clip hides the part of the fill that slides past either end of the track.
        Clip = new RectangleGeometry { Rect = new Rect(0, 0, width, _high) };
        if (_indeterminate)
        {
            _fill.Visibility = Visibility.Visible;
            // Example: a regular bar 200 px wide gets a 60 px fill; a bar narrower than about 27
            // px keeps the 8 px minimum.
            _fill.Width = Math.Max(_high, width * 0.3);
            if (Ui.Shown(this)) Run(width); else Stop();
        }
        else
        {
            Stop();
            double span = _maximum - _minimum;
            // Example: minimum 0, maximum 10, value 4 on 200 px gives 0.4 and an 80 px fill; value
            // -1 clamps to 0 and hides the fill; an empty or inverted range always gives 0.
            double fraction = span > 0 ? Math.Clamp((_value - _minimum) / span, 0, 1) : 0;
            _fill.Visibility = fraction > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Any visible fill is at least one bar height wide, so 0.01 of 200 px draws an 8 px
            // rounded dot, not 2 px.
            _fill.Width = Math.Max(_high, fraction * width);
        }
    }

    void Run(double width)
    {
        Stop();
        DoubleAnimation slide = new DoubleAnimation
        {
            From = -_fill.Width, To = width,
            Duration = TimeSpan.FromSeconds(1.4),   // one sweep across the track
            RepeatBehavior = RepeatBehavior.Forever,
            EnableDependentAnimation = false,
        };
        Storyboard.SetTarget(slide, _run);
        Storyboard.SetTargetProperty(slide, "X");
        _running = new Storyboard();
        _running.Children.Add(slide);
        _running.Begin();
    }

    void Stop()
    {
        _running?.Stop();
        _running = null;
        // Resetting X makes a later determinate fill start at the left edge again.
        _run.X = 0;
    }
}
