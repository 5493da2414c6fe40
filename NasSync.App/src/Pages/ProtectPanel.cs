/*
 * Builds a dashboard panel for malware checking from ProtectStore's list metadata, caught-file
 * records and quarantined items. Update builds a fingerprint from counts, the last catch time,
 * held bytes, the list's age text, the checked total, the on switch and today's date. Only when
 * that fingerprint changes, or no figures exist yet, does it recompute ProtectActivity and rewrite
 * the tiles, summary and quarantine breakdown. The 30-day chart is fed on every call from the
 * cached figures, which the null check guarantees are set before the chart line runs.
 */
using NasSync.App.Pages;
using NasSync.Core;
using NasSync.Core.Protect;
using NasSync.Core.Status;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace NasSync.App.Pages;

/// The panel on the dashboard's Big picture: the detector list, the files it has
/// caught and what has been done with them.
internal sealed class ProtectPanel : UserControl
{
    /// <summary>
    /// Kept so Update can turn this tile red while anything is held.
    /// </summary>
    private readonly Border _held;

    private readonly DashPanel _panel = new("dash.protect", "checkmark.shield.fill",
        Mac.C("MacOrange"), "File Protection", "ProtectDash",
        ("protect", "Open File Protection"));

    private readonly (TextBlock Big, TextBlock Sub)[] _tiles = new (TextBlock, TextBlock)[4];
    private readonly ContentControl _split = new()
    { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly HourChart _chart = new(
        "Files caught per day · last 30 days", "Nothing caught in the last 30 days",
        "ProtectDashChart", "Files caught per day", false, true, 30, null, false);
    /// <summary>
    /// Fingerprint of the values last rendered.
    /// </summary>
    private string _shown = "";

    public ProtectPanel()
    {
        _held = Dash.Tile("In quarantine", "exclamationmark.shield", Ui.Green,
            out _tiles[2].Big, out _tiles[2].Sub, "ProtectDashHeld");
        _panel.Body.Children.Add(Dash.TileRow(
            Dash.Tile("Known bad files", "list.bullet.rectangle", Mac.C("MacBlue"),
                out _tiles[0].Big, out _tiles[0].Sub, "ProtectDashKnown"),
            Dash.Tile("Files checked", "doc.text.magnifyingglass", Mac.C("MacTeal"),
                out _tiles[1].Big, out _tiles[1].Sub, "ProtectDashChecked"),
            _held,
            Dash.Tile("Dealt with", "checkmark.circle", Mac.C("MacIndigo"),
                out _tiles[3].Big, out _tiles[3].Sub, "ProtectDashDone")));
        _panel.Body.Children.Add(_split);
        _panel.Body.Children.Add(_chart);
        Content = _panel;
    }

    /// The activity figures, kept so the chart is fed on every update.
    private ProtectActivity? _figures;

    public void Update()
    {
        var meta = ProtectStore.Meta;
        var found = ProtectStore.Found;
        var held = ProtectStore.Held;

        // The relative age text makes the panel redraw as "updated …" wording changes, and the
        // date makes it redraw once the day rolls over, moving the 30-day window.
        var key = string.Join("|", [
            found.Count,
            found.Count(f => f.Status == "restored"),
            found.Count(f => f.Status == "deleted"),
            found.LastOrDefault()?.At,
            held.Count,
            ProtectStore.HeldBytes,
            meta.Count,
            meta.Updated > 0 ? ProtectStore.Ago(meta.Updated) : "",
            meta.Checked,
            ProtectStore.Options.On,
            DateTime.Now.Date]);
        // The null test forces a full render on the first call, since the chart line below needs
        // _figures.
        if (key != _shown || _figures == null)
        {
            _shown = key;

            var nf = System.Globalization.CultureInfo.CurrentCulture;
            var figures = _figures = ProtectActivity.Of(found, held, DateTime.UtcNow);

            _panel.Summary = ProtectStore.Options.On
                ? $"{NasSync.Core.StatusRules.Count((int)Math.Min(meta.Checked, int.MaxValue), "file")} checked · {held.Count:N0} in quarantine"
                : "Off";

            // A list count of 0 is treated as a list that was never downloaded, shown as a dash.
            _tiles[0].Big.Text = meta.Count == 0 ? "—" : meta.Count.ToString("N0", nf);
            _tiles[0].Sub.Text = meta.Count == 0 ? "list not downloaded" : $"updated {ProtectStore.Ago(meta.Updated)}";

            _tiles[1].Big.Text = meta.Checked.ToString("N0", nf);
            _tiles[1].Sub.Text = "as they synced or were checked";

            _tiles[2].Big.Text = held.Count.ToString("N0", nf);
            // Held items show their total size; otherwise "nothing caught" when nothing was ever
            // found, else "all dealt with".
            _tiles[2].Sub.Text = held.Count > 0 ? Words.Gb(ProtectStore.HeldBytes)
                                 : found.Count == 0 ? "nothing caught" : "all dealt with";
            Dash.Tint(_held, held.Count == 0 ? Ui.Green : Ui.Red);

            // For example, 3 put back and 2 deleted give 5, with "3 put back · 2 deleted" beneath.
            _tiles[3].Big.Text = (figures.PutBack + figures.Deleted).ToString("N0", nf);
            _tiles[3].Sub.Text = $"{figures.PutBack:N0} put back · {figures.Deleted:N0} deleted";

            // With nothing held, the split is both collapsed and emptied, so no stale bars remain.
            _split.Visibility = held.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            _split.Content = held.Count == 0 ? null : new DashSplit(
                Dash.Bars("In quarantine, by where it was found",
                    figures.Where.Select(w => new Dash.Bar(w.Where, w.Count, w.Count.ToString("N0", nf), Ui.Red, Glyph: "\uE8D5")).ToList(),
                    "Nothing yet"),
                Dash.Bars("In quarantine, by kind of file",
                    figures.Kinds.Select(k => new Dash.Bar(k.Extension, k.Count, k.Count.ToString("N0", nf), Ui.Orange,
                        Glyph: "doc.fill")).ToList(), "Nothing yet"),
                360, 800, false);
        }

        // Runs outside the guard on every call; the caption totals each PerDay entry's Value after
        // truncating it to int.
        _chart.Update(_figures.PerDay,
        [
            new("In quarantine", "In quarantine", Ui.Red),
            new("Put back", "Put back", Ui.Green),
            new("Deleted", "Deleted", Ui.Gray),
        ], StatusRules.Count(_figures.PerDay.Sum(v => (int)v.Value), "file") + " caught in the last 30 days.");
    }
}
