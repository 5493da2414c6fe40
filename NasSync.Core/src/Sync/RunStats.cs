/*
 * Stores one comma-separated line per finished engine run and reads the lines back as records.
 * RunRecord.Line writes the fields and Parse reverses it, returning null for lines it can't trust.
 * RunStats.Record appends under a process-wide lock and rewrites the file down to its newest lines
 * once it grows too long, while Since parses, filters and sorts what is on disk.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NasSync.Core.Sync;

/// <summary>
/// One finished engine pass, as the numbers the timings report reads back later.
/// </summary>
public sealed record RunRecord(
    DateTime StartUtc, double Seconds, int Files, int Deletes, long Bytes, int Exit, string Pair)
{
    // bytes·s⁻¹ → MB/s
    public double? Throughput => Bytes > 0
        ? Bytes / Math.Max(Seconds, 0.01) / (1 << 20)
        : null;

    public DateTime EndUtc => StartUtc.AddSeconds(Seconds);

    // The whole-folder byte count — zero where none was recorded.
    public long Full { get; init; }

    // Full where one was recorded, the bytes the engine moved otherwise.
    public long FullBytes => Math.Max(Full, Bytes);

    // One comma-separated line per run, under the invariant convention: the
    // start as epoch seconds, elapsed seconds with two decimals, files,
    // deletes, bytes, exit code, the pair's id and FullBytes.
    public string Line()
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        // StartUtc is relabelled as UTC before the epoch conversion, so its ticks are not shifted
        // by a local offset; Seconds rounds to two decimals, 3.456 giving 3.46.
        return string.Join(',',
            new DateTimeOffset(DateTime.SpecifyKind(StartUtc, DateTimeKind.Utc))
                .ToUnixTimeSeconds().ToString(c),
            Seconds.ToString("0.00", c), Files.ToString(c), Deletes.ToString(c),
            Bytes.ToString(c), Exit.ToString(c), Pair, FullBytes.ToString(c));
    }

    // Null where a line doesn't carry a sane record — a truncated tail, a stray
    // line from a manual edit: the caller drops what doesn't parse. A six-field
    // line has no pair id and no whole-folder size.
    public static RunRecord? Parse(string line)
    {
        int Int(string x) => int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;
        string[] f = line.Split(',');
        CultureInfo c = CultureInfo.InvariantCulture;
        // Only the start and elapsed fields are required: the start must be a positive epoch
        // second and the elapsed time a finite number.
        if (f.Length < 6 ||
            !long.TryParse(f[0], NumberStyles.Integer, c, out long sec) ||
            !double.TryParse(f[1], NumberStyles.Float, c, out double secs) ||
            sec <= 0 || double.IsNaN(secs) || double.IsInfinity(secs))
            return null;
        long size = long.TryParse(f[4], NumberStyles.Integer, c, out long n2) ? n2 : 0;
        // a negative byte count is clamped to zero, and a whole-folder figure
        // not above the payload is dropped.
        long full = f.Length > 7 && long.TryParse(f[7], NumberStyles.Integer, c, out long nf) && nf > size ? nf : 0;
        // Elapsed time is floored at 0.01 s and bad counts fall back to 0 through Int. Line writes
        // FullBytes, which is never below Bytes, so when no Full was set, field 7 equals the bytes
        // and reads back as Full 0.
        return new RunRecord(
            DateTimeOffset.FromUnixTimeSeconds(sec).UtcDateTime, Math.Max(secs, 0.01),
            Int(f[2]), Int(f[3]), Math.Max(size, 0), Int(f[5]), f.Length > 6 ? f[6] : "") { Full = full };
    }
}

/// <summary>
/// Every finished engine pass, as a running list on disk: one line per pass,
/// appended, and cut back to the newest <see cref="Kept"/> once it passes
/// <see cref="Limit"/>.
/// </summary>
public sealed class RunStats(string file)
{
    /// <summary>
    /// The file may reach 6001 lines before a rewrite cuts it to the newest 5000, so trims come
    /// about once per thousand appends.
    /// </summary>
    public const int Limit = 6000, Kept = 5000;

    public string File { get; } = file;
    /// <summary>
    /// Each access builds a new instance; instances share only the path and the static Gate.
    /// </summary>
    public static RunStats Default => new(Path.Combine(AppPaths.DataFolder, "Stats", "filesync.csv"));

    // Appends and trims within this process go one at a time.
    private static readonly Lock Gate = new();

    public void Record(RunRecord r)
    {
        using var g = Gate.EnterScope();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            System.IO.File.AppendAllText(File, r.Line() + "\n");
            // The count is taken after the append, so it includes the new line, and blank lines
            // are not counted.
            List<string> lines = Lines();
            if (lines.Count <= Limit) return;
            string temp = File + ".tmp";
            // The trimmed copy goes to a side file first and is swapped in through
            // SharedFile.Replace rather than rewriting File in place.
            System.IO.File.WriteAllText(temp, string.Join("\n", lines.Skip(lines.Count - Kept)) + "\n");
            SharedFile.Replace(temp, File);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An IO or access failure loses this run's line but never reaches the caller.
            Log.Write("filesync", "a run's figures weren't saved: " + e.Message);
        }
    }

    /// <summary>Every run that started at or after this time, oldest first — null
    /// when the store couldn't be read.
    /// </summary>
    public List<RunRecord> Since(DateTime utc)
    {
        try
        {
            // Unparseable lines drop out here, so a damaged line costs only its own record.
            return [.. Lines().Select(RunRecord.Parse).OfType<RunRecord>()
                .Where(r => r.StartUtc >= utc).OrderBy(r => r.StartUtc)];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    // The file's lines, empty ones dropped.
    private List<string> Lines()
    {
        // The FileShare flags let other handles read, write or delete the file while this read is
        // open.
        if (!System.IO.File.Exists(File)) return [];
        using FileStream s = new(File, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        using StreamReader r = new(s);
        List<string> lines = [];
        for (string line; (line = r.ReadLine()) is not null;)
            if (line.Length > 0) lines.Add(line);
        return lines;
    }
}
