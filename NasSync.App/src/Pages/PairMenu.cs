/*
 * Builds the right-click menus for one folder pair or a selection of pairs, and runs the dialogs
 * and settings changes their items start. Each menu reads AppState.Current's settings, tier and
 * running state once, when it is built, to set labels, check marks and enabled states; the click
 * handlers start async work and discard the task. Every settings change to a pair goes through
 * ChangeAsync or ChangeAllAsync, which write settings, log, then call the caller's changed
 * callback so the page behind can refresh. Requests to sync, stop or end a pair go out through
 * AppState.SendAsync as a message name plus a pair id, one pair per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using NasSync.App.Components;
using NasSync.Core;
using NasSync.Core.Agent;
using NasSync.Core.Licensing;
using NasSync.Core.Nas;
using NasSync.Core.Protect;
using NasSync.Core.Status;
using NasSync.Core.Sync;

namespace NasSync.App.Pages;

/// <summary>A pair's right-click menu and its dialogs.</summary>
internal static class PairMenu
{
	/// <summary>
	/// Tooltip for the single-pair Pause item. It is internal rather than private, so the same
	/// wording can be used elsewhere in the assembly.
	/// </summary>
	internal const string PauseTip = "Stop syncing this pair; a sync of it that's on ends. Nothing is deleted; Resume picks up where it left off.";

	/// <summary>What the menus say aloud after a change.</summary>
	public static event Action<string>? Said;

	/// <summary>"the NAS" or "the cloud" — what a pair's folder on the other side is called.</summary>
	public static string DestKind(Pair p, AppSettings s) => PairSummaries.DestKind(p, s);

	/// <summary>A sync direction spoken as a full sentence, for the Direction fact and the confirm.</summary>
	public static string Direction(Pair p, AppSettings s)
	{
		var dest = DestKind(p, s);
		// Fixed mode strings are matched first, so the move case only sees modes that are none of
		// them. An unknown mode falls back to the raw mode string. A move mode whose MoveDays is 0
		// gives just "Move: PC → " plus the destination, with no age clause; a positive value adds
		// the age text.
		var word = p.Mode switch
		{
			"both" => "Two-way: changes on either side are copied to the other",
			"to-nas" => $"One-way: PC → {dest}, mirrored (deletions are copied too)",
			"to-nas-keep" => $"One-way: PC → {dest}, never deleting on the {dest}",
			"to-pc" => $"One-way: {dest} → PC, mirrored (deletions are copied too)",
			"to-pc-keep" => $"One-way: {dest} → PC, never deleting on this PC",
			// A move that keeps a few days on the PC says how long.
			var move when PairModes.IsMoveMode(move) =>
				$"Move: PC → {dest}" + (PairModes.MoveDays(move) > 0 ? $", files older than {PairModes.MoveAgeText(PairModes.MoveDays(p.Mode))}" : ""),
			_ => p.Mode,
		};
		return word;
	}

	/// <summary>A pair's right-click menu. <paramref name="changed"/> runs after anything here changes it, so
	/// the page behind showing it can update.</summary>
	public static MenuFlyout For(Pair p, Action changed)
	{
		// Labels, checks and enabled states below come from these values as they are now. The menu
		// does not rebuild itself if settings change while it is open.
		var s = AppState.Current.Settings;
		var dest = DestKind(p, s);
		var menu = Mac.Menu();
		var st = Resolving.Facts(p);
		var acts = Resolving.Acts(p);
		// A pair counts as running only when the status is Fresh, lists the pair among
		// RunningPairs, and the pair is not already being stopped. This gates Stop Sync, so a
		// stale status or a stop already under way leaves that item disabled.
		var running = AppState.Current.Agent is { Fresh: true } ag && ag.RunningPairs.Contains(p.Id) && !ag.Stopping.Contains(p.Id);

		var basic = AppState.Current.Basic;
		// What Basic doesn't have is marked Pro, says so and asks for Pro instead, unless it's on already.
		string Lock(string title) => basic ? title + "  (Pro)" : title;
		// Lock marks the title in Basic even when the feature is on. Says keeps the plain tooltip
		// for Pro, or for a feature already on, and adds the Pro notice otherwise. Licensed
		// returns either the real action or one that only shows the Pro prompt. Passing on as true
		// lets a Basic user open or turn off a feature that is already on.
		string Says(bool on, string tip) => !basic || on ? tip : "Needs NAS Sync Pro. " + tip;
		Action Licensed(string feature, bool on, Action act) => !basic || on ? act : () => { _ = LicenseUi.NeedsProAsync(feature); };

		if (basic)
		{
			bool free = p.Id == AppState.Current.FreePair;
			// Clicking the pair that is already free does nothing. Any other pair goes through
			// SetFreePairAsync, which may refuse it.
			menu.Items.Add(Mac.Check("Use as My Free Pair", free, () => { if (!free) _ = SetFreePairAsync(p, changed); },
				"NAS Sync Basic syncs one pair. Choose this one; the others wait, with their settings kept, until Pro is back."));
			menu.Items.Add(new MenuFlyoutSeparator());
		}

		// Records where the attention items start, so a separator is added after them only if at
		// least one was added.
		var first = menu.Items.Count;
		// Adds one item per action Resolving offers, titled from the pair's facts. Only Sync can
		// be disabled, when Resolving.CanSync says no.
		foreach (var act in acts)
			menu.Items.Add(Mac.Item(PairReasons.MenuTitle(act, st), () => _ = Resolving.ActAsync(p, act, changed),
				act != PairAct.Again || Resolving.CanSync(p.Id), PairReasons.Tip(act)));
		if (acts.Count == 0)
		{
			// "Show in Needs Attention Again" and "Resolve" belong with what needs attention; a pair
			// that's fine with nothing ignored gets neither.
			int keptOut = AppState.Current.Files.IgnoredLeft(p.Id);
			// With no actions left, a pair may still have been cleared or have ignored items. Show
			// in Needs Attention Again is offered only when the pair is both cleared and enabled.
			if (st.Cleared && p.Enabled)
				menu.Items.Add(Mac.Item("Show in Needs Attention Again", () => _ = UnclearAsync(p, changed), true,
					"It was cleared: count it as needing attention again."));
			// Ignored Items and Resolve open the same sheet. When there are ignored items, Ignored
			// Items takes the slot; otherwise only a cleared pair gets Resolve. A pair that is
			// neither gets no item here.
			if (keptOut > 0)
				menu.Items.Add(Mac.Item($"Ignored Items ({keptOut:N0})", () => _ = ResolveSheet.ShowAsync(p.Id, changed), true,
					"See what you chose to ignore, and stop ignoring it."));
			else if (st.Cleared)
				menu.Items.Add(Mac.Item("Resolve", () => _ = ResolveSheet.ShowAsync(p.Id, changed), true, PairReasons.Tip(PairAct.Resolve)));
		}
		if (menu.Items.Count > first) menu.Items.Add(new MenuFlyoutSeparator());

		// ---- Configure, and Rename with it: what this one pair syncs. ----
		menu.Items.Add(Mac.Item("Configure", () => _ = ConfigureAsync(p, changed), true, "Every setting for this pair on one page: its name, direction, exclusions, schedule, priority and more."));
		menu.Items.Add(Mac.Item("Rename", () => _ = RenameAsync(p, changed), true, "Give this pair a name that says what it syncs, like Client Projects or Photo Archive. The folders keep their names."));

		// Version History passes on as false, so in Basic it always shows the Pro prompt instead
		// of the dialog.
		menu.Items.Add(new MenuFlyoutSeparator());
		// ---- Its own things: changes, exclusions and its log. ----
		menu.Items.Add(Mac.Item(Lock("Version History"), Licensed("Version History", false, () => _ = VersionHistoryDialog.ShowAsync(p)), true,
			Says(false, $"Earlier versions of files this pair overwrote or deleted, kept for {s.Safety.VersionsDays} days. Compare or restore them.")));
		// Exclusions and View Log are added only when the same action isn't already among the
		// attention items above, so neither appears twice. Each uses that action's tooltip.
		if (!acts.Contains(PairAct.Exclusions))
			menu.Items.Add(Mac.Item("Exclusions", () => _ = ExcludeSheet.ShowAsync(p, changed), true, PairReasons.Tip(PairAct.Exclusions)));
		if (!acts.Contains(PairAct.Log))
			menu.Items.Add(Mac.Item("View Log", () => ViewLog(p), true, PairReasons.Tip(PairAct.Log)));

		// ---- This pair only: Fill & Spill, if it can be used. ----
		var moving = PairModes.IsMoveMode(p.Mode);
		// Fill & Spill is offered only when CloudDrives finds a service for the PC folder, and
		// never for a move-mode pair. A non-empty Limit means Fill & Spill is on, which keeps the
		// item usable in Basic.
		if (CloudDrives.Service(p.Local) != null && !moving)
		{
			bool on = p.Limit.Length > 0;
			menu.Items.Add(Mac.Item(Lock("Fill & Spill"), Licensed("Fill & Spill", on, () => _ = FillSpillUi.ConfigureAsync(p, changed)), true,
				Says(on, $"Keep room in the cloud drive: its oldest files move to the {dest} when it gets too full.")));
		}
		menu.Items.Add(new MenuFlyoutSeparator());
		// ---- This pair only: folders. ----
		menu.Items.Add(Mac.Item("Open PC Folder", () => AppState.OpenFolder(p.Local), true, "Show the folder on this PC in File Explorer."));
		// A pair without the other folder yet can't open it.
		menu.Items.Add(Mac.Item($"Open Destination Folder", () => AppState.OpenFolder(p.Nas), p.Nas.Length > 0,
			$"Show the folder on the {dest} in File Explorer."));
		menu.Items.Add(new MenuFlyoutSeparator());

		// ---- Direction and deletions. A move is its own way of syncing, not a setting, so it's off
		// unless that's what the pair is; the "Never Delete" choices are not offered while it is. ----
		var keep = PairModes.KeepsDestination(p.Mode) && !moving;
		// keep carries a pair's Never Delete choice across a flip of the one-way direction. For
		// example, a to-nas-keep pair that picks the reverse direction becomes to-pc-keep. keep is
		// false for move modes, so a moving pair switched to either one-way direction gets the
		// mirroring mode.
		menu.Items.Add(Mac.Check("Two-Way Sync", p.Mode == "both", () => _ = SetDirectionAsync(p, "both", changed),
			"Changes on either side are copied to the other, including deletions. If a file changed on both, the newer wins and the older is kept as a conflict copy."));
		// The check leaves out move modes, so a moving pair shows only Move as checked.
		menu.Items.Add(Mac.Check($"One-Way: PC → {dest}", PairModes.ToNasSide(p.Mode) && !moving,
			() => _ = SetDirectionAsync(p, keep ? "to-nas-keep" : "to-nas", changed), $"The {dest} folder follows the PC folder. Changes made on the {dest} are overwritten."));
		menu.Items.Add(Mac.Check($"One-Way: {dest} → PC", PairModes.ToPcSide(p.Mode),
			() => _ = SetDirectionAsync(p, keep ? "to-pc-keep" : "to-pc", changed), $"The PC folder follows the {dest} folder. Changes made on this PC are overwritten."));

		// Clicking Move on a pair that already moves passes its own mode, and SetDirectionAsync
		// returns at once because nothing changed. Otherwise to-nas-move is requested. While Limit
		// is non-empty (Fill & Spill is on), the item is disabled and its tooltip says why.
		var moveItem = Mac.Check(Lock($"Move: PC → {dest}"), moving,
			Licensed("Move", moving, () => _ = SetDirectionAsync(p, moving ? p.Mode : "to-nas-move", changed)),
			// Clear that the PC gets smaller rather than just that it's a mode, and that it's off while
			// Fill & Spill is on, since SetDirectionAsync refuses one of the two anyway.
			p.Limit.Length == 0
				? Says(moving, $"Files are copied to the {dest}, checked byte for byte, then removed from this PC. Nothing is deleted on the {dest}. Set how old files must be in Configure.")
				: "Not with Fill & Spill on. Turn Fill & Spill off first.");
		moveItem.IsEnabled = p.Limit.Length == 0;
		menu.Items.Add(moveItem);
		// The title and tooltip name the side that would keep deleted files: the PC for modes that
		// go to the PC, the destination otherwise.
		string nevName = $"Never Delete on the {(PairModes.ToPcSide(p.Mode) ? "PC" : dest)}";
		// Toggling swaps the mode for its counterpart through Mirror or Keep. The item is disabled
		// for two-way and move pairs, which have no counterpart.
		var never = Mac.Check(Lock(nevName), keep, Licensed("Never Delete", keep, () =>
				_ = SetDirectionAsync(p, keep ? Mirror(p.Mode) : Keep(p.Mode), changed)),
			Says(keep, PairModes.ToPcSide(p.Mode)
				? $"Files deleted on the {dest} stay on this PC, so it keeps everything that was ever there. Only for one-way pairs."
				: $"Files deleted on this PC stay on the {dest}, so it keeps everything that was ever there. Only for one-way pairs."));
		never.IsEnabled = p.Mode != "both" && !moving;
		menu.Items.Add(never);

		// ---- Schedule, and whether changed files also start a sync. ----
		menu.Items.Add(ScheduleItems(p, s, changed));
		// File Change Sync belongs to the pair, so each pair can choose its own. Pairs that don't see
		// changes stay off.
		bool on2 = p.SeesChanges && s.FileSync.InstantSync;
		// The check shows on only when the global File Change Sync setting is on and the pair sees
		// changes. The click flips the pair's own InstantSync. When either condition is false the
		// item is disabled, so the pair's stored choice stays as it is.
		var instant = Mac.Check("File Change Sync", on2 && p.InstantSync,
			() => _ = SetInstantAsync([p], !p.InstantSync, changed),
			InstantWords.Tip(p.InstantSync, p.Mode, dest, s.FileSync.InstantSync, WholeFolders.QuietSynced(p.Local, p.Excludes)));
		instant.IsEnabled = on2;
		menu.Items.Add(instant);
		// Paused pairs keep their setting, so this can be chosen before the pair is resumed.
		var low = p.Priority == "low";
		// The toggle flips low and normal from the value held in settings at write time, not from
		// the low value read when the menu was built.
		menu.Items.Add(Mac.Check(Lock("Low Priority"), low, Licensed("Low Priority", low, () => _ = ChangeAsync(p, q => q.Priority = q.Priority == "low" ? "normal" : "low",
				low ? "syncs at normal priority" : "syncs at low priority", changed)),
			Says(low, "Sync in the background, so this PC stays responsive while big folders copy. Syncs may take a little longer.")));
		menu.Items.Add(Mac.Check("File Protection", p.Protect,
			() => _ = SetProtectAsync([p], !p.Protect, changed),
			"Check this pair's new and changed files against hashes reported as malware, and pause it if files look encrypted by ransomware. Set what File Protection does on its page."));

		// Keeping a vault's text encrypted too — only for a pair whose PC folder is one.
		var vaultHost = EncryptionUi.PairHost(p);
		// The vault items come from EncryptionUi and get their own separator. They appear only
		// when PairHost finds a vault for this pair.
		if (vaultHost != null)
		{
			menu.Items.Add(new MenuFlyoutSeparator());
			foreach (var item in EncryptionUi.MenuItems(s.Nas, vaultHost, forPair: true, reconnect: false))
				menu.Items.Add(item);
		}

		menu.Items.Add(new MenuFlyoutSeparator());
		// Stop Sync is enabled only if running was true when the menu was built.
		menu.Items.Add(Mac.Item("Stop Sync", () => _ = StopAsync(p, changed), running,
			"End this pair's sync that's running now (or waiting its turn) within seconds. The other pairs keep syncing. Files already copied stay, and its next sync picks up the rest."));
		// Pause and Resume share one item. Both the label and the Enabled value to write come from
		// the pair's current Enabled.
		menu.Items.Add(Mac.Item(p.Enabled ? "Pause This Pair" : "Resume This Pair",
			() => _ = PauseAsync([p], !p.Enabled, changed), true, p.Enabled ? PauseTip : "Start syncing this pair again."));
		menu.Items.Add(Mac.Item("Remove Pair", () => _ = RemoveAsync([p], changed), true,
			"Stop syncing these folders. Nothing is deleted from either folder."));
		return menu;
	}

	/// <summary>The menu shown when several pairs are selected. It acts on all of them at once, does
	/// nothing to the ones it can't, and names how many it will change before doing it.</summary>
	public static MenuFlyout Bulk(IReadOnlyList<Pair> ps, Action changed)
	{
		int n = ps.Count;
		var menu = Mac.Menu();

		// ---- Every pair that wants attention, answered at once. ----
		var need = ps.Select(p => (p, acts: Resolving.Acts(p))).ToList();
		// By lists the selected pairs whose Resolving actions include act, keeping selection
		// order.
		List<Pair> By(PairAct act) => [.. need.Where(x => x.acts.Contains(act)).Select(x => x.p)];
		// Builds singular or plural wording. A count of 1 gives "1 Pair That Needs Attention"; 3
		// gives "3 Pairs That Need Attention".
		string Pairs(int count) => $"{count} Pair{(count == 1 ? " That Needs" : "s That Need")} Attention";
		string In(int count) => $"{count} Pair{(count == 1 ? "" : "s")}";

		// Sync what's stuck is offered ahead of Sync Now because it's the usual way out.
		var again = By(PairAct.Again).Where(p => !Resolving.Syncs(p.Id)).ToList();
		// again holds pairs that offer Sync but for which Resolving.Syncs is false. The item is
		// enabled when at least one of them passes CanSync, and SyncAsync leaves out any that are
		// paused.
		if (again.Count > 0)
			menu.Items.Add(Mac.Item($"Try {Pairs(again.Count)} Again",
				() => _ = SyncAsync(again, changed), again.Any(p => Resolving.CanSync(p.Id)), PairReasons.Tip(PairAct.Again)));

		var exclude = By(PairAct.Exclude);
		var ignore = By(PairAct.Ignore);
		var clear = By(PairAct.Clear);
		// Each bulk answer goes through DoneAsync, so changed runs once, after the whole batch
		// finishes. Ignore and Clear also announce what Resolving returns.
		if (exclude.Count > 0)
			menu.Items.Add(Mac.Item($"Exclude What Needs Attention in {In(exclude.Count)}",
				() => _ = DoneAsync(() => Resolving.ExcludeNeedingAsync(exclude), changed), true, PairReasons.Tip(PairAct.Exclude)));
		if (ignore.Count > 0)
			menu.Items.Add(Mac.Item($"Ignore What Needs Attention in {In(ignore.Count)}",
				() => _ = DoneAsync(async () => FileSyncPage.Tell(await Resolving.IgnoreAsync(ignore)), changed), true, PairReasons.Tip(PairAct.Ignore)));
		if (clear.Count > 0)
			menu.Items.Add(Mac.Item($"Clear {Pairs(clear.Count)}",
				() => _ = DoneAsync(async () => FileSyncPage.Tell(await Resolving.ClearAsync([.. clear.Select(p => p.Id)])), changed), true, PairReasons.Tip(PairAct.Clear)));
		// A separator is added only if at least one attention item was added above it.
		if (menu.Items.Count > 0) menu.Items.Add(new MenuFlyoutSeparator());

		// ---- Sync now, pause and resume. ----
		menu.Items.Add(Mac.Item(BulkWords.Sync(ps), () => _ = SyncAsync(ps.Where(p => p.Enabled).ToList(), changed),
			AppState.Current.Settings.FileSync.Enabled && ps.Any(p => p.Enabled), "Sync these pairs now, outside their days and hours too. They run up to your concurrent pairs setting at a time."));
		menu.Items.Add(new MenuFlyoutSeparator());
		// Pause acts only on enabled pairs and Resume only on paused ones, so each is disabled
		// when there is nothing to change. Sync Now above likewise passes only enabled pairs and
		// also needs File Sync on.
		menu.Items.Add(Mac.Item(BulkWords.Pause(ps), () => _ = PauseAsync(ps.Where(p => p.Enabled).ToList(), false, changed), ps.Any(p => p.Enabled)));
		menu.Items.Add(Mac.Item(BulkWords.Resume(ps), () => _ = PauseAsync(ps.Where(p => !p.Enabled).ToList(), true, changed), ps.Any(p => !p.Enabled)));
		menu.Items.Add(new MenuFlyoutSeparator());

		// ---- Schedule and settings, the same for every pair. ----
		var everys = ps.Select(p => Schedule.Every(p, AppState.Current.Settings.FileSync)).Distinct().ToList();
		// everys holds the distinct effective intervals of the selection. When all pairs share one
		// interval, it is checked and, if it isn't a preset, added to the choices. Mixed intervals
		// add nothing and leave every entry unchecked.
		var sub = new MenuFlyoutSubItem { Text = "Schedule" };
		ToolTipService.SetToolTip(sub, "How often the schedule syncs these pairs. The days and hours of each stay as they are.");
		foreach (var c in Choices(everys.Count == 1 ? everys : []))
		{
			int copy = c;
			sub.Items.Add(Mac.Check(Words.Every(copy), everys.Count == 1 && everys[0] == copy, () => _ = SetEveryAsync(ps, copy, changed)));
		}
		menu.Items.Add(sub);

		// File Change Sync, for the pairs that see changes.
		var later = ps.Where(p => p.SeesChanges && !p.InstantSync).ToList();
		// Both lists include only pairs that see changes, so the others are never touched here.
		// Both items also need the global File Change Sync setting on.
		var instantly = ps.Where(p => p.SeesChanges && p.InstantSync).ToList();
		menu.Items.Add(Mac.Item("File Change Sync: On", () => _ = SetInstantAsync(later, true, changed), AppState.Current.Settings.FileSync.InstantSync && later.Count > 0,
			"These pairs also sync about 5 seconds after files in their PC folders stop changing."));
		menu.Items.Add(Mac.Item("File Change Sync: Off", () => _ = SetInstantAsync(instantly, false, changed), AppState.Current.Settings.FileSync.InstantSync && instantly.Count > 0,
			"Changed files don't start a sync of these pairs. They sync on their schedule and when you choose Sync Now."));
		// Only turning Low Priority on is gated in Basic. Turning it off always runs, so a Basic
		// user can still clear it.
		bool basic = AppState.Current.Basic;
		menu.Items.Add(Mac.Item("Low Priority: On" + (basic ? "  (Pro)" : ""),
			basic ? () => { _ = LicenseUi.NeedsProAsync("Low Priority"); }
				: () => { _ = ChangeAllAsync(ps.Where(p => p.Priority != "low").ToList(), q => q.Priority = "low", "set to low priority", changed); },
			ps.Any(p => p.Priority != "low")));
		menu.Items.Add(Mac.Item("Low Priority: Off", () => _ = ChangeAllAsync(ps.Where(p => p.Priority == "low").ToList(), q => q.Priority = "normal", "set to normal priority", changed), ps.Any(p => p.Priority == "low")));
		menu.Items.Add(Mac.Item("File Protection: On", () => _ = SetProtectAsync(ps.Where(p => !p.Protect).ToList(), true, changed), ps.Any(p => !p.Protect)));
		menu.Items.Add(Mac.Item("File Protection: Off", () => _ = SetProtectAsync(ps.Where(p => p.Protect).ToList(), false, changed), ps.Any(p => p.Protect)));
		menu.Items.Add(new MenuFlyoutSeparator());

		// ---- Remove. ----
		menu.Items.Add(Mac.Item($"Remove {n} Pairs", () => _ = RemoveAsync(ps, changed), true, "Stop syncing these folders. Nothing is deleted from any of them."));
		return menu;
	}

	/// <summary>A one-way mode and its Never Delete counterpart, each way round.</summary>
	private static string Mirror(string mode) => mode switch { "to-nas-keep" => "to-nas", "to-pc-keep" => "to-pc", var m => m };
	/// <summary>
	/// Mirror and Keep undo each other on the four one-way modes and return every other mode
	/// unchanged, including two-way and move modes. For example, Keep("to-pc") is "to-pc-keep", and
	/// Mirror of that gives back "to-pc".
	/// </summary>
	private static string Keep(string mode) => mode switch { "to-nas" => "to-nas-keep", "to-pc" => "to-pc-keep", var m => m };

	/// <summary>One pair's Schedule submenu: the common intervals, then "Choose Days and Hours…"
	/// which is Configure.</summary>
	private static MenuFlyoutSubItem ScheduleItems(Pair p, AppSettings s, Action changed)
	{
		// effective is the interval Schedule.Every gives for this pair under the global FileSync
		// settings. Passing it to Choices adds it after the presets when it isn't one, so the
		// current interval always has a checked entry.
		int effective = Schedule.Every(p, s.FileSync);
		var sub = new MenuFlyoutSubItem { Text = "Schedule" };
		ToolTipService.SetToolTip(sub, "How often this pair's schedule syncs it. Choose Days and Hours sets its days and hours in Configure.");
		foreach (var c in Choices([effective]))
		{
			int copy = c;
			sub.Items.Add(Mac.Check(Words.Every(copy), copy == effective, () =>
				_ = SetEveryAsync([p], copy, changed)));
		}
		sub.Items.Add(new MenuFlyoutSeparator());
		// Days and Hours lives in Configure with every other per-pair setting.
		sub.Items.Add(Mac.Item("Choose Days and Hours", () => _ = ConfigureAsync(p, changed), true, "The days and the hours this pair syncs, in Configure"));
		return sub;
	}

	/// <summary>The preset intervals of the Schedule submenus, then the values given that aren't
	/// presets, in order.</summary>
	private static IEnumerable<int> Choices(IEnumerable<int> have)
		=> [.. Mac.IntervalChoices, .. have.Where(h => !Mac.IntervalChoices.Contains(h)).Order().Distinct()];

	/// <summary>Change every pair's sync interval (the menu acts on one pair or all of them).</summary>
	public static async Task SetEveryAsync(IReadOnlyList<Pair> ps, int seconds, Action changed)
	{
		// An empty list writes nothing and announces nothing.
		if (ps.Count == 0) return;
		string got = Spoken.MidSentence(Words.Every(seconds));
		// For one pair, the change is logged through ChangeAsync and the whole schedule is then
		// announced with its days and hours. For several pairs, the count is announced only if
		// ChangeAllAsync changed at least one.
		if (ps.Count == 1)
		{
			await ChangeAsync(ps[0], p => p.IntervalSeconds = seconds, $"syncs {got}", changed);
			FileSyncPage.Tell(Schedule.Said(ps[0].DisplayName, seconds, ps[0].Days, ps[0].Hours, AppState.Current.Basic));
		}
		else
		{
			int did = await ChangeAllAsync(ps, p => p.IntervalSeconds = seconds, $"sync {got}", changed);
			if (did > 0) FileSyncPage.Tell(Schedule.SaidAll(did, seconds));
		}
	}

	/// <summary>Make this the one pair Basic syncs. Refused, saying why, while it uses something
	/// Basic doesn't have.</summary>
	public static async Task SetFreePairAsync(Pair p, Action changed)
	{
		// A non-null reason refuses the change. The reason is shown with the Pro prompt, and
		// nothing is written.
		string why = Licenses.CantBeFree(p);
		if (why != null)
		{
			await LicenseUi.NeedsProAsync("A pair that uses Never Delete, Move or Fill & Spill", why);
			return;
		}
		// The id is written to settings and "reload" is sent before the announcement and the page
		// refresh.
		await AppState.Current.ChangeAsync(s => s.FileSync.FreePair = p.Id);
		Log.Write("app", $"[{p.DisplayName}] is now the free pair");
		await AppState.SendAsync("reload");
		Said?.Invoke(p.DisplayName + " is now your free pair. The other pairs wait until Pro.");
		changed();
	}

	/// <summary>A dialog's answer runs its job and then refreshes what behind it shows.</summary>
	private static async Task DoneAsync(Func<Task> act, Action changed)
	{
		// changed runs only if act completes. An exception from act propagates out of the task,
		// and the refresh is skipped.
		await act();
		changed();
	}

	/// <summary>Put one pair's attention-needed mark back.</summary>
	private static Task UnclearAsync(Pair p, Action changed)
		=> DoneAsync(() => Resolving.UnclearAsync(p.Id), changed);

	/// <summary>
	/// Applies change to the stored pair, found again by id, so the edit lands on settings and not
	/// on p. If the pair is no longer there, change is not applied, but the log line is still
	/// written.
	/// </summary>
	public static async Task ChangeAsync(Pair p, Action<Pair> change, string said, Action changed)
	{
		// ToList copies the current exclusions, so the write below can't alter this snapshot. The
		// snapshot and the Left count taken here are compared by ExclusionsChangedAsync after the
		// write.
		var was = AppState.Current.Settings.FindPair(p.Id)?.Excludes.ToList() ?? [];
		int left = Resolving.Left(p.Id);
		await AppState.Current.ChangeAsync(s =>
			{ if (s.FindPair(p.Id) is { } q) change(q); });
		Log.Write("app", $"[{p.DisplayName}] {said}");
		await Resolving.ExclusionsChangedAsync(p.Id, was, left);
		changed();
	}

	/// <summary>Change every listed pair the same way, naming them in the log, and say how many
	/// there were. A pair someone removed meanwhile is left out.</summary>
	public static async Task<int> ChangeAllAsync(IReadOnlyList<Pair> ps, Action<Pair> change, string said, Action changed)
	{
		if (ps.Count == 0) return 0;
		// Pairs are matched by id, and done becomes the set BulkWords.Change reports as changed.
		// Only those pairs are named in the log and counted in the return. For example, if three
		// pairs were listed and one is no longer in settings, two are named and 2 is returned.
		var ids = ps.Select(p => p.Id).ToHashSet();
		var done = new HashSet<string>();
		await AppState.Current.ChangeAsync(s => done = BulkWords.Change(s, ids, change));   // a pair removed meanwhile is left out
		if (done.Count > 0)
			Log.Write("app", $"{StatusRules.Count(done.Count, "pair")} {said}: {string.Join(", ", ps.Where(p => done.Contains(p.Id)).Select(p => p.DisplayName))}");
		// changed runs even when no pair was changed.
		changed();
		return done.Count;
	}

	/// <summary>Turn File Protection on or off for a set of pairs, named the way every other change of a
	/// pair is — one pair saying its name, several saying how many.</summary>
	public static async Task SetProtectAsync(IReadOnlyList<Pair> ps, bool on, Action changed)
	{
		if (ps.Count == 0) return;
		// Turning protection on asks nothing and uses an empty map. Turning it off asks through
		// ProtectStore.AskTurningOffAsync, and a null answer cancels with nothing written.
		IReadOnlyDictionary<string, ShownPause>? asked = on ? new Dictionary<string, ShownPause>() : await ProtectStore.AskTurningOffAsync(ps);
		if (asked == null) return;
		var ids = ps.Select(p => p.Id).ToHashSet();
		await AppState.Current.ChangeAsync(s => { foreach (var q in s.FileSync.Pairs.Where(q => ids.Contains(q.Id))) q.Protect = on; });

		// Turning it off while a pair is in quarantine lifts that pair's pause, so a change it
		// was holding up can go through.
		var lifted = new List<string>();
		// Checked only after the write, and only when turning off. Each pair for which
		// PairTurnedOff returns true with the answers is named as lifted.
		if (!on) foreach (var p in ps) if (ProtectStore.PairTurnedOff(p.Id, asked)) lifted.Add(p.DisplayName);

		string said = PauseKinds.ProtectSaid(
			ps.Count == 1 ? (on ? "File Protection checks " + ps[0].DisplayName + " again from its next sync."
										 : "File Protection no longer checks " + ps[0].DisplayName + ".")
			: on ? $"File Protection checks {ps.Count} pairs."
					  : $"File Protection no longer checks {ps.Count} pairs.", lifted);
		Log.Write("app", said);
		// The message is shown to the user only when a pause was lifted; otherwise it is only
		// logged.
		if (lifted.Count > 0) FileSyncPage.Tell(said);
		changed();
	}

	/// <summary>Set whether a set of pairs sync on their own the moment files in their PC folders
	/// change, or only on their schedule and when synced by hand. Named the same way as the others.</summary>
	public static async Task SetInstantAsync(IReadOnlyList<Pair> ps, bool on, Action changed)
	{
		if (ps.Count == 0) return;
		string said = on ? "syncs when files change (File Change Sync on)" : "syncs on its schedule only (File Change Sync off)";
		if (ps.Count == 1)
		{
			await ChangeAsync(ps[0], p => p.InstantSync = on, said, changed);
			FileSyncPage.Tell(InstantWords.Said(ps[0].DisplayName, on));
		}
		else
		{
			// Several pairs get plural wording in the log, and the count is announced only if at
			// least one pair changed.
			int did = await ChangeAllAsync(ps, p => p.InstantSync = on, on ? "sync when files change (File Change Sync on)" : "sync on their schedule only (File Change Sync off)", changed);
			if (did > 0) FileSyncPage.Tell(InstantWords.SaidAll(did, on));
		}
	}

	/// <summary>Pause or resume syncing for a set of pairs. This writes each pair's own setting, so
	/// pausing one pair leaves the rest syncing. Pausing also stops a pair's sync that is running (or
	/// waiting its turn) so the pause shows at once. A pair that can't resume stays paused, saying why.</summary>
	public static async Task PauseAsync(IReadOnlyList<Pair> ps, bool on, Action changed)
	{
		// Resuming first splits the list with PairClash.Resume, off the UI thread. Pairs it keeps
		// paused are named with their reasons in one message, and only the resumed ones go on. If
		// none are left, the page still refreshes.
		if (on)
		{
			var s = AppState.Current.Settings;
			var (resumed, kept) = await Task.Run(() => PairClash.Resume(ps, s));
			if (kept.Count > 0)
				FileSyncPage.Tell(string.Join(" ", kept.Select(x => x.Item1.DisplayName + " stays paused. " + x.Item2)));
			ps = resumed;
			if (ps.Count == 0)
			{
				changed();
				return;
			}
		}
		string said = on ? "resumed" : "paused";
		// The inner calls get an empty callback, so the page refreshes once, at the end, after any
		// end-sync requests.
		if (ps.Count == 1) await ChangeAsync(ps[0], p => p.Enabled = on, said, () => { });
		else await ChangeAllAsync(ps, p => p.Enabled = on, said, () => { });
		// The filter tests on, not the pair, so resuming sends nothing and pausing sends
		// "end-sync" for every listed pair, one after another, after the setting is written.
		foreach (var p in ps.Where(_ => !on))
			await AppState.SendAsync("end-sync", p.Id);
		changed();
	}

	/// <summary>Sync now, answering what each pair says. Paused pairs are left out.</summary>
	public static async Task<IReadOnlyList<(string Name, string? Answer)>> SyncAsync(IReadOnlyList<Pair> ps, Action changed)
	{
		// One paused pair: say so and change nothing.
		if (ps is [{ Enabled: false } only])
		{
			// Only a single paused pair gets this message. Several pairs that are all paused
			// return an empty list without saying anything.
			FileSyncPage.Tell(SyncWords.Paused(only.DisplayName));
			return [];
		}
		var sync = ps.Where(p => p.Enabled).ToList();
		if (sync.Count == 0) return [];
		var asked = new List<(Pair Pair, string? Answer)>();
		// The requests go out one at a time, each awaited before the next. A null reply is
		// recorded as a null answer.
		foreach (var p in sync)
			// Sent on its own, so each pair gives its own answer.
			asked.Add((p, (await AppState.SendAsync("sync-now", p.Id))?.Answer));
		var answers = asked.Select(a => (a.Pair.DisplayName, a.Answer)).ToList();
		string said = SyncWords.Now(answers);
		// Answers of started, joined, syncing and stopping count as a run to follow. The last
		// argument of TellRun is true only if at least one pair started or joined. With no such
		// answers, the summary is only told.
		var went = asked.Where(a => a.Answer is "started" or "joined" or "syncing" or "stopping")
			.Select(a => a.Pair.Id).ToList();
		if (went.Count > 0)
			FileSyncPage.TellRun(said, went, asked.Any(a => a.Answer is "started" or "joined"));
		else
			FileSyncPage.Tell(said);
		await Task.Delay(400);
		changed();
		return answers;
	}

	/// <summary>Another drive holds the letter of the pair's drive now: the pair takes that drive as
	/// its own from now on (PairDrives.Use: it starts afresh, comparing both sides), and syncs.</summary>
	public static async Task UseDriveAsync(Pair p, Action changed)
	{
		var files = AppState.Current.Files;
		if (PairDrives.Gone(files, p.Id) is not { Another: true } gone)
		{
			changed();
			return;
		}
		var pc = string.Equals(gone.Path.Trim(), p.Local.Trim(), StringComparison.OrdinalIgnoreCase);
		var letter = gone.Path.Length >= 2 ? gone.Path[..2] : gone.Path;
		var answer = await Ui.ShowAsync(new Dialog
		{
			Badge = "\uEDA2", Tint = Ui.Orange,
			Title = $"Sync {p.DisplayName} with the drive at {letter}?",
			Subtitle = $"The drive at {letter} isn't the one this pair synced with. Use it only if it has taken that drive's place.",
			Facts = [(pc ? "PC folder" : DestKind(p, AppState.Current.Settings) + " folder", gone.Path)],
			PathFacts = [pc ? "PC folder" : DestKind(p, AppState.Current.Settings) + " folder"],
			Callout = "The pair starts afresh with it: both sides are compared, and nothing is deleted on the first sync.",
			Primary = "Use This Drive",
		});
		if (answer != ContentDialogResult.Primary) return;
		PairDrives.Use(files, p.Id, pc ? "pc" : "nas");
		Log.Write("app", $"[{p.DisplayName}] uses the drive at {letter} from now on");
		await SyncAsync([p], changed);
	}

	/// <summary>Ends one pair's sync, leaving the other pairs syncing.</summary>
	public static async Task StopAsync(Pair p, Action changed)
	{
		// StopClicked is recorded before the request goes out. Only a "stopping" reply starts a
		// followed message that switches to the stopped wording; any other reply, or none, goes to
		// NothingToStop.
		AppState.Current.StopClicked([p.Id]);
		Log.Write("app", $"[{p.DisplayName}] asked to stop syncing");
		var r = await AppState.SendAsync("stop-sync", p.Id);
		if (r?.Answer == "stopping")
			FileSyncPage.TellRun(SyncWords.Stopping(p.DisplayName), [p.Id], false,
				_ => SyncWords.HasStopped(p.DisplayName));
		else
			FileSyncPage.Tell(SyncWords.NothingToStop(p.DisplayName, r?.Answer));
		await Task.Delay(400);
		changed();
	}

	/// <summary>A sync that stopped for a choice goes on once the answer is given. The agent is asked
	/// straight away, so nothing waits on the next file change, and it works with the change-watcher off.</summary>
	public static async Task SyncAfterChoiceAsync(string id, bool answered = true, bool lifts = true)
	{
		// By default the choice is marked answered first and "sync-choice" is sent. lifts set to
		// false sends "sync-changed" instead.
		if (answered)
			AppState.Current.Files.Answered(id);
		await AppState.SendAsync(lifts ? "sync-choice" : "sync-changed", id);   // lifts the vanished/emptied pause
	}

	/// <summary>Choose a pair's folders, sync direction and schedule in the configure dialog
	/// (<see cref="PairConfigSheet"/>). Nothing is written if the dialog is dismissed.</summary>
	public static Task ConfigureAsync(Pair p, Action changed) => PairConfigSheet.ShowAsync(p, changed);

	/// <summary>Change a pair's name. Blank falls back to its PC folder's name. The folders themselves
	/// are never renamed.</summary>
	public static async Task RenameAsync(Pair p, Action changed)
	{
		// The box starts with the current name fully selected. The placeholder shows the folder
		// name that is used when the box is left empty.
		var nameBox = new TextBox { Text = p.Name, PlaceholderText = Pair.FolderName(p.Local), SelectionStart = 0, SelectionLength = p.Name.Length };
		AutomationProperties.SetAutomationId(nameBox, "PairName");
		// Focus is requested once the box has loaded, after the dialog has shown it.
		nameBox.Loaded += (_, _) => nameBox.Focus(FocusState.Programmatic);
		var answer = await Ui.ShowAsync(new Dialog
		{
			Badge = "\uE70F",
			Tint = Ui.Blue,
			Title = $"Rename {p.DisplayName}",
			Subtitle = "Give this pair a name that says what it syncs. It's only a label in NAS Sync: the folders and files keep their names.",
			Facts = [("PC folder", p.Local), ($"{DestKind(p, AppState.Current.Settings)} folder", p.Nas)],
			PathFacts = ["PC folder", $"{DestKind(p, AppState.Current.Settings)} folder"],
			Callout = $"Leave the name empty to use the PC folder's name, {Pair.FolderName(p.Local)}.",
			Field = nameBox, FieldLabel = "Name", Primary = "Rename",
		});
		// Any answer other than Rename leaves the name as it was.
		if (answer != ContentDialogResult.Primary) return;
		var name = nameBox.Text.Trim();
		// Comparing trimmed text means added spaces alone aren't a change. An empty name is stored
		// as empty; only the log line uses the folder name in its place.
		if (name == p.Name.Trim()) return;   // nothing was changed
		await ChangeAsync(p, q => q.Name = name,
			"renamed to " + (name.Length > 0 ? name : Pair.FolderName(p.Local)), changed);
	}

	/// <summary>Change a pair's direction. Between the one-way directions there can also be a choice
	/// to keep the other side instead of mirroring it, which is then made into the <c>-keep</c> mode.</summary>
	public static async Task SetDirectionAsync(Pair p, string mode, Action changed)
	{
		if (mode == p.Mode) return;   // nothing was changed
		// Fill & Spill needs One-way PC → NAS with Never Delete on the NAS, so it's the only direction
		// allowed here until Fill & Spill is turned off.
		if (p.Limit.Length > 0 && mode != "to-nas-keep")
		{
			await Ui.ShowAsync(new Dialog
			{
				Badge = "\uE72E",
				Tint = Ui.Orange,
				Title = "The direction is set by Fill & Spill",
				Subtitle = $"{p.DisplayName} uses Fill & Spill, which needs One-way PC → NAS with Never Delete on the NAS, so spilled files stay on the NAS.",
				Callout = "Turn Fill & Spill off first: pair menu → Fill & Spill → Remove Fill & Spill.",
				Primary = "OK",
				Close = "",
			});
			return;
		}
		// The checks run in this order: the Fill & Spill lock, Basic's Move gate (only when
		// switching into a move mode), PairClash's folder check off the UI thread, then the
		// whole-folder dialog. Any of them ends the change with nothing written.
		var settings = AppState.Current.Settings;
		if (AppState.Current.Basic && PairModes.IsMoveMode(mode) && !PairModes.IsMoveMode(p.Mode))
		{
			await LicenseUi.NeedsProAsync("Move");
			return;
		}
		// A direction the folders can't take is refused, saying why.
		string? why = await Task.Run(() => PairClash.DirectionProblem(p, mode, settings));
		if (why != null)
		{
			FileSyncPage.Tell(why);
			return;
		}
		// Any result other than Go from SystemChoiceAsync ends here without a change.
		if (await WholeFolderUi.SystemChoiceAsync(p.Local, DestKind(p, settings), mode, oldMode: p.Mode) != WholeFolderUi.Choice.Go) return;

		// Each kind of direction gets its own confirmation: the move confirm for move modes, the
		// two-way choice for "both", and the mirror question for one-way modes. The mirror
		// question can swap a mirroring mode for its keep form, or return null to cancel.
		if (PairModes.IsMoveMode(mode))
		{
			// Said before the switch, since changing direction is what starts moving files.
			if (!await FillSpillUi.ConfirmMoveAsync(p.Local, DestKind(p, AppState.Current.Settings), PairModes.MoveDays(mode), p.DisplayName, p.Excludes)) return;
		}
		else if (mode == "both")
		{
			if (!await TwoWayUi.ChoiceAsync(p, p.Mode)) return;
		}
		else if (await MirrorChoiceAsync(p, mode) is string asked)
			mode = asked;
		else
			return;
		// Checked again because the mirror question can turn the chosen mode back into the current
		// one. For example, a to-nas-keep pair that picks to-nas and answers Keep Files gets
		// to-nas-keep again.
		if (mode == p.Mode) return;
		// Never Delete is gated here, after the question, because the keep form may come from the
		// answer rather than from the menu.
		if (await KeepNeedsProAsync(p.Mode, mode)) return;

		var to = mode;
		// The log sentence is built from a temporary Pair that carries only the new mode and the
		// destination path, so Direction describes the new mode.
		await ChangeAsync(p, q => q.Mode = to, $"now syncs {Spoken.MidSentence(Direction(new Pair { Mode = to, Nas = p.Nas }, AppState.Current.Settings))}", changed);
	}

	/// <summary>Say that "Never Delete" is Pro, if a change would switch it on.</summary>
	public static async Task<bool> KeepNeedsProAsync(string was, string mode)
	{
		// True only in Basic when the change turns a keep mode on from a mode that wasn't one.
		// Moving between the two keep modes, such as to-nas-keep to to-pc-keep, isn't gated.
		bool asked = AppState.Current.Basic && (mode is "to-nas-keep" or "to-pc-keep") && !(was is "to-nas-keep" or "to-pc-keep");
		if (asked) await LicenseUi.NeedsProAsync("Never Delete");
		return asked;
	}

	/// <summary>What a mirroring direction would delete, and the same direction under its other name
	/// when the user keeps the other side's files. Null on cancel: nothing is changed, and the menu's
	/// checkbox still shows the pair's mode.</summary>
	public static Task<string?> MirrorChoiceAsync(Pair p, string mode, string? pcName = null, Func<bool>? open = null)
	{
		// Modes other than to-nas and to-pc need no question and are returned as they are. A
		// missing open callback is treated as always true.
		if (mode is not ("to-nas" or "to-pc"))
			return Task.FromResult<string?>(mode);
		return PairAsk.OneAsync(null, () => AskMirrorAsync(p, mode, pcName, open ?? (() => true)));
	}

	private static async Task<string?> AskMirrorAsync(Pair p, string mode, string? pcName, Func<bool> open)
	{
		var st = AppState.Current;
		var kind = DestKind(p, st.Settings);
		bool toNas = mode == "to-nas";
		var nas = st.Settings.Nas;
		var files = st.Files;
		var vault = st.Settings.Notes.Vault;
		MirrorFound? found = null;
		// The folders are counted only when ShareKeeper.MayLook allows it; otherwise the result is
		// Unavailable and nothing is counted. When counting toward the destination, the files
		// FillSpill recorded as moved are passed in as keys.
		if (await Task.Run(() => ShareKeeper.MayLook(nas, p.Nas, new WindowsNet())))
		{
			found = await PairAsk.CountedAsync(Counting.Mirror(PairAsk.Kind(kind)), new MirrorFound(MirrorLook.Skipped),
				open, (progress, stop) => MirrorAsk.Count(p.Local, p.Nas, toNas,
					WholeFolders.Skips(p, vault), toNas ? PathSync.Keys(FillSpill.Moved(files, p.Id)) : null,
					progress, stop,
					threads: 16, stuckAfter: null));
		}
		else
			found = new(MirrorLook.Away);
		// Nothing found and nothing learned: the menu's checkbox still shows the mode that was set.
		if (found == null || !open()) return null;
		Dialog asked;
		// Without a count, the dialog names both folders. Its Primary button is Keep Files, and
		// Mirror sits on the left as Secondary.
		if (found.Look == MirrorLook.Away)
		{
			// What would be deleted can't be counted, so the question names both sides.
			string mirrored = toNas ? kind + " folder" : "PC folder";
			string reference = toNas ? "PC folder" : kind + " folder";
			asked = new Dialog
			{
				Badge = "\uE72A",
				Tint = Ui.Orange,
				Title = $"Make the {mirrored} mirror the {reference}?",
				Subtitle = $"The {kind} isn't connected, so NAS Sync can't show what would be deleted.",
				PointsTitle = "From the next sync:",
				Points = [$"The {mirrored} is made to match the {reference}.",
					"Changes made in the " + mirrored + " are overwritten.",
					"Files that aren't in the " + reference + " are deleted from it."],
				Callout = "To never delete anything, choose Keep Files.",
				Primary = "Keep Files", Secondary = "Mirror", SecondaryPlace = Ui.Place.Left,
			};
		}
		else
		{
			// The other side is named by the drive it's on.
			string cloud = FillSpill.DestLabel(p.Nas, nas.Host);
			// drive is the label up to its first "  ·  ", with trailing backslashes removed. The
			// place named is drive cut at its last backslash, so D:\Cloud\Photos gives D:\Cloud.
			// When no backslash is found past the first character, the whole label is used.
			var drive = cloud.Split("  ·  ")[0].TrimEnd('\\');
			int cut = drive.LastIndexOf('\\');
			var words = MirrorAsk.Text(new MirrorPlaces(pcName ?? p.DisplayName, Pair.FolderName(p.Nas),
					cut > 0 ? drive[..cut] : cloud, toNas),
				found, st.Settings.Safety.VersionsDays);
			// The button reads Delete and Mirror only when the count reports more than zero files.
			// With no count it is plain Mirror.
			asked = PairAsk.Mirror(words, found.Count?.Files > 0 ? "Delete and Mirror" : "Mirror");
		}
		// open() is checked again after the dialog, so an answer given once it is false changes
		// nothing. Primary (Keep Files) returns the keep form, Secondary returns the mirroring
		// mode, and any other answer returns null.
		var answer = await Ui.ShowAsync(asked);
		return open() ? answer switch
		{
			ContentDialogResult.Primary => Keep(mode),
			ContentDialogResult.Secondary => mode,
			_ => null,
		} : null;
	}

	/// <summary>Remove a set of pairs. This forgets what was kept about each pair, so a new pair
	/// never runs on it.</summary>
	public static async Task RemoveAsync(IReadOnlyList<Pair> ps, Action changed)
	{
		// An empty list shows no dialog and removes nothing.
		if (ps.Count == 0) return;
		var settings = AppState.Current.Settings;
		Pair? p = ps.Count == 1 ? ps[0] : null;
		var ids = ps.Select(q => q.Id).ToHashSet(StringComparer.Ordinal);
		// The other pairs whose folders the ones going are left to.
		var at = await Task.Run(() => ps.SelectMany(q => PairClash.LeftToPair(q, settings)).Where(l => !ids.Contains(l.Outer.Id)).ToList());
		// Each such pair named once.
		var outer = at.Select(l => l.Outer.DisplayName).Distinct(StringComparer.Ordinal).ToList();
		// again is set only when one pair is removed. It is the first other pair marked Again, and
		// it adds the Remove and Keep Syncing button. Pairs removed together are never counted as
		// other pairs, because at leaves out their ids.
		var again = p == null ? null : at.Where(l => l.Again).Select(l => l.Outer).FirstOrDefault();
		var points = new List<string>();
		string? notes = FolderNotes.Removing(outer, several: p == null);
		if (notes != null) points.Add(notes);
		// Removing one pair whose folders another pair can keep syncing asks which it should be.
		if (again != null)
			points.Add(FolderNotes.KeepSyncing(again.DisplayName,
				again.Mode == "both" ? "Two-way" : Direction(again, settings)));
		points.Add(p != null ? "Nothing is deleted from either folder." : "Nothing is deleted from any of the folders.");
		// For several pairs, at most six names are listed. For example, nine pairs show six names
		// followed by "and 3 more".
		var answer = await Ui.ShowAsync(new Dialog
		{
			Badge = "\uE738",
			Tint = Ui.Orange,
			Title = p != null ? $"Remove the {p.DisplayName} pair?" : $"Remove {ps.Count} pairs?",
			Subtitle = "These folders stop syncing.",
			Facts = p == null
				? [("Pairs", string.Join(", ", ps.Take(6).Select(x => x.DisplayName))
					+ (ps.Count > 6 ? $" and {ps.Count - 6} more" : ""))]
				: [("PC folder", p.Local),
					($"{DestKind(p, settings)} folder", p.Nas),
					("Direction", Direction(p, settings))],
			PathFacts = p == null ? [] : ["PC folder", $"{DestKind(p, settings)} folder"],
			Points = points.ToArray(),
			Primary = p != null ? "Remove Pair" : $"Remove {ps.Count} Pairs",
			Secondary = again != null ? "Remove and Keep Syncing" : null,
		});
		// Both Remove and Remove and Keep Syncing go ahead. The Secondary answer is what sets
		// keepFolders below.
		if (answer != ContentDialogResult.Primary && answer != ContentDialogResult.Secondary) return;

		// The agent stops syncing these pairs first, so the next sync doesn't go on copying into
		// folders that are about to be forgotten.
		foreach (var q in ps) await AppState.SendAsync("end-sync", q.Id);
		// by is filled inside the settings write with the names PairClash.Remove returns.
		IReadOnlyList<string> by = [];
		// Removed, and their folders handed over, in the one write.
		await AppState.Current.ChangeAsync(x =>
			by = [.. PairClash.Remove(x, ids, again: answer == ContentDialogResult.Secondary).Select(q => q.DisplayName)]);
		// After the write, each removed pair's state kept under its id is forgotten: in Files, in
		// Safety under PairRunner.SafetyKey, and in Protection, Delta and DefaultIgnores, the last
		// two using the archives folder.
		foreach (var q in ps) { AppState.Current.Files.Forget(q.Id); AppState.Current.Safety.Forget(PairRunner.SafetyKey(q.Id)); Protection.Default.Forget(q.Id); Delta.Default.Forget(q.Id, AppPaths.ArchivesFolder); DefaultIgnores.Forget(AppPaths.ArchivesFolder, q.Id); Log.Write("app", $"[{q.DisplayName}] pair removed"); }
		if (by.Count > 0) Log.Write("app", $"[{string.Join(", ", by)}] the folder of the {ps[0].DisplayName} pair syncs with it from now on");
		changed();
		// A single removal is described with any pairs that took over its folders; several
		// removals report only the count.
		FileSyncPage.Tell(p != null
			? FolderNotes.Removed(p.DisplayName, by)
			: $"Removed {ps.Count} pairs. No files were changed.");
	}

	/// <summary>Show the changes a pair's safety check held back, then refresh.</summary>
	public static async Task ReviewChangesAsync(Pair p, Action changed)
	{
		await SafetyReviewDialog.ShowAsync(p);
		changed();
	}

	/// <summary>One of a pair's folders was emptied: copy everything back into it, or, once confirmed,
	/// empty the other one too.</summary>
	public static async Task EmptiedChoiceAsync(Pair p, Action changed)
	{
		var st = AppState.Current;
		var kind = DestKind(p, st.Settings);
		// The text before the first '|' of the stored "emptied" value says which side was emptied.
		// "pc" means the PC folder; anything else, including no value, is read as the destination.
		bool pcEmpty = st.Files.Read(p.Id, "emptied")?.Split('|')[0] == "pc";
		string empty = pcEmpty ? p.Local : p.Nas;
		string full = pcEmpty ? p.Nas : p.Local;
		var answer = await Ui.ShowAsync(new Dialog
		{
			Badge = "\uE8B7",
			Tint = Ui.Orange,
			Title = "A folder is empty: choose what to do",
			Subtitle = $"The {(pcEmpty ? "PC" : kind)} folder is empty, so syncing would delete everything on the other side. Nothing was deleted.",
			Facts = [("Empty", empty), ("Still full", full)],
			PathFacts = ["Empty", "Still full"],
			Points = ["Copy Everything Back fills the empty folder again from the other one.",
				"Empty Both deletes everything in the other folder too, so both are empty."],
			Primary = "Copy Everything Back", Secondary = "Empty Both", SecondaryPlace = Ui.Place.Left,
		});
		// Copy Everything Back records "refill" and asks for a sync at once. Empty Both needs a
		// second, destructive confirmation before "empty" is recorded. Cancelling at either step
		// records nothing.
		if (answer == ContentDialogResult.Primary)
		{
			st.Files.Write(p.Id, "emptied-choice", "refill");
			Log.Write("app", $"[{p.DisplayName}] chose to copy everything back into the empty folder");
			// The choice is written before SyncAfterChoiceAsync, so it is already stored when the
			// sync is requested.
			await SyncAfterChoiceAsync(p.Id);
			SayChosen(p, "copying everything back now");
		}
		else if (answer == ContentDialogResult.Secondary)
		{
			var sure = await Ui.ShowAsync(new Dialog
			{
				Badge = "\uE74D",
				Tint = Ui.Red,
				Title = "Delete everything on the other side too?",
				Subtitle = "Both folders end up empty.",
				Facts = [("Deleted", full)],
				PathFacts = ["Deleted"],
				Points = ["This can't be undone by NAS Sync."],
				Primary = "Delete Everything",
				Destructive = true,
			});
			if (sure == ContentDialogResult.Primary)
			{
				st.Files.Write(p.Id, "emptied-choice", "empty");
				Log.Write("app", $"[{p.DisplayName}] chose to empty both folders");
				await SyncAfterChoiceAsync(p.Id);
				SayChosen(p, "emptying both folders now");
			}
		}
		// The page refreshes whatever the answer was, including a cancel.
		changed();
	}

	/// <summary>Say what a pair does now that a choice was made, or that File Sync must be on first.
	/// The notes pair says nothing here.</summary>
	internal static void SayChosen(Pair p, string what)
	{
		// The pair with id "notes" gets no message at all.
		if (p.Id == "notes") return;
		// With File Sync on, the message follows the pair's run. Otherwise the user is told to
		// enable File Sync instead.
		if (AppState.Current.Settings.FileSync.Enabled)
		{
			FileSyncPage.TellRun($"{p.DisplayName}: {what}.", [p.Id], true);
			return;
		}
		FileSyncPage.Tell("File Sync is stopped. Choose Enable File Sync first.");
	}

	/// <summary>Open the sync log: the notes pair's own, or File Sync's.</summary>
	public static void ViewLog(Pair? p = null)
	{
		// Only the pair with id "notes" opens its own log. Any other pair, or null, opens the
		// shared File Sync log.
		if (p?.Id == "notes")
		{
			NotesSyncPage.ViewLog();
			return;
		}
		AppState.OpenLog(PairRunner.DefaultMainLog, "File Sync Log");
	}
}
