/*
 * Tries ever sparser strides over the labels that fit the span, clamping each label inside it. A
 * clamped end label that collides with its neighbour is trimmed, and the first stride with no
 * clashes left is returned.
 */
namespace NasSync.Core.Status;

/// Which of a graph axis's labels to draw when they can't all sit a readable gap apart: every label,
/// then every second, every third and so on, keeping the first spacing at which none clash. A label
/// pushed back inside the ends is dropped when it clashes with its neighbour.
public static class AxisLabels
{
    public const double Gap = 6;   // a readable gap between labels, in pixels

    /// Per label a left x and a width; the result is the labels to draw with their x, pulled back
    /// inside from/to. Empty when no spacing works.
    public static List<(int Index, double X)> Place(IReadOnlyList<(double X, double W)> wanted,
                                                    double from, double to, double gap = Gap)
    {
        bool Clashes((int Index, double X, double W, bool Nudged) a, (int Index, double X, double W, bool Nudged) b)
            => b.X < a.X + a.W + gap;
        // Labels wider than the span are left out before any stride is tried. The returned indices
        // still point into wanted.
        var fits = Enumerable.Range(0, wanted.Count).Where(i => wanted[i].W <= to - from).ToList();
        for (int packing = 1; packing <= fits.Count; packing++)
        {
            var drawn = new List<(int Index, double X, double W, bool Nudged)>();
            for (int k = 0; k < fits.Count; k += packing)
            {
                var (x, w) = wanted[fits[k]];
                // For example, take a span of 0–100 and four labels 25 wide at 0, 30, 60 and 90.
                // The last is pulled to 75, clashes with 60 and is dropped. Labels at 0 and 30
                // still clash (30 < 31), so stride 2 yields 0 and 60.
                double drawnX = Math.Max(from, Math.Min(x, to - w));
                drawn.Add((fits[k], drawnX, w, Math.Abs(drawnX - x) > 0.01));
            }
            if (drawn.Count > 1 && drawn[^1].Nudged && Clashes(drawn[^2], drawn[^1])) drawn.RemoveAt(drawn.Count - 1);
            if (drawn.Count > 1 && drawn[0].Nudged && Clashes(drawn[0], drawn[1])) drawn.RemoveAt(0);
            // A lone label has no neighbour, so the widest stride succeeds whenever any label
            // fits.
            if (drawn.Zip(drawn.Skip(1)).All(p => !Clashes(p.First, p.Second)))
                return drawn.Select(p => (p.Index, p.X)).ToList();
        }
        return [];
    }
}
