/*
 * Plain immutable records for the tray: TrayLine is one menu entry, with a nested Sub list, that
 * can also stand for a heading or separator, and TrayBastion is one folder tile's state.
 */
using System;
using System.Collections.Generic;

namespace NasSync.Core.Status;

// One entry of the tray menu as data: its text, how it looks, and what a click on it does.
public sealed record TrayLine
{
    public string Text { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Icon { get; init; } = "";
    public bool Heading { get; init; }
    public bool Separator { get; init; }
    /// <summary>
    /// Entries start enabled, unlike the other flags, which default to false.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public bool Checked { get; init; }
    public TrayAct Act { get; init; }
    public string Arg { get; init; } = "";
    public string Tip { get; init; } = "";
    /// <summary>
    /// Defaults to an empty list so a leaf entry never carries a null submenu.
    /// </summary>
    public IReadOnlyList<TrayLine> Sub { get; init; } = Array.Empty<TrayLine>();
}

// One folder's tile in the tray: its id, its label, how it's doing, whether its tile is showing,
// and whether it's busy.
public sealed record TrayBastion(string Id, string Name, Light Status, bool Open, bool Busy);
