/*
 * Builds and runs the modal sheet that collects a new sync pair, then returns it to the caller, or
 * null when the user backs out. The constructor stacks numbered steps in a scrolling panel above
 * an error row: name, source, an optional Fill & Spill step, destination, direction and options.
 * Nearly all state lives in the strings _local and _nas, where empty means nothing is chosen yet.
 * Each pick redraws its own section and ends in UpdateAdd, which decides whether Add is enabled.
 * Add runs SettledAsync and then AskAsync inside a button deferral, and RunAsync confirms a spill
 * limit afterwards, showing the sheet again if the user declines. A three-second timer and window
 * activation re-read cloud folders and drives while the sheet is open.
 */
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using NasSync.Core;
using static NasSync.Core.CloudDrives;
using NasSync.Core.Nas;
using NasSync.Core.Status;
using NasSync.Core.Storage;
using NasSync.Core.Sync;
using NasSync.Engine;
using Windows.Management.Deployment;
using Windows.System;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace NasSync.App.Pages;

internal sealed partial class AddPairSheet
{
    /// <summary>
    /// Shown under the dialog's buttons in every state, through the below slot that Ui.Look sets up
    /// in the constructor.
    /// </summary>
    private const string Tip = "Tip: with Windows Security's Controlled folder access on, allow NAS Sync Agent through it, or it can't " +
        "change files in Documents, Desktop or Pictures.";
    /// <summary>
    /// The destination step's default subtitle; UpdateAdd replaces it with DestSubtitleSpill
    /// through Resubtitle whenever Limited is true.
    /// </summary>
    private const string DestSubtitle =
        "A folder on your NAS, or on a drive attached to this PC (USB, Thunderbolt or internal). It can be a folder another pair " +
        "already uses.";
    /// <summary>
    /// The stricter wording for a spilling pair, whose destination must not take files from any
    /// other pair; SpillShareProblem enforces the same rule.
    /// </summary>
    private const string DestSubtitleSpill =
        "A folder of its own on your NAS, or on a drive attached to this PC, that no other pair copies files into: " +
        "spilled files are kept only there. A new folder for each cloud drive works well.";

    /// <summary>
    /// Read once at construction and used for listing and for the default name; SettledAsync reads
    /// AppState.Current.Settings again, because the settings can change while the dialog waits.
    /// </summary>
    private readonly AppSettings _settings = AppState.Current.Settings;
    private readonly ContentDialog _dialog;
    private readonly Grid _body;
    /// <summary>
    /// The fixed dialog height: the dialog root's height minus 32, capped at 860. A 700-high root
    /// gives 668; with no root the fallback 892 gives 860.
    /// </summary>
    private readonly double _high;
    private readonly TextBox _name = new();
    private readonly TextBlock _nameNote;
    /// <summary>
    /// One row per cloud service plus the any-folder row; ShowSource clears and rebuilds it on
    /// every change of source or cloud list.
    /// </summary>
    private readonly StackPanel _sources = new() { Spacing = 8 };
    /// <summary>
    /// The tinted box under the source for a cloud folder, holding the online-only check and the
    /// two-way caution; collapsed for any other folder.
    /// </summary>
    private readonly StackPanel _notes = new();
    /// <summary>
    /// Holds the whole-folder note that ShowFolderNote builds; collapsed while _folder is null.
    /// </summary>
    private readonly StackPanel _folderNote = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Holds the Fill &amp; Spill step, which sits between source and destination and only appears
    /// for a folder that CloudDrives.Service recognises.
    /// </summary>
    private readonly StackPanel _spill = new();
    /// <summary>
    /// The destination card: a dashed placeholder when _nas is empty, otherwise the chosen folder
    /// with Change and Clear buttons.
    /// </summary>
    private readonly StackPanel _card = new();
    private readonly StackPanel _shares = new() { Spacing = 6 };
    private readonly StackPanel _drivesList = new() { Spacing = 6 };
    /// <summary>
    /// Kept so that Renumber and Resubtitle can rewrite its header later, since the step number and
    /// subtitle both depend on the source.
    /// </summary>
    private readonly StackPanel _destStep;
    private readonly Border _spillWarn = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// True when the sheet is opened for Fill &amp; Spill: the limit box starts on, and
    /// RefreshAsync auto-picks a single new free cloud folder.
    /// </summary>
    private readonly bool _spillFirst;
    /// <summary>
    /// The sheet starts in two-way mode; ClearSource resets it to "both" whenever the source is
    /// cleared.
    /// </summary>
    private readonly PairParts.Direction _direction = new("both", true);
    private readonly StackPanel _directionStep;
    private readonly StackPanel _optionsStep;
    private readonly PairParts.Options _options;
    private readonly PairParts.InstantBox _instant;
    /// <summary>
    /// Protection starts on; Read copies its checked state into the pair's Protect value.
    /// </summary>
    private readonly CheckBox _protect = new() { IsChecked = true };
    private readonly TextBlock _error;
    private readonly Border _errorBox;
    /// <summary>
    /// Drives the periodic re-read of shares, cloud folders and drives while the sheet is open;
    /// RunAsync stops it in its finally block.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };

    /// <summary>
    /// Empty means no source is chosen. Comparisons against cloud folder paths ignore case.
    /// </summary>
    private string _local = "";
    private string _nas;
    /// <summary>
    /// The last cloud folder list RefreshAsync read; ShowSource groups it by service name.
    /// </summary>
    private List<Folder> _clouds = [];
    /// <summary>
    /// Stays false until the first successful read, so folders that already existed are never
    /// treated as new and auto-picked.
    /// </summary>
    private bool _cloudsRead;
    private List<LocalDrive> _drives = [];
    /// <summary>
    /// The shares list's key from its last rebuild; ShowShares skips its work while the key is
    /// unchanged, and ShowDest clears it to force a rebuild.
    /// </summary>
    private string _sharesSeen = "";
    private bool _refreshing;
    /// <summary>
    /// The count of online-only files from the last finished check; null while unchecked, while
    /// checking, or when the folder couldn't be read.
    /// </summary>
    private int? _onlineOnly;
    private bool _checking;
    /// <summary>
    /// Owned by the latest CheckCloudAsync call; cancelling it drops a check that a newer pick or a
    /// cleared source has replaced.
    /// </summary>
    private CancellationTokenSource _check;
    /// <summary>
    /// The Fill &amp; Spill box for the current cloud folder, or null when the source isn't a cloud
    /// folder; _limitFor is the path it was built for.
    /// </summary>
    private LimitBox _limit;
    private string _limitFor;
    /// <summary>
    /// What the limit box last held, carried across rebuilds so that switching between folders
    /// doesn't lose what was typed; the free amount starts at "5".
    /// </summary>
    private bool _limitOn;
    private string _limitPlan = "";
    private string _limitFree = "5";
    /// <summary>
    /// Tracks whether the dialog is showing. Prompts receive it as a predicate, and SettledAsync
    /// returns it, so a dialog closed during an await never yields a pair.
    /// </summary>
    private bool _open;
    /// <summary>
    /// True while the Add checks run; UpdateAdd disables Add meanwhile.
    /// </summary>
    private bool _adding;
    private bool _addHadFocus;
    /// <summary>
    /// Set by OnAdd only when every check passed. RunAsync resets it before each showing, so a null
    /// result after Primary means the dialog closed before it settled.
    /// </summary>
    private NewPair _result;

