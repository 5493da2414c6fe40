/*
 * Builds a dashboard panel summarizing the encrypted local vaults held by BastionStore. The
 * constructor lays out four tiles above a split of a size bar chart and a detail table. Update can
 * be called repeatedly: it first builds a fingerprint string from every per-Bastion value the
 * panel shows and returns at once when that string matches the last one rendered. When something
 * has changed, it recomputes the totals, rewrites the tile texts and tints, and rebuilds the bars
 * and table from scratch.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NasSync.Core.Bastion;
using NasSync.Core.Status;

namespace NasSync.App.Pages;

/// The panel on the dashboard's Big picture: how many Bastions, how big they
/// grow, how many of them have a copy on the NAS and which are open.
internal sealed class BastionPanel : UserControl
{
    /// <summary>
    /// Records whether the lock tile currently shows the open icon; false matches the closed icon
    /// _lock is created with.
    /// </summary>
    private bool _lockOpen;
    private readonly Border _count;
    private readonly Border _copies;

    private readonly DashPanel _panel = new("dash.bastion", "lock.shield.fill",
        Mac.C("MacIndigo"), "Bastion by Size", "BastionDash",
        ("bastion", "Open Bastion"));

    /// <summary>
    /// Slots 0 to 3 are count, space, copies and Windows Hello, the same order as the tile row;
    /// slot 2 is filled before slot 1 because _copies is built before the row.
    /// </summary>
    private readonly (TextBlock Big, TextBlock Sub)[] _tiles = new (TextBlock, TextBlock)[4];
    private readonly Border _lock = new() { Child = Dash.TileIcon("lock.fill") };
    private readonly ContentControl _bars = new()
    { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly ContentControl _table = new()
    { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private string _shown = "";

    public BastionPanel()
    {
        // _count and _lock are kept in fields so Update can re-tint this tile and swap its icon
        // later.
        _count = Dash.Tile("Bastions", _lock, Ui.Green, out _tiles[0].Big, out _tiles[0].Sub, "BastionDashCount");
        _copies = Dash.Tile("Copies on the NAS", "externaldrive.connected.to.line.below",
            Mac.C("MacTeal"), out _tiles[2].Big, out _tiles[2].Sub, "BastionDashCopies");
        _panel.Body.Children.Add(Dash.TileRow(_count,
            Dash.Tile("Space on this PC", "internaldrive", Mac.C("MacIndigo"), out _tiles[1].Big, out _tiles[1].Sub, "BastionDashSpace"),
            _copies,
            Dash.Tile("Windows Hello", "\uE928", Mac.C("MacPink"), out _tiles[3].Big, out _tiles[3].Sub, "BastionDashHello")));
        _panel.Body.Children.Add(new DashSplit(_bars, _table, 360, 800, true));
        Content = _panel;
    }

    public void Update()
    {
        var list = BastionStore.List;
        // One comma-joined record per Bastion, joined with "/"; a change to any displayed value,
        // such as a size, the open state or the auto-lock minutes, alters the key and forces a
        // redraw.
        var key = string.Join("/", list.Select(b => string.Join(",", [
            b.Id,
            b.Name,
            BastionStore.Size(b.Id),
            BastionStore.IsOpen(b.Id),
            BastionStore.Status(b),
            b.NasFolder,
            BastionStore.Pending(b.Id),
            b.Hello,
            b.AutoLock])));

        if (key == _shown)
            return;
        _shown = key;

        var nf = System.Globalization.CultureInfo.CurrentCulture;
        var open = list.Count(b => BastionStore.IsOpen(b.Id));
        // A Bastion whose size is unknown counts as 0, so sizes of 2 GB, unknown and 1 GB total 3
        // GB.
        var total = list.Sum(b => BastionStore.Size(b.Id) ?? 0);
        // Any Bastion with a NAS folder counts as having a copy, whether or not it is waiting to
        // sync.
        var held = list.Count(b => b.NasFolder.Length > 0);
        var pending = list.Count(b => BastionStore.Pending(b.Id));

        _panel.Summary =
            $"{NasSync.Core.StatusRules.Count(list.Count, "Bastion")} · {Words.Gb(total)} on this PC · {(open == 0 ? "all locked" : $"{open:N0} unlocked")}";

        var anyOpen = open > 0;
        // The icon is rebuilt only when the any-open state flips, not on every redraw.
        if (_lockOpen != anyOpen)
        {
            _lockOpen = anyOpen;
            _lock.Child = Dash.TileIcon(anyOpen ? "lock.open.fill" : "lock.fill");
        }

        _tiles[0].Big.Text = list.Count.ToString("N0", nf);
        _tiles[0].Sub.Text = open == 0 ? "all locked" : $"{open:N0} unlocked";
        // Green while every Bastion is locked, blue as soon as one is unlocked.
        Dash.Tint(_count, open == 0 ? Ui.Green : Ui.Blue);

        _tiles[1].Big.Text = Words.Gb(total);
        _tiles[1].Sub.Text = "encrypted";

        // For example, three Bastions of which two have a NAS folder give "2 of 3".
        _tiles[2].Big.Text = $"{held:N0} of {list.Count:N0}";
        _tiles[2].Sub.Text = pending == 0 ? "up to date" : $"{pending:N0} waiting";
        Dash.Tint(_copies, pending == 0 ? Mac.C("MacTeal") : Ui.Orange);

        _tiles[3].Big.Text = $"{list.Count(b => b.Hello):N0} of {list.Count:N0}";
        _tiles[3].Sub.Text = "face, finger or PIN";

        _bars.Content = Dash.Bars("Space each takes",
            list.Select(b =>
            {
                var size = BastionStore.Size(b.Id) ?? 0;
                // The bar length comes from the raw size; a zero or unknown size shows a dash
                // instead of a GB figure.
                return new Dash.Bar(b.Name, size, size > 0 ? Words.Gb(size) : "–", Mac.C("MacIndigo"),
                    Glyph: (BastionStore.IsOpen(b.Id) ? "lock.open.fill" : "lock.fill"));
            }).ToList(), "Nothing yet");

        _table.Content = Dash.Table(["Bastion", "State", "NAS copy", "Locks after"],
            list.Select(b =>
            {
                var status = BastionStore.Status(b);
                Dash.Cell copy;
                // Pending is consulted only when a NAS folder exists: no folder gives a muted
                // dash, pending gives orange "waiting", otherwise teal "up to date".
                if (b.NasFolder.Length == 0)
                {
                    copy = new Dash.Cell("–", null, true);
                }
                else if (BastionStore.Pending(b.Id))
                {
                    copy = new Dash.Cell("waiting", Ui.Orange);
                }
                else
                {
                    copy = new Dash.Cell("up to date", Mac.C("MacTeal"));
                }

                // An AutoLock of 0 reads "sleep"; any other value is shown as minutes, so 15
                // becomes "15 min.".
                return new[]
                {
                    new Dash.Cell(b.Name),
                    new Dash.Cell(status.Words, Mac.ToneColor(status.Tone)),
                    copy,
                    new Dash.Cell(b.AutoLock == 0 ? "sleep" : $"{b.AutoLock} min."),
                };
            }));
    }
}
