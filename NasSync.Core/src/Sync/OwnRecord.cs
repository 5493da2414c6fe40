/*
 * Keeps a line-based file of the changes applied on each side, and replays one side's changes to a
 * callback with the byte offset just past each line. Took appends 'N' lines, and Each reads the
 * file from offset zero, holding 'N' changes until a fold marker or another change line releases
 * them. Begins and Ended frame each window. Each reports true only when at least as many 'S'
 * markers were read as Begins calls, and one Ended(false) makes it false for good. A record from
 * Of reads without any window and keeps its file.
 */
namespace NasSync.Core.Sync;

// ---------------------------------------------------------------------------
//  THE APPLY RECORD
//
//  When the engine puts a change into a folder, the folder's own watcher
//  hears it. This record lists what the engine applied, so those changes can
//  be told apart from real ones and handed over only once their batch is done.
// ---------------------------------------------------------------------------
public readonly record struct OwnChange(char Kind, long Size, string Path);

// One window's worth, as a handle.
public sealed partial class OwnRecord : IDisposable
{
    /// <summary>
    /// Dispose deletes the file only while this is false, so both caller-named files and Of records
    /// survive it.
    /// </summary>
    private readonly bool _kept;
    private readonly bool _over;     // it was already there before a window began
    /// <summary>
    /// Number of Begins calls; Each needs at least this many 'S' markers before it reports true.
    /// </summary>
    private int _passes;
    /// <summary>
    /// Set only by Ended(false) and never cleared, so every later Each returns false.
    /// </summary>
    private volatile bool _lost;     // the file is unreadable: the holding is a lie
    private readonly long[] _seen = new long[2];  // per side, through what is already done

    // A window's own: is deleted with it. An external apply's: is not.
    public OwnRecord(string? file = null)
    {
        _kept = file is not null;
        File = file ?? Path.Combine(Path.GetTempPath(),
            $"nassync-engine-{Guid.NewGuid().ToString("N")}.own");
        if (_kept)
            SharedFile.Delete(File);
    }

    // Over an existing file: kept on dispose and read without waiting for a pass.
    private OwnRecord(string file, bool over) { _kept = over; _over = over; File = file; }

    internal static OwnRecord Of(string file) => new(file, over: true);

    public string File { get; }

    // Bytes the file has reached.
    public long Length
    {
        get
        {
            try { var f = new FileInfo(File); return f.Exists ? f.Length : 0L; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0L; }
        }
    }

    // One side's window just started.
    public void Begins() => Interlocked.Increment(ref _passes);

    // Out of compare: the holding is no longer what is on the path.
    public void Ended(bool kept) { if (!kept) _lost = true; }

    // What one side has already been handed - a take's own bound.
    internal long Seen(int side) => Volatile.Read(ref _seen[side]);
    internal void Saw(int side, long upTo) => Volatile.Write(ref _seen[side], upTo);

