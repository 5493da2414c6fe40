/*
 * Two pieces of the Notes Sync card: the row that shows a folder of the pair with whether it is
 * there, and what was done with the last sync's leftovers (cleared, or some of them ignored),
 * which the card shows when nothing needs attention and which is part of the card's key.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using NasSync.Core;
using NasSync.Core.Status;
using NasSync.Core.Sync;

namespace NasSync.App.Pages;

public sealed partial class NotesSyncPage
{
    /// <summary>
    /// A labelled row with a folder's path, cut at its folders where it doesn't fit; a folder that
    /// isn't there shows in the warning colour and says so.
    /// </summary>
    static UIElement PathRow(string label, string path, bool exists)
    {
        var shown = Mac.PathLines(path, "MacBody", exists ? null : Mac.ForText(Tone.Warn),
            tip: exists ? path : path + "\nThis folder isn't there now.", maxLines: 2, selectable: true,
            suffix: exists ? null : "  (not found)");
        AutomationProperties.SetAutomationId(shown, "Notes" + label + "Folder");
        return Mac.Row(label, shown);
    }

    /// <summary>
    /// Whether what the last sync left was cleared, and how many of its items are ignored; nothing
    /// for notes that aren't set up.
    /// </summary>
    static (bool Cleared, int Ignored) Dealt(AppState st, NotesSettings n) => n.Configured
        ? (Attention.ClearedAt(st.Files, st.Safety, NotesSync.Id) is not null, st.Files.IgnoredLeft(NotesSync.Id))
        : (false, 0);
}
