/*
 * Wraps a styled toggle button as an on/off switch that raises one Toggled event for both state
 * changes. Once the template is applied, it sizes the knob and attaches an implicit Composition
 * animation, so any later change to the knob visual's Offset glides over 160 ms instead of
 * jumping.
 */
using System;
using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace NasSync.App;

/// <summary>iOS/macOS-style toggle switch. The knob slides between the two
/// ends on an implicit Composition offset animation rather than jumping from
/// end to end. The knob keeps its own look from the template; only the motion
/// is handed to the compositor, and the hit area stays the full button, as in
/// SwiftUI.</summary>
public sealed class MacSwitch : ToggleButton
{
    readonly bool _small;

    public MacSwitch(bool on, bool small = false)
    {
        _small = small;
        Style = Ui.StyleOf(small ? "MacSmallSwitch" : "MacSwitch");
        IsChecked = on;
        // Checked and Unchecked both feed Toggled, so listeners read IsOn afterwards to learn the
        // new state; setting IsOn in code raises it too.
        Checked += (_, _) => Toggled?.Invoke(this, EventArgs.Empty);
        Unchecked += (_, _) => Toggled?.Invoke(this, EventArgs.Empty);
    }
    public event EventHandler Toggled;

    public bool IsOn
    {
        // A null check state reads as off.
        get => IsChecked ?? false;
        set => IsChecked = value;
    }

    public Color Tint { set => Background = new SolidColorBrush(value); }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Without a Border named Knob in the template, the switch still toggles, just without the
        // sizing and the slide.
        if (GetTemplateChild("Knob") is not Border knob) return;
        knob.Width = _small ? 25 : 31;
        knob.CornerRadius = new CornerRadius(_small ? 8 : 10);
        Visual visual = ElementCompositionPreview.GetElementVisual(knob);
        Compositor compositor = visual.Compositor;
        Vector3KeyFrameAnimation slide = compositor.CreateVector3KeyFrameAnimation();
        slide.Target = "Offset";
        // The one keyframe at the end targets this.FinalValue, the offset layout is moving the
        // knob to, so each slide starts wherever the knob is.
        slide.InsertExpressionKeyFrame(1f, "this.FinalValue");
        slide.Duration = TimeSpan.FromMilliseconds(160);
        ImplicitAnimationCollection animations = compositor.CreateImplicitAnimationCollection();
        animations["Offset"] = slide;
        visual.ImplicitAnimations = animations;
    }
}
