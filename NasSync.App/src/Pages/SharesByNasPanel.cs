/*
 * Shows a dashboard of shares across every stored NAS: four summary tiles, per-host bars, a
 * per-host table with a "full in" cell, and a chart of daily space added. The constructor builds
 * the fixed controls once and keeps each tile's number and label text blocks in _tiles. Update
 * builds rows from settings and the agent's share list. It looks up forecasts and daily values
 * from SpaceForecasts.Shared by each row's share ID, then folds everything into a key. Text, bars,
 * table and chart are rebuilt only when that key differs from _shown.
 */
namespace NasSync.App.Pages;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NasSync.Core.Nas;
using NasSync.Core.Status;
using NasSync.Core.Storage;

/// <summary>The global share-space dashboard: connectivity and storage across every configured NAS.</summary>
internal sealed class SharesByNasPanel : UserControl
{
    /// <summary>
    /// The chart and the Daily query both get Days - 1, so changing Days changes both.
    /// </summary>
    private const int Days = 30;

    /// <summary>
    /// Each row takes a color by its index modulo the length, so a seventh host reuses the first
    /// color.
    /// </summary>
    private static readonly string[] SeriesColors = ["MacTeal", "MacIndigo", "MacPurple", "MacPink", "MacCyan", "MacMint"];

    private readonly DashPanel _panel = new(
        "dash.mount", "externaldrive.connected.to.line.below", Ui.Green, "Shares by NAS", "SharesByNas", ("shares", "Open NAS Mount"));

    private readonly Border _connected;
    /// <summary>
    /// Each entry is [number, label] for one tile, in the order Shares, Mounted, Space used, Free.
    /// Update writes to these positions, so reordering the tiles means changing Update too.
    /// </summary>
    private readonly TextBlock[][] _tiles;
    private readonly StackPanel _bars = new() { Spacing = 16 };
    private readonly ContentControl _table = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly HourChart _space = new("Space added per day · last 30 days", "", "SharesByNasSpace", "Space added per day", false, false, Days - 1, null, true)
    {
        Visibility = Visibility.Collapsed,
    };
    /// <summary>
    /// Starts empty, and the key always ends with the theme flag, so the first Update always
    /// renders.
    /// </summary>
    private string _shown = "";

    public SharesByNasPanel()
    {
        var shares = Dash.Tile("Shares", "\uE8B7", Mac.C("MacBlue"), out var sharesN, out var sharesL, "SharesByNasShares");

        // A little drive with a tick: "these are connected".
        var link = Shapes.DriveCheck(11.3, Mac.B("MacSecondaryText"), false);
        link.HorizontalAlignment = HorizontalAlignment.Left;
        link.VerticalAlignment = VerticalAlignment.Top;
        // The top margin puts the icon's vertical middle 6.4 units from the top whatever its
        // height.
        link.Margin = new Thickness(1, 6.4 - (link.Height / 2), 0, 0);
        _connected = Dash.Tile("Mounted", link, Ui.Green, out var linkedN, out var linkedL, "SharesByNasConnected");

        var used = Dash.Tile("Space used", "chart.pie", Mac.C("MacTeal"), out var usedN, out var usedL, "SharesByNasUsed");
        var free = Dash.Tile("Free space", "internaldrive", Mac.C("MacIndigo"), out var freeN, out var freeL, "SharesByNasFree");
        _tiles = [[sharesN, sharesL], [linkedN, linkedL], [usedN, usedL], [freeN, freeL]];

        _panel.Body.Children.Add(Dash.TileRow(shares, _connected, used, free));
        _panel.Body.Children.Add(new DashSplit(_bars, _table, 360, 800, true));
        _panel.Body.Children.Add(_space);
        Content = _panel;
    }

