/*
 * Adds a new pair in one state change: paths inside its folder are first taken out of the pairs
 * that kept them, then the new pair is appended. Afterwards it logs the add and each affected
 * pair, and asks for an immediate sync of the new pair.
 */
using NasSync.Core;

namespace NasSync.App.Pages;

// What the Pairs page hands to one detail screen: the pair being added, and which other pairs the
// new one's folder covers inside, each with the paths they keep inside it. On Add those paths are
// taken out of those pairs (Sync.Apart), then the new pair is added.
internal sealed record NewPair(Pair Pair, IReadOnlyDictionary<string, List<string>> Theirs)
{
    public async Task AddAsync(string from = "")
    {
        await AppState.Current.ChangeAsync(s =>
        {
            Core.Sync.Apart.Leave(s, Theirs);
            s.FileSync.Pairs.Add(Pair);
        });
        Log.Write("app", $"[{Pair.DisplayName}] pair added{from}: {Pair.Local} {PairModes.Arrow(Pair.Mode)} {Pair.Nas}");
        foreach (var id in Theirs.Keys)
        {
            // Falls back to the raw id when no pair with that id is found any more.
            Log.Write("app", $"[{AppState.Current.Settings.FindPair(id)?.DisplayName ?? id}] leaves the {Pair.DisplayName} pair's folder to it now");
        }
        await AppState.SendAsync("sync-now", Pair.Id);
    }
}
