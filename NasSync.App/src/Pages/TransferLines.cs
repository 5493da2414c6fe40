/*
 * Builds and refreshes one transfer row. The constructor assembles a panel once: a title, an item
 * line holding a fitted name and its words, and a progress line holding a bar and the amounts.
 * Show is then called with each new state of a TransferJob. It gets its texts from TransferWords,
 * writes the title and name only when they change, and collapses the item and progress lines when
 * the job isn't running.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using NasSync.Core.Browser;
using NasSync.Core.Status;

namespace NasSync.App.Pages;

// One transfer row: its verb, the item's name with its words beside it, and a progress
// line of a bar and the amounts done.
internal sealed class TransferLines
{
    public StackPanel Panel { get; }
    public TextBlock Title { get; }
    public Grid Item { get; }
    public TextBlock ItemWords { get; }
    public MacBar Bar { get; }
    public TextBlock Detail { get; }
    public Grid Progress { get; }

    readonly Action<string> _setName;
    /// <summary>
    /// Starts as a single null character, so the first Show hands the name to _setName unless the
    /// name is exactly that. After that, the name is passed on only when it changes.
    /// </summary>
    string _name = "\0";

    public TransferLines(string titleId)
    {
        Title = new TextBlock { Style = Ui.StyleOf("MacCallout"), TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetAutomationId(Title, titleId);
        // Mac.Fitted returns the name's box and, through _setName, the action Show uses to set the
        // name it displays.
        Border item = Mac.Fitted("MacCaption", Mac.Cut.Middle, out _setName, Mac.B("MacSecondaryText"));
        ItemWords = Mac.Secondary("", "MacCaption");
        ItemWords.TextWrapping = TextWrapping.NoWrap;
        // The name takes the spare width; the words beside it keep theirs.
        Item = new Grid { MinHeight = 16, HorizontalAlignment = HorizontalAlignment.Left };
        Item.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Item.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Item.Children.Add(item);
        Grid.SetColumn(ItemWords, 1);
        Item.Children.Add(ItemWords);

        // The range 0 to 1 takes Fraction as it is: a fraction of 0.25 sets Value to 0.25, so the
        // bar is a quarter full.
        Bar = new MacBar(true) { Minimum = 0, Maximum = 1, VerticalAlignment = VerticalAlignment.Center };
        Detail = Mac.Secondary("", "MacCaption");
        // Tabular numerals give every digit the same width, so the amounts don't shift sideways as
        // they change.
        Typography.SetNumeralAlignment(Detail, FontNumeralAlignment.Tabular);
        Detail.TextWrapping = TextWrapping.NoWrap;
        Progress = new Grid { ColumnSpacing = 8 };
        Progress.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Progress.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Progress.Children.Add(Bar);
        Grid.SetColumn(Detail, 1);
        Progress.Children.Add(Detail);

        Panel = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        StackPanel head = new() { Spacing = 1 };
        head.Children.Add(Title);
        head.Children.Add(Item);
        Panel.Children.Add(head);
        Panel.Children.Add(Progress);
    }

    // One of the job's lines at a moment. Title is the verb; Item, the subject's name;
    // ItemWords, its words; Detail, how far the job has gone.
    public void Show(TransferJob j)
    {
        (string verb, string name, string words) = TransferWords.Line(j.Verb, j.DestName, j.Phase,
            j.Files, j.FilesDone, j.Failures.Count, j.Current, j.Stoppable, j.OriginalsWait);
        if (Title.Text != verb) Title.Text = verb;
        if (name != _name) { _name = name; _setName(name); }
        ItemWords.Text = words;
        // The name line shows only for a running copy; the progress line shows for any running
        // job.
        Item.Visibility = j.Running && j.IsCopy ? Visibility.Visible : Visibility.Collapsed;
        Progress.Visibility = j.Running ? Visibility.Visible : Visibility.Collapsed;
        string detail = TransferWords.Detail(j.Percent, j.Total, j.Done, j.Files, j.FilesDone, j.Remaining, j.Paused, n => Words.Size(n));
        Detail.Text = detail.Length == 0 ? " " : detail;
        // A job that isn't running leaves the bar as it was, since its line is collapsed.
        if (!j.Running) return;
        // A known fraction fills the bar; without one the bar runs indeterminate.
        double? f = j.Fraction;
        if (f is { } movement) { Bar.IsIndeterminate = false; Bar.Value = movement; }
        else Bar.IsIndeterminate = true;
    }
}
