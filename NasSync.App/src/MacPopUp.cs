/*
 * Builds a drop-down picker from a styled button. The Items list drives both the shown text and a
 * minimum text width, SelectedIndex holds the choice and raises SelectionChanged, and every click
 * builds a fresh check menu placed so the current row lies over the button. Picking a menu row
 * only sets SelectedIndex, which updates the text and the accessible name.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Foundation;

namespace NasSync.App;

/// <summary>Picker(.menu) replacement: a one-line button showing the
/// current choice with a chevron pair; clicking opens the styled menu
/// over the button, its checkmark on the current choice.</summary>
public sealed class MacPopUp : Button
{
    readonly TextBlock _words = Mac.Text("");
    /// <summary>
    /// -1 means no choice, and the text is then empty.
    /// </summary>
    int _selected = -1;
    public ObservableCollection<string> Items { get; } = new ObservableCollection<string>();
    public MacPopUp()
    {
        Style = Ui.StyleOf("MacButton");
        Padding = new Thickness(13, 3, 10, 4);   // their unequal margins
        MinHeight = 24;   // ~23.96: SwiftUI button over 13 px AppKit text
        HorizontalAlignment = HorizontalAlignment.Left;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;

        // A grid lines the text and chevrons up on one centre line.
        Grid inner = new Grid { ColumnSpacing = 20 };
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _words.VerticalAlignment = VerticalAlignment.Center;
        inner.Children.Add(_words);
        Grid chevrons = Mac.PopUpChevrons(this);
        Grid.SetColumn(chevrons, 1);
        inner.Children.Add(chevrons);
        Content = inner;
        Items.CollectionChanged += ItemsChanged;

        Click += (_, _) => Open();
    }

    void ItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Measures every item at unbounded size and reserves the widest, so the button keeps one
        // width whichever item is chosen.
        double longest = 0;
        foreach (string item in Items)
        {
            TextBlock measure = Mac.Text(item);
            measure.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            longest = Math.Max(longest, measure.DesiredSize.Width);
        }
        _words.MinWidth = Math.Ceiling(longest);
        // If the list shrank past the choice, the selection resets to none and fires
        // SelectionChanged; otherwise the chosen row's text is refreshed in case that item was
        // replaced.
        if (_selected >= Items.Count) SelectedIndex = -1; else if (_selected >= 0) _words.Text = Items[_selected];
    }

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // Out-of-range values, such as 5 with three items, become -1; setting the current
            // index again raises nothing.
            int next = value >= 0 && value < Items.Count ? value : -1;
            if (next == _selected) return;
            _selected = next;
            _words.Text = next >= 0 ? Items[next] : "";
            AutomationProperties.SetName(this, _words.Text);
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public object SelectedItem => _selected >= 0 && _selected < Items.Count ? Items[_selected] : null;
    public event EventHandler SelectionChanged;

    private void Open()
    {
        MenuFlyout flyout = Mac.Menu();
        for (int i = 0; i < Items.Count; i++)
        {
            // A per-row copy of i, so each closure sets its own index rather than the loop's final
            // value.
            int index = i;
            flyout.Items.Add(Mac.Check(Items[i], i == _selected, () => SelectedIndex = index));
        }
        // The menu is a little wider than the button.
        var style = Ui.MenuStyle();
        // Each open builds a new style at the button's current width plus 19 px.
        style.Setters.Add(new Setter(MinWidthProperty, ActualWidth + 19));
        flyout.MenuFlyoutPresenterStyle = style;
        // The current choice (23 px rows) opens over the button.
        int front = Math.Max(0, _selected);
        // Example: a 24 px button with the third item chosen gives front 2 and y = 12 - 6 - 46 -
        // 11.5 = -51.5, lifting the menu two rows so the checked row sits over the button; no
        // choice is treated as row 0.
        flyout.ShowAt(this, new FlyoutShowOptions { Position = new Point(-9.5, ActualHeight / 2 - 6 - front * 23 - 11.5) });
    }
}
