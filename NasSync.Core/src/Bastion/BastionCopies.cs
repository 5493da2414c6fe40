/*
 * Lists a Bastion folder's files with size, Unix-second date and, outside data/, a SHA-256 hash,
 * and folds that listing into one SHA-256 signature that stands for the whole folder.
 * BringUpToDate is the locking path: it signs both ends, lets BastionRules.Push decide whether to
 * keep the NAS copy aside and whether to copy, then calls Mirror and clears the open marker.
 * Mirror writes an incomplete marker beside the destination first and removes it only once every
 * file is in place, which is how Incomplete recognises a half-written copy. MarkOpen writes, and
 * OpenElsewhere reads, a second marker that names the PC using the NAS copy.
 */
using System.Globalization;
using System.Security.Cryptography;
using NasSync.Core.Browser;
using NasSync.Engine;

namespace NasSync.Core.Bastion;

/// <summary>Making one Bastion like another, and knowing whether they are.</summary>
public static class BastionCopies
{
    /// <summary>The ending of the marker beside a copy while it's being written.</summary>
    public const string IncompleteSuffix = ".nassync-incomplete";
    /// <summary>The ending of the marker on the NAS that names the PC using the Bastion.</summary>
    public const string OpenSuffix = ".nassync-open";

    /// <summary>Every file in a Bastion by its relative path, with its size, its date and, outside data/, its hash; files still being written are left out. Keyed the same way on both ends or they can't be compared.</summary>
    public static Dictionary<string, BastionFileFacts>? Listing(string root)
    {
        // Reparse points are skipped, so junctions and links aren't recursed into.
        // IgnoreInaccessible is off, so an unreadable entry throws and the whole listing becomes
        // null rather than silently missing files.
        var enumerate = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        // Keys ignore case, so two paths differing only in case collapse into one entry, and the
        // one enumerated later wins.
        var files = new Dictionary<string, BastionFileFacts>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var info in new DirectoryInfo(root).EnumerateFiles("*", enumerate))
            {
                var name = info.Name;
                // Leaves out files whose names mark them as still being written, including the
                // .nassync-partial- copies Mirror makes, so a copy in progress never counts as
                // content.
                if (name.StartsWith(".nassync-partial-", StringComparison.Ordinal) ||
                    name.EndsWith(".partial", StringComparison.Ordinal) || name.EndsWith(".new", StringComparison.Ordinal))
                    continue;
                // Paths become relative with forward slashes, e.g. root\data\a.bin becomes
                // data/a.bin, so listings from two folders key alike and the data/ test below
                // matches.
                var relative = Path.GetRelativePath(root, info.FullName).Replace('\\', '/');
                // Files outside data/ are compared by SHA-256; those in data/ by size and date alone.
                files[relative] = new(info.Length, new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds(),
                    relative.StartsWith("data/", StringComparison.OrdinalIgnoreCase) ? "" : HashOf(info.FullName));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return null; }
        return files;
    }

    /// <summary>One number for everything in a Bastion; null when it has no bastion.json.</summary>
    public static string? Signature(string root)
    {
        // An empty root is what NasBundle gives with no NAS folder, so it has no signature instead
        // of being looked up.
        if (root.Length == 0) return null;
        var metadata = FileOps.Lstat(PathX.Extended(Path.Combine(root, "bastion.json")));
        if (!metadata.Exists)
        {
            // Only a missing bastion.json means no Bastion; any other failure to check it throws,
            // so an unreadable folder isn't mistaken for an absent one.
            if (!FileOps.IsNotFound(metadata.Error))
                throw new IOException(FileOps.Fail(metadata.Error, "read", PathX.Extended(root)).Text);
            return null;
        }
        var listing = Listing(root);
        if (listing == null) throw new IOException(root + " couldn't be read completely.");
        // Entries are sorted ordinally and written one per line as tab-separated path, size, time
        // and hash, so the same content always hashes the same whatever order the disk listed it
        // in; data/ files have an empty hash, so only their size or date changes the signature.
        var text = string.Join("\n", listing.Keys.Order(StringComparer.Ordinal)
            .Select(k => $"{k}\t{listing[k].Size}\t{listing[k].Time}\t{listing[k].Hash}"));
        return Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>Like <see cref="Signature"/>, but null when the Bastion can't be read.</summary>
    public static string? SignatureNow(string root)
    {
        try { return Signature(root); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Locking: copy this PC's Bastion to the NAS when the NAS's copy needs it, first keeping aside a NAS copy another PC changed meanwhile.</summary>
    public static BastionPush BringUpToDate(string bundle, string nasBundle, (string, string?)? before, Action<double>? progress = null)
    {
        string? problem = null, aside = null, pcNow = null, nasAfter = null;
        var copied = 0L;
        var pushed = false;
        try
        {
            // A NAS that can't be read throws here, and the catch turns its message into the
            // problem.
            pcNow = Signature(bundle);
            // Brought means the NAS copy moved on since this PC last saw it and differs from this
            // PC's, so it must be kept aside; atTheNas means the NAS needs this PC's copy at all.
            var (brought, atTheNas) = BastionRules.Push(pcNow, Signature(nasBundle), before, Incomplete(nasBundle));
            if (pcNow == null) problem = "This PC's copy is missing.";
            else if (Incomplete(bundle)) problem = "This PC's copy isn't complete.";
            else
            {
                // The aside name is assigned inside the condition. If moving fails, nothing is
                // copied, so the other PC's changes are never overwritten; if it succeeds, the NAS
                // folder is gone and copying is needed whatever atTheNas says.
                if (brought && (aside = KeepAside(nasBundle, "other copy")) == null)
                    problem = "The other PC's copy on the NAS couldn't be kept aside, so nothing was copied.";
                else if (atTheNas || aside != null)
                {
                    pushed = true;
                    problem = Mirror(from: bundle, to: nasBundle, out copied, progress);
                }
            }
            // Only on success is the NAS re-signed and the open marker cleared; on any problem the
            // marker stays and other PCs still see this one as using it.
            if (problem == null)
            {
                nasAfter = Signature(nasBundle);
                MarkOpen(nasBundle, false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { problem = ex.Message; }
        // Ran reports that Mirror was attempted, even when it failed.
        return new(problem, aside, copied, pushed, pcNow, nasAfter);
    }

    /// <summary>Copy one under another's content: everything there, and only what's there, and nothing that's already right. Removal goes last, so a stopped copy loses nothing.</summary>
    public static string? Mirror(string from, string to, out long copied, Action<double>? progress = null, CancellationToken ct = default)
    {
        copied = 0;
        var src = Listing(from);
        // Nothing is touched unless the source lists a bastion.json.
        if (src == null || !src.ContainsKey("bastion.json")) return "The Bastion to copy from isn't complete.";
        // Only a destination that already looks like a Bastion is compared and tidied; anything else is copied over in full.
        var dst = File.Exists(Path.Combine(to, "bastion.json")) || Directory.Exists(Path.Combine(to, "data")) ? Listing(to) : [];
        if (dst == null) return "The copy being replaced couldn't be read completely.";

        // The marker says the destination is incomplete until everything has been copied.
        var marker = to + IncompleteSuffix;
        try
        {
            // The parent is created before the marker because the marker sits beside the
            // destination folder, not inside it.
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.WriteAllText(marker, Environment.MachineName);
            Directory.CreateDirectory(to);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return "Its folder can't be written to."; }

        // Data goes first and the catalog last, so an interrupted copy never has a catalog naming files that aren't there yet.
        var missing = src.Keys.Where(k => !(dst.TryGetValue(k, out var d) && d.Size == src[k].Size &&
            (src[k].Hash.Length > 0 ? d.Hash == src[k].Hash : Math.Abs(d.Time - src[k].Time) <= 2)))
            .OrderBy(k => k.StartsWith("data/", StringComparison.OrdinalIgnoreCase) ? 0 : k == "catalog" ? 2 : 1)
            .ThenBy(k => k, StringComparer.Ordinal).ToList();
        // A file is skipped when the destination has the same size and either the same hash or,
        // for data/ files, a date within two seconds; e.g. an equal-size data file dated 100 here
        // and 102 there counts as right, but 103 doesn't. Total is at least 1, so a copy with
        // nothing to do never divides by zero.
        var total = Math.Max(1L, missing.Sum(k => src[k].Size));
        var done = 0L;
        try
        {
            foreach (var key in missing)
            {
                // Cancellation is checked only between files; a file already started finishes or
                // fails normally.
                ct.ThrowIfCancellationRequested();
                var sourcePath = Path.Combine(from, key.Replace('/', '\\'));
                var target = Path.Combine(to, key.Replace('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Each file is first copied under a .nassync-partial- name in its target folder,
                // which Listing ignores, and only then finished into the target, so the target is
                // never left half-written.
                var part = Path.Combine(Path.GetDirectoryName(target)!, ".nassync-partial-" + Path.GetFileName(target));
                try
                {
                    PartialFile.Remove(part);
                    File.Copy(sourcePath, part, overwrite: true);
                    FileOps.ClearReadOnly(part); FileOps.ClearReadOnly(target);
                    PartialFile.Finish(part, target, true);
                    // The source's date is put on the target so the next date-based comparison of
                    // data/ files sees it as matching.
                    File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(sourcePath));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The first failing file removes its partial and ends the copy with the marker
                    // still in place, so the destination still reads as Incomplete.
                    PartialFile.Remove(part);
                    return key + ": " + ex.Message;
                }
                done += src[key].Size;
                progress?.Invoke((double)done / total);
            }
            // Extras are deleted only after every copy succeeded, and keys containing .. are left
            // alone so nothing outside the destination is removed; failed deletions are ignored.
            foreach (var extra in dst.Keys.Where(k => !src.ContainsKey(k) && !k.Contains("..", StringComparison.Ordinal)))
                TryDelete(Path.Combine(to, extra.Replace('/', '\\')));
            // Removing the marker last is what declares the destination complete.
            TryDelete(marker);
            return null;
        }
        catch (OperationCanceledException) { return "It was stopped."; }
        finally { copied = done; }
    }

    /// <summary>Who the NAS's copy of a Bastion says is using it right now (that isn't this PC), or null if no-one needs to know.</summary>
    public static string? OpenElsewhere(string nasBundle, string? me = null)
    {
        try
        {
            var marker = nasBundle + OpenSuffix;
            // No marker, an unreadable one, or one naming this PC (case ignored) all give null; a
            // marker with an empty name gives "another PC".
            if (!File.Exists(marker)) return null;
            // The first line is the PC's name; the time after it isn't needed here.
            var first = File.ReadAllText(marker).Split('\n')[0].Trim();
            return string.Equals(first, me ?? Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                ? null : (first.Length == 0 ? "another PC" : first);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Say on the NAS, or not any more, that this PC is using the Bastion.</summary>
    public static void MarkOpen(string nasBundle, bool on, string? me = null)
    {
        var marker = nasBundle + OpenSuffix;
        // The marker holds the PC name, a newline and the UTC time in round-trip format. Failures
        // are swallowed, so marking never stops the caller.
        try
        {
            if (on) File.WriteAllText(marker, (me ?? Environment.MachineName) + "\n" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            else TryDelete(marker);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Move a Bastion's whole folder aside under a name that can't clash, and say what it was called.</summary>
    public static string? KeepAside(string bundle, string label, DateTime? now = null)
    {
        var parent = Path.GetDirectoryName(bundle)!;
        var stem = Path.GetFileNameWithoutExtension(bundle);
        // The name is stem, label and local time in yyyy-MM-dd HH.mm, e.g. "Work (other copy ...
        // 14.05).bastion", checked against the parent by BrowserFiles.UniqueName; null when the
        // move fails, which BringUpToDate takes as a reason to copy nothing.
        var target = BrowserFiles.UniqueName($"{stem} ({label} {(now ?? DateTime.Now).ToString("yyyy-MM-dd HH.mm", CultureInfo.InvariantCulture)}).bastion", parent);
        try { Directory.Move(bundle, Path.Combine(parent, target)); return target; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Whether a copy began being written and hasn't finished.</summary>
    public static bool Incomplete(string bundle)
        => bundle.Length > 0 && File.Exists(bundle + IncompleteSuffix);

    private static string HashOf(string path)
    {
        // Read, write and delete sharing let a file another program still holds open be hashed.
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        return Convert.ToHexStringLower(SHA256.HashData(s));
    }

    private static void TryDelete(string path)
    {
        // Errors are ignored, so cleanup never stops a copy or a lock.
        try { FileOps.ClearReadOnly(path); File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
