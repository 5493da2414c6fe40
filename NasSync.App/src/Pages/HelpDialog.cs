using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using NasSync.Core;
using NasSync.Core.Nas;
using static NasSync.Core.Status.Shortcuts;

namespace NasSync.App.Pages;

/// <summary>
/// The Help window: what the app does, which version is running, and how to reach the people who made it.
/// </summary>
internal static class HelpDialog
{
    /// <summary>
    /// The features, one line each: a glyph, then the text. Text between ** is shown in bold.
    /// </summary>
    static (string glyph, string text)[] Points => new[]
    {
        ("\uE8CE", "**NAS Mount** keeps your NAS's shares mounted. Give a share a drive letter to see it as a drive in This PC, or put it on the desktop with Show on Desktop."),
        ("\uEDA2", "Click a share on NAS Mount to open, unmount, remount or remove it, or to give it a drive letter."),
        ("\uE710", "**+** on NAS Mount adds a share, from this NAS or another one."),
        ("\uE8A5", "**Notes Sync** keeps your Obsidian vault on this PC and its folder on the NAS the same, both ways. Click the vault or NAS path to open it in File Explorer."),
        ("\uE895", "**File Sync** pairs any folder on this PC, your whole user folder or a drive too, with a folder on the NAS: two-way, or one way in either direction."),
        ("\uE710", "**+** on the File Sync page adds a pair. Its NAS folder can be a share path, a mapped drive or a USB drive."),
        ("\uE81C", $"**Version History**, in a pair's **All Actions** menu, puts back a file that a sync replaced or deleted in the last {StatusRules.Count(AppState.Current.Settings.Safety.VersionsDays, "day")}."),
        ("\uE769", "**Stop Mounting**, **Stop Syncing** and **Stop File Sync** turn a page's schedule off until you turn it on again."),
        ("\uE71A", "**Stop Sync** on a pair ends its sync within seconds. It syncs again at its next schedule."),
        ("\uE930", "**Resolve** under Needs Attention says why, and what you can do: try again, exclude, ignore or clear it."),
        ("\uE945", "Right-click a pair and uncheck **File Change Sync** to have it sync only on its schedule and with Sync Now."),
        ("\uE787", "Right-click a pair → **Schedule** to choose how often it syncs. Its days and hours are in **Configure**."),
        ("\uE896", "**Fill & Spill** keeps room in each of your cloud drives by moving its oldest files to the NAS or a drive."),
        ("\uE72E", "**Bastion** keeps files encrypted (AES-256). Unlock it on its page to add, open or take out files, or right-click files in the File Browser and choose Move to Bastion. It locks itself when it isn't in use."),
        ("\uE8A7", "The NAS Sync icon by the clock opens this window. Right-click it for how each part is doing, your shares, pairs and Bastions, Mount Now and Sync Now. Closing this window keeps NAS Sync running there."),
        ("\uE713", $"To change the NAS, the vault, the schedules, notifications, starting at sign-in or the appearance, or to back up your settings, open **Settings** ({Of("Settings", "the main window")})."),
    };

    /// <summary>
    /// Every call builds a new set of controls, so the version, the feature text and the
    /// settings-based counts are read when the dialog opens, not when the app starts.
    /// </summary>
    public static async Task ShowAsync()
    {
        // The body is 476 wide, and the dialog's maximum width set below is 521, which leaves 45
        // for whatever surrounds the body.
        var body = new StackPanel { Spacing = 16d, Width = 476d };
        body.Children.Add(Header());
        body.Children.Add(Section("Using NAS Sync", UsingCard()));
        body.Children.Add(Section("Contact & Requests", ContactCard()));

        // The copyright line shown below the dialog's content.
        var caption = new TextBlock
        {
            Text = $"© {DateTime.Now.Year} Alex Morgan and Sam Morgan",
            Style = Ui.StyleOf("SecondaryCaptionText"),
        };

        // A WinUI 3 ContentDialog needs its XamlRoot set before it can be shown. The
        // ScrollViewer's Auto setting shows a scroll bar only when the body is taller than the
        // space the dialog gets. DefaultButton makes Enter act as Done.
        await Ui.Present(
            new ContentDialog
            {
                Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                CloseButtonText = "Done",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Ui.DialogRoot,
                RequestedTheme = Ui.Theme,
                Resources = { ["ContentDialogMaxWidth"] = 521d },
            },
            floats: true,
            place: Ui.Place.StatusWindow,
            footer: caption,
            padding: Ui.Area(22d, 16d),
            commandPadding: Ui.Command(22d));
    }

    // MARK: - Panels

