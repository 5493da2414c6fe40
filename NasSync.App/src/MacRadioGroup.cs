/*
 * Shows a vertical list of radio buttons that mirrors the Items collection, with SelectedIndex as
 * the one source of the choice. A click sets it through that button's Checked handler; setting it
 * in code pushes the check state to every button while a flag mutes those handlers.
 */
using System;
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace NasSync.App;

/// <summary>SwiftUI's RadioGroup: consecutive native radio buttons under an
/// exclusive group name, so the glyph and the layout come from the system
/// control.</summary>
public sealed class MacRadioGroup : UserControl
{
    bool _quiet;
    readonly StackPanel _rows = new StackPanel { Spacing = 6.5 };   // RadioGroup row gap
    /// <summary>
    /// A fresh group name per instance keeps two groups on one page from unchecking each other.
    /// </summary>
    readonly string _group = "MacRadio" + Guid.NewGuid().ToString("N");
    int _selected = -1;
    public ObservableCollection<string> Items { get; } = new ObservableCollection<string>();

    public MacRadioGroup()
    {
        Content = _rows;
        Items.CollectionChanged += delegate { Build(); };
    }

    void Build()
    {
        while (_rows.Children.Count > Items.Count) _rows.Children.RemoveAt(_rows.Children.Count - 1);
        for (int i = 0; i < Items.Count; i++)
        {
            // Existing rows are reused and only relabelled, so their index closures stay valid.
            if (i < _rows.Children.Count) { ((RadioButton)_rows.Children[i]).Content = Items[i]; continue; }
            int index = i;
            RadioButton button = new RadioButton { Content = Items[i], GroupName = _group, IsChecked = i == _selected };
            button.Checked += delegate { if (!_quiet) SelectedIndex = index; };
            _rows.Children.Add(button);
        }
        if (_selected >= Items.Count) SelectedIndex = -1;
    }

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            int next = value >= 0 && value < Items.Count ? value : -1;
            if (next == _selected) return;
            _selected = next;
            // Stops the Checked events fired by the loop below from re-entering this setter.
            _quiet = true;
            for (int i = 0; i < _rows.Children.Count; i++) ((ToggleButton)_rows.Children[i]).IsChecked = i == next;
            _quiet = false;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public event EventHandler SelectionChanged;
}
