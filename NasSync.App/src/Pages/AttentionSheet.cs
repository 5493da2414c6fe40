/*
 * Builds and runs the Needs Attention dialog, which lists file sync pairs, Notes Sync, pending
 * conflicts and status sections that show attention or error, each with buttons that act on that
 * item. While the dialog is open, Sheet rebuilds its rows from AppState on every Changed event and
 * skips the rebuild when nothing visible has changed. Buttons that open another dialog or page
 * hide this one first and store the follow-up in _after. That follow-up runs only after the show
 * loop ends and the Changed handler is removed. A Resolve button instead opens the resolve sheet
 * and returns here if that sheet is cancelled.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using NasSync.Core;
using NasSync.Core.Protect;
using NasSync.Core.Status;
using NasSync.Core.Sync;

namespace NasSync.App.Pages;

internal static class AttentionSheet
{
	public const string Tip = "Everything that needs attention, and what you can do about it";

	private sealed record Line(string Id, string Name, string Status, string Text, Tone Tone,
		IReadOnlyList<Choice> Buttons, PairFacts? Facts = null)
	{
		/// <summary>
		/// Joins every shown field, including each button's title and enabled flag, so Draw can
		/// tell whether anything visible changed; Facts, tips and actions are not part of it.
		/// </summary>
		public string Key => string.Join("\t", Id, Name, Status, Text, Tone,
			string.Join(",", Buttons.Select(static b => b.Title + b.Can)));
	}
	private sealed record Choice(string Title, bool Can, string? Tip, Action Do);

	/// <summary>
	/// Each call builds a fresh Sheet, so no state carries over between openings.
	/// </summary>
	public static async Task ShowAsync(Action changed) => await new Sheet(changed).ShowAsync();

	private sealed class Sheet
	{
		private const string ClearTip = "Take it off what needs attention. It's said again when something else is wrong, or in a week if this still is.";

		private readonly Action _changed;
		private readonly ContentDialog _dialog;
		private readonly Button _clearAll, _againAll;
		private readonly Border _head = new();
		private readonly StackPanel _rows = new() { Spacing = 10 };
		/// <summary>
		/// Key of the last drawn rows. With no rows the key is also empty, so Draw checks
		/// _head.Child as well to force the first draw.
		/// </summary>
		private string _drawn = "";
		/// <summary>
		/// Both lists are rebuilt by every Lines call; the bulk buttons read whichever lists the
		/// latest draw left.
		/// </summary>
		private List<string> _clearable = [];
		private List<Pair> _retriable = [];
		/// <summary>
		/// Pair id set by Act for Resolve just before hiding; the show loop reads and clears it.
		/// </summary>
		private string? _resolve;
		/// <summary>
		/// Work to run once the dialog has closed; a later Leave overwrites an earlier one.
		/// </summary>
		private Func<Task>? _after;

		private static AppState St => AppState.Current;

		public Sheet(Action changed)
		{
			_changed = changed;
			var (dialog, canvas) = ResolveSheet.Make(720, 600, "AttentionSheet", "Needs Attention");
			_dialog = dialog;
			// Row 0 sizes to the header; row 1 takes the remaining height so the rows scroll.
			canvas.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			canvas.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
			canvas.Children.Add(_head);
			ScrollViewer scroll = new() { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
			Grid.SetRow(scroll, 1);
			canvas.Children.Add(scroll);
			_clearAll = Mac.Button("Clear All", () => ClearAllAsync(), tip: "Take it off what needs attention. It's said again when something else is wrong, or in a week if this still is.");
			// The lambda reads _retriable when clicked, not when built, so it retries the pairs
			// from the latest draw.
			_againAll = Mac.Button("Try All Again", () => PairMenu.SyncAsync(_retriable, _changed), tip: "Sync these pairs now, up to your concurrent pairs setting at a time");
			AutomationProperties.SetAutomationId(_clearAll, "AttentionClearAll");
			AutomationProperties.SetAutomationId(_againAll, "AttentionTryAll");
		}

		public async Task ShowAsync()
		{
			StackPanel bulk = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
			bulk.Children.Add(_clearAll);
			bulk.Children.Add(_againAll);
			Grid actions = new() { ColumnSpacing = 8 };
			actions.Children.Add(bulk);
			Ui.Look(_dialog, close: true, place: Ui.Place.Auto,
				bottom: actions, body: Ui.Area(24, 14));
			ResolveSheet.Across(_dialog);
			// Drawing before subscribing means the dialog opens already filled; the subscription
			// keeps it current.
			Draw();
			St.Changed += Draw;
			try
			{
				// Each pass shows the dialog. If Resolve closed it, the resolve sheet opens: a
				// cancel redraws and shows this sheet again, while a chosen action is stored for
				// after the loop.
				while (true)
				{
					await _dialog.ShowAsync();
					if (_resolve is not { } id) break;
					_resolve = null;
					PairAct? row = await ResolveSheet.OpenAsync(id);
					if (row is null) { Draw(); continue; }
					string pair = id;
					PairAct result = row.Value;
					// The pair is looked up again when this runs, so one removed in the meantime
					// leads to no action.
					_after = () =>
					{
						Pair? found = Resolving.Find(pair);
						return found is null ? Task.CompletedTask : Resolving.ActAsync(found, result, _changed);
					};
					break;
				}
			}
			finally { St.Changed -= Draw; }
			// Runs after the dialog closes and before any follow-up.
			_changed();
			if (_after is { } then) await then();
		}

		/// <summary>
		/// Builds rows in this order: pairs, Notes Sync, conflicts, then sections. As a side effect
		/// it refills _clearable and _retriable.
		/// </summary>
		private List<Line> Lines()
		{
			AppState st = St;
			AppSettings s = st.Settings;
			List<Line> lines = [];
			_clearable = [];
			_retriable = [];
			// -- the pairs --
			foreach (Pair p in s.Sorted(s.FileSync.Pairs.Where(p => st.Summary(p).NeedsAttention && Protection.Paused(st.Files, p.Id) is null)))
			{
				// Conflicts are zeroed so they give no per-pair reason; all conflicts share one
				// row below. A pair with no remaining reason gets no row.
				PairFacts facts = Resolving.Facts(p) with { Conflicts = 0 };
				PairReason? why = PairReasons.Of(facts);
				if (why is not null) lines.Add(PairLine(p, st.Summary(p), facts, why));
			}
			Line? notesLine = NotesLine(st, s);
			if (notesLine is not null) lines.Add(notesLine);
			var pairs = s.FileSync.Pairs.Where(p => st.Conflicts(p.Id) > 0).ToList();
			// Taken before the notes pair is inserted, so it reflects file pairs only.
			bool filePairs = pairs.Count > 0;
			bool notes = s.Notes.Configured && st.Conflicts("notes") > 0;
			if (notes) pairs.Insert(0, NotesSync.PairFor(s));
			if (pairs.Count > 0)
			{
				// For example, pairs with 3 and 1 conflicts give "4 conflicts"; at most the first
				// four names are listed.
				int total = pairs.Sum(p => st.Conflicts(p.Id));
				lines.Add(new Line("conflicts", $"{StatusRules.Count(total, "conflict")} to resolve",
					"", string.Join(" · ", pairs.Take(4).Select(p => p.DisplayName)), Tone.Warn,
					[new Choice("Resolve", true, PairReasons.Tip(PairAct.Conflicts), () => Leave(() => ConflictsDialog.ShowAsync(null))) ]));
			}
			foreach ((string Name, Light Light) in st.Overview.Sections
				.Where(static x => x.Item2.Tone is Tone.Warn or Tone.Error))
			{
				// The File Sync section is added only when no file pair has conflicts and no pair
				// row exists (only the notes row and conflicts row carry no pair Facts). The Notes
				// Sync section is added only without a notes row or notes conflicts. Other
				// sections are always added.
				if (Name == "File Sync" ? !filePairs && lines.All(static l => l.Facts is null || l.Id == "notes")
						: Name != "Notes Sync" || notesLine is null && !notes)
					lines.Add(SectionLine(st, s, Name, Light));
			}
			return lines;
		}

		private Line PairLine(Pair p, PairSummary sum, PairFacts facts, PairReason why)
		{
			var syncing = Resolving.Syncs(p.Id);
			var can = Resolving.CanSync(p.Id);
			// Falls back to the reason's own single act when no list of acts comes back.
			List<PairAct> acts = PairReasons.Acts(facts) is { Count: > 0 } list ? list : [why.Act];
			List<Choice> buttons = [.. acts.Select(a => new Choice(PairReasons.ButtonTitle(a, facts),
				a != PairAct.Again || can, a == PairAct.Clear ? ClearTip : PairReasons.Tip(a), () => Act(p.Id, a))) ];
			// Only pairs whose Sync Now is enabled go into the bulk retry.
			if (acts.Contains(PairAct.Again) && can) _retriable.Add(p);
			if (acts.Contains(PairAct.Clear)) _clearable.Add(p.Id);
			// While syncing, the status reads "Syncing…"; any tone other than Error is shown as
			// Attention.
			return new Line(p.Id, p.DisplayName, syncing ? "Syncing…" : sum.Words, why.Text,
				sum.Tone == Tone.Error ? Tone.Error : Tone.Warn, buttons, facts);
		}

		private Line? NotesLine(AppState st, AppSettings s)
		{
			if (!s.Notes.Configured || !s.Notes.Enabled || st.Basic) return null;
			PairFacts facts = Resolving.Facts(NotesSync.PairFor(s));
			string status = st.Overview.Sections.FirstOrDefault(x => x.Item1 == "Notes Sync").Item2.Words ?? "";
			// A notes pair waiting for the user is shown as an error with one button from its
			// reason, and it is not added to the bulk clear.
			if (facts.WaitsForYou && PairReasons.Of(facts) is { } waits)
				return new Line("notes", "Notes Sync", status, waits.Text, Tone.Error,
					[new Choice(waits.Button, true, PairReasons.Tip(waits.Act), () => Act("notes", waits.Act))], facts);
			if (st.NotesReason is not { } reason) return null;
			var (text, tone) = reason;
			bool syncing = Resolving.Syncs("notes");
			// Notes joins the bulk clear only when there is a notes reason.
			_clearable.Add("notes");
			List<Choice> buttons =
			[
				new Choice("Resolve", true, "See what Notes Sync needs attention for, and choose what to do about it", () => Act("notes", PairAct.Resolve)),
				new Choice("Try Again", Resolving.CanSync("notes"), "Sync the notes now", () => Act("notes", PairAct.Again)),
				new Choice("Clear", true, ClearTip, () => Act("notes", PairAct.Clear))
			];
			return new Line("notes", "Notes Sync", syncing ? "Syncing…" : status, text,
				tone == Tone.Error ? Tone.Error : Tone.Warn, buttons, facts);
		}

		private Line SectionLine(AppState st, AppSettings s, string name, Light light)
		{
			List<Choice> buttons = [];
			string words = "";
			switch (name)
			{
				case "Drive Mount":
					OpenButton("volumes");
					break;
				case "NAS Mount":
					List<string> dropped = NasSync.Core.Nas.ShareWords.NeedMounting(s.Nas, s.ArrangedShares(s.Nas.Shares),
						st.Agent?.Shares ?? [], h => st.Agent?.SignInNeededFor(h), st.AgentRunning).ToList();
					words = string.Join(" · ", dropped.Take(4));
					// Mount Now appears only when a share needs mounting. It is disabled when the
					// agent is not running or is already checking mounts.
					if (dropped.Count > 0)
						buttons.Add(new Choice("Mount Now", st.AgentRunning && st.Agent is not { MountChecking: true },
							null, () => MountAsync()));
					OpenButton("shares");
					break;
				case "Fill & Spill":
					// Stats are loaded before the Short calls below read them.
					SpillStats.Load(st);
					words = string.Join(" · ", s.FileSync.Pairs
						.Where(p => p.LimitGB is not null && CloudDrives.Service(p.Local) is not null)
						.Select(p => $"{p.DisplayName}: {SpillStats.Short(p, st)}"));
					OpenButton("fillspill");
					break;
				case "File Protection":
					// Held pairs are those whose pause is stuck and names a problem.
					List<Pair> held = [.. s.Sorted(s.FileSync.Pairs.Where(p =>
						Needs.Pause(st, p.Id) is { Stuck: true } pause && pause.Problem is not null))];
					words = PairReasons.ProtectRow(held.Select(p => (p.DisplayName, Resolving.Facts(p))));
					OpenButton("protect");
					if (held.Count > 0)
						buttons.Add(new Choice(PairReasons.Title(PairAct.Log), true,
							PairReasons.Tip(PairAct.Log), () => PairMenu.ViewLog(null)));
					break;
				case "Bastion":
					OpenButton("bastion");
					break;
				case "File Browser":
					OpenButton("browser");
					break;
				case "File Sync":
					OpenButton("files");
					break;
				case "Notes Sync":
					OpenButton("notes");
					break;
				case "NAS Sync Agent":
					words = "Shares aren't kept connected and nothing syncs until it's started.";
					buttons.Add(new Choice("Start", true, "Start NAS Sync's agent", () => StartAsync()));
					break;
				default:
					OpenButton("overview");
					break;
			}
			// Section rows use the section name as both id and name.
			return new Line(name, name, light.Words, words, light.Tone, buttons);

			// Local function that adds a button which hides the dialog and then shows the page; if
			// there is no window, nothing is shown.
			void OpenButton(string page)
			{
				buttons.Add(new Choice($"Show {name}", true, null, () => Leave(() =>
				{
					App.Window?.ShowPage(page);
					return Task.CompletedTask;
				})));
			}
		}

		// -- drawing --------------------------------------------------------

		private void Draw()
		{
			static void Shown(UIElement g, bool on) => g.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
			List<Line> lines = Lines();
			int n = lines.Count;
			// Bulk buttons show only for two or more items, since a single item has its own
			// button. This runs before the early return, so visibility stays current even when the
			// rows don't change.
			Shown(_clearAll, _clearable.Count > 1);
			Shown(_againAll, _retriable.Count > 1);
			string key = string.Join("\n", lines.Select(l => l.Key));
			if (key == _drawn && _head.Child is not null) return;
			_drawn = key;
			// Zero rows give Unknown; one error row makes the header Error; otherwise it is
			// Attention.
			Tone tone = n == 0 ? Tone.Off : lines.Any(l => l.Tone == Tone.Error) ? Tone.Error : Tone.Warn;
			_head.Child = PairParts.Head(ResolveSheet.Badge(tone), "Needs Attention",
				n == 0 ? "Everything is working." : $"{StatusRules.Count(n, "thing")}, and what you can do about {(n == 1 ? "it" : "each of them")}.", true);
			_rows.Children.Clear();
			foreach (Line l in lines) _rows.Children.Add(Row(l));
			if (n == 0) _rows.Children.Add(ResolveSheet.AllFine("Everything is working", "", 60));
		}

		private static Border Row(Line l)
		{
			var text = Mac.ToneColor(l.Tone);
			StackPanel info = new() { Spacing = 8 };
			Grid head = new() { ColumnSpacing = 8 };
			head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			head.Children.Add(Mac.StatusIcon(l.Tone, 15));
			Border name = Mac.Fitted(l.Name, "MacHeadline", truncate: Mac.Cut.Middle);
			Grid.SetColumn(name, 1);
			head.Children.Add(name);
			// The status column is auto-sized and capped at 300 wide, so the name column takes the
			// space left over.
			if (l.Status.Length > 0)
			{
				TextBlock word = Mac.Text(l.Status, "MacCallout", Mac.ForText(text));
				word.MaxWidth = 300;
				word.VerticalAlignment = VerticalAlignment.Center;
				Grid.SetColumn(word, 2);
				head.Children.Add(word);
			}
			info.Children.Add(head);
			if (l.Text.Length > 0)
			{
				TextBlock words = Mac.Secondary(l.Text, "MacCallout");
				words.IsTextSelectionEnabled = true;
				info.Children.Add(words);
			}
			TagRow buttons = new() { Between = 8, Below = 8, Right = true };
			foreach (Choice b in l.Buttons)
			{
				Button button = Mac.Button(b.Title, b.Do, "MacButton", b.Can, b.Tip);
				// Adds the row name to the spoken button name, so repeated titles such as Clear
				// can be told apart.
				AutomationProperties.SetName(button, Spoken.Button(b.Title, l.Name));
				buttons.Children.Add(button);
			}
			info.Children.Add(buttons);
			Border row = ResolveSheet.Card(info);
			row.Padding = Mac.EdgePadding(12);
			AutomationProperties.SetAutomationId(row, $"Attention-{l.Id}");
			AutomationProperties.SetName(row, l.Status.Length > 0 ? $"{l.Name}: {l.Status}" : l.Name);
			return row;
		}

		/// <summary>
		/// An id with no matching pair does nothing. The listed acts run with the dialog still open
		/// and are not awaited; all others run only after it closes.
		/// </summary>
		private void Act(string id, PairAct act)
		{
			Pair? p = Resolving.Find(id);
			if (p is null) return;
			switch (act)
			{
				case PairAct.Resolve:
					_resolve = id; _dialog.Hide(); break;
				case PairAct.Again or PairAct.Clear or PairAct.Shares
					or PairAct.Exclude or PairAct.ReduceFootprint or PairAct.Log or PairAct.Resume:
					Resolving.ActAsync(p, act, _changed); break;
				default: Leave(() => Resolving.ActAsync(p, act, _changed)); break;
			}
		}

		private void Leave(Func<Task> then) { _after = then; _dialog.Hide(); }

		private async Task ClearAllAsync()
		{
			// Clears the items gathered by the latest draw, then reports the outcome and signals a
			// change.
			string outcome = await Resolving.ClearAsync(_clearable);
			FileSyncPage.Tell(outcome);
			_changed();
		}

		// -- actions --------------------------------------------------------

		private static async Task MountAsync()
		{
			await AppState.SendAsync("mount-now");
			St.Refresh();
		}

		private static async Task StartAsync()
		{
			AppState.StartAgent();
			// Waits up to 10 seconds for the agent: each ping times out after 1 second with 250 ms
			// between tries, and the first success ends the wait. The state is refreshed either
			// way.
			DateTime until = DateTime.UtcNow + TimeSpan.FromSeconds(10);
			while (DateTime.UtcNow < until && !await St.PingAsync(TimeSpan.FromSeconds(1))) await Task.Delay(250);
			St.Refresh();
		}
	}
}