    /// <summary>
    /// Builds every section once; later changes only clear and refill the sections' panels, never
    /// the whole layout.
    /// </summary>
    private AddPairSheet(string nas, bool spill)
    {
        _nas = nas;
        _spillFirst = spill;
        // Leaves 16 pixels of room above and below the dialog. For example, a 900-high root gives
        // min(860, 868) = 860.
        _high = Math.Min(860, (Ui.DialogRoot?.Size.Height ?? 892) - 32);
        // Row 0 is the scroller and takes the remaining height, row 1 is a one-pixel rule, and row
        // 2 is the error box, sized to its text.
        _body = new Grid { Width = 638 };
        _body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
        _body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        StackPanel stack = new() { Spacing = 18, Padding = new Thickness(23, 23, 23, 24) };
        StackPanel intro = new() { Spacing = 4 };
        intro.Children.Add(Mac.Text("Sync a Folder", "MacTitle2"));
        intro.Children.Add(Mac.Secondary(
            "Pair a folder on this PC with a folder on your NAS or another drive. NAS Sync keeps them in sync every few minutes.", "MacCallout"));
        stack.Children.Add(intro);

        AutomationProperties.SetAutomationId(_name, "PairName");
        AutomationProperties.SetName(_name, "Name");
        ToolTipService.SetToolTip(_name,
            "A name that says what this pair syncs. Leave it empty to use the PC folder's name. The folders keep their own names.");
        _nameNote = Mac.Secondary(
            "How the pair is listed in NAS Sync, in alerts and in the log. Leave it empty to use the PC folder's name; you can rename it later.",
            "MacCaption");
        // The step numbers given here are the numbers without a cloud source; ShowSource renumbers
        // steps 3 to 5 once a Fill & Spill step appears.
        stack.Children.Add(PairParts.Step(1, "Name",
            "Optional: what this pair syncs, like Client Projects or Photo Archive", _name, _nameNote));

        stack.Children.Add(PairParts.Step(2, "Source to Sync",
            "A cloud drive for a one-click backup, or any folder on this PC. Click a selected drive again to deselect it.",
            _sources, _notes, _folderNote));
        // Placed between steps 2 and 3 so that the Fill & Spill step, which carries its own number
        // 3, reads in order when it is visible.
        stack.Children.Add(_spill);

        AutomationProperties.SetAutomationId(_spillWarn, "PairSpillShare");
        // With no NAS set up, the drives list comes before the shares list, since the PC's drives
        // are then the only ready destination.
        _destStep = NoNas
            ? PairParts.Step(3, "Destination", DestSubtitle, _card, _spillWarn, _drivesList, _shares)
            : PairParts.Step(3, "Destination", DestSubtitle, _card, _spillWarn, _shares, _drivesList);
        stack.Children.Add(_destStep);

        _directionStep = PairParts.Step(4, "Direction", "Which way changes are copied", _direction.Parts);
        stack.Children.Add(_directionStep);
        // The instant-sync box starts from the current direction, the destination kind and the
        // saved instant-sync setting.
        _instant = new PairParts.InstantBox(true, _direction.Mode, DestKind(), _settings.FileSync.InstantSync);
        _options = new PairParts.Options(new Pair(), AppState.Current.Basic, Schedule.ForNewPair(_settings.FileSync))
        { Instant = _instant.Syncs };
        // Keeps the options' Instant value tied to the instant box, so the schedule options always
        // see whether instant sync syncs.
        _instant.Changed += () => _options.Instant = _instant.Syncs;
        _optionsStep = PairParts.Step(5, "Options", "You can change these later: pair menu → Configure",
            _options.ScheduleRoot, _instant.Root, _options.PriorityRoot, PairParts.ProtectBox(_protect, _settings));
        stack.Children.Add(_optionsStep);

        ScrollViewer scroller = new() { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _body.Children.Add(scroller);
        Border lineAboveButtons = new() { Background = Mac.B("MacStroke") };
        Grid.SetRow(lineAboveButtons, 1);
        _body.Children.Add(lineAboveButtons);
        _error = Mac.Text("", "MacCallout", Mac.ForText(Tone.Warn), true);
        AutomationProperties.SetAutomationId(_error, "PairProblems");
        _errorBox = new Border { Child = _error, Padding = new Thickness(23, 14, 23, 0), Visibility = Visibility.Collapsed };
        Grid.SetRow(_errorBox, 2);
        _body.Children.Add(_errorBox);

        _dialog = new ContentDialog
        {
            Content = _body,
            PrimaryButtonText = "Add",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Ui.DialogRoot,
            RequestedTheme = Ui.Theme
        };
        // Setting the minimum and maximum height to the same value pins the dialog's height, so it
        // doesn't grow or shrink as sections fill in.
        _dialog.Resources["ContentDialogMaxWidth"] = 641.0;
        _dialog.Resources["ContentDialogMinHeight"] = _high;
        _dialog.Resources["ContentDialogMaxHeight"] = _high;
        AutomationProperties.SetAutomationId(_dialog, "AddPairSheet");
        AutomationProperties.SetName(_dialog, "Sync a Folder");
        // The hint sits below the buttons.
        TextBlock below = Mac.Secondary(Tip, "MacCaption");
        Ui.Look(_dialog, true, false, Ui.Place.BelowButtons, false,
            below: below, commandPadding: new Thickness(0),
            belowPadding: new Thickness(23, 14, 23, 13));
        // Add runs through OnAdd, which takes a deferral and can cancel the close when a check
        // fails.
        _dialog.PrimaryButtonClick += OnAdd;
        _dialog.Opened += (_, _) => _open = true;
        _dialog.Closed += (_, _) => _open = false;
        // A direction change can alter instant sync, the cloud caution, the folder note's wording
        // and whether Add is allowed, so all four are redrawn together.
        _direction.Changed += () =>
        {
            FollowInstant();
            ShowNotes();
            ShowFolderNote();
            UpdateAdd();
        };
        _options.Changed += UpdateAdd;
        // ShowShares is cheap while nothing changed, because its key check returns early;
        // RefreshAsync reads cloud folders and drives on a worker thread.
        _timer.Tick += (_, _) =>
        {
            ShowShares();
            RefreshAsync();
        };
        // Fills the source and destination sections before the first showing; RunAsync then starts
        // the first background refresh.
        ShowSource();
        ShowDest();
    }

    /// <summary>Shows the Add a Pair sheet and resolves with the pair the user made.</summary>
    public static Task<NewPair> ShowAsync(string nas = null, bool spill = false) => new AddPairSheet(nas ?? "", spill).RunAsync();

    /// <summary>A traffic limit is set and the folder is in the cloud area, so the pair will spill.</summary>
    private bool Limited => _limit is { On: true } && CloudDrives.Service(_local) != null;

    /// <summary>
    /// True only when settings list no NAS host and no share, which changes the destination order
    /// and several hints.
    /// </summary>
    private bool NoNas => _settings.Nas.All().Count == 0 && _settings.Nas.Shares.Count == 0;

    /// <summary>The name the pair gets when none is typed: the drive's or folder's, numbered when another cloud pair already has it.</summary>
    private string DefaultName()
    {
        // A whole drive's label, as DescribeAsync found it, wins over the folder name.
        string name = _driveName.Length > 0 ? _driveName : Pair.FolderName(_local);
        // Only a cloud source whose name another pair already shows gets a different name; every
        // other source keeps the plain name.
        if (_local.Length == 0 || CloudDrives.Service(_local) == null || !Taken(name)) return name;
        // The drive part of the source's root with its trailing backslash removed, for example
        // "D:" for "D:\Work".
        string drive = (System.IO.Path.GetPathRoot(_local) ?? "").TrimEnd('\\');
        string candidate = drive.Length > 0 ? name + " (" + drive + ")" : name;
        // Example: "Work" taken gives "Work (D:)". If that is taken too, the loop tries "Work 2",
        // then "Work 3", until it finds a free name; these numbered names drop the drive.
        for (int number = 2; Taken(candidate); number++) candidate = $"{name} {number}";
        return candidate;

        // Display names are compared without regard to case, so "work" counts as taking "Work".
        bool Taken(string shown) => _settings.FileSync.Pairs.Any(p => string.Equals(p.DisplayName, shown, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Why the chosen destination can't be shared with another pair's, or null when it can.</summary>
    private string SpillShareProblem()
    {
        // Nothing to compare until both ends are chosen, so the warning and the Add block wait
        // until then.
        if (_nas.Length == 0 || _local.Length == 0) return null;
        // Builds the pair as Add would, including Limit, which decides whether ShareProblem
        // applies the spill rules.
        Pair me = Read();
        // Only pairs whose destination overlaps this one are checked, and the first problem found
        // is the one shown.
        return _settings.FileSync.Pairs
            .Where(o => FillSpill.NasOverlap(me.Nas, o.Nas) != null)
            .Select(o => FillSpill.ShareProblem(me, o))
            .FirstOrDefault(t => t != null);
    }

    /// <summary>
    /// Worded from the settings once a destination exists; the word "destination" stands in until
    /// then.
    /// </summary>
    private string DestKind() => _nas.Length == 0 ? "destination" : PairMenu.DestKind(new Pair { Nas = _nas }, _settings);

    private async Task<NewPair> RunAsync()
    {
        // Started without awaiting, so the dialog opens at once and the lists fill in when the
        // read returns.
        RefreshAsync();
        _timer.Start();
        MainWindow window = App.Window;
        // Removed in the finally block, so a closed sheet no longer refreshes on activation.
        if (window != null) window.Activated += BackInFront;
        try
        {
            // Each pass shows the dialog again; only a declined spill confirmation loops back.
            while (true)
            {
                _result = null;
                // Cancel, or closing by any route other than Add, ends the sheet with no pair.
                if (await _dialog.ShowAsync() != ContentDialogResult.Primary) return null;
                if (_result is not { } made) return null; // the dialog went away before it could settle the pair
                Pair p = made.Pair;
                // A pair that will spill confirms its limit before it's added; declining shows the sheet again.
                if (!Limited || CloudDrives.Service(p.Local) is not { } service || p.LimitGB is not { } spill
                    || await FillSpillUi.ConfirmSpillAsync(service, p.Local, p.Nas,
                        spill.Item1.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        spill.Item2.ToString(System.Globalization.CultureInfo.InvariantCulture), true, p.Excludes))
                    return made;
            }
        }
        finally
        {
            // Stops the timer and any running online-only check, whether the sheet returns a pair,
            // returns null or throws.
            _timer.Stop();
            _check?.Cancel();
            if (window != null) window.Activated -= BackInFront;
        }
    }

    // A window is back in front: the drives may have changed while it was away.
    private void BackInFront(object sender, WindowActivatedEventArgs e)
    {
        // Only activation refreshes; losing focus needs no new read.
        if (e.WindowActivationState != WindowActivationState.Deactivated) RefreshAsync();
    }

    // The confirmation the chosen direction needs before the pair is added.
    private async Task<bool> AskAsync(Pair p)
    {
        if (Limited) return true; // spilling is the safety net, so this direction is fine with a traffic limit
        // A one-way direction needs the mirror question, whose answer can be a different mode or
        // null for cancel.
        if (p.Mode is "to-nas" or "to-pc")
        {
            string chosen = await PairMenu.MirrorChoiceAsync(p, p.Mode, Pair.FolderName(p.Local), () => _open);
            if (chosen == null) return false;
            // The user picked another mode: the pair carries that mode into the result, and the
            // direction control is set again from its own Chosen value.
            if (chosen != p.Mode)
            {
                _direction.Set(_direction.Chosen, true);
                p.Mode = chosen;
            }
            return true;
        }
        // Two-way has its own question, worded for the destination kind.
        if (p.Mode == "both") return await TwoWayUi.NewChoiceAsync(p, DestKind(), () => _open);
        // Modes that aren't move modes need no confirmation here; a move mode confirms with its
        // day count and exclusions.
        return !PairModes.IsMoveMode(p.Mode)
            || await FillSpillUi.ConfirmMoveAsync(p.Local, DestKind(), PairModes.MoveDays(p.Mode), Pair.FolderName(p.Local), p.Excludes, () => _open);
    }

    /// <summary>
    /// Builds a fresh Pair from the sheet's state; it is called again after each step that can
    /// change the state, so every check sees current values.
    /// </summary>
    private Pair Read() => new()
    {
        Name = _name.Text.Trim() is { Length: > 0 } typed ? typed
            : DefaultName() is { } chosen && chosen != Pair.FolderName(_local) ? chosen : "",
        Local = PairCheck.Clean(_local),
        Nas = PairCheck.Clean(_nas),
        Mode = _direction.Mode,
        Limit = Limited && _limit is { } limit ? FillSpill.LimitValue(limit.Plan, limit.Free) : "",
        Hours = _options.Hours,
        Days = _options.Days,
        IntervalSeconds = _options.IntervalSeconds,
        Priority = _options.Low ? "low" : "normal",
        Protect = _protect.IsChecked == true,
        InstantSync = _instant.On,
        Excludes = Excluding.Union(_apart, StringComparer.Ordinal).ToList()
    };

    /// <summary>The folder's chosen exclusions (the cache box and the programs box), not the copies the other pairs hold.</summary>
    private List<string> Excluding => _folder?.Exclusions(_leaveCaches, LeavesPrograms) ?? [];

    /// <summary>The programs box's state, defaulted by whether this pair changes the PC.</summary>
    private bool LeavesPrograms => _leavePrograms ?? WholeFolders.ChangesPc(_direction.Mode);

    /// <summary>
    /// Confirms everything the Add button waits on: the limit, the pair's own checks, then the folder decision — the
    /// one-way backup when a whole folder shouldn't be synced back, and what happens when another pair's folder is
    /// inside this one or around it. Keeps the dialog open and shows the problem.
    /// </summary>
    private async Task<bool> SettledAsync()
    {
        // Clears the previous attempt's problem and nesting decision, so a second press of Add
        // starts from the same point.
        SetError("");
        _apart = [];
        _theirs = new Dictionary<string, List<string>>();
        // The chosen folder is still being looked at: wait for it, with the Add button busy meanwhile.
        if (!_describing.IsCompleted)
        {
            // Shows the spinner on Add while DescribeAsync finishes; the finally block restores
            // the button even if the description throws.
            Busy(true);
            try { await _describing; }
            finally { Busy(false); }
        }
        AppSettings settings = AppState.Current.Settings; // re-read after the await: the settings can change while the dialog waits
        // A bad spill limit is reported before anything else and prefixed so it is clear which
        // step it comes from.
        if (Limited && _limit is { } limit && FillSpill.LimitProblem(limit.Plan, limit.Free) is { } limitProblem)
        {
            SetError("Fill & Spill: " + limitProblem);
            return false;
        }
        // The pair's own checks against the current settings; the first problem found is the one
        // shown.
        if (PairCheck.Problems(Read(), settings).FirstOrDefault() is { } problem)
        {
            SetError(problem);
            return false;
        }
        // A whole folder that shouldn't be synced back is backed up one way.
        if (await WholeFolderUi.SystemChoiceAsync(_local, DestKind(), _direction.Mode) is var choice && choice != WholeFolderUi.Choice.OneWay)
        {
            // Cancel stops the Add. A OneWay answer sets the direction to "to-nas", and any other
            // answer keeps the current direction.
            if (choice == WholeFolderUi.Choice.Cancel) return false;
        }
        else _direction.Set("to-nas", true);
        // Another pair's folder is inside this one or around it: ask which way to keep them apart.
        Pair pending = Read();
        // Read again here, because the whole-folder answer may have just changed the direction.
        if (PairClash.KeptApart(pending, settings) is { } apart)
        {
            // The folders can't be kept apart either way, so the clash is reported with a fallback
            // message when PairClash gives no text.
            if (!apart.Can) { SetError(PairClash.Problem(pending, settings) ?? "Another pair's folder is inside this one or around it."); return false; }
            // Asks which way to keep the folders apart, worded for this destination kind and the
            // clash found.
            WholeFolderUi.Choice nested = await WholeFolderUi.NestedChoiceAsync(apart, pending, DestKind(), PairClash.Problem(pending, settings));
            // One-way backup is one answer: the other pair keeps its folder untouched.
            if (nested == WholeFolderUi.Choice.OneWay)
            {
                _direction.Set("to-nas", true); // this pair copies one way, and the other pair simply keeps its folder
            }
            else
            {
                if (nested == WholeFolderUi.Choice.Cancel) return false;
                _apart = apart.Mine; // this pair's copies inside that folder are the other pair's: synced separately
                _theirs = apart.Theirs; // and they live on in that other pair's rules, in the add as confirmed here
            }
        }
        // Check the settings the add would actually use, with that folder's other synced locations left out
        // (only the pair's decision, not the saved settings, which still hold them).
        AppSettings viewed = settings.Clone();
        // The other pair's locations are removed from a copy only; the saved settings are changed
        // only after the add is confirmed.
        Apart.Leave(viewed, _theirs);
        // The final check runs against the settings the add would actually produce.
        if (PairCheck.Problems(Read(), viewed).FirstOrDefault() is { } danger)
        {
            SetError(danger);
            return false;
        }
        // False when the dialog closed during any await, so OnAdd cancels rather than storing a
        // result.
        return _open;
    }

    /// <summary>
    /// Async void because it is an event handler; the deferral keeps the dialog open until Complete
    /// is called.
    /// </summary>
    private async void OnAdd(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        ContentDialogButtonClickDeferral deferral = args.GetDeferral();
        try
        {
            // Cancelling the button click keeps the sheet open with the problem that SettledAsync
            // showed.
            if (!await SettledAsync())
            {
                args.Cancel = true;
                return;
            }
            // Read after SettledAsync, so the pair carries any direction that SettledAsync set and
            // the exclusions in _apart.
            Pair p = Read();
            Busy(true);
            bool ok;
            // The mirror, two-way or move question runs with Add showing its spinner; the finally
            // block restores the button even on a throw.
            try { ok = await AskAsync(p); }
            finally { Busy(false); }
            // A declined question keeps the sheet open; otherwise the pair and the other pairs'
            // locations it must honour become the result.
            if (!ok) args.Cancel = true;
            else _result = new NewPair(p, _theirs);
        }
        finally
        {
            // Always completed, even after a throw, so the dialog is never left waiting on the
            // deferral.
            deferral.Complete();
        }
    }

    /// <summary>
    /// Turns the Add button's busy state on or off; the button is looked up in the dialog's
    /// template each time.
    /// </summary>
    private void Busy(bool on)
    {
        _adding = on;
        // Null when the template has no such part; then only _adding and the enabled state change.
        Button add = Ui.Part<Button>(_dialog, "PrimaryButton");
        if (add != null)
        {
            // The Add button shows a spinner while the check runs, and its label again when it finishes.
            add.Content = on ? new MacSpinner(12) : "Add";
        }
        // Focus is remembered only when busy starts, because a disabled button loses focus.
        if (on) _addHadFocus = add is { FocusState: not FocusState.Unfocused };
        // Disables or re-enables Add through the _adding flag.
        UpdateAdd();
        // The button is unavailable while the check runs; put the focus back on it when the check returns.
        if (!on && _addHadFocus)
        {
            _addHadFocus = false;
            // Posted to the dispatcher so focus is set after the button is enabled again.
            GuardedQueue.Post(_dialog.DispatcherQueue, () => add?.Focus(FocusState.Programmatic));
        }
    }

    private void UpdateAdd()
    {
        // Spilling around a full drive takes as much as the destination holds, which a can't-fit share can't take.
        Resubtitle(_destStep, Limited ? DestSubtitleSpill : DestSubtitle);
        // Computed on every update, so the warning follows changes to the source, the destination,
        // the limit and the direction.
        string shareProblem = SpillShareProblem();
        _spillWarn.Child = shareProblem == null ? null
            : FillSpillUi.Label(shareProblem, "\uE814", Mac.ForText(Tone.Caution), style: "MacCallout");
        _spillWarn.Visibility = shareProblem == null ? Visibility.Collapsed : Visibility.Visible;
        // Add needs a source, a destination, no running check, valid options, a valid limit when
        // spilling, and no destination conflict.
        _dialog.IsPrimaryButtonEnabled = _local.Length > 0 && _nas.Length > 0 && !_adding && _options.Valid
            && !(Limited && _limit is { } limit && FillSpill.LimitProblem(limit.Plan, limit.Free) != null) && shareProblem == null;
    }

    /// <summary>
    /// An empty string hides the box; any other text shows it.
    /// </summary>
    private void SetError(string text)
    {
        _error.Text = text;
        bool shown = text.Length > 0;
        _errorBox.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        // The button area sits closer to the problem line while it shows.
        if (Ui.Part<Grid>(_dialog, "CommandSpace") is { } line)
        { line.Padding = new Thickness(23, shown ? 10 : 14, 23, 13); }
    }

    private void ShowSource()
    {
        // Rebuilt from scratch, so the picked face, the held chips and the status lines all follow
        // the current state.
        _sources.Children.Clear();
        // One section per provider, always in the same order, so the list doesn't shuffle around as folders come and go.
        foreach (ServiceInfo svc in CloudDrives.Services)
        {
            // Folders are matched to a service by exact service name; a service with none gets the
            // Open or Download row.
            _sources.Children.Add(CloudRow(svc, _clouds.Where(c => c.Service == svc.Name).ToList()));
            _sources.Children.Add(Line());
        }
        _sources.Children.Add(AnyFolderRow());
        // The suggested name is the one the pair gets when none is typed.
        _name.PlaceholderText = _local.Length == 0 ? "Optional, like Client Projects" : DefaultName();
        // The notes and the Fill & Spill step both depend on whether the source is a cloud folder,
        // so both are redrawn with the list.
        ShowNotes();
        ShowSpill();
        // With a cloud source the Fill & Spill step is number 3, so the later steps become 4, 5
        // and 6; otherwise they are 3, 4 and 5.
        bool hasSource = CloudDrives.Service(_local) != null;
        Renumber(_destStep, hasSource ? 4 : 3);
        Renumber(_directionStep, hasSource ? 5 : 4);
        Renumber(_optionsStep, hasSource ? 6 : 5);
        UpdateAdd();
    }

    /// <summary>One cloud service's row: its folders when it has some, otherwise an Open or Download button.</summary>
    private FrameworkElement CloudRow(ServiceInfo svc, List<Folder> folders)
    {
        // The installed app's path, or null when it isn't installed; this decides between the Open
        // and Download buttons.
        string app = CloudDrives.InstalledApp(svc);
        Grid mark = CloudIcon(svc.Name, 28);
        // A service with no folders is shown dimmed.
        mark.Opacity = folders.Count == 0 ? 0.55 : 1;
        mark.VerticalAlignment = VerticalAlignment.Center;
        StackPanel names = new() { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(Mac.Text(svc.Name, "MacCallout", weight: FontWeights.SemiBold));
        StackPanel state = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Green when folders are found, orange when the app is installed but has no folder, and a
        // faint edge colour otherwise.
        SolidColorBrush dot = folders.Count > 0 ? Mac.B("MacGreen") : app != null ? Mac.B("MacOrange") : Mac.Edge(0.5);
        state.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = dot, VerticalAlignment = VerticalAlignment.Center });
        // Counts this service's folders that another pair already holds, for the status line.
        int held = folders.Count(c => HeldBy(c) != null);
        // Example: three folders with one held read "Ready", the count text, "found, 1 in a pair
        // already". One folder that is held reads ", already in a pair".
        state.Children.Add(Mac.Secondary(folders.Count == 0 ? app != null ? "Installed, but no folder yet (sign in to the app)" : "Not installed on this PC"
            : "Ready · " + StatusRules.Count(folders.Count, "folder") + " found" + (held == 0 ? "" : held == folders.Count ? (folders.Count == 1 ? ", already in a pair" : ", all in pairs already") : $", {held} in a pair already"), "MacCaption", false));
        names.Children.Add(state);

        if (folders.Count > 0)
        {
            FolderRow row = new() { Margin = new Thickness(0, 2, 0, 2) }; // a little air around each service, so the groups read as apart
            row.Children.Add(mark);
            row.Children.Add(names);
            // The visible faces come first and the hidden sizing copies after them; FolderRow lays
            // them out.
            foreach (Folder c in folders) row.Children.Add(FolderButton(svc.Name, c));
            // Every folder's faces, unseen, so the row always has room for the widest of them.
            foreach (Folder c in folders) row.Children.Add(WidestLook(svc.Name, c));
            return row;
        }
        // Without folders: the mark, a fixed 270-wide name column so every service's button lines
        // up, and the button in the column that takes the rest.
        Grid stack = new() { ColumnSpacing = 10, Padding = new Thickness(0, 2, 0, 2) };
        stack.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        stack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
        stack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        stack.Children.Add(mark);
        Grid.SetColumn(names, 1);
        stack.Children.Add(names);
        // Open starts the installed app so the user can sign in. Download opens the link, and the
        // tooltip changes for a store link.
        Button action = app != null
            ? Mac.Button("Open " + svc.App, () => OpenAppAsync(svc, app), tip: "Sign in to " + svc.App + "; its folder then appears here")
            : Mac.Button("Download", () => Launcher.LaunchUriAsync(new Uri(svc.Download)),
                tip: svc.Download.StartsWith("ms-windows-store:", StringComparison.Ordinal) ? "Opens " + svc.App + " in the Microsoft Store" : "Opens " + svc.Name + "'s download page in your browser");
        action.HorizontalAlignment = HorizontalAlignment.Right;
        action.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(action, 2);
        stack.Children.Add(action);
        return stack;
    }

    /// <summary>The pair a cloud folder already belongs to, if any: that folder can be in only one.</summary>
    private Pair HeldBy(Folder c) => _settings.FileSync.Pairs.FirstOrDefault(p => WholeFolders.In(c.Path, p.Local) is "");

    /// <summary>One folder of a service: a button that makes it the source, or a chip when another pair holds it.</summary>
    private FrameworkElement FolderButton(string service, Folder c)
    {
        // The picked folder stays a button even when HeldBy matches, so it can still be clicked
        // again to deselect it.
        bool picked = string.Equals(_local, c.Path, StringComparison.OrdinalIgnoreCase);
        // A folder another pair holds becomes an unclickable chip, with the reason in its tooltip
        // and its automation help text.
        if (!picked && HeldBy(c) is { } holder)
        {
            // A folder has one pair's Fill & Spill at a time; to use this one the other pair has to let go.
            (Border chip, TextBlock say) = HeldFace(c);
            string why = "Already in the " + holder.DisplayName + " pair. A folder can be in one pair only; its Fill & Spill is set with Configure on the Fill & Spill page.";
            ToolTipService.SetToolTip(chip, why);
            AutomationProperties.SetName(say, $"{service}: {c.Label}, already in the {holder.DisplayName} pair");
            AutomationProperties.SetHelpText(say, why);
            return chip;
        }
        // Picked shows the tinted check face on a bare button; free shows the folder name on a
        // normal button.
        Button make = picked
            ? new Button { Style = Ui.StyleOf("MacBareButton"), Content = PickedFace(service, c) }
            : new Button { Style = Ui.StyleOf("MacButton"), Content = FreeWords(c) };
        ToolTipService.SetToolTip(make, picked ? "Selected. Click again to deselect" : "Back up " + c.Path + " to the NAS");
        AutomationProperties.SetName(make, service + ": " + c.Label);
        // PickCloud toggles, so clicking the picked folder clears the source.
        make.Click += (_, _) => PickCloud(c);
        return make;
    }

    /// <summary>The chosen folder: a check mark on the service's colour.</summary>
    private static Border PickedFace(string service, Folder c)
    {
        // A check mark beside the label, both in white on the service's tint.
        Grid stack = new() { ColumnSpacing = 5 };
        stack.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        stack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        stack.Children.Add(Mac.Icon("\uEC61", 13, new SolidColorBrush(Colors.White)));
        TextBlock words = Mac.Text(c.Label, "MacCallout", new SolidColorBrush(Colors.White), weight: FontWeights.SemiBold);
        Grid.SetColumn(words, 1);
        stack.Children.Add(words);
        return new Border { Child = stack, Background = new SolidColorBrush(CloudTint(service)), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 4, 10, 4) };
    }

    /// <summary>The free folder at rest: a plain card with the folder's name.</summary>
    private static TextBlock FreeWords(Folder c)
    {
        // The label in body style with a fixed 13.5 font size, matching the size used in the
        // hidden sizing copy.
        TextBlock words = Mac.Text(c.Label, "MacBody", Mac.B("MacButtonText"));
        words.FontSize = 13.5;
        return words;
    }

    /// <summary>All faces, one placed over the other so the row reserves the width of the largest, unseen.</summary>
    private FrameworkElement WidestLook(string service, Folder c)
    {
        // No hit test, not just not seen: an unseen face that caught a click would swallow the one shown over it.
        Grid stack = new() { Opacity = 0, IsHitTestVisible = false };
        // The free face is wrapped in a padded border with a minimum height, so it takes about the
        // space of a button.
        stack.Children.Add(new Border { Padding = new Thickness(12, 3, 12, 3), MinHeight = 24, Child = FreeWords(c) });
        stack.Children.Add(PickedFace(service, c));
        if (HeldBy(c) != null) stack.Children.Add(HeldFace(c).Chip); // and the state it takes when it's another pair's
        // Hidden from assistive technology as well, so each label is read once.
        Unheard(stack);
        return stack;
    }

    /// <summary>An unseen face only sizes the row; its words would otherwise be read out a second time as well.</summary>
    private static void Unheard(UIElement e)
    {
        // Raw view removes the element from the control and content views of the automation tree.
        AutomationProperties.SetAccessibilityView(e, AccessibilityView.Raw);
        switch (e)
        {
            // Panels and borders are walked down to their leaves; other containers get the setting
            // only on themselves.
            case Panel p:
                foreach (UIElement child in p.Children) Unheard(child);
                break;
            case Border { Child: { } child }:
                Unheard(child);
                break;
        }
    }

    /// <summary>What <see cref="FolderButton"/> shows for a folder another pair holds, with its words to label.</summary>
    private static (Border Chip, TextBlock Words) HeldFace(Folder c)
    {
        // A grey icon beside the grey label, inside a thin outline with no background, so it reads
        // as unavailable.
        Grid stack = new() { ColumnSpacing = 5 };
        stack.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        stack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        stack.Children.Add(Mac.Icon("\uE895", 12, Mac.B("MacSecondaryText")));
        TextBlock words = Mac.Text(c.Label, "MacCallout", Mac.B("MacSecondaryText"));
        Grid.SetColumn(words, 1);
        stack.Children.Add(words);
        return (new Border { Child = stack, CornerRadius = new CornerRadius(6), BorderBrush = Mac.Wash(0.12),
            BorderThickness = new Thickness(1), Padding = new Thickness(8, 3, 8, 3), VerticalAlignment = VerticalAlignment.Center }, words);
    }

    private Grid AnyFolderRow()
    {
        Grid row = new() { ColumnSpacing = 10 };
        // 20 wide to match the width of the service marks above it.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) }); // an icon's width, to line up with the services'
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // the clear button
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        FontIcon folderIcon = Mac.Icon("\uE7F8", 16, Mac.B("MacSecondaryText"));
        folderIcon.HorizontalAlignment = HorizontalAlignment.Center;
        folderIcon.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(folderIcon);
        StackPanel names = new() { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        // The title says which service is picked, "PC folder" for any other folder, or invites a
        // pick when nothing is chosen.
        string service = CloudDrives.Service(_local);
        names.Children.Add(Mac.Text(_local.Length == 0 ? "Or any folder on this PC" : service != null ? "Selected: " + service : "PC folder", "MacCallout", weight: FontWeights.SemiBold));
        names.Children.Add(Mac.PathLines(_local.Length == 0 ? "None chosen" : _local, "MacCaption",
            _local.Length == 0 ? Mac.B("MacTertiaryText") : Mac.B("MacSecondaryText")));
        Grid.SetColumn(names, 1);
        row.Children.Add(names);
        // The clear button exists only while a source is chosen.
        if (_local.Length > 0)
        {
            Button clear = ClearButton("Clear the source", ClearSource);
            Grid.SetColumn(clear, 2);
            row.Children.Add(clear);
        }
        // Opens Windows' folder chooser through ChooseLocal.
        Button choose = Mac.Button("Choose", ChooseLocal);
        AutomationProperties.SetAutomationId(choose, "PairChooseLocal");
        Grid.SetColumn(choose, 3);
        row.Children.Add(choose);
        return row;
    }

    /// <summary>
    /// Rebuilds the cloud note from the check state and the direction.
    /// </summary>
    private void ShowNotes()
    {
        _notes.Children.Clear();
        string service = CloudDrives.Service(_local);
        // Not a cloud folder, so there is no note.
        if (service is null)
        {
            _notes.Visibility = Visibility.Collapsed;
            return;
        }
        StackPanel stack = new() { Spacing = 8 };
        Grid head = new() { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid mark = CloudIcon(service, 18);
        mark.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(mark);
        TextBlock title = Mac.Text(service + " folder", "MacCallout", weight: FontWeights.SemiBold);
        title.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(title, 1);
        head.Children.Add(title);
        // A spinner while the check runs; afterwards a button to run it again once the cloud app has downloaded more.
        FrameworkElement trailing = _checking
            ? new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { Mac.Spinner(12), Mac.Secondary("Checking for online-only files…", "MacCaption", false) }
            }
            : Small("Check Again", () => CheckCloudAsync());
        Grid.SetColumn(trailing, 2);
        head.Children.Add(trailing);
        stack.Children.Add(head);
        // The result is shown only after a finished check with a known count; an unreadable folder
        // shows nothing.
        if (!_checking && _onlineOnly is { } online)
        {
            bool streamed = online == 0 && CloudDrives.Streams(_local); // every file downloaded, but Google Drive streams
            // Zero online-only files on a folder that doesn't stream is the only case that reads
            // as good.
            if (online == 0 && !streamed)
            {
                stack.Children.Add(FillSpillUi.Label(
                    "Every file is downloaded on this PC, so NAS Sync copies them as they are.",
                    "\uEC61", Mac.ForText(Tone.Good), style: "MacCallout"));
            }
            else
            {
                StackPanel warn = new() { Spacing = 4 };
                // The count uses the current culture's grouping: 1 gives "1 file is", and 1200
                // gives "1,200 files are" in an English culture.
                string lead = streamed
                    ? "Google Drive streams this folder, so its files may be online-only (not downloaded to this PC)."
                    : online.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " file" + (online == 1 ? " is" : "s are")
                      + " online-only (not downloaded to this PC).";
                Grid line = FillSpillUi.Label(lead, "\uE814", Mac.ForText(Tone.Caution), style: "MacCallout");
                // The first text in the label is given medium weight, so the lead reads above the
                // advice below it.
                if (line.Children.OfType<TextBlock>().FirstOrDefault() is { } leadWords) leadWords.FontWeight = FontWeights.Medium;
                warn.Children.Add(line);
                warn.Children.Add(Mac.Secondary("Reading them makes " + service + " download every one, which can be a lot of data and disk space, " +
                                                "and syncs stall while it does. Make the folder available offline first: " + CloudDrives.OfflineSteps(service), "MacCallout"));
                stack.Children.Add(warn);
            }
        }
        // Uses the control's Chosen value, so the caution follows the user's direction pick.
        if (_direction.Chosen == "both")
            stack.Children.Add(FillSpillUi.Label("Two-way between " + service + " and the NAS means two sync apps edit the same files. That can create conflict copies, so one-way (cloud → NAS) is recommended.", "\uE7BA", Mac.ForText(Tone.Caution), style: "MacCallout"));
        // The note's background and border are tinted from the service's own colour.
        Windows.UI.Color p = CloudTint(service);
        _notes.Children.Add(new Border
        {
            Child = stack,
            Padding = Mac.EdgePadding(12),
            CornerRadius = new CornerRadius(10),
            Background = Mac.Tint(p, 0.07),
            BorderBrush = Mac.Tint(p, 0.25),
            BorderThickness = new Thickness(1)
        });
        _notes.Visibility = Visibility.Visible;
    }

    /// <summary>Shows the kept-off choice once a whole folder is chosen.</summary>
    private void ShowFolderNote()
    {
        // No whole-folder decision is pending, so the note is hidden.
        _folderNote.Children.Clear();
        if (_folder is not { } folder)
        {
            _folderNote.Visibility = Visibility.Collapsed;
            return;
        }
        // The caches toggle only stores its choice. The programs toggle stores its choice and
        // updates instant sync, which depends on what stays off the PC.
        _folderNote.Children.Add(WholeFolderUi.NoteBox(folder, DestKind(), WholeFolders.ChangesPc(_direction.Mode),
            (_leaveCaches, on => _leaveCaches = on), (LeavesPrograms, on => { _leavePrograms = on; FollowInstant(); })));
        _folderNote.Visibility = Visibility.Visible;
    }

    /// <summary>Has the instant-sync box follow the direction, the destination and the chosen folder.</summary>
    private void FollowInstant() => _instant.Follow(_direction.Mode, DestKind(), _local.Length == 0 ? [] : WholeFolders.QuietSynced(_local, Excluding));

    /// <summary>
    /// Null for an ordinary folder or before DescribeAsync finishes; otherwise the folder that
    /// needs a decision.
    /// </summary>
    private ChosenFolder _folder;
    /// <summary>
    /// Starts completed, so SettledAsync has nothing to wait for until ChooseLocal starts a
    /// description.
    /// </summary>
    private Task _describing = Task.CompletedTask;
    /// <summary>
    /// A whole drive's label as DescribeAsync found it; empty for any other folder.
    /// </summary>
    private string _driveName = "";
    /// <summary>
    /// Caches are left out by default; ForgetFolder restores this value.
    /// </summary>
    private bool _leaveCaches = true;
    // The programs box's own choice of what the added pair keeps off its PC, null until the user sets it.
    private bool? _leavePrograms;
    // This folder's copies the OTHER pair is set to keep (filled in as the Add settles), kept off this pair's copy.
    private IReadOnlyList<string> _apart = [];
    // Their locations by the pair that keeps them, folded into this pair's rules once the add is confirmed, so neither pair copies the other's copy.
    private IReadOnlyDictionary<string, List<string>> _theirs = new Dictionary<string, List<string>>();

    /// <summary>
    /// Describes the picked folder on a worker thread, then applies the result on the UI thread.
    /// </summary>
    private async Task DescribeAsync(string path, bool cloud)
    {
        (ChosenFolder folder, string driveName) = await Task.Run(() => (ChosenFolder.Of(path), DriveName(path)));
        if (path != _local) return; // moved on while it was looking
        // The folder's kind decides whether the note appears at all.
        _folder = folder.Kind == FolderKind.Usual ? null : folder; // ordinary needs no decision, so the note stays hidden
        _driveName = driveName;
        // Only a folder that isn't a cloud folder is moved to one-way here; ChooseLocal already
        // set a cloud source to "to-nas".
        if (folder.StartsOneWay && !cloud) _direction.Set("to-nas", true);
        // The drive label may change the suggested name, so the placeholder is refreshed.
        _name.PlaceholderText = DefaultName();
        ShowFolderNote();
        FollowInstant();
        UpdateAdd();
    }

    private static string DriveName(string path)
    {
        // Only a cleaned path of three characters with a colon second, such as "E:\", counts as a
        // whole drive.
        string root = PairCheck.Clean(path);
        if (root.Length != 3 || root[1] != ':') return ""; // whole drives only; a deeper folder keeps only its own name
        // Example: "E:\" labelled "Backup" gives "Backup (E:)"; an empty label gives "Drive (E:)".
        try { return (new DriveInfo(root).VolumeLabel is { Length: > 0 } label ? label : "Drive") + " (" + root[..2] + ")"; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return "Drive (" + root[..2] + ")"; }
    }

    /// <summary>Forgets the folder decision (the folder changed) and restores the defaults.</summary>
    private void ForgetFolder()
    {
        // Drops the previous folder's kind, drive label and box choices, so nothing carries over
        // to the new source.
        _folder = null;
        _driveName = "";
        _leaveCaches = true;
        _leavePrograms = null;
        ShowFolderNote();
        FollowInstant();
    }

    /// <summary>The Fill &amp; Spill option for the chosen cloud folder's drive, or nothing when it's not on one.</summary>
    private void ShowSpill()
    {
        // Only a folder that CloudDrives.Service recognises gets the step.
        if (CloudDrives.Service(_local) is not { } cloud)
        {
            if (_limit is { } remembered) { _limitPlan = remembered.Plan; _limitFree = remembered.Free; } // keep what was typed for the next pick
            _limit = null;
            _limitFor = null; // a later pick of this same drive rebuilds the option
            _spill.Children.Clear();
            _spill.Visibility = Visibility.Collapsed;
            return;
        }
        // The box is built again only for a different folder, so redraws for the same folder keep
        // what the user typed.
        if (!string.Equals(_limitFor, _local, StringComparison.OrdinalIgnoreCase))
        {
            // Carries the old box's state into the new one before it is replaced.
            if (_limit is { } prior) { _limitOn = prior.On; _limitPlan = prior.Plan; _limitFree = prior.Free; }
            _limitOn |= _spillFirst; // reached from Fill & Spill, where this is what's being set up
            // The box starts from the remembered values for the service and the folder.
            LimitBox box = new(cloud, _local, _limitOn, _limitPlan, _limitFree);
            // Remembers the last On state, so only the change from off to on sets the direction.
            bool was = box.On;
            box.Changed += () =>
            {
                if (box.On && !was) _direction.Set("to-nas", true); // turning the limit on makes spilling possible: choose the direction that uses it
                was = box.On;
                // The direction control is told whether a spill is now possible.
                _direction.Limited = Limited;
                UpdateAdd();
            };
            _limit = box;
            _limitFor = _local;
            _spill.Children.Clear();
            // Numbered 3, since it follows the source step; the later steps were renumbered by
            // ShowSource.
            _spill.Children.Add(PairParts.Step(3, "Fill & Spill",
                "Optional: keep room in " + cloud + ". The Fill & Spill page then shows how it's doing", box.Root));
            _spill.Visibility = Visibility.Visible;
        }
        // Refreshed even when the box is kept, since the source may have changed.
        _direction.Limited = Limited;
    }

    /// <summary>Picks a listed cloud folder as the pair's source (clicking the chosen one again clears it).</summary>
    private void PickCloud(Folder c)
    {
        // Paths are compared without regard to case, matching how FolderButton marks the picked
        // folder.
        if (string.Equals(_local, c.Path, StringComparison.OrdinalIgnoreCase))
        {
            ClearSource(); // clicking the chosen folder again clears it: selection as a toggle
            return;
        }
        SetError("");
        // The folder list's path is used as the source directly. ChooseLocal's network and
        // PC-folder checks don't run for a listed folder.
        _local = c.Path;
        // Unlike ChooseLocal, no description runs here, so _folder stays null and no whole-folder
        // note shows for a listed cloud folder.
        ForgetFolder();
        _direction.Set("to-nas", true); // the common setup: cloud → NAS, picked with one click
        ShowSource();
        // Counts the online-only files in the background; the notes show a spinner meanwhile.
        CheckCloudAsync();
    }

    private void ChooseLocal()
    {
        // The chooser opens in the user's profile folder.
        string folder = FolderDialog.Pick(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Choose the folder on this PC");
        // Null covers both a cancel and a chooser that failed; only a failure has a reason to
        // show.
        if (folder == null) { ChooserFailed(); return; }
        // Network paths are rejected; the destination, not the source, may be on the NAS.
        if (PathX.IsNetwork(folder)) { SetError("That folder is on the NAS or another computer. Choose a folder on this PC."); return; }
        // The path-ending check runs first, then the PC-folder check against the saved notes vault
        // setting.
        string problem = PairCheck.Ends(folder) ?? WholeFolders.PcProblem(folder, AppState.Current.Settings.Notes.Vault);
        if (problem is { } found) { SetError(found); return; }
        SetError("");
        _local = folder;
        // Clears the previous folder's count, so no stale warning shows.
        _onlineOnly = null;
        ForgetFolder();
        // A cloud folder gets the one-way default. Any other folder turns the limit off, so a
        // later cloud pick doesn't inherit it.
        bool cloud = CloudDrives.Service(folder) != null;
        if (cloud) _direction.Set("to-nas", true);
        else _limitOn = false; // Fill & Spill is for a cloud folder
        ShowSource();
        if (cloud) CheckCloudAsync();
        // Stored so that SettledAsync can wait for it before checking the pair.
        _describing = DescribeAsync(folder, cloud);
    }

    private void ClearSource()
    {
        // A running check is dropped, so its result can't bring back the note.
        _check?.Cancel();
        _local = "";
        _onlineOnly = null;
        _checking = false;
        ForgetFolder();
        SetError("");
        // Back to the starting direction, the same as a fresh sheet.
        _direction.Set("both", false);
        // A later cloud pick starts with the limit off unless _spillFirst turns it on.
        _limitOn = false;
        ShowSource();
    }

    /// <summary>Picks, or creates, the folder the pair backs up into: a share on the NAS, or a drive attached to this PC.</summary>
    private void ChooseDest(string start, string name)
    {
        // A named share or drive gets a title saying that choosing with nothing selected uses it;
        // Change and Browse Other pass an empty name.
        string title = name.Length == 0
            ? "Choose (or create) the destination folder on your NAS or a drive"
            : $"Choose a folder in {name}, or click New Folder to make one. Choose with nothing selected uses {name} itself.";
        string folder = FolderDialog.Pick(start, title);
        if (folder == null) { ChooserFailed(); return; }
        // Only the path-ending check applies to a destination.
        if (PairCheck.Ends(folder) is { } problem) { SetError(problem); return; }
        SetError("");
        _nas = folder;
        // Redraws the card, both lists, the direction's destination kind and the notes that depend
        // on it.
        ShowDest();
    }

    /// <summary>The Change button's start: the folder above the destination, or This PC when that isn't on a connected share.</summary>
    private string ChangeStart()
    {
        // The destination's parent, such as "\\host\share\Backups" for
        // "\\host\share\Backups\Photos"; a root with no parent starts at itself.
        string up = System.IO.Path.GetDirectoryName(_nas.TrimEnd('\\')) ?? _nas;
        // Share status is used only when the agent's snapshot is fresh; otherwise it is null.
        IReadOnlyList<ShareStatus> shares = AppState.Current.Agent is { Fresh: true } snap ? snap.Shares : null;
        // On the NAS but not on any connected share: the chooser can't show it, so open This PC instead.
        return PathX.IsNetwork(up) && !NasFolders.OnConnectedShare(up, shares)
            ? "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}"
            : up;
    }

    /// <summary>Shows why Windows' folder chooser didn't open, when it failed.</summary>
    private void ChooserFailed()
    {
        // A cancelled chooser has no failure reason and so leaves the error as it was.
        if (FolderDialog.Failure is { } reason) SetError("Windows' folder chooser didn't open (" + reason + ").");
    }

    private async Task RefreshAsync()
    {
        if (_refreshing) return; // one pass at a time: overlapping read-and-write passes could lose a newer read
        _refreshing = true;
        try
        {
            (List<Folder> clouds, List<LocalDrive> drives) = await Task.Run(() => (CloudDrives.Folders(), PcDrives.List()));
            // The source list is redrawn only when the folder list changed.
            if (!clouds.SequenceEqual(_clouds))
            {
                // New folders are those whose path wasn't listed before, compared without regard
                // to case, and that no pair holds; there are none on the first read.
                List<Folder> appeared = _cloudsRead ? clouds.Where(c => !_clouds.Any(o => string.Equals(o.Path, c.Path, StringComparison.OrdinalIgnoreCase)) && HeldBy(c) is null).ToList() : [];
                _clouds = clouds;
                // One new free folder appeared while Fill & Spill is being set up with nothing picked: pick it.
                if (appeared.Count == 1 && _local.Length == 0 && _spillFirst) PickCloud(appeared[0]);
                else ShowSource();
            }
            // Set after the first read, even one that found no change.
            _cloudsRead = true;
            // Drives are compared by name, path and external flag only, so changes in free space
            // alone don't redraw the list.
            if (!drives.Select(d => (d.Name, d.Path, d.External)).SequenceEqual(_drives.Select(d => (d.Name, d.Path, d.External))))
            {
                _drives = drives;
                ShowDrives();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } // the reader tries again shortly
        finally { _refreshing = false; }
    }

    private async Task CheckCloudAsync()
    {
        // Only a cloud folder is checked; any other source returns at once.
        if (CloudDrives.Service(_local) == null) return;
        // Any older check is cancelled before this one takes over _check.
        _check?.Cancel();
        // The local copy lets this call see its own cancellation after _check has been replaced.
        CancellationTokenSource cts = _check = new CancellationTokenSource();
        _checking = true;
        _onlineOnly = null;
        ShowNotes();
        // Captured, so a result for another folder can be recognised and dropped.
        string path = _local;
        int? count;
        try
        {
            // The count runs on a worker thread and can stop part way when the token is cancelled.
            count = await Task.Run(() => CloudDrives.OnlineOnly(path, cts.Token), cts.Token);
        }
        catch (OperationCanceledException) { return; } // a newer check (or another folder) took over
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { count = null; } // unreadable folder: say nothing rather than alarm
        // The source changed or a newer check started, so this result is dropped and the newer one
        // will update the note.
        if (path != _local || cts.IsCancellationRequested) return;
        _onlineOnly = count;
        _checking = false;
        ShowNotes();
    }

    private void ShowDest()
    {
        ShowCard();
        // Emptying the key forces the shares list to rebuild, so the chosen share's highlight
        // follows the new destination.
        _sharesSeen = "";
        ShowShares();
        ShowDrives();
        // The direction, instant sync and folder note all use the destination kind, so it is
        // passed on at once.
        _direction.Dest = DestKind();
        FollowInstant();
        ShowFolderNote(); // a whole folder's note is worded for the destination
        UpdateAdd();
    }

    private void ShowCard()
    {
        _card.Children.Clear();
        Grid row = new() { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // With no destination, a dashed placeholder shows a hint suited to whether a NAS exists.
        if (_nas.Length == 0)
        {
            FontIcon icon = Mac.Icon("\uE8F4", 22, Mac.B("MacSecondaryText"));
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(icon);
            StackPanel text = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(Mac.Text("No folder chosen yet", "MacCallout", weight: FontWeights.SemiBold));
            text.Children.Add(Mac.Secondary(NoNas
                ? "Pick a drive below, then choose a folder on it or create one with New Folder."
                : "Pick a share below, then choose a folder in it or create one with New Folder.", "MacCaption"));
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            Grid box = new();
            box.Children.Add(new Rectangle { Stroke = Mac.Edge(0.35), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 5, 4 }, RadiusX = 10, RadiusY = 10 });
            box.Children.Add(new Border { Child = row, Padding = new Thickness(12) });
            _card.Children.Add(box);
            return;
        }
        (string target, string[] path, bool local) = DestWords(_nas);
        FontIcon icon2 = Mac.Icon("\uE8D5", 22, Mac.B("MacAccent"));
        icon2.HorizontalAlignment = HorizontalAlignment.Center;
        icon2.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(icon2);
        // The folder's name and its path, centred together.
        StackPanel details = new() { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        TextBlock name = Mac.Text("", "MacCallout", breakable: true);
        name.Inlines.Add(new Run { Text = target, FontWeight = FontWeights.SemiBold });
        // A drive on this PC gets a smaller, fainter suffix after the name.
        if (local)
            name.Inlines.Add(new Run { Text = "  ·  drive on this PC", FontSize = 11.5, Foreground = Mac.B("MacTertiaryText") });
        // Read aloud without the separator dots that are shown on screen.
        AutomationProperties.SetName(name, target + (local ? ", drive on this PC" : ""));
        details.Children.Add(name);
        // A drive's path starts after a drive picture and a share's after a network drive picture.
        Grid pathRow = new() { ColumnSpacing = 4 };
        pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        FrameworkElement destIcon = local ? Shapes.Drive(11.3, Mac.B("MacSecondaryText")) : Shapes.DriveWifi(11.3, Mac.B("MacSecondaryText"));
        destIcon.VerticalAlignment = VerticalAlignment.Top; // beside its path's first line, which a deeper path's second line wouldn't centre on
        pathRow.Children.Add(destIcon);
        // With no path parts, the raw path is shown on up to two lines; otherwise the parts are
        // joined with arrows.
        FrameworkElement here = path.Length == 0 ? Mac.PathLines(_nas, "MacCaption", Mac.B("MacSecondaryText"), maxLines: 2)
            : Mac.TrailLines(path, "  ›  ", "MacCaption", Mac.B("MacSecondaryText"), 2);
        Grid.SetColumn(here, 1);
        pathRow.Children.Add(here);
        details.Children.Add(pathRow);
        Grid.SetColumn(details, 1);
        row.Children.Add(details);
        // The Change and Clear columns are added only in this branch, since the placeholder has no
        // buttons.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Change starts at the parent folder, or at the start ChangeStart chooses when the parent
        // isn't reachable.
        Button change = Mac.Button("Change", () => ChooseDest(ChangeStart(), ""));
        Grid.SetColumn(change, 2);
        row.Children.Add(change);
        // Clearing the destination goes through ShowDest, so every part that depends on it is
        // redrawn.
        Button reset = ClearButton("Clear the destination", () =>
        {
            _nas = "";
            ShowDest();
        });
        Grid.SetColumn(reset, 3);
        row.Children.Add(reset);
        Windows.UI.Color accent = Mac.C("MacAccent");
        _card.Children.Add(new Border
        {
            Child = row,
            Padding = Mac.EdgePadding(12),
            CornerRadius = new CornerRadius(10),
            Background = Mac.Tint(accent, 0.08),
            BorderBrush = Mac.Tint(accent, 0.3),
            BorderThickness = new Thickness(1)
        });
    }

    /// <summary>
    /// What the destination card shows for the chosen destination: its name, the path to it, and whether it is on this PC.
    /// </summary>
    private static (string Target, string[] Path, bool Local) DestWords(string nas)
    {
        // Falls back to the whole path when the folder name is empty, as it can be for a bare
        // root.
        string name = Pair.FolderName(nas);
        // A known share or drive: its label, then the rest of the path to the chosen folder.
        if (StorageCard.Locate(AppState.Current, nas) is { } found)
        {
            // The share's or drive's label, followed by the rest of the path parts that Locate
            // returned.
            string[] all = [StorageJob.LabelOf(found.Item2), .. found.Item3];
            // Any path that isn't on the network counts as a drive on this PC.
            return (name.Length > 0 ? name : nas, all, !PathX.IsNetwork(nas));
        }
        // A NAS share that isn't known to this PC yet: the share is the part after \\host\.
        return (name.Length > 0 ? name : nas,
                nas.StartsWith(@"\\", StringComparison.Ordinal) ? nas.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray() : nas.Split('\\', StringSplitOptions.RemoveEmptyEntries),
                !PathX.IsNetwork(nas));
    }

    /// <summary>The mounted NAS shares to choose the destination on.</summary>
    private void ShowShares()
    {
        // Every mounted share of every known host, in host order.
        List<StorageCard.Mounted> mounts = StorageCard.Hosts(_settings).SelectMany(h => StorageCard.MountedOn(AppState.Current, h)).ToList();
        // Example: one share mapped to Z: with destination "Z:\Photos" gives a key like
        // "\\host\share>Z:\|Z:\Photos"; a mount change or a new pick changes the key.
        string key = string.Join("|", mounts.Select(m => m.Unc + ">" + m.Look.Drive)) + "|" + _nas; // what's listed now, and which one is chosen
        if (key == _sharesSeen) return;
        _sharesSeen = key;
        _shares.Children.Clear();
        // With no NAS the shares list comes second, so it gets a small gap above it.
        Grid head = new() { Margin = new Thickness(0, NoNas ? 4 : 0, 0, 0) };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock heading = Mac.Text("NAS SHARES", "MacCaption", Mac.B("MacSecondaryText"), weight: FontWeights.SemiBold);
        heading.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(heading);
        // Starts the chooser at the same start ChangeStart uses for an unreachable folder.
        Button any = Small("Browse Other", () => ChooseDest("::{20D04FE0-3AEA-1069-A2D8-08002B30309D}", ""), "Choose any folder, on a share that isn't listed");
        AutomationProperties.SetAutomationId(any, "PairBrowseOther");
        Grid.SetColumn(any, 1);
        head.Children.Add(any);
        _shares.Children.Add(head);
        // No mounts: the hint depends on whether a NAS is configured at all.
        if (mounts.Count == 0)
        {
            _shares.Children.Add(Mac.Secondary(NoNas
                ? "No NAS yet. Add one on the NAS Mount page any time, and its shares are listed here."
                : "No NAS shares are mounted right now. Mount one on the NAS Mount page, or use Browse Other.", "MacCaption"));
            return;
        }
        StackPanel rows = new();
        foreach (StorageCard.Mounted m in mounts)
        {
            // A separator goes between rows, inset 40 so it starts past the icon column.
            if (rows.Children.Count > 0) rows.Children.Add(Line(40));
            // The mapped letter without its backslash, such as "Z:" from "Z:\"; empty when the
            // share has no letter.
            string letter = m.Look.Drive?.Length > 0 ? m.Look.Drive.TrimEnd('\\') : "";
            // A share counts as chosen when the destination is inside it by UNC path or by its
            // mapped letter.
            bool chosen = Within(_nas, m.Unc) || (letter.Length > 0 && Within(_nas, letter));
            // Copied into locals so the click handler captures this share's values.
            string unc = m.Unc;
            string label = m.Label;
            rows.Children.Add(DestRow(Shapes.DriveWifi(16.9, Mac.B("MacSecondaryText")), m.Label, m.Unc,
                letter.Length > 0 ? " (" + letter + ")" : "", (m.Look.Total, m.Look.Free), chosen, () => ChooseDest(unc, label)));
        }
        _shares.Children.Add(Box(rows));
    }

    /// <summary>The PC's own drives to back up onto, listed even with no NAS.</summary>
    private void ShowDrives()
    {
        // Always rebuilt, since it is cheap and RefreshAsync calls it only when drives change.
        _drivesList.Children.Clear();
        TextBlock heading = Mac.Text("DRIVES ON THIS PC", "MacCaption", Mac.B("MacSecondaryText"), weight: FontWeights.SemiBold);
        heading.Margin = new Thickness(0, NoNas ? 0 : 4, 0, 0);
        _drivesList.Children.Add(heading);
        // No other drives found: a hint explains how they appear.
        if (_drives.Count == 0)
        {
            _drivesList.Children.Add(Mac.Secondary("No other drives connected. Plug in a USB or Thunderbolt drive and it appears here.", "MacCaption"));
            return;
        }
        StackPanel rows = new();
        foreach (LocalDrive d in _drives)
        {
            if (rows.Children.Count > 0) rows.Children.Add(Line(40));
            // The copy keeps each click handler bound to its own drive.
            LocalDrive drive = d;
            FrameworkElement icon = d.External ? Shapes.Drive(16.9, Mac.B("MacSecondaryText")) : Shapes.InternalDrive(16.9, Mac.B("MacSecondaryText"));
            // A drive is marked chosen when the destination is inside its root, with the trailing
            // backslash removed.
            rows.Children.Add(DestRow(icon, d.Name, d.Path.TrimEnd('\\'), "", (d.Total, d.Free), Within(_nas, d.Path.TrimEnd('\\')),
                () => ChooseDest(drive.Path, drive.Name), (d.External ? "External drive" : "Internal drive") + " · "));
        }
        _drivesList.Children.Add(Box(rows));
        _drivesList.Children.Add(Mac.Secondary("If the drive is unplugged, its pairs pause and pick up again when it's back.", "MacCaption"));
    }

    /// <summary>
    /// Example: "E:\Backup" is within root "E:\", because "E:" plus a backslash is a prefix.
    /// "E:\Backups2" is not within "E:\Backup", since the root needs its separator. An empty path
    /// is never within.
    /// </summary>
    private static bool Within(string path, string root) =>
        path.Length > 0 && (string.Equals(path.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                            || path.StartsWith(root.TrimEnd('\\') + @"\", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds one clickable row of a destination list: an icon, the name and path, the free space
    /// with a meter, and a call to action.
    /// </summary>
    private static Button DestRow(FrameworkElement icon, string title, string path, string after, (long Total, long Free) space, bool selected, Action pick, string kind = "")
    {
        Grid row = new() { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        // A chosen row shows an accent check in place of its drive picture.
        FrameworkElement shape = selected ? Mac.Icon("\uEC61", 17, Mac.B("MacAccent")) : icon;
        shape.HorizontalAlignment = HorizontalAlignment.Center;
        shape.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(shape);
        // The name and the path, centred together in the row.
        StackPanel text = new() { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Mac.PathLines(title, "MacCallout", weight: FontWeights.Medium));
        text.Children.Add(Mac.PathLines(path, "MacCaption", Mac.B("MacSecondaryText"), kind, after));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        // The free space, and a meter of how full it is.
        if (space.Total > 0)
        {
            // The used fraction. Example: 50 free of 1000 gives 0.95, above 0.9, so the free text
            // turns to the alert colour.
            double fill = 1 - (double)space.Free / space.Total;
            StackPanel cells = new() { Spacing = 3, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            TextBlock totalText = Mac.Text(Words.Size(space.Free) + " free", "MacCaption",
                fill > 0.9 ? Mac.ForText(Tone.Warn) : Mac.B("MacSecondaryText"));
            totalText.HorizontalAlignment = HorizontalAlignment.Right;
            Typography.SetNumeralAlignment(totalText, FontNumeralAlignment.Tabular);
            cells.Children.Add(totalText);
            MacBar meter = Mac.Meter(fill, 70);
            meter.Margin = new Thickness(0, 5.5, 0, 5.5);
            cells.Children.Add(meter);
            Grid.SetColumn(cells, 2);
            row.Children.Add(cells);
        }
        StackPanel cta = new() { Orientation = Orientation.Horizontal, Spacing = 3, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        // Chosen rows read Change, and the others read Choose Folder.
        cta.Children.Add(Mac.Text(selected ? "Change" : "Choose Folder", "MacCaption", Mac.B("MacAccent"), weight: FontWeights.Medium));
        FontIcon chevron = Mac.Icon("\uE76C", 8, Mac.B("MacAccent"));
        chevron.FontWeight = FontWeights.SemiBold;
        chevron.VerticalAlignment = VerticalAlignment.Center;
        cta.Children.Add(chevron);
        Grid.SetColumn(cta, 3);
        row.Children.Add(cta);
        // A chosen row gets a light accent tint; the others stay transparent.
        Button button = new() { Style = Ui.StyleOf("MacRow"), Content = row, Padding = new Thickness(10, 8, 10, 8), CornerRadius = new CornerRadius(0), Background = selected ? Mac.Tint(Mac.C("MacAccent"), 0.07) : new SolidColorBrush(Colors.Transparent) };
        ToolTipService.SetToolTip(button, "Choose a folder here, or create one with New Folder");
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => pick();
        return button;
    }

    /// <summary>Puts the step's number in its badge, which follows whether the Fill &amp; Spill step is there.</summary>
    private static void Renumber(StackPanel step, int n)
    {
        // Depends on the step's layout: a Grid header whose first child is a Border holding the
        // badge text. Any other shape is left unchanged.
        if (step.Children[0] is Grid header && header.Children[0] is Border { Child: TextBlock badge })
            badge.Text = n.ToString(System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>Re-words a step's subtitle for the option that now applies (the destination, under a limit or not).</summary>
    private static void Resubtitle(StackPanel step, string text)
    {
        // Depends on the same layout, with the subtitle as the second text in the header's labels,
        // and writes only when the text differs.
        if (step.Children[0] is Grid header && header.Children.Count > 1
            && header.Children[1] is StackPanel labels && labels.Children.Count > 1
            && labels.Children[1] is TextBlock subtitle && subtitle.Text != text)
            subtitle.Text = text;
    }

    /// <summary>
    /// A one-pixel rule; the inset shifts its start to the right.
    /// </summary>
    private static Border Line(double inset = 0)
    {
        return new Border { Height = 1, Background = Mac.B("MacStroke"), Margin = new Thickness(inset, 0, 0, 0) };
    }

    /// <summary>
    /// Card-coloured rounded box with a faint border, used around both destination lists.
    /// </summary>
    private static Border Box(UIElement rows)
    {
        return new Border
        {
            Child = rows,
            Background = Mac.B("MacCard"),
            CornerRadius = new CornerRadius(10),
            BorderBrush = Mac.Wash(0.08),
            BorderThickness = new Thickness(1)
        };
    }

    /// <summary>
    /// A compact caption-sized button used for Check Again and Browse Other; the tooltip is
    /// optional.
    /// </summary>
    private static Button Small(string text, Action click, string tip = null)
    {
        Button button = new()
        {
            Style = Ui.StyleOf("MacButton"),
            Content = Mac.Text(text, "MacCaption", Mac.B("MacButtonText")),
            MinHeight = 19,
            Padding = new Thickness(9, 1, 9, 2),
            CornerRadius = new CornerRadius(5),
            VerticalAlignment = VerticalAlignment.Center
        };
        // No tooltip is attached when none is given.
        if (tip != null) ToolTipService.SetToolTip(button, tip);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// A small filled circle with a cross; the tooltip doubles as its accessible name.
    /// </summary>
    private static Button ClearButton(string tip, Action click)
    {
        Grid dot = new() { Width = 15, Height = 15 };
        dot.Children.Add(new Ellipse { Fill = Mac.B("MacSecondaryText") });
        FontIcon cross = Mac.Icon("\uE711", 7, Mac.B("MacCard"));
        cross.FontWeight = FontWeights.Bold;
        cross.HorizontalAlignment = HorizontalAlignment.Center;
        cross.VerticalAlignment = VerticalAlignment.Center;
        dot.Children.Add(cross);
        Button button = new() { Style = Ui.StyleOf("MacBareButton"), Content = dot, VerticalAlignment = VerticalAlignment.Center };
        ToolTipService.SetToolTip(button, tip);
        AutomationProperties.SetName(button, tip);
        button.Click += (_, _) => click();
        return button;
    }

    // The cloud products' colours, the tints their provider icons use inside this sheet.
    internal static Windows.UI.Color CloudTint(string service) =>
        service switch
        {
            "Google Drive" => Mac.C("MacGreen"),
            "OneDrive" => Mac.C("MacBlue"),
            "iCloud Drive" => Mac.C("MacCyan"),
            "Box" => Mac.C("MacTeal"),
            _ => Mac.C("MacIndigo")
        };

    /// <summary>A provider's mark tinted in its colour, swapped for the installed app's own icon once that is read.</summary>
    private static Grid CloudIcon(string service, double size)
    {
        // The drawn mark shows at once, and ShowOwnIconAsync swaps it for the app's icon if one
        // loads.
        Windows.UI.Color tint = CloudTint(service);
        Grid host = new() { Width = size, Height = size };
        host.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(size * 0.24),
            Background = Mac.Tint(tint, 0.16),
            Child = Shapes.Cloud(size * 0.59, new SolidColorBrush(tint))
        });
        // Not awaited: the grid is returned right away, and the icon replaces the mark when the
        // load finishes.
        ShowOwnIconAsync(); // the product's own icon when it's installed, while this one shows meanwhile
        return host;

        // Every icon for a service shares one cached load task, so each service's icon is read
        // once per process.
        async Task ShowOwnIconAsync()
        {
            if (!Icons.TryGetValue(service, out Task<ImageSource> loading))
                Icons[service] = loading = LoadIconAsync(service);
            // A null result keeps the drawn mark.
            if (await loading is { } own)
            {
                host.Children.Clear();
                host.Children.Add(new Image { Source = own, Width = size, Height = size });
            }
        }
    }

    /// <summary>
    /// Keyed by service name and shared across sheets; a load that returned null stays cached as
    /// null.
    /// </summary>
    private static readonly Dictionary<string, Task<ImageSource>> Icons = [];

    /// <summary>
    /// Loads a provider's icon from its installed app, or nothing when there is none: iCloud's from its package,
    /// Google Drive's from its newest GoogleDriveFS.exe, any other from the app's file.
    /// </summary>
    private static async Task<ImageSource> LoadIconAsync(string service)
    {
        try
        {
            ServiceInfo svc = CloudDrives.Services.First(s => s.Name == service);
            // No installed app means no icon, so the caller keeps its drawn mark.
            if (CloudDrives.InstalledApp(svc) is not { } app) return null;
            // This service's icon is the logo of the named package for the current user, or
            // nothing when the package isn't found.
            if (service == "iCloud Drive")
                return new PackageManager().FindPackagesForUser("", "AppleInc.iCloud_nzyj5cx40ttqa").FirstOrDefault()?.Logo is { } shipped
                    ? new BitmapImage(shipped)
                    : null;
            // For this service the launcher's versioned executable is found on a worker thread;
            // for every other service the app's own file is used.
            string file = service == "Google Drive" ? await Task.Run(() => GoogleDriveApp(app)) : app;
            if (file == null) return null;
            using StorageItemThumbnail thumb = await (await StorageFile.GetFileFromPathAsync(file)).GetThumbnailAsync(ThumbnailMode.SingleItem, 64, ThumbnailOptions.ResizeThumbnail);
            // The image is filled from a 64-pixel thumbnail of the file.
            BitmapImage image = new();
            await image.SetSourceAsync(thumb);
            return image;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Runtime.InteropServices.COMException)
        {
            // Failures are logged and return null, so the drawn mark stays.
            Log.Write("app", service + "'s icon couldn't be read: " + ex.Message);
            return null;
        }
    }

    /// <summary>The Google Drive app's own file (GoogleDriveFS.exe), the newest version under the launcher's folder.</summary>
    private static string GoogleDriveApp(string launcher)
    {
        try
        {
            // The search starts from the launcher's folder; a launcher with no folder gives null.
            string folder = System.IO.Path.GetDirectoryName(launcher);
            // The match chosen is the last full path in case-insensitive string order, searching
            // at most two levels down and skipping folders that can't be read.
            return folder == null ? null
                : Directory.EnumerateFiles(folder, "GoogleDriveFS.exe", new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    MaxRecursionDepth = 2, // the version folders sit directly under the launcher's folder
                    IgnoreInaccessible = true
                }).OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; } // not installed properly: the icon just isn't there
    }
}
