/*
 * Builds every sentence the app shows about a pair syncing when its files change. The inputs are
 * the pair's own setting (on), its mode and the global switch (all). A mode for which
 * PairModes.ToPcSide holds always gets the sentence that destination changes aren't seen, whatever
 * the flags. For any other mode, the global switch decides whether the pair's own setting matters
 * at all. Tip and When repeat Help's case split, Waits adds the exclusions sentence, and Count
 * feeds Schedule's Overview clause.
 */
namespace NasSync.Core.Status;

/// <summary>The words for the file change sync setting, in one place so every window says it the same way.</summary>
public static class InstantWords
{
    /// <summary>The setting's name.</summary>
    public const string Name = "File Change Sync";

    /// <summary>A pair's menu item to switch the setting off.</summary>
    public const string TurnOff = "Turn Off File Change Sync";

    /// <summary>Said where the setting is switched off.</summary>
    public const string TurnOffTip =
        "Stop syncing this pair each time its files change: it syncs on its schedule and with "
        + "Sync Now. Its menu turns this back on.";

    /// <summary>A pair's line when the setting is off.</summary>
    public const string Tag = "on schedule only";

    /// <summary>The tip over a pair's off line.</summary>
    public const string TagTip =
        "File Change Sync is off: it syncs on its schedule and with Sync Now, not when files "
        + "change (pair menu → File Change Sync)";

    /// <summary>The tip over the all-on state.</summary>
    public const string AllOnTip =
        "These pairs also sync about 5 seconds after files in their PC folders stop changing.";

    /// <summary>The tip over the all-off state.</summary>
    public const string AllOffTip =
        "Changed files don't start a sync of these pairs. They sync on their schedule and when "
        + "you choose Sync Now.";

    /// <summary>Whether a pair's checkbox is checked: it has the setting on and sees changes.</summary>
    public static bool Checked(Pair p, bool all) => p.InstantSync && all && p.SeesChanges;

    /// <summary>
    /// The tip both places: what clicking toggles, and why a pair syncs the way it does. <paramref name="quiet"/>
    /// is the pair's watch exclusions, so the line can say so where the setting explains when file changes do
    /// and don't count.
    /// </summary>
    public static string Help(
        bool on, string mode, string dest, bool all, IReadOnlyList<string>? quiet = null)
    {
        if (!PairModes.ToPcSide(mode))
        {
            if (all)
            {
                // The "both" mode adds a sentence so the reader knows destination-side changes are
                // still picked up, but only on the schedule.
                return on
                    ? "Syncs about 5 seconds after files in its PC folder stop changing, and on its schedule." + Waits(quiet) +
                      (mode == "both" ? $" Changes made on the {dest} are found on its schedule." : "")
                    : "Syncs on its schedule and with Sync Now. Changes to its files wait until then.";
            }
            // With the global switch off, the pair's own setting is ignored: this sentence comes
            // back whether on is true or false.
            return "File Change Sync is off in Settings → Schedules, so this pair syncs on its schedule and with Sync Now until it's turned on there.";
        }
        return $"Changes on the {dest} aren't seen as they happen, so this pair syncs on its schedule and with Sync Now.";
    }

    /// <summary>The sentence naming the folders whose changes wait for the schedule; empty when there are none.</summary>
    private static string Waits(IReadOnlyList<string>? quiet)
    {
        // Joins names with commas and a final "and": ["A", "B", "C"] gives "A, B and C", and a
        // single name comes back alone. It is only reached with at least one name, because the
        // check below returns first when there are none.
        static string List(IReadOnlyList<string> names)
            => names.Count == 1
                ? names[0]
                : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];

