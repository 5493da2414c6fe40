/*
 * Builds a split button from two styled buttons and a divider strip in a three-column grid. The
 * left half runs the given action, the right half opens a menu filled once from the given items,
 * and the strip follows the control's enabled state so the joint looks whole either way. Main
 * exposes the left half.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Foundation;

namespace NasSync.App;

/// <summary>SwiftUI's menu-style Button+Menu: the main action with one slim
/// chevron segment that opens the menu. Both halves are rounded at the outer
/// ends and square at the join, with a thin divider strip between them.</summary>
public sealed class MacSplitMenu : UserControl
{
    readonly MenuFlyout _menu = Mac.Menu();
    public Button Main { get; }

    public MacSplitMenu(
        string text,
        System.Action main,
        IEnumerable<MenuFlyoutItemBase> items,
        double fontSize = 13)
    {
        Button near = new Button
        {
            Style = Ui.StyleOf("MacButton"), Content = text, FontSize = fontSize,
            CornerRadius = new CornerRadius(6, 0, 0, 6), Padding = new Thickness(12, 3, 13.5, 4),
        };
        AutomationProperties.SetName(near, text);
        near.Click += (_, _) => main();

        Button far = new Button
        {
            Style = Ui.StyleOf("MacButton"),
            CornerRadius = new CornerRadius(0, 6, 6, 0), Padding = new Thickness(7, 3, 7.5, 4),
        };
        far.Content = Mac.Chevron(far, 9, 5);
        // The chevron half has no text, so its accessible name is built from the label.
        AutomationProperties.SetName(far, "More " + text + " choices");
        // The items sequence is read only here, at construction; the menu never picks up later
        // additions to it.
        foreach (MenuFlyoutItemBase item in items) _menu.Items.Add(item);
        // The menu is anchored to the whole control, not to the chevron, so it opens below the
        // left edge of the action half.
        far.Click += (_, _) => _menu.ShowAt(this, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft });
        var on = Mac.B("MacButtonFill");
        var off = Mac.B("MacButtonFillDisabled");
        // The outer border paints the gap between the halves in button fill; the inner one draws
        // the 1 px by 14 px divider, centred vertically.
        Border middle = new Border
        {
            Background = on,
            Child = new Border
            {
                Width = 1, Height = 14, Background = Mac.B("MacSegDivider"),
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Grid joint = new Grid();
        joint.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        joint.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        joint.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        joint.Children.Add(near);
        Grid.SetColumn(middle, 1);
        joint.Children.Add(middle);
        Grid.SetColumn(far, 2);
        joint.Children.Add(far);
        Content = joint;
        Main = near;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        // Only the strip's fill is swapped here; the two halves take their look from their own
        // style.
        IsEnabledChanged += delegate { middle.Background = IsEnabled ? on : off; };   // disabled = the whole joint
    }
}
