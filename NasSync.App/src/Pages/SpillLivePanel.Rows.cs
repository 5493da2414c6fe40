/*
 * The rows under the live chart: one per drive with a run, its colour, its name, what its run is
 * doing and how much it has moved. The rows are built again only when the drives shown change
 * (_rowsKey); on every other tick only their words are rewritten, through _rowParts.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using NasSync.Core;
using NasSync.Core.Status;

namespace NasSync.App.Pages;

sealed partial class SpillLivePanel
{
    /// <summary>
    /// One row per run, in the order given; a finished run says how its last run went.
    /// </summary>
    void ShowRows(AppState st, List<(Pair Pair, SpillLiveRun Run, Windows.UI.Color Color, string Name)> live)
    {
        var key = string.Join("|", live.Select(r => r.Pair.Id + "," + r.Name + "," + r.Color));
        if (key != _rowsKey)
        {
            _rowsKey = key;
            _rows.Children.Clear();
            _rowParts.Clear();
            foreach (var (pair, _, color, name) in live)
            {
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = Ui.Brush(color), VerticalAlignment = VerticalAlignment.Center });
                var drive = Mac.Text(name, "MacCallout", weight: FontWeights.SemiBold);
                var doing = Mac.Secondary("", "MacCallout");
                doing.TextTrimming = TextTrimming.CharacterEllipsis;
                var moved = Mac.Secondary("", "MacCallout");
                Tabular(moved);
                Grid.SetColumn(drive, 1);
                Grid.SetColumn(doing, 2);
                Grid.SetColumn(moved, 3);
                row.Children.Add(drive);
                row.Children.Add(doing);
                row.Children.Add(moved);
                AutomationProperties.SetAutomationId(row, "FillSpillLiveRow-" + pair.Id);
                _rows.Children.Add(row);
                _rowParts[pair.Id] = (drive, doing, moved);
            }
        }
        var now = System.DateTime.UtcNow;
        foreach (var (pair, run, _, _) in live)
        {
            if (!_rowParts.TryGetValue(pair.Id, out var parts)) continue;
            var r = run.Run;
            parts.Pair.Text = run.FinishedUtc.HasValue
                ? SpillLiveWords.Last(run, now)
                : SpillLiveWords.Step(run, PairMenu.DestKind(pair, st.Settings)) + SpillLiveWords.Waited(run, now);
            parts.Moved.Text = run.FinishedUtc.HasValue
                ? Words.Size(r.ToNas) + " moved"
                : Words.Size(r.ToNas) + " of " + Words.Size(r.Need);
            ToolTipService.SetToolTip(parts.Pair, SpillLiveWords.Run(run));
        }
    }

    /// <summary>Digits of one width, so the figures don't jitter from tick to tick.</summary>
    static void Tabular(TextBlock t) =>
        Microsoft.UI.Xaml.Documents.Typography.SetNumeralAlignment(t, FontNumeralAlignment.Tabular);
}