        // Null or empty gives an empty string, so callers can append the result unconditionally.
        if (quiet is not { Count: > 0 })
            return "";
        // Forward slashes become backslashes so the last-segment cut below finds the separator in
        // either form.
        var paths = quiet.Select(q => q.Replace('/', '\\')).ToList();
        // Up to three folders are named in full. More are cut to their last segments, deduplicated
        // case-insensitively, and only the first two are kept. For example, paths ending in
        // AppData, Temp, temp and Cache give "AppData, Temp and other folders that Windows and
        // programs use".
        var named = paths.Count <= 3
            ? List(paths)
            : string.Join(", ", paths.Select(p => p[(p.LastIndexOf('\\') + 1)..])
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(2)) + " and other folders that Windows and programs use";
        // The leading space is there because this is appended straight after a sentence ending in
        // a full stop.
        return " Changes in " + named + " wait for its schedule.";
    }

    /// <summary>A pair's row tip, told the same way <see cref="Help"/> phrases it.</summary>
    public static string Tip(
        bool on, string mode, string dest, bool all, IReadOnlyList<string>? quiet = null)
    {
        // The checkbox case explains both states, since a click flips between them. Help uses
        // quiet only in this same case, so passing it on below would change nothing.
        if (!PairModes.ToPcSide(mode) && all)
        {
            return "Checked: this pair syncs about 5 seconds after files in its PC folder stop changing, and "
                + "on its schedule." + Waits(quiet) + " Unchecked: it syncs on its schedule and when you choose Sync Now.";
        }
        return Help(on, mode, dest, all);
    }

    /// <summary>Said when one pair's setting is switched.</summary>
    public static string Said(string name, bool on)
        => on
            ? $"File Change Sync is on for {name}: it syncs when files change, and on its schedule."
            : $"File Change Sync is off for {name}: it syncs on its schedule and with Sync Now.";

    /// <summary>Said when every pair is set at once.</summary>
    public static string SaidAll(int n, bool on)
        => $"{Name} is {(on ? "on" : "off")} for {(n == 1 ? "1 pair" : $"{n:N0} pairs")}.";

    /// <summary>A pair's schedule line: the pattern, then what instant sync adds, when that's on.</summary>
    public static string When(bool on, string mode, bool all, string each)
    {
        // Only modes without ToPcSide, and only with the global switch on, get the file-change
        // wording. When on, "When files change, and " goes before the MidSentence form of each;
        // when off, ", not when files change" goes after each.
        if (!PairModes.ToPcSide(mode) && all)
            return on ? "When files change, and " + Spoken.MidSentence(each) : each + ", not when files change";
        return each;
    }

    /// <summary>The line about syncing without the interval, with or without the setting.</summary>
    public static string AnyTime(bool on)
        => on
            ? "Syncs when files change and on its schedule, at any time."
            : "Syncs on its schedule, at any time.";

    /// <summary>The Overview's second line: how many pairs sync when their files change, where that can happen.</summary>
    public static (int On, int Of) Count(IEnumerable<Pair> pairs)
    {
        // The denominator is enabled pairs that see changes, and the numerator is those of them
        // with InstantSync set, so a disabled pair counts in neither.
        var live = pairs.Where(p => p.Enabled && p.SeesChanges).ToList();
        return (live.Count(p => p.InstantSync), live.Count);
    }

    /// <summary>What the schedule line adds for <paramref name="on"/> of <paramref name="of"/> pairs syncing
    /// when files change; null when none of them do.</summary>
    public static string? Schedule(int on, int of)
        => on == 0 && of > 0
            ? null
            : on >= of
                ? "and instantly when files change on this PC"
                : string.Create(System.Globalization.CultureInfo.CurrentCulture,
                    $"and instantly when files change, in {on:N0} of {of:N0} pairs");

    /// <summary>The Overview's schedule line: the interval, then what instant sync adds, when that's on.</summary>
    public static string? Schedule(AppSettings s)
    {
        if (!s.FileSync.InstantSync)
            return null;
        // No eligible pairs gives null here, because Schedule(0, 0) would otherwise reach the
        // all-pairs wording, since 0 >= 0.
        var (on, of) = Count(s.FileSync.Pairs);
        return of == 0 ? null : Schedule(on, of);
    }
}
