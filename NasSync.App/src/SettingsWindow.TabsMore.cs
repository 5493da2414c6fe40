/*
 * Builds the Notes Sync tab and saves its two folders, the vault on this PC and the folder on the
 * NAS. The boxes and Choose buttons write into _form.NotesVault and _form.NotesNas, which stay
 * null until the tab first copies in the saved folders; SaveNotesAsync reads them back. Saving
 * checks the rule, then that both folders exist, skips an unchanged pair and saves; when a folder
 * moved it waits for a running notes sync to end before forgetting what was kept for the old
 * folders.
 */
using NasSync.App.Pages;
using NasSync.App.Services;
using NasSync.Core;
using NasSync.Core.Alerts;
using NasSync.Core.Licensing;
using NasSync.Core.Nas;
using NasSync.Core.Status;
using NasSync.Core.Sync;
using NasSync.Engine;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;

namespace NasSync.App;

// The Notes Sync tab of the Settings window.
public sealed partial class SettingsWindow
{
    // ----- Notes ---------------------------------------------------------------------
    //
    // Two folder boxes with a picker beside each, and a Save button that checks both
    // folders before it keeps them.

    private IEnumerable<UIElement> NotesTab()
    {
        var st = AppState.Current;
        var notes = st.Settings.Notes;
        // ??= copies the saved folders in only while the fields are null, so typed paths survive
        // redraws and an import can reseed them by setting null.
        string vault = _form.NotesVault ??= notes.Vault;
        string nas = _form.NotesNas ??= notes.Nas;

        // Basic keeps the saved vault and its settings; syncing resumes with Pro.
        if (st.Basic && notes.Configured)
            yield return LicenseUi.ProNote("Notes Sync", "Your vault and its settings are kept, " +
                                                         "and syncing picks up where it left off when Pro is back.");

        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A vault in iCloud's Obsidian folder is labelled as such.
        bool vaultThroughICloud = NotesSync.InICloud(vault);
        FolderRow(grid, 0, vaultThroughICloud ? "iCloud" : "Vault",
                  vaultThroughICloud ? "\uE753" : "\uE8B7",
                  vault, @"C:\Users\you\Documents\My Vault",
                  v => _form.NotesVault = v, "Choose the Obsidian vault on this PC", "NotesVault");
        FolderRow(grid, 1, "NAS", "server.rack", nas, @"\\nas\home\Notes",
                  v => _form.NotesNas = v, "Choose (or create) the NAS folder for your notes", "NotesNas");

        var section = new List<UIElement> { grid };
        string obsidian = NotesSync.ICloudFolder();
        // Appears only when that folder exists on this PC and the vault isn't already inside it;
        // clicking fills the vault field without saving.
        if (obsidian is not null && !NotesSync.InICloud(vault))
        {
            var useIt = Mac.Button("Use iCloud's Obsidian Folder", () =>
            {
                _form.NotesVault = obsidian;
                Redraw();
            }, "MacButton", true, obsidian);
            AutomationProperties.SetAutomationId(useIt, "NotesUseICloud");
            section.Add(Mac.Line(useIt, Mac.Secondary("iCloud for Windows keeps Obsidian's " +
                                                      "iPhone and iPad vaults here", "MacCallout")));
        }

        var save = Mac.Button("Save", () => _ = SaveNotesAsync(), "MacProminentButton",
            !_form.NotesSaving);
        AutomationProperties.SetAutomationId(save, "NotesSave");
        var footer = Mac.Line(save);
        // While saving, a message set during the save, such as waiting for a sync, replaces the
        // default Checking the folders… text.
        if (_form.NotesSaving)
        {
            Mac.Append(footer, Mac.Spinner(14));
            Mac.Append(footer, Mac.Secondary(_form.NotesMessage.Length > 0
                ? _form.NotesMessage : "Checking the folders…", "MacCallout"));
        }
        else if (_form.NotesMessage.Length > 0)
        {
            var message = Mac.Text(_form.NotesMessage, "MacCallout",
                                   Mac.ForText(_form.NotesError ? Tone.Error : Tone.Good), true);
            AutomationProperties.SetAutomationId(message, "NotesMessage");
            Mac.Append(footer, message);
        }
        section.Add(footer);
        yield return Mac.SettingsSection("Notes Sync folders", section,
            "The vault can be any folder on this PC. With iCloud for Windows, Obsidian's own " +
            "iCloud folder (iCloud Drive › Obsidian) or a vault inside it is the one Obsidian " +
            "on iPhone and iPad opens. After changing a " +
            "folder, the next sync merges both sides: nothing is deleted, the newer version of a " +
            "note wins, and the older one is kept as a \"conflict\" copy.", "NotesFolders");
    }