    /// <summary>
    /// The app's mark beside its name, its version and who created it.
    /// </summary>
    static StackPanel Header()
    {
        // Vertical centering lines the three text lines up against the middle of the 64-high mark
        // placed beside them.
        var words = new StackPanel { Spacing = 2d, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock { Text = "NAS Sync", Style = Ui.StyleOf("SubtitleTextBlockStyle") });
        words.Children.Add(new TextBlock { Text = "Version " + AppInfo.Version, Style = Ui.StyleOf("SecondaryText") });
        words.Children.Add(new TextBlock { Text = "Created by Alex Morgan and Sam Morgan", Style = Ui.StyleOf("SecondaryText") });

        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14d, Children = { Mac.Feature("NasSync", 64d), words } };
        // The automation id lets UI automation find the header without depending on its text.
        AutomationProperties.SetAutomationId(panel, "HelpHeader");
        return panel;
    }

    /// <summary>
    /// Puts a title above its card, 8 apart; the title text is not attached to the card in any
    /// other way.
    /// </summary>
    static StackPanel Section(string title, UIElement card) =>
        new StackPanel
        {
            Spacing = 8d,
            Children = { new TextBlock { Text = title, Style = Ui.StyleOf("BodyStrongTextBlockStyle") }, card },
        };

    /// <summary>
    /// What the app does: a group of rows, one to a feature, a symbol then the line. Marked words
    /// are shown in bold.
    /// </summary>
    static Border UsingCard()
    {
        var rows = new StackPanel { Spacing = 10d };
        foreach (var (glyph, text) in Points)
        {
            // The fixed 20-wide column keeps every icon in the same place. The star column takes
            // the remaining width, so the text wraps there.
            var row = new Grid { ColumnSpacing = 12d };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20d) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Top alignment with a 2 top margin keeps the icon beside the first line of text when
            // the text wraps to several lines.
            row.Children.Add(new FontIcon
            {
                Glyph = glyph, FontSize = 16d, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2d, 0, 0), Style = Ui.StyleOf("SecondaryIcon"),
            });

            var line = new TextBlock { TextWrapping = TextWrapping.Wrap };
            // Splitting on ** gives parts that alternate plain, bold, plain. For example, "**+**
            // on NAS Mount adds" splits into "", "+" and " on NAS Mount adds". The empty part is
            // skipped, "+" is bold, and the rest is plain.
            var words = false;
            foreach (var part in text.Split("**"))
            {
                // Empty parts add no run, but the toggle below still flips, so a line that starts
                // with ** still makes its first word bold.
                if (part.Length > 0)
                    line.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = part, FontWeight = words ? FontWeights.SemiBold : FontWeights.Normal });
                words = !words;
            }
            // The icon has no column set, so it stays in column 0, and the text goes to column 1.
            Grid.SetColumn(line, 1);
            row.Children.Add(line);

            rows.Children.Add(row);
        }
        return Mac.GroupBox(rows, 14d);
    }

    /// <summary>
    /// The authors, the contact addresses with copy buttons, the website, and the buttons to send a
    /// request, report a problem or open the logs. The address links open as mailto: links.
    /// </summary>
    static Border ContactCard()
    {
        // Labels get a fixed 60-wide column so all values start at the same x. The values take the
        // rest of the width.
        var grid = new Grid { ColumnSpacing = 8d, RowSpacing = 10d };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60d) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Each call takes the current row count as its index before adding a row, so the rows
        // appear in call order. Authors is row 0, the contact addresses follow, and Website comes
        // last.
        void Row(string label, FrameworkElement value)
        {
            var row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var heading = new TextBlock { Text = label, Style = Ui.StyleOf("SecondaryText"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(heading, row);
            grid.Children.Add(heading);
            // This changes the passed element itself, so a value handed to Row is always
            // vertically centered against its label.
            value.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
        }

        // Selectable text lets the names be copied even though they have no copy button.
        Row("Authors", new TextBlock { Text = "Alex Morgan and Sam Morgan", IsTextSelectionEnabled = true });
        // Each automation id is "HelpMail-" plus the row's label, so the ids are distinct only as
        // long as the labels in Contact.Rows are.
        foreach (var (label, address) in Contact.Rows)
        {
            var use = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2d };
            // The shown text is the bare address, and the target adds the mailto: scheme so the
            // link opens the default email app.
            use.Children.Add(Mac.Link(address, "mailto:" + address, "HelpMail-" + label));
            use.Children.Add(CopyButton(address));
            Row(label, use);
        }
        Row("Website", Mac.Link("support.example", "https://support.example", "HelpWebsite"));

        // The two request buttons on the left, the logs button on the right.
        var actions = new Grid { ColumnSpacing = 8d };
        // Columns 0, 1 and 3 size to their buttons. The star column 2 stays empty and takes the
        // spare width, which pushes Show Logs to the right edge.
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var change = Mac.Button("Request a Change");
        AutomationProperties.SetAutomationId(change, "HelpRequestChange");
        // Change has no column set, so it sits in column 0. Both handlers await the same public
        // methods that other callers use.
        change.Click += async (_, _) => await RequestChangeAsync();
        var problem = Mac.Button("Report a Problem");
        AutomationProperties.SetAutomationId(problem, "HelpReportProblem");
        problem.Click += async (_, _) => await ReportProblemAsync();
        Grid.SetColumn(problem, 1);

        var logs = Mac.Button("Show Logs");
        AutomationProperties.SetAutomationId(logs, "HelpShowLogs");
        ToolTipService.SetToolTip(logs, "Open the log folder, to attach logs to a problem report");
        // The folder path passes through AppPaths.EnsureFolder, and its return value is what
        // AppState.OpenFolder opens.
        logs.Click += (_, _) => AppState.OpenFolder(AppPaths.EnsureFolder(AppPaths.LogsFolder));
        Grid.SetColumn(logs, 3);

        actions.Children.Add(change);
        actions.Children.Add(problem);
        actions.Children.Add(logs);

        // The order is the address grid, then the note, then the button row.
        var panel = new StackPanel { Spacing = 10d, Children = { grid, Ui.Text("Questions, ideas, or changes you'd like? Send a request and include as much detail as you can.", "BodyTextBlockStyle", true), actions } };
        return Mac.GroupBox(panel, 14d);
    }

    /// <summary>
    /// A change request carries only the system details. Unlike a problem report, it has no status
    /// lines and no logs path.
    /// </summary>
    public static Task RequestChangeAsync() =>
        OpenAsync(Contact.ChangeRequest(Contact.SystemDetails()));

    /// <summary>
    /// Status() runs at click time, so the report describes the app's state when the button is
    /// pressed, along with the path of the logs folder.
    /// </summary>
    public static Task ReportProblemAsync() =>
        OpenAsync(Contact.ProblemReport(Contact.SystemDetails(), Status(), AppPaths.LogsFolder));

    /// <summary>
    /// The button beside each address. It copies the address, and its icon turns to a check mark
    /// for a moment.
    /// </summary>
    static Button CopyButton(string address)
    {
        // The icon is kept in a variable so the click handler can change its glyph in place.
        var icon = new FontIcon { Glyph = "\uE8C8", FontSize = 14d };
        var button = new Button { Style = Ui.StyleOf("MacPlainButton"), Content = icon, Padding = new Thickness(4d, 2d, 4d, 2d) };
        ToolTipService.SetToolTip(button, "Copy email address");
        // The address is part of the accessible name, so screen readers can tell the copy buttons
        // apart.
        AutomationProperties.SetName(button, "Copy " + address);
        button.Click += async (_, _) =>
        {
            // The DataPackage holds only the text, and Clipboard.SetContent replaces what the
            // clipboard held before.
            var content = new DataPackage();
            content.SetText(address);
            Clipboard.SetContent(content);
            icon.Glyph = "\uE73E";
            // After 1500 ms the original glyph comes back. Clicks during the wait each start their
            // own delay: clicks at 0 and 1000 ms restore the glyph at 1500 ms, and the second
            // restore at 2500 ms changes nothing.
            await Task.Delay(1500);
            icon.Glyph = "\uE8C8";
        };
        return button;
    }

    /// <summary>
    /// The status lines a problem report starts with.
    /// </summary>
    static List<string> Status()
    {
        // AppState.Current is read once, so all four lines come from the same state object.
        var state = AppState.Current;
        var settings = state.Settings;
        // When there is no Agent, the list is empty, so the mount line reads "0 of 0 mounted".
        var shares = state.Agent?.Shares ?? new();
        var mounted = shares.Count(x => x.State == ShareState.Connected);
        // On the Notes line, "not set up" takes precedence over "off". A vault that is set up but
        // disabled reads "Notes Sync: off, last sync …". The File Sync line adds ", turned off"
        // only when File Sync is disabled.
        return new()
        {
            "In the background: " + (state.AgentRunning ? "running" : "not running"),
            $"NAS Mount: {mounted} of {shares.Count} mounted" + (settings.Nas.AutoConnect ? "" : ", auto-mount is off"),
            "Notes Sync: " + (!settings.Notes.Configured ? "not set up" : !settings.Notes.Enabled ? "off" : NasSync.Core.Status.Spoken.MidSentence(state.Overview.Notes.Words)) + ", last sync " + NotesSyncPage.LastSync(state),
            "File Sync: " + StatusRules.Count(settings.FileSync.Pairs.Count, "pair") + ", " + NasSync.Core.Status.Spoken.MidSentence(state.Overview.FileSync.Words) + (settings.FileSync.Enabled ? "" : ", turned off"),
        };
    }

    /// <summary>
    /// Opens a mailto link in the default email app. Logs it when no email app opens it or the link
    /// can't be started.
    /// </summary>
    static async Task OpenAsync(string link)
    {
        // Only a malformed URI or a COM failure is caught here. Any other exception reaches the
        // awaiting caller.
        try
        {
            // LaunchUriAsync returns false when no app took the link. That case is logged, and the
            // user sees nothing.
            if (!await Windows.System.Launcher.LaunchUriAsync(new Uri(link)))
                Log.Write("app", "no email app opened the request");
        }
        catch (Exception ex) when (ex is UriFormatException or System.Runtime.InteropServices.COMException)
        {
            // Only the exception's message is written to the log. The dialog stays open and shows
            // no error.
            Log.Write("app", "couldn't start the email: " + ex.Message);
        }
    }
}
