/*
 * Counts what a sync would do before asking the user, and builds the asks shown before a sync.
 * CountedAsync runs a caller's count on a pool thread and posts each running figure back to the UI
 * queue, where Counting.Show updates its dialog. A count that finishes within 700 ms decides
 * alone. A slower one races the Counting dialog, and whichever ends first decides the result.
 * OneAsync keeps a second ask from opening while one is already showing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using MS = Microsoft.Windows.ApplicationModel.Resources;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.ApplicationModel.Resources;
using NasSync.Core;
using NasSync.Core.Sync;
using NasSync.Engine;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.UI;
using D = Microsoft.UI.Xaml.Documents;

namespace NasSync.App.Pages;

/// The asks shown before a sync, and the count that decides whether one is needed.
internal static class PairAsk
{
    // One ask at a time; a second one while the first is open gives the default.
    static bool _asking;
    /// <summary>
    /// The check and the set both run before the first await, so on the UI thread nothing can slip
    /// between them. The finally clears the flag even when `ask` throws, so a failed ask never
    /// blocks later ones.
    /// </summary>
    public static async Task<T> OneAsync<T>(T otherwise, Func<Task<T>> ask)
    {
        if (_asking) return otherwise;

        _asking = true; try { return await ask(); } finally { _asking = false; }
    }

    /// <summary>
    /// Only the exact string "NAS" maps to itself; any other value, including null or other casing,
    /// gives "drive".
    /// </summary>
    public static string Kind(string destKind) => destKind == "NAS" ? "NAS" : "drive";

    /// `count` runs on a thread, `open` says whether the dialog should still be shown, and whatever comes first decides
    /// what this returns: the count wins, the dialog's Skip Count returns `skipped`, and anything else that puts it away
    /// returns null.
    public static async Task<T> CountedAsync<T>(Counting shown, T skipped, Func<bool> open,
                                                Func<Action<int, int>, CancellationToken, T> count) where T : class
    {
        // This source cancels `count` when the dialog is dismissed or no longer wanted. `count`
        // must check the token to stop early.
        var stop = new CancellationTokenSource();
        // The queue is taken here, on the calling thread, because on the pool thread
        // GetForCurrentThread would give no queue.
        var ui = DispatcherQueue.GetForCurrentThread();
        // The progress callback runs on the counting thread and posts to the UI queue, since the
        // TextBlocks in `shown` may only be touched there.
        var work = Task.Run(() => count((pc, other) =>
            GuardedQueue.Post(ui, () => shown.Show(pc, other)), stop.Token));

        // A count that answers within a moment decides as well, without the window appearing for it.
        if (await Task.WhenAny(work, Task.Delay(700)) == work) return await work;

        // When the caller no longer wants the dialog after the wait, the count is cancelled and
        // null returned, as if it had been dismissed.
        if (!open())
        {
            stop.Cancel();
            return null;
        }

        var dialog = shown.Dialog;
        var popup = Ui.ShowAsync(dialog);

        // For example, a count taking 5 s shows the dialog at 0.7 s, and the dialog closes itself
        // at 5 s.
        if (await Task.WhenAny(work, popup) == work)
        {
            dialog.Hide();
            // Waiting for the dialog to finish closing keeps it from still being open when the
            // caller shows its next ask.
            await popup;
            return await work;
        }

        // The count is cancelled but not awaited, so it ends whenever it next checks the token.
        stop.Cancel();
        // Skip Count is the dialog's secondary button, so Secondary gives `skipped`; Escape or any
        // other close gives null.
        return await popup is ContentDialogResult.Secondary ? skipped : null;
    }

    /// The ask before a mirror sync, from the decision's text; orange when it deletes.
    public static Dialog Mirror(PairAskText t, string go) => new()
    {
        Badge = t.Deletes ? "\uE783" : "\uE72A", Tint = t.Deletes ? Ui.Orange : Ui.Blue,
        Title = t.Title, Subtitle = t.Subtitle, Facts = t.Facts, PathsInFacts = t.Paths,
        PointsTitle = t.PointsTitle, Points = t.Points, ListTitle = t.ListTitle, List = t.List,
        Callout = t.Callout, Warning = t.Warns,
        Primary = "Keep Files", Secondary = go, SecondaryPlace = t.Deletes ? Ui.Place.Secondary : Ui.Place.Aside,
    };

    /// The ask before a move, from the same text.
    public static Dialog Move(PairAskText t) => new()
    {
        Badge = "\uE72A", Tint = Ui.Blue, Title = t.Title, Subtitle = t.Subtitle,
        Facts = t.Facts, StepsTitle = t.PointsTitle, Steps = t.Points, Callout = t.Callout, Warning = t.Warns,
        Primary = "Move Files",
    };
}

/// The dialog shown while a count runs, with the running figures for each side.
internal sealed class Counting
{
    readonly TextBlock _other;                       // its row is there or it is not
    /// <summary>
    /// The PC row is always present; only the second row is optional.
    /// </summary>
    readonly TextBlock _pc = Number();

    private Counting(string title, string badge, string kind)
    {
        // Only Move passes no kind, so its dialog shows just the PC row.
        _other = kind is null ? null : Number();

        // Column 0 sizes to the longest label, and column 1 takes the rest for the figures.
        var figures = new Grid { ColumnSpacing = 16, RowSpacing = 8 };
        figures.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        figures.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Row(figures, "On the PC", _pc, "CountPc");
        if (_other is not null) Row(figures, $"On the {kind}", _other, "CountOther");

        // Fills the figures before the first progress report arrives, so the dialog never opens
        // with blank rows.
        Show(0, 0);

        Dialog = new Dialog
        {
            Badge = badge, Tint = Ui.Blue,
            Title = title, Subtitle = "Nothing is copied or changed for this.",
            Accessory = Ui.Shaded(new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new MacBar(false) { IsIndeterminate = true },
                    figures,
                },
            }, 14),
            Primary = "",
            Secondary = "Skip Count", SecondaryPlace = Ui.Place.Aside,
        };
    }

    public Dialog Dialog { get; }

    /// <summary>
    /// TwoWay and Mirror name the other side's kind, adding its row. Move passes null and shows
    /// only the PC row.
    /// </summary>
    public static Counting TwoWay(string kind) => new("Counting what would be copied", "\uE8AB", kind);
    public static Counting Mirror(string kind) => new("Counting what would be deleted", "\uE72A", kind);
    public static Counting Move() => new("Counting what would move", "\uE72A", null);

    /// <summary>
    /// Called through the UI queue for each progress report. When there is no second row, `other`
    /// is ignored.
    /// </summary>
    public void Show(int pc, int other)
    {
        _pc.Text = StatusRules.Count(pc, "file") + " so far";
        if (_other is not null) _other.Text = StatusRules.Count(other, "file") + " so far";
    }

    // A label and its figure side by side, the figures in one column.
    static void Row(Grid grid, string words, TextBlock number, string id)
    {
        // Taking the current row count as the index appends each new row below the last. Labels
        // stay in the default column 0.
        int r = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var label = Mac.Secondary(words, "MacBody", false);
        Grid.SetRow(label, r); grid.Children.Add(label);
        Grid.SetRow(number, r); Grid.SetColumn(number, 1); grid.Children.Add(number);
        AutomationProperties.SetAutomationId(number, id);
    }

    // Tabular figures, so the column keeps its width while it counts.
    static TextBlock Number()
    {
        var t = Mac.Text("", "MacBody", null, false, FontWeights.Medium);
        Typography.SetNumeralAlignment(t, FontNumeralAlignment.Tabular);
        return t;
    }
}
