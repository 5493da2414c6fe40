/*
 * Turns the free-text detail of a safety pause into fixed sentences, alongside the console
 * questions and the banner that report the same pause. Facts matches the detail against Changes,
 * reads its counts through Number, and finishes the text with Capital and Sentence. A detail it
 * cannot read passes through those last two alone.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace NasSync.Core.Status;

/// <summary>
/// What every surface (the menu, its balloon, the window, desktop notifications) says about a safety
/// intervention, in one voice, so the same event never reads three ways.
/// </summary>
public static partial class SafetyWords
{
    /// <summary>
    /// Ends Ask, NotesAsk and Banner, so all three close with the same instruction.
    /// </summary>
    public const string Review = "Review the changes, and if you made them, choose Sync Anyway.";

    /// <summary>
    /// The question printed to the console, which never names a pair: a command line run takes what it is given.
    /// </summary>
    public const string Ask = "NAS Sync paused this pair in case something like ransomware did it, so nothing has been copied since. " + Review;

    /// <summary>
    /// The same question as <see cref="Ask"/>, asked about Notes Sync rather than a pair.
    /// </summary>
    public const string NotesAsk = "NAS Sync paused Notes Sync in case something like ransomware did it, so nothing has been copied since. " + Review;

    /// <summary>
    /// What the facts call the paused pair where no pair is being named; <see cref="Facts"/> says "this pair" for it.
    /// </summary>
    public const string APair = "a pair";

    /// <summary>
    /// The facts of a safety pause as their own sentences: "2,070 of the 2,580 files in a folder were deleted or
    /// changed" and the share of them since the last sync where the detail opens with them, a period at the end,
    /// and no bullet character, because each caller adds its own.
    /// A detail this does not recognise is returned as a sentence with its first letter raised, and an empty one
    /// says only that the safety check paused <paramref name="subject"/>.
    /// </summary>
    public static string Facts(string detail, int limit, string subject = APair)
    {
        detail = detail.Trim();
        // `[\d,]+` takes the separators along with the digits, and `Replace` throws them away before parsing: without
        // it, "2,070 of 2,580" has no rule matching a "2," total and nothing counts.
        var m = Changes().Match(detail);
        if (!m.Success)
        {
            // An empty detail gets the generic sentence, where the default subject is said as
            // "this pair". Any other unreadable detail keeps its words and gains a capital and a
            // closing period.
            return detail.Length == 0
                ? "The safety check paused " + (subject == APair ? "this pair" : subject) + " because many of its files changed at once."
                : Sentence(Capital(detail));
        }

        var deleted = Number(m, "d");
        var changed = Number(m, "c");
        var percent = Number(m, "pct");
        var disks = Number(m, "disks");
        // The detail's leading count is not captured, so the total is rebuilt from the deleted and
        // changed groups.
        var files = deleted + changed;

        var what = $"{files:N0} of the {Number(m, "total"):N0} files in {m.Groups["name"].Value}";
        // With 2,000 deleted and 70 changed of 2,580 in Photos at 80% and a limit of 50, this
        // gives "2,070 of the 2,580 files in Photos were deleted or changed (2,000 deleted, 70
        // changed) since the last sync: 80%, and the safety check pauses a pair at 50%." The
        // counts use the current culture's format. A zero count drops its half of the wording, and
        // a limit of 0, or a share below it, ends the sentence at the percentage.
        var facts = (deleted == 0 ? what + " changed" :
                     changed == 0 ? what + " were deleted" :
                                    $"{what} were deleted or changed ({deleted:N0} deleted, {changed:N0} changed)")
            + " since the last sync: " + m.Groups["pct"].Value + "%"
            + (limit > 0 && percent >= limit ? $", and the safety check pauses {subject} at {limit}%." : ".");

        if (disks > 0)
        {
            facts += " That doesn't count " +
                     (disks == 1 ? "1 virtual machine disk that is intact." : $"{disks:N0} virtual machine disks that are intact.");
        }

        // Ask and Banner already say that nothing has been copied, so that phrase is cut from the
        // trailing text, along with the stray periods and spaces around it.
        var rest = NothingCopied().Replace(m.Groups["rest"].Value, "").Trim('.', ' ');
        return facts + (rest.Length == 0 ? "" : " " + Sentence(Capital(rest)));
    }

    public static string Banner(string when) =>
        (when is { Length: > 0 } ? $"Nothing has been copied since {when}." : "Nothing has been copied since.") +
        " NAS Sync paused it in case something like ransomware did this. " + Review;

    private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private static string Sentence(string s)
    {
        s = s.Trim();
        // A period is added only where no ., !, ? or ellipsis already ends the text, and an empty
        // string stays empty.
        return s.Length > 0 && !".!?…".Contains(s[^1]) ? s + "." : s;
    }

    /// <summary>
    /// A count from the match with its thousands separators taken out, or 0 where the group holds none.
    /// </summary>
    private static int Number(Match m, string group) =>
        int.TryParse(m.Groups[group].Value.Replace(",", "", StringComparison.Ordinal),
                     NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>
    /// The lazy name group stops at the first " would change at once (". The pct group takes digits
    /// without separators, and Singleline lets the rest group run across line breaks.
    /// </summary>
    [GeneratedRegex(@"^[\d,]+ of (?<total>[\d,]+) files in (?<name>.+?) would change at once \((?<d>[\d,]+) deleted, (?<c>[\d,]+) changed: (?<pct>\d+)%\)" +
        @"(?:, not counting (?<disks>[\d,]+) virtual disk files? that (?:is|are) intact)?(?<rest>.*)$", RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex Changes();

    [GeneratedRegex(@"\s*Nothing (was|has been) copied( since)?\.?")]
    private static partial Regex NothingCopied();
}
