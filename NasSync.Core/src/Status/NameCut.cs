/*
 * Shortens text by cutting out its middle. Middle keeps the first half (rounded up) and the last
 * half of a character count, with an ellipsis between them. FitBy binary-searches for the largest
 * count whose result the caller's test accepts, and Fit supplies that test for a single width.
 */
namespace NasSync.Core.Status;

/// <summary>
/// Fitting words to room, in measured pixels rather than characters. The caller's measurement decides,
/// so the cut can't drift from what's drawn.
/// </summary>
public static class NameCut
{
    /// <summary>
    /// <paramref name="text"/> with its middle replaced by an ellipsis, keeping about <paramref name="keep"/>
    /// characters from its two ends; the whole text when it's no longer than that.
    /// </summary>
    public static string Middle(string text, int keep)
        => keep < text.Length
            ? text[..((Math.Max(0, keep) + 1) / 2)].TrimEnd() + "…" + text[^(Math.Max(0, keep) / 2)..].TrimStart()
            : text;


    /// <summary>
    /// <paramref name="text"/>, cut out of the middle until <paramref name="wide"/> says the line fits
    /// <paramref name="width"/>. Nothing fitting still says <paramref name="lead"/> and an ellipsis, so
    /// the question is always answered with something.
    /// </summary>
    public static string Fit(string text, double width, Func<string, double> wide, string lead = "")
        => FitBy(text, s => wide(s) <= width + 0.5, lead);

    /// <summary>
    /// <see cref="Fit"/> against anything rather than one width: a name that has to fit two labels at once,
    /// say. Searched by halving rather than a character at a time, so a long name costs a few measurements
    /// instead of one per character it shed.
    /// </summary>
    public static string FitBy(string text, Func<string, bool> fits, string lead = "")
    {
        string Keep(int n) => Middle(text, n);
        // Texts under two characters come back whole even when they don't fit.
        if (text.Length < 2 || fits(lead + text))
            return lead + text;
        // hi stops one short of the length, because keeping every character returns the whole
        // text, which was already rejected.
        int lo = 0, hi = text.Length - 1;
        while (lo < hi)
        {
            // Rounding up keeps lo = mid moving forward, so the loop ends. For example,
            // Middle("abcdefghij", 5) gives "abc…ij".
            var mid = (lo + hi + 1) / 2;
            if (fits(lead + Keep(mid)))
                lo = mid;
            else
                hi = mid - 1;
        }
        // If nothing fits, lo ends at 0 and the result is lead plus a lone ellipsis.
        return lead + Keep(lo);
    }
}
