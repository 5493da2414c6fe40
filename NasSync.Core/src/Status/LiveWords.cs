/*
 * Keeps, per owner key, each live text's reader, its on-screen setter and the text last shown. Add
 * reads a text once and returns it for the first frame without calling the setter. Refresh
 * re-reads every text of that owner and calls the setter only for those that differ. Forget drops
 * the owner, so later Refresh calls do nothing and return 0.
 */
namespace NasSync.Core.Status;

/// <summary>
/// Every live word a window is showing, grouped by the window that owns them, so one refresh pass over a
/// window changes only the ones that changed. Speed and percentage move several times a second while a
/// copy runs, and a screen reader announces every assignment to a read-only field as it lands; a poll
/// that writes unconditionally turns "Copying 10%" into a queue during a long copy.
/// </summary>
public sealed class LiveWords
{
    /// <summary>The one per process, so every window keeps its record of what it last showed in one place.</summary>
    public static LiveWords Default { get; } = new();
    /// <summary>Each owner's words, by key, each with the closure that re-reads them and the function that
    /// puts one back on screen. Held until its owner forgets them.</summary>
    private readonly Dictionary<string, List<Entry>> _owners =
        new(StringComparer.Ordinal);

    /// <summary>Registers one word of <paramref name="owner"/>'s and returns what's in it now, so the first
    /// frame can show it without reading it twice.</summary>
    public string Add(string owner, Func<string> words, Action<string> show)
    {
        var initial = words();
        // An owner's list starts on its first Add. Registering the same reader twice keeps two
        // entries, and both are refreshed.
        if (!_owners.TryGetValue(owner, out var owned))
            _owners[owner] = owned = [];
        owned.Add(new(words, show, initial));
        return initial;
    }

    /// <summary>An owner closed every control that showed its words; stop refreshing them.</summary>
    public void Forget(string owner) => _owners.Remove(owner);

    /// <summary>
    /// Re-reads every registered word of <paramref name="owner"/>'s and puts back only the changed ones,
    /// returning how many it set.
    /// </summary>
    public int Refresh(string owner)
    {
        if (!_owners.TryGetValue(owner, out var owned))
            return 0;
        var set = 0;
        foreach (var word in owned)
        {
            var now = word.Words();
            // Uses ordinal string equality, so an unchanged text never reaches the setter and is
            // not announced again.
            if (now == word.Shown)
                continue;
            // Shown is updated before the setter runs. If the setter throws, this text is not
            // retried on the next Refresh, and the entries after it wait until then.
            word.Shown = now;
            word.Show(now);
            set++;
        }
        return set;
    }

    /// <summary>How many live words <paramref name="owner"/> still has registered: zero once
    /// <see cref="Forget"/> ran.</summary>
    public int Count(string owner)
        => _owners.TryGetValue(owner, out var owned) ? owned.Count : 0;

    /// <summary>One registered word: how to read it, how to put it back, and what's on it now.</summary>
    private sealed class Entry(Func<string> words, Action<string> show, string shown)
    {
        public Func<string> Words { get; } = words;
        public Action<string> Show { get; } = show;
        public string Shown { get; set; } = shown;
    }
}
