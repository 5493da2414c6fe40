using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.RegularExpressions;

namespace NasSync.Agent
{
    /// <summary>
    /// Reads SVG-style path data (M, L, Q, A and Z, plus F for the fill mode) into a GraphicsPath.
    /// </summary>
    internal static partial class PathData
    {
        // A command letter, or a number which may have a fraction on it or begin with a dot.
        [GeneratedRegex("[A-Za-z]|-?(?:\\d+\\.?\\d*|\\.\\d+)")]
        private static partial Regex Token();

        public static GraphicsPath Parse(string data)
        {
            GraphicsPath path = new GraphicsPath();
            List<string> tokens = Token().Matches(data).Select(m => m.Value).ToList();
            int i = 0;
            float Num() => float.Parse(tokens[i++], CultureInfo.InvariantCulture);
            PointF Pt() => new PointF(Num(), Num());
            char command = ' ';
            PointF at = new PointF(), start = new PointF();   // where the path is up to, and where the open figure began
            while (i < tokens.Count)
            {
                // A letter sets the command; numbers without one repeat the last command.
                if (char.IsLetter(tokens[i][0]))
                {
                    command = tokens[i++][0];
                    if (command == 'Z') { path.CloseFigure(); at = start; continue; }
                }
                switch (command)
                {
                    case 'F':
                        path.FillMode = Num() == 1 ? FillMode.Winding : FillMode.Alternate;
                        break;
                    case 'M':
                        path.StartFigure();
                        at = start = Pt();
                        break;
                    case 'L':
                    {
                        PointF to = Pt();
                        path.AddLine(at, to);
                        at = to;
                        break;
                    }
                    // A quadratic curve, drawn as the cubic Bezier of the same shape.
                    case 'Q':
                    {
                        PointF off = Pt(), to = Pt();
                        path.AddBezier(at, Toward(at, off), Toward(to, off), to);
                        at = to;
                        break;
                    }
                    case 'A':
                    {
                        float radius = Num(); Num(); Num();
                        bool large = Num() != 0, clockwise = Num() != 0;
                        PointF to = Pt();
                        Arc(path, at, to, radius, large, clockwise);
                        at = to;
                        break;
                    }
                    default: throw new FormatException($"Path data this reader doesn't know: {command}");
                }
            }
            return path;
        }

        private static PointF Toward(PointF from, PointF control)
            => new PointF(from.X + (control.X - from.X) * 2 / 3, from.Y + (control.Y - from.Y) * 2 / 3);

        // Adds the arc of the given radius from a to b; the size flag and the sweep flag choose which of
        // the possible arcs. A radius too small to reach from one end to the other is grown to fit.
        private static void Arc(GraphicsPath path, PointF a, PointF b, double r, bool large, bool clockwise)
        {
            double hx = (a.X - b.X) / 2, hy = (a.Y - b.Y) / 2;
            double d2 = hx * hx + hy * hy;
            if (d2 == 0) return;
            r = Math.Max(r, Math.Sqrt(d2));
            double k = Math.Sqrt(Math.Max(0, (r * r - d2) / d2)) * (large == clockwise ? -1 : 1);
            double cx = k * hy + (a.X + b.X) / 2, cy = -k * hx + (a.Y + b.Y) / 2;
            double from = Math.Atan2(a.Y - cy, a.X - cx), sweep = Math.Atan2(b.Y - cy, b.X - cx) - from;
            if (clockwise && sweep < 0) sweep += 2 * Math.PI;
            else if (!clockwise && sweep > 0) sweep -= 2 * Math.PI;
            path.AddArc((float)(cx - r), (float)(cy - r), (float)(2 * r), (float)(2 * r), (float)(from * 180 / Math.PI), (float)(sweep * 180 / Math.PI));
        }
    }
}
