/*
 * Holds the sidebar's pages and every key binding the application answers, and turns binding text
 * into key codes and back. Pages feeds All, where each page takes its position as its Ctrl+digit
 * through PageKeys. Of looks bindings up by command and scope, and Card, Help and SettingsLines
 * build tooltips, status wording and the settings summary from it. Parse reads text such as
 * "Ctrl+Alt+]" into a key code and modifier bits, and Name writes them back in the same Ctrl, Alt,
 * Shift order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NasSync.Core.Status;

/// <summary>
/// A page of the main window: its tag, its sidebar title, and the group the sidebar lays it in.
///
/// The tags are the command names the rest of the UI keys on (navigation, the context menus, the Bastion's
/// ownership of <c>volumes</c>), so retitling a page has never been allowed to touch them.
/// </summary>
public sealed record SidebarPage(string Tag, string Title, string Section);

/// <summary>
/// A command the application answers: what it is called, and the combination that invokes it.
/// </summary>
/// <param name="Command">
/// What it is called in the interface's vocabulary: a page is its title, and only commands with no label
/// of their own (Settings, Refresh, Close, Expand All / Collapse All) get a name here.
/// </param>
/// <param name="Over">
/// The window's command whose keys this one takes within its <paramref name="Scope"/>: the File Browser page's
/// "Reload" answers "Refresh"'s <c>Ctrl+R</c>, and a File Browser list's "Copy to the Other Pane" its <c>F5</c>.
/// Nothing here matches on it.
/// </param>
public sealed record Shortcut(string Command, string Keys, string Scope, string? Over = null);

/// <summary>
/// Which keys the application answers, and where.
///
/// The design gives every control its tooltip and its shortcut and describes neither (<c>../requirements/design.md</c>,
/// "Shortcuts and tooltips"); this is where they live. The label and the keys come from here, so a page's shortcut
/// is set in the page and nothing else has to know it.
/// </summary>
public static class Shortcuts
{
    /// <summary>
    /// Scope strings, which Of compares exactly. A command bound in several places, such as Close,
    /// is told apart only by the scope it carries.
    /// </summary>
    public const string Window = "the main window";
    public const string FileSyncPage = "the File Sync page";
    public const string FileSyncList = "the File Sync page's list";
    public const string BrowserPage = "the File Browser page";
    public const string BrowserList = "a File Browser list";
    public const string BastionList = "a Bastion's list of files";
    public const string SettingsWindow = "the Settings window";
    public const string LogWindow = "a log window";
    /// <summary>A log window's list of lines, where copying them out is the one thing the window's <see cref="LogWindow"/> keys are for.</summary>
    public const string LogList = "a log window's lines";
    /// <summary>
    /// A place to type: anywhere paste is the whole of that box's keyboard-editing vocabulary, which is everywhere a
    /// field is asked for (deliberately: making it a text box's rather than a page's would lose it on the others).
    /// </summary>
    public const string TextBox = "a text box";

    // The card buttons' names, here so the window's tooltips (`MainWindow`) and its status messages (`MainPage`) say
    // them the same way, as everywhere else their keys are read.
    public const string MountNow = "Mount Now";
    public const string SyncNow = "Sync Now";

    /// <summary>The pages, in the order the sidebar lays them out.</summary>
    public static readonly IReadOnlyList<SidebarPage> Pages = new[]
    {
        new SidebarPage("overview", "Overview", ""),
        new SidebarPage("shares", "NAS Mount", "Storage"),
        new SidebarPage("volumes", "Drive Mount", "Storage"),
        new SidebarPage("browser", "File Browser", "Storage"),
        new SidebarPage("files", "File Sync", "Sync"),
        new SidebarPage("fillspill", "Fill & Spill", "Sync"),
        new SidebarPage("notes", "Notes Sync", "Sync"),
        new SidebarPage("bastion", "Bastion", "Security"),
        new SidebarPage("protect", "File Protection", "Security"),
    };

    /// <summary>The sidebar's sections, in the order it lays them out.</summary>
    public static readonly IReadOnlyList<string> Sections = new[] { "Storage", "Sync", "Security" };

    /// <summary>
    /// Pages come first, so each page's Ctrl+digit follows its place in the sidebar: Overview is
    /// Ctrl+0, NAS Mount is Ctrl+1 and File Protection is Ctrl+8, and moving a page moves its key.
    /// Of returns the first entry that matches both command and scope. Where a command has two keys
    /// (Refresh, Help, Open, Get Info, Back), the one listed first is the one reported: Help gives
    /// F1 and Refresh gives Ctrl+R. The same keys may recur in different scopes, such as Delete in
    /// three lists.
    /// </summary>
    public static readonly IReadOnlyList<Shortcut> All = [.. Pages.Select(p => new Shortcut(p.Title, PageKeys(p.Tag), Window)),
        new Shortcut("Settings", "Ctrl+,", Window),
        new Shortcut("Refresh", "Ctrl+R", Window), new Shortcut("Refresh", "F5", Window),
        new Shortcut("Help", "F1", Window), new Shortcut("Help", "Ctrl+?", Window),
        new Shortcut("Close", "Ctrl+W", Window),
        new Shortcut("Expand All", "Ctrl+Alt+]", Window), new Shortcut("Collapse All", "Ctrl+Alt+[", Window),
        new Shortcut(MountNow, "Ctrl+Shift+M", Window), new Shortcut(SyncNow, "Ctrl+S", Window),
        new Shortcut("Find", "Ctrl+F", FileSyncPage),
        new Shortcut("Select All", "Ctrl+A", FileSyncList),
        new Shortcut("Sync", "Enter", FileSyncList),
        new Shortcut("Remove Pair", "Delete", FileSyncList),
        // The File Browser page's layouts.
        new Shortcut("One pane", "Ctrl+Alt+1", BrowserPage),
        new Shortcut("Two panes side by side", "Ctrl+Alt+2", BrowserPage),
        new Shortcut("Two panes, one above the other", "Ctrl+Alt+3", BrowserPage),
        new Shortcut("Reload", "Ctrl+R", BrowserPage, Over: "Refresh"),
        new Shortcut("Open", "Enter", BrowserList),
        new Shortcut("Open", "Ctrl+Down", BrowserList),
        new Shortcut("Get Info", "Ctrl+I", BrowserList),
        new Shortcut("Get Info", "Alt+Enter", BrowserList),
        new Shortcut("Rename", "F2", BrowserList),
        new Shortcut("Move to Recycle Bin", "Delete", BrowserList),
        new Shortcut("Enclosing Folder", "Alt+Up", BrowserList),
        new Shortcut("Enclosing Folder", "Backspace", BrowserList),
        new Shortcut("Back", "Alt+Left", BrowserList),
        new Shortcut("Back", "Ctrl+[", BrowserList),
        new Shortcut("Forward", "Alt+Right", BrowserList),
        new Shortcut("Forward", "Ctrl+]", BrowserList),
        new Shortcut("Copy to the Other Pane", "F5", BrowserList, Over: "Refresh"),
        new Shortcut("Move to the Other Pane", "F6", BrowserList),
        new Shortcut("Other Pane", "Tab", BrowserList),
        new Shortcut("Duplicate", "Ctrl+D", BrowserList),
        new Shortcut("New Folder", "Ctrl+Shift+N", BrowserList),
        new Shortcut("Copy Path", "Ctrl+Shift+C", BrowserList),
        new Shortcut("Copy", "Ctrl+C", BrowserList),
        new Shortcut("Move Items Here", "Ctrl+Alt+V", BrowserList),
        new Shortcut("Paste", "Ctrl+V", BrowserList),
        new Shortcut("Filter", "Ctrl+F", BrowserList),
        new Shortcut("Open", "Enter", BastionList),
        new Shortcut("Move to Trash", "Delete", BastionList),
        new Shortcut("Rename", "F2", BastionList),
        new Shortcut("Enclosing Folder", "Backspace", BastionList),
        new Shortcut("Close", "Ctrl+W", SettingsWindow),
        new Shortcut("Close", "Escape", SettingsWindow),
        new Shortcut("Close", "Ctrl+W", LogWindow),
        new Shortcut("Close", "Escape", LogWindow),
        new Shortcut("Find", "Ctrl+F", LogWindow),
        new Shortcut("Copy", "Ctrl+C", LogList),
        // A paste box's whole keyboard-editing vocabulary (`Bind.PasteBox`): every field asked for takes it
        // (`Bind.KeyboardEditing`).
        new Shortcut("Paste", "Ctrl+V", TextBox),
    ];

    public static string PageKeys(string tag)
    {
        // FirstOrDefault on the tuple yields (null, 0) when no tag matches, so the miss is
        // signalled by the null page rather than the index, since index 0 is a real page. For
        // example, "browser" at index 3 gets Ctrl+3.
        var p = Pages.Select(static (p, i) => (p, i)).FirstOrDefault(x => x.p.Tag == tag);
        // An unknown tag gets an empty string, which Of passes on as "no keys" and Parse turns
        // into null.
        return p.p is null ? "" : $"Ctrl+{p.i}";
    }

    /// <summary>Empty when nothing answers the command in that context.</summary>
    public static string Of(string command, string scope = Window) =>
        All.FirstOrDefault(s => s.Command == command && s.Scope == scope)?.Keys ?? "";

    /// <summary>
    /// A card button's keys, settled here rather than at the callers: `MainPage` reads it for the status a click
    /// reports, and `MainWindow` for the tooltip the button carries — one place therefore. A name simply left
    /// unshowing settles here too (empty in, empty out).
    /// </summary>
    /// <param name="title">A card button's title, which is also how its keys are bound in <see cref="All"/>.</param>
    public static string Card(string? title) => (title is MountNow or SyncNow) ? Of(title, Window) : "";

    /// <summary>A tooltip or a status message's naming: the command, and its keys where it has some.</summary>
    public static string Help(string title, string scope = Window)
    {
        var keys = Of(title, scope);
        // Help("Refresh") gives "Refresh (Ctrl+R)" and Help("Reload", BrowserPage) gives "Reload
        // (Ctrl+R)". A command with no binding in that scope comes back as its bare title.
        return keys.Length == 0 ? title : $"{title} ({keys})";
    }

    /// <summary>
    /// The shortcuts as section / label lines: the pages a line per sidebar section, then the window's commands,
    /// the card buttons, and expanding or collapsing the sections.
    /// </summary>
    public static IReadOnlyList<(string Section, string Line)> SettingsLines()
    {
        // Every name is looked up in the window scope, where the pages and the fixed commands
        // below are all bound. A name not bound there would show with an empty key.
        string Named(IEnumerable<string> commands) => string.Join(" · ", commands.Select(a => $"{a} {Of(a)}"));

        var lines = new List<(string, string)>();
        // The first pass, over Storage, is the only one that also gathers the sectionless pages
        // and carries the "Pages" label. Later lines get an empty label, so they read as
        // continuations.
        var first = true;
        foreach (var section in Sections)
        {
            // OrderBy is stable, so sectionless pages move ahead while the rest keep sidebar
            // order: "Overview Ctrl+0 · NAS Mount Ctrl+1 · Drive Mount Ctrl+2 · File Browser
            // Ctrl+3". A page whose section is not in Sections is never listed.
            var pages = Pages.Where(p => p.Section == section || (first && p.Section.Length == 0))
                             .OrderBy(p => p.Section.Length > 0 ? 1 : 0)
                             .Select(p => p.Title);
            lines.Add((first ? "Pages" : "", Named(pages)));   // the pages with no section lead the first line
            first = false;
        }
        // Only each command's first binding shows: "Settings Ctrl+, · Refresh Ctrl+R · Help F1 ·
        // Close Ctrl+W".
        lines.Add(("Commands", Named(new[] { "Settings", "Refresh", "Help", "Close" })));
        lines.Add(("Buttons", Named(new[] { MountNow, SyncNow })));
        lines.Add(("Sections", Named(new[] { "Expand All", "Collapse All" })));
        return lines;
    }

    /// <summary>
    /// Parses the keys text <see cref="Of"/> returns into a virtual-key code and modifiers (1 Ctrl, 2 Alt, 4 Shift),
    /// or null where it names no key.
    /// </summary>
    public static (int key, int modifiers)? Parse(string keys)
    {
        // Text ending in "++" has its last two characters cut before splitting, with "+" appended
        // as the final part. A plain split would leave two empty parts instead. Every part but the
        // last is a modifier, and empty text splits into a single empty key.
        var parts = keys.Length > 1 && keys.EndsWith("++", StringComparison.Ordinal)
            ? [.. keys[..^2].Split('+'), "+"] : keys.Split('+');
        var modifiers = 0;
        foreach (var m in parts[..^1])
        {
            // An unknown or lower-case modifier ORs in -1, which sets every bit. The result stays
            // negative whatever follows, so the whole text is rejected. "Ctrl+Alt+]" ORs 1 and 2
            // into 3.
            modifiers |= m switch { "Ctrl" => 1, "Alt" => 2, "Shift" => 4, _ => -1 };
        }
        if (modifiers < 0)
        {
            return null;
        }

        // Letters and digits are their own character codes, so "Ctrl+S" gives (83, 1) and "Ctrl+0"
        // gives (48, 1), while a lower-case "s" is rejected. F1 to F12 map onto 0x70 to 0x7B, so
        // F5 gives 0x74, and F0 or F13 fall through to -1.
        var key = parts[^1] switch
        {
            "," => 188,
            "/" or "?" => 191,
            "[" => 219,
            "]" => 221,
            "Enter" => 13,
            "Escape" => 27,
            "Delete" => 46,
            "Backspace" => 8,
            "Tab" => 9,
            "Left" => 37,
            "Up" => 38,
            "Right" => 39,
            "Down" => 40,
            var k when k.Length == 1 && ((k[0] is >= 'A' and <= 'Z') || (k[0] is >= '0' and <= '9')) => k[0],
            var f when f.Length is 2 or 3 && f[0] == 'F' && int.TryParse(f[1..], out var n) && n is >= 1 and <= 12 => 0x70 + n - 1,
            _ => -1,
        };
        // "?" shares 191 with "/", so Shift is added to tell them apart: "Ctrl+?" gives (191, 5)
        // and "Ctrl+/" gives (191, 1).
        return key < 0 ? null : (key, modifiers | (parts[^1] == "?" ? 4 : 0));   // `?` is Shift+/
    }

    /// <summary>
    /// Inverse of <see cref="Parse"/>: the keys text a binding is documented with, from the virtual-key code a
    /// route holds for it.
    /// </summary>
    public static string Name(int key, int modifiers)
    {
        // Only bits 1, 2 and 4 are read, and they are always written in the order Ctrl, Alt,
        // Shift. So "Shift+Ctrl+M" parses to (77, 5) and is written back as "Ctrl+Shift+M".
        var shift = (modifiers & 4) != 0;
        // A code outside the table is written as "?" followed by its number, such as "?45", which
        // Parse does not read back. Every code Parse produces has a name here.
        var name = key switch
        {
            >= 'A' and <= 'Z' => ((char)key).ToString(),
            >= '0' and <= '9' => ((char)key).ToString(),
            188 => ",",
            191 => shift ? "?" : "/",
            219 => "[",
            221 => "]",
            13 => "Enter",
            27 => "Escape",
            46 => "Delete",
            8 => "Backspace",
            9 => "Tab",
            37 => "Left",
            38 => "Up",
            39 => "Right",
            40 => "Down",
            >= 0x70 and <= 0x7B => "F" + (key - 0x70 + 1),
            _ => "?" + key,
        };
        // `Shift+/` is written `?`, so the Shift it already holds is not written again.
        var modifier = shift && !(key == 191 && name == "?");
        return ((modifiers & 1) != 0 ? "Ctrl+" : "") +
               ((modifiers & 2) != 0 ? "Alt+" : "") +
               (modifier ? "Shift+" : "") +
               name;
    }
}
