/*
 * Decides whether a folder pair may become two-way, both for an existing pair and for a new one.
 * Each path first asks ShareKeeper.MayLook, off the UI thread, whether the NAS can be reached. If
 * it can, CountedAsync counts both sides under a progress alert and measures room only when the
 * count's look is Yes. If it can't, a fixed Away finding with unknown room is used instead.
 * TwoWay.Text turns the finding into alert text, Question builds the dialog, and AskAsync reads
 * which button means yes.
 */
using NasSync.Core;
using NasSync.Core.Nas;
using NasSync.Core.Sync;
using PathSync = NasSync.Core.Sync.PathSync;

namespace NasSync.App.Pages;

// The ask of a pair turning two-way: it counts what both sides hold, then shows what it
// found and lets the user make the pair two-way or not.
internal static class TwoWayUi
{
    // Whether the pair may start two-way right now.
    public static Task<bool> ChoiceAsync(Pair p, string was) => PairAsk.OneAsync(false,
        async () =>
        {
            AppState st = AppState.Current;
            // The moved keys are gathered on the thread pool. The same set goes to the count, and
            // any entry in it marks the pair as Moved.
            HashSet<string> moved = await Task.Run(() => PathSync.Keys(FillSpill.Moved(st.Files, p.Id)));
            TwoWayPair about = new()
            {
                Name = p.DisplayName,
                Kind = PairAsk.Kind(PairMenu.DestKind(p, st.Settings)),
                First = st.Files.Has(p.Id, "new"),
                Mode = was,
                Moved = moved.Count > 0,
            };
            // When the NAS can't be looked at, the alert says so without counting.
            NasSettings nas = st.Settings.Nas;
            // MayLook runs on the thread pool; a false answer skips CountedAsync and its progress
            // alert.
            if (!await Task.Run(() => ShareKeeper.MayLook(nas, p.Nas, new WindowsNet())))
                return await AskAsync(TwoWay.Text(about, new TwoWayFound(TwoWayLook.Away, null), new TwoWayRoom(null, null, false)));
            string vault = st.Settings.Notes.Vault;
            // The open check always passes here, so a count is never dropped for a closed setup.
            TwoWayUi.Counted? c = await CountedAsync(p, vault, moved, about.Kind, () => true);
            // No count, nothing to ask.
            return c is { } s && await AskAsync(TwoWay.Text(about, s.Found, s.Room));
        });

    // The new pair's ask: made only when TwoWay.AsksNew says so, and only while the setup
    // that asked is still open.
    public static Task<bool> NewChoiceAsync(Pair q, string destKind, Func<bool> open) =>
        PairAsk.OneAsync(false, async () =>
        {
            AppState st = AppState.Current;
            NasSettings nas = st.Settings.Nas;
            string kind = PairAsk.Kind(destKind);
            TwoWayUi.Counted? c = await Task.Run(() => ShareKeeper.MayLook(nas, q.Nas, new WindowsNet()))
                ? await CountedAsync(q, st.Settings.Notes.Vault, null, kind, open)
                : new TwoWayUi.Counted(new TwoWayFound(TwoWayLook.Away, null),
                    new TwoWayRoom(null, null, false));
            // A null count, or a setup that closed during the await, ends in false without an
            // alert.
            if (c is not { } s || !open()) return false;
            // When AsksNew says no, the pair goes two-way without asking. When it does ask, a yes
            // counts only if the setup is still open after the alert closes.
            return !TwoWay.AsksNew(s.Found, s.Room)
                || await AskAsync(TwoWay.Text(new TwoWayPair { Name = q.DisplayName, Kind = kind, New = true },
                    s.Found, s.Room)) && open();
        });

    // The alert. Where going on is advised, Make Two-Way is the prominent action;
    // otherwise it is the secondary one, set aside.
    internal static Dialog Question(TwoWayText t) => new()
    {
        Badge = t.GoOn && !t.Warns ? "\uE8AB" : "\uE783",
        Tint = t.GoOn && !t.Warns ? Ui.Blue : Ui.Orange,
        Title = t.Title,
        Subtitle = t.Subtitle,
        Facts = t.Facts,
        PointsTitle = t.PointsTitle,
        Points = t.Points,
        Callout = t.Callout,
        Warning = t.Warns,
        Primary = t.GoOn ? "Make Two-Way" : "",
        Secondary = t.GoOn ? null : "Make Two-Way",
        SecondaryPlace = Ui.Place.Aside,
    };

    // True when the user chose Make Two-Way.
    static async Task<bool> AskAsync(TwoWayText t) =>
        await Ui.ShowAsync(Question(t)) == (t.GoOn ? Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary : Microsoft.UI.Xaml.Controls.ContentDialogResult.Secondary);

    // What the count found, and the room on both sides.
    private sealed record Counted(TwoWayFound Found, TwoWayRoom Room);

    // Counts the pair's folders under a progress alert; the room is measured only when the
    // look says yes.
    static Task<Counted?> CountedAsync(Pair p, string vault, IReadOnlySet<string>? moved,
        string kind, Func<bool> open) => PairAsk.CountedAsync(Counting.TwoWay(kind),
            new Counted(
                new TwoWayFound(TwoWayLook.Skipped, null),
                new TwoWayRoom(null, null, false)),
            open, (progress, stop) =>
            {
                // Counts both sides, using the skip list from WholeFolders.Skips for this pair and
                // vault and the moved set, which is null for a new pair.
                TwoWayFound count = TwoWay.Count(p.Local, p.Nas, WholeFolders.Skips(p, vault, null),
                    moved, progress, stop);
                // A null count passes through as null. A count whose look isn't Yes gets unknown
                // room and false, and room is never measured for it.
                return count == null ? null
                    : new Counted(count, count.Look == TwoWayLook.Counted
                        ? TwoWay.Room(p.Local, p.Nas) : new TwoWayRoom(null, null, false));
            });
}
