/*
 * Which of a pair's folders File Protection looks at as it syncs: the pair's folder on this PC,
 * while the pair is on, its own protection is on, and either the hash check for syncs or the
 * ransomware guard is on. The Overview's File Protection card keys on it, so turning any of these
 * off or on redraws the card.
 */
using NasSync.Core;

namespace NasSync.App.Pages;

/// <summary>
/// What File Protection has planned for each pair.
/// </summary>
internal static class ProtectPlans
{
    /// <summary>
    /// The folder File Protection checks in this pair as it syncs, or null when it checks none:
    /// the pair is off or left out of protection, or protection checks no syncs at all.
    /// </summary>
    public static string? Folder(Pair p, AppState st, AppSettings s)
    {
        if (!p.Enabled || !p.Protect) return null;
        var o = s.Protect;
        // The same switches the agent's check of a pair goes by.
        if (!(o.On && o.Sync) && !o.Ransom) return null;
        return p.Local.Trim().Length > 0 ? p.Local : null;
    }
}
