/*
 * File Protection's write faults as the File Sync page shows them. A pair's runner notes one in
 * the pair file PairRunner.WriteFaultKey as "name|what happened"; FaultName says whether the name
 * part names anything (an empty record gets no banner), and FaultBanner is the red banner for it:
 * what happened, the pair's log, and Sync Again, which drops the note and asks the agent to sync
 * the pair once more.
 */
using Microsoft.UI.Xaml.Controls;
using NasSync.App.Pages;
using NasSync.Core;
using NasSync.Core.Sync;

namespace NasSync.App.Guard;

/// <summary>File Protection's write faults on the File Sync page.</summary>
internal static class Protect
{
    /// <summary>The name a write fault is about, trimmed; null when there is no fault or it names nothing.</summary>
    public static string? FaultName(string? name) => string.IsNullOrWhiteSpace(name) ? null : name.Trim();

    /// <summary>
    /// The banner for a pair whose File Protection couldn't write <paramref name="name"/>; the
    /// main button is made by <paramref name="red"/> (words, click, automation id).
    /// </summary>
    public static Border FaultBanner(AppState st, Pair p, string name, Func<string, Action, string, Button> red)
    {
        // The words after the first '|' say what happened; a note without them says only the name.
        var what = st.Files.Read(p.Id, PairRunner.WriteFaultKey)?.Split('|', 2) is [_, { Length: > 0 } told] ? told.Trim() : "";
        var lines = new List<TextBlock>();
        if (what.Length > 0) lines.Add(Mac.Text(what, "MacCallout", wrap: true));
        lines.Add(Mac.Secondary("Make sure NAS Sync can write there, then sync again.", "MacCallout", true));
        var log = Mac.Button("View Log", () => PairMenu.ViewLog(p), "MacButton");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(log, "ProtectFaultLog");
        return FileSyncPage.Banner("\uEA18", Mac.C("MacRed"),
            p.DisplayName + ": File Protection couldn't write " + name,
            lines,
            [log, red("Sync Again", () => _ = SyncAgainAsync(st, p), "ProtectFaultSync")],
            "ProtectFaultBanner");
    }

    /// <summary>Drops the pair's fault note and has the agent sync the pair again.</summary>
    private static async Task SyncAgainAsync(AppState st, Pair p)
    {
        st.Files.Remove(p.Id, PairRunner.WriteFaultKey);
        Log.Write("app", "[" + p.DisplayName + "] Sync Again after File Protection's write fault");
        await AppState.SendAsync("sync-now", p.Id);
        st.Refresh();
    }
}
