/*
 * Mirrors large source files to a destination tree in 1 MB blocks and keeps each file's state on
 * the local disk. Pass walks the source for files at or above MinBytes and hands each one to
 * OneFile. It then settles the saved records whose source file was not found. OneFile picks one
 * route per file: do nothing, move a renamed copy, adopt an existing copy, rewrite only the
 * changed blocks (Update), or write a fresh copy and rename it in (CopyWhole). A file's state is a
 * .sig record (sizes, stamps, one 16-byte SHA-256 prefix per block) plus a .journal that exists
 * only while a block rewrite is unfinished, and KeepVersion saves a destination copy to version
 * history before it is overwritten or deleted.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>Updates one big file by its blocks: the NAS already holds nearly all of it,
/// so what crosses is what _changed_, not the file. The whole file is always the
/// fallback - no saved copy, a bigger/newer/older one, or a copy that didn't check out.</summary>
public sealed class Delta(string root)
{
    /// <summary>
    /// Files below this size (64 &lt;&lt; 20, i.e. 64 MB) are never gathered by BigFiles. MinBytes
    /// starts from this value.
    /// </summary>
    public const long MinSize = 64L << 20;
    /// <summary>
    /// Every digest covers this many bytes. Load rejects a record saved with any other block size,
    /// because its digests would cover different byte ranges.
    /// </summary>
    public const int Block = 1 << 20;
    /// <summary>
    /// Only the first 16 of SHA-256's 32 bytes are kept per block, so a 100 MB file's record
    /// carries 100 × 16 = 1600 bytes of digests.
    /// </summary>
    public const int HashLen = 16;
    /// <summary>
    /// First tab-separated field of every record header. Load refuses any header that doesn't start
    /// with it.
    /// </summary>
    const string Magic = "nassync-delta 1";

    // Unbuffered reads of the destination: what's checked is what's on the drive, not
    // what the cache still holds.
    const FileOptions NoBuffering = (FileOptions)0x20000000;
    // Offline, or recalled from the cloud on data access.
    const FileAttributes CloudOnly = FileAttributes.Offline | (FileAttributes)0x400000;

    public static Delta Default => new(Path.Combine(AppPaths.DataFolder, "Delta"));

    public string Root { get; } = root;

    /// <summary>
    /// Size threshold used both by the walk and by the gone-record check in Pass. It is init-only,
    /// so it stays fixed for the instance's life.
    /// </summary>
    public long MinBytes { get; init; } = MinSize;

    /// <summary>The name of the pair's generated profile.</summary>
    public static string ProfileName(string id) => "nassync-delta-" + id;

    /// <summary>Block updates need a pair that copies toward the NAS and has no limit set.</summary>
    public static bool PairOK(Pair p, string mode) =>
        PairModes.ToNasSide(mode) && p.Limit.Trim().Length == 0;

    /// <summary>One folder per pair, named by the pair's id.</summary>
    public string DirFor(string id) => Path.Combine(Root, id);

    /// <summary>Lower-case hex of the first 128 bits of the SHA-256 of the pair-relative path:
    /// file names never hold a user's own path.</summary>
    public static string Key(string rel)
    {
        // Hashes the UTF-8 bytes of the relative path exactly as given, so the key is
        // case-sensitive: "A/x" and "a/x" get different keys.
        var d = SHA256.HashData(Encoding.UTF8.GetBytes(rel));
        // Sixteen bytes give 32 lower-case hex characters, which become the base name of the
        // record's .sig and .journal files.
        return Convert.ToHexStringLower(d.AsSpan(0, 16));
    }

    /// <summary>A size for the user: in MB below a GB (a last partial MB said as one),
    /// then in GB.</summary>
    public static string MbText(long b) => b < 1L << 30
        ? Math.Max(b > 0 ? 1 : 0, b >> 20).ToString(CultureInfo.InvariantCulture) + " MB"
        : (b / 1073741824.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB";

    // Removes the pair's saved samplings and, given the archive folder, its generated profile.
    public void Forget(string id, string? archiveDir = null)
    {
        // A blank id would be the whole root (".." walks up); a pair id is a hex key, so
        // anything that isn't one is refused.
        if (id.Length == 0 || id.Contains('/') || id.Contains('\\') || id.Contains("..", StringComparison.Ordinal)) return;
        var dir = DirFor(id);
        try
        {
            // Only our own files: a stray file in the folder is somebody else's.
            if (Directory.Exists(dir))
            {
                foreach (var f in Directory.EnumerateFiles(dir))
                {
                    var n = Path.GetFileName(f);
                    // These are the names this class writes into the pair folder: records, their
                    // .new temp files, journals and the progress file.
                    if (n == "progress" || n.EndsWith(".sig", StringComparison.Ordinal) || n.EndsWith(".journal", StringComparison.Ordinal)
                        || n.EndsWith(".new", StringComparison.Ordinal))
                        TryDelete(f);
                }
                // This delete is non-recursive. A folder still holding other files throws
                // IOException, which is caught below, so the folder simply stays.
                Directory.Delete(dir); // only when the folder ends up empty
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // The pair's profile too.
        if (archiveDir != null) TryDelete(Path.Combine(archiveDir, ProfileName(id) + ".prf"));
    }

    /// <summary>Writes the pair's generated profile: the pair's own profile included first,
    /// then one regex ignore per given pattern. Written beside and moved into place.</summary>
    public static string WriteProfile(string archiveDir, string id, IEnumerable<string> ignore, string? include)
    {
        // Created first so the temp-file write below can't fail for a missing folder.
        Directory.CreateDirectory(archiveDir);
        var text = new StringBuilder("# Big files NAS Sync copies block by block (File Sync pair " + id + "). Generated, don't edit.\n");
        if (include != null) text.Append("include ").Append(include).Append(".prf\n");
        // Duplicates are removed and the order is fixed by ordinal sort, so the same pattern set
        // always yields the same text whatever order it arrives in.
        foreach (var r in ignore.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
            text.Append("ignore = Regex ").Append(FillSpill.RegexLiteral(r)).Append('\n');

        var dest = Path.Combine(archiveDir, ProfileName(id) + ".prf");
        // Written in full under a .new name and then moved over the real name, so the profile's
        // name only ever points at a complete file. The encoding is UTF-8 without a byte-order
        // mark.
        File.WriteAllText(dest + ".new", text.ToString(), new UTF8Encoding(false));
        File.Move(dest + ".new", dest, true);
        // Returned without the .prf extension, which is the form the include line above uses.
        return ProfileName(id);
    }

    /// <summary>One pass over the pair: every big file is updated, adopted or copied whole,
    /// and on a mirror the NAS copies whose source is gone are deleted.</summary>
    public DeltaResult Pass(DeltaRun run)
    {
        var result = new DeltaResult();
        // If either root is missing the result is empty, before anything is read or dropped, so a
        // lost source root is never read as every file having vanished.
        if (!Directory.Exists(PathX.Extended(run.Local)) || !Directory.Exists(PathX.Extended(run.Dest))) return result;
        string dir = DirFor(run.Id);
        Directory.CreateDirectory(dir);

        // Also stops when the Changed callback returns true. This is checked before each file and
        // before each gone record.
        bool Stopped() => run.Stop.IsCancellationRequested || (run.Changed?.Invoke() ?? false);

        // Files covered by the run's Moved list are left out here. Their saved records are dropped
        // in the loop below instead.
        var files = BigFiles(run.Local, run.Ignores, run.Stop, run.Within)
            .Where(f => run.Moved == null || !FillSpill.IsMoved(f.Rel, run.Moved))
            .ToList();
        // Keys of every file found this pass. A .sig whose key isn't in this set belongs to a file
        // that wasn't found.
        var keys = files.Select(f => Key(f.Rel)).ToHashSet(StringComparer.Ordinal);
        // With Within set, only records under those paths can become gone. Records outside them
        // are left as they are.
        var scope = run.Within == null ? null : PathSync.Keys(run.Within);
        // Folded names catch a case-only rename. A gone record whose folded path equals a current
        // file's folded path counts as excluded, so its NAS copy isn't deleted, only its record.
        var folded = files.Select(f => Names.Fold(f.Rel)).ToHashSet(StringComparer.Ordinal);

        // Saved samplings whose file wasn't found this pass: rename candidates, then deletions.
        var gone = new Dictionary<string, Record>(StringComparer.Ordinal);
        foreach (var sig in Directory.EnumerateFiles(dir, "*.sig"))
        {
            string key = Path.GetFileNameWithoutExtension(sig);
            if (keys.Contains(key)) continue;
            // A record that can't be read or parsed is removed together with its journal.
            var rec = Load(dir, key);
            if (rec == null) { Drop(dir, key); continue; }
            // Out of scope: this record is neither a rename candidate nor deleted, and is left
            // untouched.
            if (scope != null && !PathSync.Under(rec.Rel, scope)) continue;
            var moved = run.Moved;
            // That file's move is handled elsewhere, so only its record goes.
            if (moved != null && FillSpill.IsMoved(rec.Rel, moved)) Drop(dir, key);
            else gone[key] = rec;
        }

        foreach (var (rel, full, st) in files)
        {
            if (Stopped()) break;
            long sent = 0;
            Outcome outcome;
            // sent is filled in by reference even when the outcome ends up Busy. Only Updated and
            // Whole add it to the result.
            try { outcome = OneFile(run, rel, full, st, Key(rel), dir, gone, ref sent); }
            catch (OperationCanceledException) { outcome = Outcome.Busy; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or EngineException)
            {
                run.Note($"[{run.Name}] {Show(rel)}: {FileOps.Clean(e.Message)}; it's left to the usual copy.");
                outcome = Outcome.Engine;
            }
            // Every outcome except Engine adds the path to Ignore. Engine, whether from a thrown
            // error or from OneFile itself, leaves the path to the usual copy.
            switch (outcome)
            {
                case Outcome.Unchanged:
                case Outcome.Busy:
                    result.Ignore.Add(rel);
                    break;
                case Outcome.Held:
                    result.Ignore.Add(rel);
                    // A held copy is also listed in Skipped or Failed, depending on the reason
                    // NotReplaced builds for the destination path.
                    Skip(run, result, rel, FileOps.NotReplaced(PathX.Extended(PathX.Join(run.Dest, rel))));
                    break;
                case Outcome.Adopted:
                    result.Ignore.Add(rel);
                    result.Adopted++;
                    break;
                case Outcome.Updated:
                case Outcome.Whole:
                    result.Ignore.Add(rel);
                    result.Sent += sent;
                    result.Size += st.Size;
                    result.Changes.Add(new BusyChange(rel, 1, sent));
                    // Own, when set, is told the file was written at its full size.
                    run.Own?.Put(1, rel, st.Size);
                    if (outcome == Outcome.Whole) result.Whole++;
                    else result.Updated++;
                    run.Done?.Invoke(sent);
                    break;
            }
        }

        // After a stop, no gone record is settled; they all wait for the next pass.
        if (!Stopped())
        {
            foreach (var (key, rec) in gone)
            {
                if (Stopped()) break;
                string src = PathX.Join(run.Local, rec.Rel);
                string dst = PathX.Join(run.Dest, rec.Rel);
                var ls = Stat(src);
                // Checked after the stat because a vanished source root makes every file look
                // missing, so nothing is decided in that case.
                if (!Directory.Exists(PathX.Extended(run.Local))) continue;
                // A source stat error other than not-found decides nothing, and the record waits.
                if (!ls.Exists && !FileOps.IsNotFound(ls.Error)) continue;
                bool excluded = Excluded(rec.Rel, run.Ignores) || folded.Contains(Names.Fold(rec.Rel));
                // Still a big file of the pair: its sampling stays.
                if (!excluded && ls.Exists && ls.Kind == Kind.File && ls.Size >= MinBytes) continue;

                // Only a mirror deletes, and only when the source is really missing and the path
                // isn't excluded. Every other case below just drops the record and leaves the NAS
                // copy in place.
                bool delete = run.Mirror && !ls.Exists && !excluded;
                var ds = delete ? Stat(dst) : default(FileOps.Entry);
                // If the destination copy fails to stat for a reason other than not-found, or the
                // destination root itself is gone, the record is kept for a later pass.
                if (delete && !ds.Exists && !(FileOps.IsNotFound(ds.Error) && Directory.Exists(PathX.Extended(run.Dest)))) continue;

                if (delete && ds.Exists && ds.Kind == Kind.File)
                {
                    // Added to Ignore before anything can fail, so the usual copy doesn't act on
                    // this path as well.
                    result.Ignore.Add(rec.Rel);
                    if (FileOps.HeldOpen(PathX.Extended(dst)))
                    {
                        Skip(run, result, rec.Rel, FileOps.InUse(PathX.Extended(dst)), true);
                        continue;
                    }
                    // Taken before the version copy so that a write to the destination during that
                    // copy can be detected.
                    var before = Stat(dst);
                    try { KeepVersion(run, rec.Rel, dst); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException or EngineException)
                    {
                        Skip(run, result, rec.Rel, e as EngineException ?? FileOps.Fail(e, "copy", PathX.Extended(dst)), true);
                        continue;
                    }
                    if (Stopped()) break;
                    // The copy changed while its version was being kept. It is reported, and the
                    // continue skips the Drop, so the record stays.
                    if (!Unchanged(dst, before)) { Changed(run, rec.Rel, dst); continue; }
                    // The source may have come back while the version was kept.
                    var again = Stat(src);
                    if (again.Exists || !FileOps.IsNotFound(again.Error) || !Directory.Exists(PathX.Extended(run.Local))) continue;

                    // Read-only is cleared so the delete can go through. It is restored below if
                    // the delete fails for any reason other than not-found.
                    bool wasReadOnly = FileOps.ClearReadOnly(PathX.Extended(dst));
                    int why = FileOps.RemoveFile(PathX.Extended(dst));
                    if (why != 0)
                    {
                        if (!FileOps.IsNotFound(why))
                        {
                            if (wasReadOnly) FileOps.SetReadOnly(PathX.Extended(dst));
                            Skip(run, result, rec.Rel, FileOps.Fail(why, "delete", PathX.Extended(dst)), true);
                            continue;
                        }
                        // The copy is already gone from the NAS, so the record is dropped, unless
                        // the destination root itself has vanished.
                        if (!Directory.Exists(PathX.Extended(run.Dest))) continue;
                    }
                    else
                    {
                        run.Raw("[END] Deleting " + Show(rec.Rel));
                        result.Deleted++;
                        result.Changes.Add(new BusyChange(rec.Rel, 1, 0));
                        run.Own?.Go(1, rec.Rel);
                    }
                }
                // Reached when the copy was deleted, was already absent, or fell outside the
                // delete cases. The record, any journal and any half-saved record go.
                Drop(dir, key);
            }
        }
        // Removed at the end of every pass, whether it was stopped or not.
        TryDelete(Path.Combine(dir, "progress"));
        return result;
    }

    /// <summary>
    /// How one file ended up. Pass maps each value to Ignore, the counters and Skip reports.
    /// </summary>
    enum Outcome
    {
        /// <summary>Nothing to do: the copy still matches the saved sampling, or it was moved
        /// from a renamed file's old name.</summary>
        Unchanged,
        /// <summary>It was there from before, nobody had kept a sampling of it: hashed and
        /// saved as taken over, nothing crossed.</summary>
        Adopted,
        /// <summary>
        /// Only the changed blocks were rewritten in place, and they read back matching the source.
        /// </summary>
        Updated,
        /// <summary>
        /// A fresh copy was written beside the destination and renamed over it.
        /// </summary>
        Whole,
        /// <summary>Left for next time: cancelled, the source or the destination changed
        /// meanwhile, or an update didn't check out.</summary>
        Busy,
        /// <summary>A program holds the destination open, so it isn't replaced.</summary>
        Held,
        /// <summary>Left to the usual copy: not a file on the NAS, not ours, or unreadable.</summary>
        Engine,
    }

    /// <summary>Records a file the pass couldn't handle: a skip with its reason, or a failure.</summary>
    static void Skip(DeltaRun run, DeltaResult r, string rel, EngineException why, bool deleting = false)
    {
        // why.Skip decides the bucket: Skipped with an [ERROR] line, or Failed otherwise. deleting
        // marks an issue raised while removing a gone file.
        if (why.Skip)
        {
            run.Raw("[ERROR] Skipping " + Show(rel));
            run.Raw("  " + why.Text);
            r.Skipped.Add(new PathIssue(Show(rel), why.Text) { Deleting = deleting });
        }
        else { run.Raw("Failed [" + Show(rel) + "]: " + why.Text); r.Failed.Add(new PathIssue(Show(rel), why.Text) { Deleting = deleting }); }
    }

    /// <summary>The file changed while it was being handled: named in the run's output.</summary>
    static void Changed(DeltaRun run, string rel, string path) =>
        run.Raw($"Failed [{Show(rel)}]: The file {PathX.Display(path)} has been modified during synchronization.");

    /// <summary>
    /// Chooses the route for one file, in a fixed order. The rename test comes first (only with no
    /// record and no copy), then the unchanged check, ownership, adoption and the held check. Last
    /// comes the block update or the whole copy, and each later step assumes the earlier ones
    /// declined.
    /// </summary>
    Outcome OneFile(DeltaRun run, string rel, string path, FileOps.Entry st0, string key, string dir,
        Dictionary<string, Record> gone, ref long sent)
    {
        string local = run.Local, dest = run.Dest;
        string dp = PathX.Join(dest, rel);
        string journal = Path.Combine(dir, key + ".journal");
        var rec = Load(dir, key);
        // First look at the destination, used only by the rename test. It is taken again below,
        // since a rename may have just created the file.
        var ds = Stat(dp);
        // A name with a kind that isn't a file on the NAS: left to the copy and the log.
        if (ds.Exists && ds.Kind != Kind.File) return Outcome.Engine;

        long lsize = st0.Size;
        long ltime = st0.Stamp.FileTime;

        // The copy has the source's size and, within two seconds, its time.
        bool SameAsSource(FileOps.Entry d) => d.Size == lsize && Math.Abs(d.Stamp.Sec - st0.Stamp.Sec) <= 2;
        // The copy is the one the saved sampling describes, with no update left half done.
        bool MatchesRecord(FileOps.Entry d) => rec != null && d.Exists && d.Size == rec.DSize
            && d.Stamp.FileTime == rec.DTime && !File.Exists(journal);
        // Only an explicit false from the Ours callback counts. No callback, or true, keeps the
        // file ours.
        bool NotOurs(FileOps.Entry d) => d.Exists && run.Ours?.Invoke(rel, d) == false;
        // Hashing progress: bytes done out of the source length, with nothing counted as sent.
        void Checking(long p) => run.Progress?.Invoke(Show(rel) + " (checking)", p, lsize, 0);

        // A new file with the same size, time and content as one whose source vanished, on a
        // mirror: a rename or a move, so the old copy is moved instead of the whole file
        // being shipped again.
        if (rec == null && !ds.Exists && run.Mirror)
        {
            // Hashed only once a candidate turns up, and once for all candidates.
            byte[]? full = null;
            foreach (var (okey, o) in gone)
            {
                // The gone record's source size and stamp must equal this file's exactly.
                if (o.LSize != lsize || o.LTime != ltime) continue;
                // A candidate with its own unfinished update isn't a reliable copy to move.
                if (File.Exists(Path.Combine(dir, okey + ".journal"))) continue;
                if (Excluded(o.Rel, run.Ignores)) continue; // settled by the user
                // When the names differ by more than folding, the old source path must really be
                // missing (not-found, not some other error). Otherwise this is no rename.
                if (Names.Fold(o.Rel) != Names.Fold(rel))
                {
                    var held = Stat(PathX.Join(local, o.Rel));
                    if (held.Exists || !FileOps.IsNotFound(held.Error)) continue;
                }
                string prev = PathX.Join(dest, o.Rel);
                var pn = Stat(prev);
                // The old NAS copy must still be the one its record describes, by size and exact
                // stamp. It must also match the new source at its three samples.
                if (!pn.Exists || pn.Kind != Kind.File || pn.Size != o.DSize) continue;
                if (pn.Stamp.FileTime != o.DTime || !SameSamples(path, prev, lsize)) continue;

                // Hashed on the first candidate that passes the cheaper checks and reused for the
                // rest. Null means the file was unreadable or the run was cancelled.
                full ??= Hashes(path, Checking, run.Stop);
                if (full == null) return run.Stop.IsCancellationRequested ? Outcome.Busy : Outcome.Engine;
                if (!full.AsSpan().SequenceEqual(o.Hashes) || !Unchanged(path, st0)) continue;

                FileOps.MakeFolders(dest, PathX.Parent(dp));
                // The old copy is moved to the new name on the NAS itself, so no file data is
                // sent.
                File.Move(PathX.Extended(prev), PathX.Extended(dp));

                gone.Remove(okey);
                Drop(dir, okey);
                // The record moves under the new path's key and the old key is dropped, so the
                // unchanged test below sees the moved copy as this file's.
                rec = o with { Rel = rel };
                Save(dir, key, rec);
                run.Raw("[END] Moving " + Show(o.Rel) + " to " + Show(rel));
                var mv = Stat(dp);
                // If the moved copy doesn't match the source by size and stamp, the loop ends. The
                // file then continues down the normal path carrying this record.
                if (!mv.Exists || !SameAsSource(mv)) break;
                return Outcome.Unchanged;
            }
        }

        // Retaken because a rename above may have just put a copy here.
        var ds0 = Stat(dp);
        bool match0 = MatchesRecord(ds0);
        // The copy is the saved one and the source hasn't changed since it was saved.
        if (match0 && rec!.LSize == lsize && rec.LTime == ltime) return Outcome.Unchanged;

        // A copy the pair doesn't own goes to the usual copy before anything is hashed or written.
        if (NotOurs(ds0)) return Outcome.Engine;

        // It's already there, from before any save: adopted once its samples match, with
        // the source's hashes as its sampling, marked as taken over.
        if (!match0 && ds0.Exists && SameAsSource(ds0) && !File.Exists(journal) && SameSamples(path, dp, lsize))
        {
            // The adopted record stores the source's digests, not the destination's, and is marked
            // taken over. Compare therefore reads the whole copy against them before the first
            // block update.
            var fresh = Hashes(path, Checking, run.Stop);
            if (fresh == null) return run.Stop.IsCancellationRequested ? Outcome.Busy : Outcome.Engine;
            // The source must end the hashing unchanged, or the saved sampling wouldn't be its.
            if (!Unchanged(path, st0)) return Outcome.Busy;
            // The destination's size and exact stamp are recorded. MatchesRecord then holds on
            // later passes only while the copy stays exactly as it is now.
            Save(dir, key, new Record(rel, lsize, ltime, ds0.Size, ds0.Stamp.FileTime, fresh, true));
            return Outcome.Adopted;
        }

        // A destination a program holds open is left alone.
        if (ds0.Exists)
        {
            if (FileOps.HeldOpen(PathX.Extended(dp))) return Outcome.Held;
            // Re-taken once the handle probe is done.
            ds0 = Stat(dp); match0 = MatchesRecord(ds0);
            if (NotOurs(ds0)) return Outcome.Engine;
        }

        // A saved sampling that checks out at its samples (and, for a taken-over copy, in
        // full) allows the block update; anything else is copied whole.
        if (match0 && rec!.Hashes.Length > 0 && SampleOK(dp, rec.Hashes, rec.DSize, run.Flow))
        {
            // A taken-over record's digests came from the source, so the full Compare must pass
            // once. A record written by Update or CopyWhole needs only the samples.
            bool same = !rec.TakenOver || Compare(run, rel, dp, rec);
            if (run.Stop.IsCancellationRequested) return Outcome.Busy;
            if (same) return Update(run, rel, path, st0, key, dir, dp, ds0, rec, ref sent);
        }

        // Everything else lands here: no record, a record the copy no longer matches, a failed
        // sample check or Compare, or a missing destination.
        return CopyWhole(run, rel, path, st0, key, dir, dp, ds0, ref sent);
    }

    Outcome Update(DeltaRun run, string rel, string path, FileOps.Entry st0, string key, string dir,
        string dp, FileOps.Entry dsNow, Record rec, ref long sent)
    {
        long size = st0.Size;
        string show = Show(rel);

        // The whole source, hashed once: the first half of the progress bar.
        long half = size / 2;
        // Progress reports p / 2, so hashing fills the first half of the bar. For a 200 MB file,
        // 100 MB hashed shows as 50 MB.
        var newH = Hashes(path, p => run.Progress?.Invoke(show, p / 2, size, 0), run.Stop);
        if (newH == null) return run.Stop.IsCancellationRequested ? Outcome.Busy : Outcome.Engine;
        // The source changed while it was hashed, so the new digests are discarded and the file
        // waits for the next pass.
        if (!Unchanged(path, st0)) { Changed(run, rel, path); return Outcome.Busy; }

        // Blocks past the old count always count as changed. With 4 old blocks and 6 new ones,
        // blocks 4 and 5 are written whatever else matches. When the file shrinks, Finish sets the
        // shorter length.
        int total = newH.Length / HashLen;
        int oldBlocks = rec.Hashes.Length / HashLen;
        var changed = Enumerable.Range(0, total)
            .Where(i => i >= oldBlocks || !newH.AsSpan(i * HashLen, HashLen).SequenceEqual(rec.Hashes.AsSpan(i * HashLen, HashLen)))
            .ToList();

        string journal = Path.Combine(dir, key + ".journal");
        bool failed = true;
        // A single block-sized buffer is reused for every changed block.
        var buf = new byte[Block];
        // The copy drops its read-only mark for the write.
        using (var mark = new ReadOnlyMark(PathX.Extended(dp)))
        using (var src = FileOps.OpenRead(PathX.Extended(path)))
        using (var target = CopyTarget.Change(PathX.Extended(dp), run.Flow, size, run.Stop))
        {
            // The copy must still be the one checked before the write.
            if (!Unchanged(dp, dsNow)) { Changed(run, rel, dp); return Outcome.Busy; }
            // Anything that will change keeps the current copy as an earlier version first.
            if (changed.Count > 0 || dsNow.Size != size)
            {
                // The version is kept after the open and the recheck, so it is the copy about to
                // change. No version is made when nothing will change.
                KeepVersion(run, rel, dp);
                if (run.Stop.IsCancellationRequested) return Outcome.Busy;
            }
            run.Raw("[BGN] Updating blocks of " + show);

            // The journal exists from before the first write until the read-back passes. While it
            // exists, MatchesRecord and the rename test refuse this copy, so a stop mid-write
            // leads to a whole copy later.
            File.WriteAllText(journal, rel + "\n");
            // Before this point, any return restores the read-only mark on dispose. After it, the
            // copy stays writable even if the update fails.
            mark.Off(); // from here on the copy stays writable

            for (int n = 0; n < changed.Count; n++)
            {
                // Block index becomes a byte offset, computed as long so large offsets don't
                // overflow: block 3000 starts at 3000 × 1048576 = 3145728000.
                long o = (long)changed[n] * Block;
                // The file's last block may be short, in which case got is only what's left of the
                // source.
                int got = ReadFully(src, buf, o);
                // A read that returns nothing ends the loop and clears failed, which makes the
                // update return Busy below.
                if (got <= 0) { failed = false; break; }
                target.At(o); target.Write(buf.AsSpan(0, got));
                sent += got;
                // Progress and the stop check run only on every 16th block (n = 0, 16, 32, ...).
                // With 4 changed blocks of a 200 MB file, n = 0 shows 100 + 100 × 1 / 4 = 125 MB.
                if (n % 16 == 0)
                {
                    run.Progress?.Invoke(show, half + (size - half) * (n + 1) / changed.Count, size, sent);
                    if (run.Stop.IsCancellationRequested) { failed = false; break; }
                }
            }
            if (failed) target.Finish(true, size); // blocks + length, against the hashed source
        }

        // The changed blocks are read back and checked against the source's hashes.
        failed = failed && ReadBackOK(dp, changed, newH, size, run.Flow);
        // Every unfinished route ends here with Busy and the journal still present. The next pass
        // then finds no matching record and copies the file whole.
        if (!failed)
        {
            if (!run.Stop.IsCancellationRequested) run.Note($"[{run.Name}] {show}: updating its changed blocks didn't check out; it's copied whole next time.");
            return Outcome.Busy;
        }

        // The source's stamp goes on the copy only after the read-back succeeds, so a failed
        // update never carries the source's stamp.
        FileOps.SetDate(PathX.Extended(dp), st0.Stamp);
        TryDelete(journal);

        run.Raw($"[END] Updating blocks of {show}: sent {sent} of {size}");

        var ds = Stat(dp);
        // Stat is taken after stamping, so the record holds the copy's size and stamp as the NAS
        // reports them. If the stat fails, the source's values are used.
        Save(dir, key, new(rel, size, st0.Stamp.FileTime, ds.Exists ? ds.Size : size, ds.Exists ? ds.Stamp.FileTime : st0.Stamp.FileTime, newH));
        return Outcome.Whole == Outcome.Whole ? Outcome.Updated : Outcome.Updated;
    }

    /// <summary>No usable saved copy: the whole file, written to a temporary file beside the
    /// destination and renamed over it, hashing each block on the way for the new sampling.</summary>
    Outcome CopyWhole(DeltaRun run, string rel, string path, FileOps.Entry st0, string key, string dir,
        string dp, FileOps.Entry dsNow, ref long sent)
    {
        long size = st0.Size;
        string show = Show(rel);
        // Journal path for this key. The file is present only when a block update was left
        // unfinished.
        string zero = Path.Combine(dir, key + ".journal");
        // The file it replaces is kept as a version, unless it's a half-done update.
        if (dsNow.Exists && !File.Exists(zero)) KeepVersion(run, rel, dp);
        run.Raw("[BGN] Updating blocks of " + show);

        string parent = PathX.Parent(PathX.Extended(dp));
        FileOps.MakeFolders(run.Dest, parent);              // a fresh file's folders aren't there yet
        // The temp file sits in the destination's own folder, so the final move is a rename within
        // one folder.
        string tmp = PathX.Join(parent, FileOps.TempName(PathX.FileName(dp)));
        // Reserves one block's worth more than the whole blocks. A 100.5 MB file uses 101 × 16
        // digest bytes, and an exact 100 MB file reserves 101 × 16 but uses 100 × 16.
        var resume = new List<byte>((int)Math.Min(int.MaxValue, (size / Block + 1) * HashLen));
        bool complete = false;
        long written = 0;
        try
        {
            using (var src = FileOps.OpenRead(PathX.Extended(path)))
            using (var target = CopyTarget.Create(tmp, run.Flow, size, run.Stop))
            {
                // Each 8 MB read holds eight 1 MB blocks, so the digest buffer needs 8 × 16 = 128
                // bytes.
                var buf = new byte[8 << 20];
                var digest = new byte[(8 << 20) / Block * HashLen];
                // The same read hashes each block for the saved sampling.
                int n;
                do
                {
                    // Positioned read at the count written so far, so each chunk follows the
                    // previous one.
                    n = ReadFully(src, buf, written);
                    if (n <= 0) break;
                    // Rounds up: a 2.5 MB final read hashes three blocks, the last of them 0.5 MB
                    // long.
                    int blocks = (n + Block - 1) / Block;
                    // Each block hashes into its own slot of digest, so the parallel runs keep
                    // block order.
                    Parallel.For(0, blocks, i =>
                    {
                        int from = i * Block;
                        Span<byte> d = stackalloc byte[32];
                        SHA256.HashData(buf.AsSpan(from, Math.Min(n, from + Block) - from), d);
                        d[..HashLen].CopyTo(digest.AsSpan(i * HashLen));
                    });
                    // Appended after the parallel loop finishes, in block order.
                    resume.AddRange(digest.AsSpan(0, blocks * HashLen));
                    target.Write(buf.AsSpan(0, n));
                    written += n;
                    run.Progress?.Invoke(show, written, size, written);
                } while (!run.Stop.IsCancellationRequested && n >= buf.Length);

                // On a stop the target isn't finished and complete stays false, so the finally
                // block deletes the temp file.
                if (!run.Stop.IsCancellationRequested)
                {
                    target.Finish(true);
                    complete = true;
                }
            }

            // Bytes written are reported even when a later check turns the copy down.
            sent = written;
            if (!complete) return Outcome.Busy;
            // A byte count different from the size, or a changed stamp, means the source changed
            // while it was read.
            if (written != size || !Unchanged(path, st0))
            {
                // Changed while it was read: nothing is saved and the next pass sends it again.
                Changed(run, rel, path);
                complete = false;
                return Outcome.Busy;
            }

            // The destination must still be what it was before the copy.
            if (dsNow.Exists ? !Unchanged(dp, dsNow) : Stat(dp).Exists) { Changed(run, rel, dp); complete = false; return Outcome.Busy; }
            // The temp file gets the source's stamp before it takes the destination's name.
            FileOps.SetDate(tmp, st0.Stamp);
            using (var lifted = dsNow.Exists ? new ReadOnlyMark(PathX.Extended(dp)) : null)
            {
                // overwrite is used only when a copy was there before. If a file appeared at that
                // name since the check above, the move throws rather than replacing it.
                File.Move(tmp, PathX.Extended(dp), overwrite: dsNow.Exists);
                lifted?.Off(); // the new file isn't marked read-only
            }
            // Stamped once more on the renamed file.
            FileOps.SetDate(PathX.Extended(dp), st0.Stamp);
        }
        finally { if (!complete || File.Exists(tmp)) TryDelete(tmp); }
        // A finished whole copy also clears a journal left by an earlier unfinished block update.
        TryDelete(zero);

        run.Raw($"[END] Updating blocks of {show}: sent {written} of {size}");

        var ds = Stat(dp);
        // The record is built from the digests computed during the copy, so the file isn't read a
        // second time.
        Save(dir, key, new(rel, size, st0.Stamp.FileTime, ds.Exists ? ds.Size : size, ds.Exists ? ds.Stamp.FileTime : st0.Stamp.FileTime, resume.ToArray()));
        return Outcome.Whole;
    }

    // Copies the destination's current file into Version History before it's replaced or
    // deleted; an identical kept copy is only marked as saved.
    static void KeepVersion(DeltaRun run, string rel, string from)
    {
        var kept = run.Versions;
        // With no version history configured, nothing is kept.
        if (kept is null) return;
        // A missing copy leaves nothing to keep; an unreadable one is an error.
        var old = Stat(from);
        if (!old.Exists && !FileOps.IsNotFound(old.Error)) throw FileOps.Fail(old.Error, "read", PathX.Extended(from));
        if (!old.Exists || old.Kind != Kind.File) return;
        // The kept copy's path is the pair's version folder joined with the same relative path.
        string vkey = PathX.Join(PathX.Extended(kept.KeyFolder(run.Id)), rel);
        var held = Stat(vkey);
        // A kept copy with the same size, stamps at most 10000 FileTime units apart and matching
        // samples counts as this same file. It is only marked saved, not copied again.
        if (held.Exists && held.Kind == Kind.File && held.Size == old.Size
            && Math.Abs(held.Stamp.FileTime - old.Stamp.FileTime) <= 10000
            && SameSamples(from, vkey, old.Size)) { SyncEngine.MarkSaved(vkey, System.DateTime.UtcNow); return; }

        // A copy that won't fit the share of this PC's disk set aside for versions isn't kept.
        if (!kept.HasRoomFor(old.Size))
        {
            run.Note($"[{run.Name}] {Show(rel)}: no earlier version was kept; at {MbText(old.Size)} it doesn't fit in Version History's share of this PC's disk.");
            return;
        }

        var parent = PathX.Parent(vkey);
        string vtmp = PathX.Join(parent, FileOps.TempName(PathX.FileName(vkey)));
        try
        {
            SyncEngine.MakeVersionFolder(PathX.Parent(vkey), kept.KeyFolder(run.Id), 10);
            // Read through CopySource with the run's flow and written to a temp name opened with
            // CreateNew. An existing file at that temp name makes the open fail.
            using (var src = CopySource.Open(PathX.Extended(from), run.Flow, old.Size, run.Stop))
            using (var target = new FileStream(vtmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.SequentialScan))
            {
                var buf = new byte[8 << 20];
                long cp = 0; int nn;
                while ((nn = src.ReadFully(buf)) > 0)
                {
                    target.Write(buf, 0, nn); cp += nn;
                    run.Progress?.Invoke(Show(rel) + " (earlier version)", cp, old.Size, 0);
                    // A stop throws here. The catch below returns quietly and finally removes the
                    // temp file, so the caller must check the stop itself, as Update does.
                    if (run.Stop.IsCancellationRequested) throw new OperationCanceledException();
                    // A short read ends the copy.
                    if (nn < buf.Length) break;
                }
            }
            FileOps.SetDate(vtmp, old.Stamp);
            // Versions are shifted and the temp file put in place only after the temp copy is
            // complete, so an earlier failure leaves the existing versions untouched.
            SyncEngine.ShiftVersions(vkey, 10);
            PartialFile.Finish(vtmp, vkey, replaceFolder: false);
            SyncEngine.MarkSaved(vkey, System.DateTime.UtcNow);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or EngineException)
        {
            run.Note($"[{run.Name}] {Show(rel)}: its earlier version couldn't be kept: {FileOps.Clean(e.Message)}");
            // Rethrown after the note so the caller doesn't go on to overwrite or delete. Pass
            // then skips the delete, and from Update or CopyWhole the error reaches Pass's
            // per-file catch.
            throw;
        }
        catch (OperationCanceledException) { return; }
        finally { PartialFile.Remove(vtmp); }
    }

    // Clears a file's read-only mark and puts it back on dispose, unless turned off.
    private sealed class ReadOnlyMark(string path) : IDisposable
    {
        string p = path;
        /// <summary>
        /// True only when this object cleared a set mark, so Dispose restores exactly what it
        /// removed.
        /// </summary>
        bool on = FileOps.ClearReadOnly(path);

        /// <summary>
        /// Called once the file is meant to stay writable, or once it has been replaced by a file
        /// that shouldn't inherit the old mark.
        /// </summary>
        public void Off() => on = false;

        public void Dispose() { if (on) FileOps.SetReadOnly(p); }
    }

    /// <summary>The first 16 bytes of the SHA-256 of each 1 MB block of a whole file;
    /// null = unreadable or cancelled.</summary>
    // 32 MB reads, the hashing of each one's 1 MB blocks across the cores, the
    // digests joined in order.
    static byte[]? Hashes(string path, Action<long> progress, CancellationToken stop)
    {
        try
        {
            using var src = FileOps.OpenRead(PathX.Extended(path));
            // A 32 MB read holds 32 blocks, so the digest buffer holds 32 × 16 = 512 bytes.
            var buf = new byte[32 << 20];
            var digest = new byte[(32 << 20) / Block * HashLen];
            using var ms = new MemoryStream();
            long done = 0;
            while (true)
            {
                // Positioned read at the running total, so chunks follow each other through the
                // file.
                int n = ReadFully(src, buf, done);
                if (n <= 0) break;
                int blocks = (n + Block - 1) / Block;
                Parallel.For(0, blocks, i =>
                {
                    int from = i * Block;
                    Span<byte> d = stackalloc byte[32];
                    SHA256.HashData(buf.AsSpan(from, Math.Min(n, from + Block) - from), d);
                    d[..HashLen].CopyTo(digest.AsSpan(i * HashLen));
                });
                ms.Write(digest, 0, blocks * HashLen);
                done += n;
                progress(done);
                // Checked after each chunk, so after a stop at most one more 32 MB read happens
                // before null is returned.
                if (stop.IsCancellationRequested) return null;
                // A short read means the end of the file has been reached.
                if (n < buf.Length) break;
            }
            return ms.ToArray();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The saved sampling, checked at the copy's first, middle and last blocks:
    /// a saved sampling is only trusted when what's there still reads as that copy. Read
    /// uncached with flow control; early-outs on the first mismatch.</summary>
    static bool SampleOK(string dp, byte[] h, long size, NasFlow? flow)
    {
        int n = h.Length / HashLen;
        // The digest count must fit the recorded size. A 100.5 MB copy needs 101 digests, so a
        // record holding 100 is refused.
        if (n == 0 || n != (size + Block - 1) / Block) return false;
        try
        {
            using var f = OpenUncached(dp);
            var buf = new Aligned();
            // A set, so small files don't read a block twice: n = 1 gives {0}, and n = 2 gives {0,
            // 1}.
            var picks = new HashSet<int> { 0, n / 2, n - 1 };
            foreach (int b in picks)
            {
                // Uses the flow's ReadPart when there is a flow, and a plain positioned read into
                // the aligned buffer otherwise.
                int got = flow?.ReadPart(f, buf.Span, (long)b * Block) ?? ReadFully(f, buf.Span, (long)b * Block);
                if (got <= 0 || !SameHash(buf.Span[..got], h, b)) return false;
            }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>The full compare of a taken-over copy: every block of the destination against
    /// its saved digests, uncached with flow control. A read that fails counts as different -
    /// the file is then copied whole rather than trusting what couldn't be read.</summary>
    static bool Compare(DeltaRun run, string rel, string dp, Record rec)
    {
        try
        {
            using var f = OpenUncached(dp);
            var buf = new Aligned();
            int total = rec.Hashes.Length / HashLen;
            for (int i = 0; i < total; i++)
            {
                if (run.Stop.IsCancellationRequested) return false;
                long o = (long)i * Block;
                int got = run.Flow?.ReadPart(f, buf.Span, o) ?? ReadFully(f, buf.Span, o);
                if (got <= 0 || !SameHash(buf.Span[..got], rec.Hashes, i)) return false;
                // Progress is measured against the destination size saved in the record.
                run.Progress?.Invoke(Show(rel) + " (checking)", o + got, rec.DSize, 0);
            }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Checks that the updated copy has the source's length and that its changed
    /// blocks read back as the source's ones. Unreadable counts as mismatching: an update
    /// that didn't prove itself isn't saved.</summary>
    static bool ReadBackOK(string dp, List<int> changed, byte[] newH, long size, NasFlow? flow)
    {
        try
        {
            // The length is checked first, so a wrong length fails without reading any blocks.
            if (Stat(dp).Size != size) return false;
            using var c = OpenUncached(dp);
            var buf = new Aligned();
            // Only changed blocks are read back. The unchanged ones already matched the record's
            // digests.
            foreach (int b in changed)
            {
                int got = flow?.ReadPart(c, buf.Span, (long)b * Block) ?? ReadFully(c, buf.Span, (long)b * Block);
                if (got <= 0 || !SameHash(buf.Span[..got], newH, b)) return false;
            }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Two files compared at three 64 KB samples - the head, the middle and the
    /// tail - at 4 KB-aligned offsets.</summary>
    static bool SameSamples(string a, string b, long size)
    {
        try
        {
            using var fa = FileOps.OpenRead(PathX.Extended(a));
            using var fb = OpenUncached(b);
            var qa = new byte[64 << 10];
            var qb = new Aligned();
            // Offsets are the head, 32 KB before the middle and 64 KB before the end, never below
            // zero. A 102400-byte file gives 0, 18432 and 36864, which the mask turns into 0,
            // 16384 and 36864.
            foreach (long o in new long[] { 0, Math.Max(0, size / 2 - (32 << 10)), Math.Max(0, size - (64 << 10)) })
            {
                long from = o & -4096L; // unbuffered reads want the aligned offset
                int got = ReadFully(fa, qa, from);
                // Both sides read the same window. The aligned 1 MB buffer is sliced to 64 KB to
                // match the first buffer.
                int gotB = ReadFully(fb, qb.Span[..(64 << 10)], from);
                // Different byte counts also fail, so files whose lengths differ at a sample don't
                // match.
                if (got < 0 || got != gotB || !qa.AsSpan(0, got).SequenceEqual(qb.Span[..gotB])) return false;
            }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    // Destination reads bypass the cache so what's checked is what's on the drive. Falls
    // back to the regular open where unbuffered reads aren't accepted.
    static SafeFileHandle OpenUncached(string path)
    {
        // Shares read, write and delete access, so a copy another process has open can still be
        // checked.
        try { return File.OpenHandle(PathX.Extended(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, NoBuffering); }
        catch (ArgumentException) { return FileOps.OpenRead(PathX.Extended(path)); }
    }

    /// <summary>Reads until the buffer is full, the file ends or a read comes back short.</summary>
    static int ReadFully(SafeFileHandle h, Span<byte> buf, long offset)
    {
        int done = 0;
        while (done < buf.Length)
        {
            int want = buf.Length - done;
            int got = RandomAccess.Read(h, buf[done..], offset + done);
            // A read returning 0 means end of file.
            if (got <= 0) break;
            done += got;
            // A short read also ends the loop, so the count can be below the buffer length.
            if (got < want) break;
        }
        return done;
    }

    static int ReadFully(SafeFileHandle h, byte[] buf, long offset) => ReadFully(h, buf.AsSpan(), offset);

    /// <summary>The file still has the size and time it had when it was first read.</summary>
    static bool Unchanged(string path, FileOps.Entry st0)
    {
        var now = Stat(path);
        // Compares the exact stamp, unlike the 2-second allowance SameAsSource gives when
        // comparing source and copy.
        return now.Exists && now.Size == st0.Size && now.Stamp.FileTime == st0.Stamp.FileTime;
    }

    /// <summary>A block's data against its saved digest: the first 16 bytes of its SHA-256.</summary>
    static bool SameHash(ReadOnlySpan<byte> data, byte[] h, int i)
    {
        int at = i * HashLen;
        // An index past the saved digests counts as a mismatch instead of reading beyond the
        // array.
        if (at + HashLen > h.Length) return false;
        Span<byte> d = stackalloc byte[32];
        SHA256.HashData(data, d);
        return d[..HashLen].SequenceEqual(h.AsSpan(at, HashLen));
    }

    /// <summary>Enumeration parameters for one folder at a time: nothing skipped by its
    /// attributes, inaccessible entries left out.</summary>
    static readonly EnumerationOptions OneFolder = new()
    {
        RecurseSubdirectories = false, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None,
        ReturnSpecialDirectories = false
    };

    /// <summary>Gathers the big files a pass will look after, top-down: ignored folders,
    /// temporary names, links and cloud placeholders are left out, and each kept file comes
    /// with its length and stamp. Given <paramref name="within"/>, only those paths (and the
    /// folders among them) are walked.</summary>
    List<(string Rel, string Full, FileOps.Entry Info)> BigFiles(string local, IgnoreSet? ignores, CancellationToken stop,
        IReadOnlyList<string>? within = null)
    {
        var found = new List<(string, string, FileOps.Entry)>();
        var stack = new Stack<(string Full, string Local, string Key)>();
        // With within given, the root isn't walked. Only the listed paths and the folders below
        // them are.
        if (within == null) stack.Push((PathX.Extended(local), "", ""));
        foreach (var rel in within ?? [])
        {
            string full = PathX.Join(local, rel);
            // The last path segment, or the whole path when it has no slash.
            string name = rel[(rel.LastIndexOf('/') + 1)..];
            if (Excluded(rel, ignores) || FileOps.IsTempName(name) || rel.Contains('\n') || rel.Contains('\r')) continue;
            // Lstat, so a link is examined itself rather than its target.
            var st = FileOps.Lstat(PathX.Extended(full));
            if ((st.Attributes & 0x400) != 0) continue;
            if (st.Exists && st.Kind == Kind.Directory)
                stack.Push((PathX.Extended(full), rel, PathSync.Key(rel)));
            else if (st.Exists && st.Kind == Kind.File && st.Size >= MinBytes && (st.Attributes & (uint)CloudOnly) == 0)
                found.Add((rel, full, st));
        }
        while (stack.Count > 0 && !stop.IsCancellationRequested)
        {
            var (full, rel, key) = stack.Pop();
            IEnumerable<System.IO.FileSystemInfo> list;
            // ToList makes the listing run inside the try, so a folder that fails partway through
            // its listing is skipped whole.
            try { list = new DirectoryInfo(full).EnumerateFileSystemInfos("*", OneFolder).ToList(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { continue; }
            foreach (var e in list)
            {
                var name = e.Name;
                // Temp names aren't sync names, newlines can't ride the signature file,
                // and the pair's own ignores skip here as they do in the scan they
                // mirror - an excluded folder isn't listed at all.
                if (FileOps.IsTempName(name) || (e.Attributes & System.IO.FileAttributes.ReparsePoint) != 0
                    || name.Contains('\n') || name.Contains('\r')) continue;
                string fold = Names.Fold(name);
                string subKey = PathX.JoinKey(key, fold);
                // The ignore matcher gets the folded name and the folded key of the whole path,
                // the same pairs Excluded builds.
                if (ignores != null && ignores.Matches(fold, subKey)) continue;
                string sub = rel.Length == 0 ? name : rel + "/" + name;
                // Directories go on the stack. It is popped last-in first-out, so the walk goes
                // depth-first.
                if ((e.Attributes & System.IO.FileAttributes.Directory) != 0)
                    stack.Push((e.FullName, sub, subKey));
                else if (e is FileInfo fi && fi.Length >= MinBytes
                         && (e.Attributes & CloudOnly) == 0)
                {
                    // The one extra read a candidate costs (the enumeration gives the
                    // length but not the stamp): kept files only.
                    var st = FileOps.Lstat(e.FullName);
                    if (st.Exists && st.Kind == Kind.File) found.Add((sub, PathX.Join(local, sub), st));
                }
            }
        }
        return found;
    }

    /// <summary>Whether the destination file is the one this pair's block updates look after.</summary>
    internal bool IsOurs(string id, string rel, FileOps.Entry there)
    {
        string dir = DirFor(id);
        string key = Key(rel);
        // A half-done update is ours until it's finished.
        if (File.Exists(Path.Combine(dir, key + ".journal"))) return true;
        var r = Load(dir, key);
        // Otherwise the copy is ours only while it has exactly the size and stamp its record
        // saved.
        return r != null && r.DSize == there.Size && r.DTime == there.Stamp.FileTime;
    }

    /// <summary>Whether the pair's ignores exclude the path or any folder above it.</summary>
    internal static bool Excluded(string rel, IgnoreSet? ignores)
    {
        // Every level is folded and joined the way the walk does it, so an ignore that
        // matches there matches here too.
        if (ignores == null) return false;
        // For A/B/c.vhd, the matcher sees folded A with key A, then folded B with the two joined,
        // then the file with the full key. The first match excludes the path.
        var parts = rel.Split('/');
        string key = "";
        foreach (var p in parts)
        {
            var f = Names.Fold(p);
            key = PathX.JoinKey(key, f);
            if (ignores.Matches(f, key)) return true;
        }
        return false;
    }

    /// <summary>The entry itself, links not followed.</summary>
    static FileOps.Entry Stat(string path) => FileOps.Lstat(PathX.Extended(path));

    /// <summary>Pair-relative paths shown the Windows way.</summary>
    static string Show(string rel) => rel.Replace('/', '\\');

    /// <summary>
    /// IO and access errors are swallowed, so a leftover file never aborts cleanup or a pass.
    /// </summary>
    static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    static Record? Load(string dir, string key)
    {
        byte[] all;
        try { all = File.ReadAllBytes(Path.Combine(dir, key + ".sig")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        // The header is everything before the first newline. The rest of the file is raw digest
        // bytes.
        int nl = Array.IndexOf(all, (byte)'\n');
        if (nl < 0) return null;
        var head = Encoding.UTF8.GetString(all, 0, nl).Split('\t');
        // A save that doesn't say its block size is no good (every digest's meaning); an
        // 8th field marks a taken-over copy, compared in full before its first update.
        var inv = CultureInfo.InvariantCulture;
        // Seven fields, or eight when the record is taken over: magic, base64 path, source size,
        // source stamp, destination size, destination stamp and block size.
        if ((head.Length == 7 || head.Length == 8) && head[0] == Magic && head[6] == Block.ToString(inv)
            && long.TryParse(head[2], NumberStyles.Integer, inv, out var ls)
            && long.TryParse(head[3], NumberStyles.Integer, inv, out var lt)
            && long.TryParse(head[4], NumberStyles.Integer, inv, out var ds)
            && long.TryParse(head[5], NumberStyles.Integer, inv, out var dt))
        {
            string rel;
            // The path is stored as base64, so tabs or newlines in it can't break the header.
            try { rel = Encoding.UTF8.GetString(Convert.FromBase64String(head[1])); }
            catch (FormatException) { return null; }
            var taken = all.AsSpan(nl + 1).ToArray();
            // Digests must be whole 16-byte entries. A torn tail makes the whole record unusable.
            return taken.Length % HashLen != 0 ? null : new Record(rel, ls, lt, ds, dt, taken, TakenOver: head.Length == 8);
        }
        return null;
    }

    static void Save(string dir, string key, Record r)
    {
        var inv = CultureInfo.InvariantCulture;
        // Fields are written in the order Load reads them. The path is the base64 of its UTF-8
        // bytes.
        string head = string.Join('\t', Magic, Convert.ToBase64String(Encoding.UTF8.GetBytes(r.Rel)),
            r.LSize.ToString(inv), r.LTime.ToString(inv), r.DSize.ToString(inv), r.DTime.ToString(inv),
            Block.ToString(inv)) + (r.TakenOver ? "\ttaken over" : "") + "\n";
        string path = Path.Combine(dir, key + ".sig");
        {
            // Written under .new and then moved over, so the .sig name only ever names a complete
            // record. Drop also removes a .new left behind.
            using (var f = new FileStream(path + ".new", FileMode.Create, FileAccess.Write, FileShare.None))
            {
                f.Write(Encoding.UTF8.GetBytes(head));
                f.Write(r.Hashes);
            }
            File.Move(path + ".new", path, true);
        }
    }

    /// <summary>
    /// Removes a record together with its journal and any half-saved .new. Files that aren't there
    /// are simply skipped.
    /// </summary>
    static void Drop(string dir, string key)
    {
        foreach (var ext in new[] { "sig", "journal", "sig.new" })
            TryDelete(Path.Combine(dir, key + "." + ext));
    }

    /// <summary>
    /// LSize and LTime describe the source, DSize and DTime the destination copy, both as they were
    /// when saved. Hashes holds 16 bytes per 1 MB block, and TakenOver marks an adopted copy.
    /// </summary>
    sealed record Record(string Rel, long LSize, long LTime, long DSize, long DTime, byte[] Hashes, bool TakenOver = false);

    /// <summary>A 1 MB read buffer at a page-aligned address, as unbuffered reads demand
    /// an aligned address, not only an aligned length.</summary>
    sealed class Aligned
    {
        // One extra page to align within; the array is pinned, so its address doesn't move.
        private readonly byte[] _array = GC.AllocateUninitializedArray<byte>(Block + 4096, pinned: true);
        private readonly int _start;

        public Aligned()
        {
            long a = (long)Marshal.UnsafeAddrOfPinnedArrayElement(_array, 0);
            // The number of bytes to skip to the next 4096 boundary. At address 0x1010, -a & 4095
            // = 0xFF0 (4080), and 0x1010 + 0xFF0 = 0x2000. An address already aligned gives 0.
            _start = (int)(-a & 4095);
        }

        /// <summary>
        /// Always exactly one block long. The extra page absorbs the alignment offset.
        /// </summary>
        public Span<byte> Span => _array.AsSpan(_start, Block);
    }
}
