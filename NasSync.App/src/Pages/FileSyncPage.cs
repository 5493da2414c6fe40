/*
 * Builds the page's rounded, tinted panels. WhyPanel puts an icon beside the reason a pair needs
 * attention, then places fix buttons below. ResolveSheet.Buttons makes those buttons from the
 * pair's Resolving actions, facts and sync permission, and a click starts Resolving.ActAsync for
 * that pair with Changed as its callback.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Windows.UI;
using NasSync.Core;
using NasSync.Core.Status;
using Mac = NasSync.App.Mac;

namespace NasSync.App.Pages;

public sealed partial class FileSyncPage : Page, MainWindow.IShownPage
{
    /// <summary>
    /// With a tint, the fill and border use that color at 0.07 and 0.3; without one, the neutral
    /// wash and edge are used.
    /// </summary>
    static Border Box(UIElement child, Windows.UI.Color? tint = null) => new()
    {
        Padding = new Thickness(12), CornerRadius = new(12), BorderThickness = new(1),
        Background  = tint is { } a ? Mac.Tint(a, 0.07) : Mac.Wash(0.03),
        BorderBrush = tint is { } b ? Mac.Tint(b, 0.3) : Mac.Edge(0.18),
        Child = child,
    };

    /// <summary>
    /// Joins the two counts with a slash, so 5 items with 2 ignorable gives "5/2".
    /// </summary>
    static string ActCounts(PairFacts f) => $"{f.Items}/{f.Ignorable}";

    /// <summary>
    /// "Why it needs attention" with its one-click fix.
    /// </summary>
    Border WhyPanel(Pair p, PairReason why, NasSync.Core.Tone tone)
    {
        Windows.UI.Color color = Mac.ToneColor(tone);
        Grid g = new() { ColumnSpacing = 10 };
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // The icon column sizes to the glyph, and this star column gives the text all the
        // remaining width.
        g.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        g.Children.Add(new FontIcon
        {
            Glyph = tone == NasSync.Core.Tone.Bad ? "\uEB90" : "\uE814",   // Error / Warning
            FontSize = 17,
            Foreground = new SolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0),
        });
        StackPanel text = new() { Spacing = 2 };
        TextBlock head = Mac.Text("Why it needs attention", "MacCallout");
        head.FontWeight = FontWeights.SemiBold;
        text.Children.Add(head);
        TextBlock reason = Mac.Text(why.Text, "MacCallout", null, true);
        reason.IsTextSelectionEnabled = true;
        // The fixed automation ID lets UI automation find the reason text.
        AutomationProperties.SetAutomationId(reason, "PairReason");
        text.Children.Add(reason);
        Grid.SetColumn(text, 1);
        g.Children.Add(text);

        StackPanel body = new() { Spacing = 10 };
        body.Children.Add(g);
        // The task from ActAsync is discarded, so the click handler returns at once without
        // awaiting the action.
        body.Children.Add(ResolveSheet.Buttons(
            Resolving.Acts(p),
            Resolving.Facts(p),
            Resolving.CanSync(p.Id),
            act => _ = Resolving.ActAsync(p, act, Changed)));

        // Same shape as Box, but the tone tint is slightly stronger: 0.08 and 0.35 against Box's
        // 0.07 and 0.3.
        Border panel = new() { Padding = new(12), CornerRadius = new(12), BorderThickness = new(1),
                               Background = Mac.Tint(color, 0.08), BorderBrush = Mac.Tint(color, 0.35),
                               Child = body };
        AutomationProperties.SetAutomationId(panel, "PairWhy");
        return panel;
    }
}