    // Hands each change this side recorded to `each`, with the offset just
    // past its line. 'N' lines are held until the next fold marker: 'S' opens
    // a fold and drops what is held, 'E' finishes one and hands it over.
    // False when the file is missing or holds a line that cannot be read;
    // true only once as many folds opened as windows began and the record
    // was not lost.
    internal bool Each(int side, Action<OwnChange, long> each)
    {
        int pass = Volatile.Read(ref _passes);
        // A normal record with no window begun returns true without opening the file, while a lost
        // one returns false.
        if (!_over) { if (_lost || pass == 0) return !_lost; }
        int count = 0;
        (OwnChange change, long betweenOffsets)? last = null;
        var taken = new List<(OwnChange change, long betweenOffsets)>();
        // Done(true) hands over last and then the held 'N' changes; Done(false) drops last but
        // still hands over the held 'N' changes, each with the offset recorded when it was read.
        void Done(bool it) {
            if (it && last is { } delivered) each(delivered.change, delivered.betweenOffsets);
            last = null;
            foreach (var (change, betweenOffsets) in taken) each(change, betweenOffsets);
            taken.Clear();
        }
        try {
            using var fs = Opened();
            var buf = new byte[65536]; int len = 0; long off = 0;
            int n;
            while ((n = fs.Read(buf, len, buf.Length - len)) > 0) {
                len += n;
                int start = 0, i;
                while ((i = Array.IndexOf(buf, (byte)'\n', start, len - start)) >= 0) {
                    // For the line "N 0 a" and its newline, off grows by 6, so the offset points
                    // at the next line's first byte.
                    off += i - start + 1;
                    var span = buf.AsSpan(start, i - start);
                    if (span.Length == 1 && span[0] == (byte)'S') {
                        count++; Done(false);
                    } else if (span.Length == 1 && span[0] == (byte)'E') {
                        Done(true);      // the far side's fold has finished: that record is done
                    } else {
                        // A change line needs a kind byte, a space, a side byte, a space and at
                        // least one more byte; a short line like "N 0" fails the whole read.
                        if (span.Length < 5 || span[1] != (byte)' ' || span[3] != (byte)' ') return false;
                        // Lines for the other side are only shape-checked and never parsed, so a
                        // bad kind or size there does not fail the read.
                        bool own = span[2] == (byte)'0' + side;
                        var change = own ? Change(span) : new OwnChange();
                        if (change is null) return false;
                        if (span[0] == (byte)'N') {
                            if (own) taken.Add((change.Value, off));
                        } else {
                            // Any non-'N' change line first releases what is held, so changes are
                            // handed over in file order.
                            Done(true);
                            if (own) {
                                // For an Of record, own non-'X' changes wait in last so a
                                // following 'S' can still drop them; 'X' changes, and every change
                                // of a normal record, go out at once.
                                if (_over && change.Value.Kind != 'X') last = (change.Value, off);
                                else each(change.Value, off);
                            }
                        }
                    }
                    start = i + 1;
                }
                Span<byte> rest = buf.AsSpan(start, len - start);
                rest.CopyTo(buf);
                len -= start;
                // The unfinished tail has moved to the front; if one line fills the whole buffer,
                // the buffer doubles so that line can still complete.
                if (len == buf.Length) Array.Resize(ref buf, buf.Length * 2);
            }
            Done(false);
        } catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) {
            return false;
        }
        // For example, two Begins calls and one 'S' line give false even if every line parsed.
        return count >= pass && !_lost;
    }

    // A change line: `<kind> <side> <path>`, or `P <side> <size> <path>` with
    // the size in invariant digits only.
    static OwnChange? Change(ReadOnlySpan<byte> line)
    {
        char kind = (char)line[0];
        var at = line[4..];
        long size = 0;
        if (kind == 'P') {
            var end = at.IndexOf((byte)' ');
            // For "P 1 42 a/b" the size is 42 and the path is "a/b"; a sign, a blank or an empty
            // size makes the line unreadable.
            if (end < 1 || !long.TryParse(at[..end],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out size))
                return null;
            at = at[(end + 1)..];
        } else if (kind is 'D' or 'M' or 'N' or 'X') {
        } else return null;
        return new OwnChange(kind, size, System.Text.Encoding.UTF8.GetString(at));
    }

    // A batch's paths, filed: one N line each, carrying the side that owns the
    // change. Only written while the record still exists.
    internal static void Took(string file, int side, IReadOnlyList<string> paths)
    {
        // Each path becomes one line, so side 1 and "a/b" give "N 1 a/b"; nothing is written when
        // the file no longer exists or the list is empty.
        if (System.IO.File.Exists(file) && paths.Count > 0)
            SharedFile.Append(file, string.Concat(paths.Select(p => $"N {side} {p}\n")));
    }

    public void Dispose() { if (!_kept) try { System.IO.File.Delete(File); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }  // a locked file now is a leftover, not silence
}