    public void Update(AppState st)
    {
        var stored = st.Settings.Nas;
        // Agent shares count only while the agent is Fresh; otherwise the rows come from stored
        // settings alone.
        var rows = SharesByNas.Rows(stored, st.Agent is { Fresh: true } agent ? agent.Shares : []);

        // Runs parallel to rows. It is null for a row with no total space, so that row gets no
        // forecast and no daily values.
        var ids = rows.Select(r => r.Total <= 0 ? null : SpaceHistory.ShareIdOf(r.TopUnc)).ToList();
        var forecasts = ids.Select(id => id is null ? null : SpaceForecasts.Shared.Forecast(id)).ToList();
        // Flattens each row's daily values into one list, using the host as the series name.
        var added = rows.SelectMany((r, i) => ids[i] is not { } id ? [] : SpaceForecasts.Shared.Daily(id, Days - 1)
            .Select(d => new HourValue(d.Day, r.Host, d.Item2))).ToList();
        // Any change in rows, main host, forecast cells, daily values or theme changes the key and
        // forces a rebuild. The theme is included so colors are redrawn on a theme switch.
        var key = string.Join("|", rows) + stored.Host + string.Join(",", forecasts.Select(f => f?.Cell.ToString())) + string.Join(",", added) + Mac.IsDark;
        if (key == _shown) return;
        _shown = key;

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var shareCount = rows.Sum(r => r.Shares);
        var connected = rows.Sum(r => r.Connected);
        var waiting = rows.Sum(r => r.Waiting);
        var total = rows.Sum(r => r.Total);
        var spare = rows.Sum(r => r.Free);

        _panel.Summary = rows.Count == 0 ? "No shares yet" : SharesByNas.Subtitle(rows);
        _tiles[0][0].Text = shareCount.ToString("N0", culture);
        _tiles[0][1].Text = "on " + SharesByNas.Count(rows.Count);
        _tiles[1][0].Text = connected.ToString("N0", culture) + " of " + shareCount.ToString("N0", culture);
        _tiles[1][1].Text = waiting == 0 ? "all there" : waiting.ToString("N0", culture) + " waiting";
        Dash.Tint(_connected, waiting == 0 ? Ui.Green : Ui.Orange);
        // Used fraction is 1 - spare / total; for example, total 4000 and spare 1000 gives 0.75.
        // The total > 0 guard avoids dividing by zero.
        _tiles[2][0].Text = total > 0 ? SharesByNas.Percent(1 - (double)spare / total) : "—";
        _tiles[2][1].Text = total > 0 ? Words.Gb(total - spare) + " of " + Words.Gb(total) : "no share mounted";
        _tiles[3][0].Text = total > 0 ? Words.Gb(spare) : "—";
        _tiles[3][1].Text = rows.Count == 1 ? "on your NAS" : "across your NASes";

        // Bars are cleared and rebuilt on every render so removed hosts disappear.
        _bars.Children.Clear();
        _bars.Children.Add(Dash.Bars("Shares mounted", rows.Select(r => new Dash.Bar(
            r.Host, r.Connected, r.Connected.ToString("N0", culture) + " of " + r.Shares.ToString("N0", culture),
            r.Connected == r.Shares ? Ui.Green : Ui.Orange, r.Shares, "server.rack")).ToList(), "No shares yet"));
        // The space bars appear only when some row reports space, and rows without space are left
        // out.
        if (total > 0)
            _bars.Children.Add(Dash.Bars("Space used", rows.Where(r => r.Total > 0).Select(r => new Dash.Bar(
                r.Host, r.Total - r.Free, SharesByNas.Percent(r.UsedShare),
                r.UsedShare > 0.9 ? Ui.Red : Mac.C("MacTeal"), r.Total, "chart.pie.fill")).ToList(), "Nothing yet"));

        _table.Content = Dash.Table(
            ["NAS", "Shares", "Mounted", "Waiting", "Size", "Free", "Full in"],
            rows.Select((r, i) => (Dash.Cell[])
            [
                new(r.Host + (r.Main ? " (main)" : "")),
                Dash.Num(r.Shares),
                Dash.Num(r.Connected, Ui.Green),
                Dash.Num(r.Waiting, Ui.Orange),
                r.Total > 0 ? new(Words.Gb(r.Total)) : new("–", null, true),
                r.Total > 0 ? new(Words.Gb(r.Free)) : new("–", null, true),
                FullIn(r, forecasts[i])]));

        // The chart stays hidden until at least one share has daily values.
        _space.Visibility = added.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (added.Count > 0)
        {
            // Colors go by row position, not just by rows with data, so a host keeps its color
            // when others gain or lose data.
            var series = rows.Select((r, i) => new HourChart.Series(
                r.Host, r.Host, Mac.C(SeriesColors[i % SeriesColors.Length]))).ToList();
            // Only hosts with data appear in the legend, each with its summed daily values; for
            // example, days of 2, 3 and -1 sum to 4.
            var legend = rows.Where(r => added.Any(v => v.Series == r.Host))
                .Select(r => r.Host + " " + Words.SignedGb(added.Where(v => v.Series == r.Host).Sum(v => v.Value)));
            _space.Update(added, series, "Space added per day over the last 30 days: "
                + string.Join("; ", legend) + " in all.");
        }
    }

    /// <summary>
    /// A row with no space gets a dimmed dash, and a missing forecast reads as dimmed "Learning".
    /// Otherwise the tone picks red for Critical, orange for Warning, and the plain style for the
    /// rest.
    /// </summary>
    private static Dash.Cell FullIn(NasRow r, SpaceForecast? f)
    {
        if (r.Total <= 0)
            return new("–", null, true);
        var (text, tone) = f?.Cell ?? ("Learning", SpaceTone.Secondary);
        return tone switch
        {
            SpaceTone.Critical => new(text, Ui.Red),
            SpaceTone.Warning => new(text, Ui.Orange),
            SpaceTone.Secondary => new(text, null, true),
            _ => new(text),
        };
    }
}
