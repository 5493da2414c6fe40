/*
 * What the Needs Attention sheet asks about a pair beyond its facts: whether File Protection holds
 * it, whether that hold can lift by itself (its files are checked again at each sync) or stays
 * until someone acts, and what the hold says was found.
 */
using NasSync.Core.Protect;

namespace NasSync.App.Pages;

/// <summary>
/// Needs Attention's look at the holds on pairs.
/// </summary>
internal static class Needs
{
    /// <summary>
    /// A pair's hold as the sheet weighs it. Stuck: nothing checks its files again (the pair or
    /// the ransomware guard is off), so it stays until someone acts. Problem: what was found, or
    /// null when the hold doesn't say.
    /// </summary>
    internal sealed record Held(bool Stuck, string? Problem, ShownPause Pause);

    /// <summary>The pair's File Protection hold, or null when it has none (or the pair is gone).</summary>
    public static Held? Pause(AppState st, string id)
    {
        if (st.Settings.FindPair(id) is not { } pair) return null;
        if (Protection.Now(st.Files, id, pair.Protect, st.Settings.Protect) is not { } now) return null;
        var why = now.Why.Trim();
        return new Held(now.Checks is not Rechecks.On, why.Length > 0 ? why : null, now);
    }
}
