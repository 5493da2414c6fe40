/*
 * Maps an alert to the page its jump should open. The pair decides when one is given; otherwise
 * title prefixes and suffixes are tried in a fixed order, and the first match wins.
 */
using System.Text.RegularExpressions;

namespace NasSync.Core.Status;

/// Where an alert's jump action should land: the page where the trouble shows. A pair's alert opens
/// that pair's own page (Fill & Spill apart from File Sync); otherwise the alert's title decides.
public static partial class AlertPages
{
    public static string Of(string title, Pair? pair = null)
    {
        // The title is lowered once and then compared ordinally, so "File Sync" and "file sync"
        // land on the same page.
        string t = title.ToLowerInvariant();
        if (pair != null) return pair.Id == "notes" ? "notes"
            : t.StartsWith("fill & spill", StringComparison.Ordinal) ? "fillspill" : "files";
        // The trial and its ending open the license page.
        if (t.StartsWith("nas sync trial", StringComparison.Ordinal)
            || t.StartsWith("nas sync's free trial", StringComparison.Ordinal)
            || t.EndsWith("needs an updates renewal", StringComparison.Ordinal)
            || t.StartsWith("your nas sync", StringComparison.Ordinal) && t.EndsWith(" has ended", StringComparison.Ordinal)) return "license";
        // An unlock that still stands, or another PC's change, opens the Bastion page.
        if (t.EndsWith(" is still unlocked", StringComparison.Ordinal)
            || t.StartsWith("another pc changed \"", StringComparison.Ordinal)) return "bastion";
        if (t.StartsWith("notes sync", StringComparison.Ordinal) || t.StartsWith("obsidian", StringComparison.Ordinal)) return "notes";
        if (t.StartsWith("fill & spill", StringComparison.Ordinal)) return "fillspill";
        if (t.StartsWith("file sync", StringComparison.Ordinal) || t.StartsWith("first sync of ", StringComparison.Ordinal)
            || t == "move" || t.StartsWith("move ", StringComparison.Ordinal)) return "files";
        if (t.StartsWith("drive", StringComparison.Ordinal)) return "volumes";
        // "NAS Sync full in 3 days" matches here and opens shares, which is why this test comes
        // before the general "nas sync " test below.
        if (Forecast().IsMatch(t)) return "shares";
        // Other titles beginning "nas sync " open the overview page; any unmatched title falls
        // back to shares.
        return t.StartsWith("nas sync ", StringComparison.Ordinal) ? "overview" : "shares";
    }

    [GeneratedRegex("^nas \\S+ full in ")] private static partial Regex Forecast();
}