    /// <summary>One "Vault" / "NAS" row: a name, a folder box with Choose beside it.</summary>
    private void FolderRow(Grid grid, int row, string label, string glyph, string value, string placeholder,
                           Action<string> set, string pickerWords, string id)
    {
        // Each call adds one Auto row; callers pass row indexes 0 and 1 in the order they call.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var head = Mac.Line(Mac.Symbol(glyph, 13, Mac.B("MacSecondaryText")),
                            Mac.Secondary(label));
        head.VerticalAlignment = VerticalAlignment.Center;
        head.MinWidth = 70;
        Grid.SetRow(head, row);
        grid.Children.Add(head);

        var box = new TextBox { Text = value, PlaceholderText = placeholder, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(box, label + " folder");
        AutomationProperties.SetAutomationId(box, id);
        box.TextChanged += (_, _) => set(box.Text); // read when Save is pressed
        Grid.SetRow(box, row);
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);

        // Choose starts from the box's current text; the NAS picker is told apart by the id
        // NotesNas.
        var choose = Mac.Button("Choose", () => PickInto(set, pickerWords, box.Text, nas: id == "NotesNas"),
                                "MacButton", true, pickerWords);
        AutomationProperties.SetAutomationId(choose, id + "Choose");
        Grid.SetRow(choose, row);
        Grid.SetColumn(choose, 2);
        grid.Children.Add(choose);
    }

    private void PickInto(Action<string> set, string words, string current, bool nas)
    {
        // Quotes, spaces and a trailing separator are dropped, as Save does.
        string start = Trimmed(current);
        // The NAS chooser reads which of this NAS's shares are connected, so it only
        // starts inside a network path it can browse.
        IReadOnlyList<ShareStatus> shares = AppState.Current.Agent is { Fresh: true } agentStatus
                                                ? agentStatus.Shares : null;
        // The starting folder is the typed path when usable, else This PC for the NAS picker or
        // Documents for the vault. A network path is usable only for the NAS picker and only on a
        // share the agent reports connected; a local path must exist. Example: \\nas\home\Notes
        // with that share not connected starts at This PC.
        string usable = start.Length > 0 && (PathX.IsNetwork(start)
                ? nas && NasFolders.OnConnectedShare(start, shares)
                : Directory.Exists(start))
            ? start
            : (nas ? "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}" // This PC in the shell
                   : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        string picked = FolderDialog.Pick(usable, words, "Choose", Handle);
        if (picked is not null)
        {
            // PairCheck.Ends checks the picked folder first; a problem is shown as an error and
            // the box keeps its old value.
            string problem = PairCheck.Ends(picked);
            if (problem is not null)
            {
                _form.NotesError = true;
                _form.NotesMessage = problem;
            }
            else
            {
                set(picked);
                _form.NotesMessage = "";
            }
            Redraw();
            return;
        }
        // A null pick with no Failure is a cancel and changes nothing; with a Failure, the message
        // asks for a typed path.
        string failure = FolderDialog.Failure;
        if (failure is not null)
        {
            _form.NotesError = true;
            _form.NotesMessage = "Windows' folder chooser didn't open (" + failure +
                                 "). Type the folder's path in the box instead.";
            Redraw();
        }
    }

    private async Task SaveNotesAsync()
    {
        var st = AppState.Current;
        var vault = Trimmed(_form.NotesVault ?? "");
        var nas = Trimmed(_form.NotesNas ?? "");
        // Error is assumed from the start, so every early return shows its message in red; only
        // the two success paths turn it off.
        _form.NotesError = true;

        // The whole rule, before any folder is looked at.
        if (NotesSync.Problem(vault, nas, st.Settings) is { } problem)
        {
            _form.NotesMessage = problem;
            Redraw();
            return;
        }

        _form.NotesSaving = true;
        _form.NotesMessage = "";
        Redraw();

        try
        {
            // Returns inside try still pass through finally, which clears NotesSaving and redraws.
            if (!Directory.Exists(vault))
            {
                _form.NotesMessage = "The vault folder doesn't exist.";
                return;
            }
            // A NAS that has been asleep can be slow to answer, so the check is bounded.
            bool nasExists;
            try
            {
                // WaitAsync stops waiting after 20 seconds with a TimeoutException; the existence
                // check itself keeps running in the background.
                nasExists = await Task.Run(() => Directory.Exists(nas))
                                     .WaitAsync(TimeSpan.FromSeconds(20));
            }
            catch (TimeoutException)
            {
                _form.NotesMessage = PathX.IsNetwork(nas)
                    ? "The NAS didn't answer within 20 seconds. Try again."
                    : "The NAS folder didn't answer within 20 seconds. Try again.";
                return;
            }
            if (!nasExists)
            {
                _form.NotesMessage = "The NAS folder doesn't exist (or its share isn't connected).";
                return;
            }

            var current = st.Settings.Notes;
            // An unchanged pair, compared without letter case, is reported as saved and starts no
            // sync.
            if (current.Configured && string.Equals(current.Vault, vault, StringComparison.OrdinalIgnoreCase)
                && string.Equals(current.Nas, nas, StringComparison.OrdinalIgnoreCase))
            {
                _form.NotesError = false;
                _form.NotesMessage = "Saved. Nothing changed.";
                return;
            }

            // A folder that moved means what was remembered under the old path goes
            // with it; a sync that's mid-run finishes first, so it isn't racing the forget.
            var was = new NotesSettings { Vault = current.Vault, Nas = current.Nas };
            bool moved = NotesSync.FoldersMoved(was, new NotesSettings { Vault = vault, Nas = nas });
            await st.ChangeAsync(x => { x.Notes.Vault = vault; x.Notes.Nas = nas; });

            if (moved && AppState.Current.Agent is { Fresh: true, NotesRunning: true })
            {
                _form.NotesMessage = "Waiting for a sync in progress to finish…";
                Redraw();
                await AppState.SendAsync("end-sync", "notes");
                // Polls every 500 ms, refreshing the agent status each time, for at most 120
                // rounds, about 60 seconds; after that it goes on even if the sync still runs.
                for (int waits = 0; waits < 120 &&
                     AppState.Current.Agent is { Fresh: true, NotesRunning: true }; waits++)
                {
                    await Task.Delay(500);
                    AppState.Current.Refresh();
                }
            }
            if (moved)
                NotesSync.ForgetFolders(was, st.Settings.Notes, st.Files, st.Safety);

            Log.Write("app", "Notes Sync folders set: " + vault + " <-> " + nas);
            // sync-now is sent only when Notes Sync is enabled.
            if (st.Settings.Notes.Enabled)
                await AppState.SendAsync("sync-now", "notes"); // fold the new pair in at once
            _form.NotesVault = vault;
            _form.NotesNas = nas;
            _form.NotesError = false;
            _form.NotesMessage = "Saved. The next sync uses the new folders.";
        }
        finally
        {
            _form.NotesSaving = false;
            Redraw();
        }
    }

    private static string Trimmed(string path)
    {
        // Trims spaces, then surrounding double quotes, so a quoted pasted path works. Paths
        // longer than 3 characters lose a trailing separator: C:\Notes\ becomes C:\Notes, while
        // C:\ keeps its backslash.
        string clean = path.Trim().Trim('"');
        return clean.Length > 3 ? Path.TrimEndingDirectorySeparator(clean) : clean;
    }
}
