/*
 * Windows file-system helpers for the sync engine, all static and sharing no state. Lstat,
 * IsLinkAt and LinksIn classify paths without following links. MakeFolders and the Remove family
 * build up and take apart trees; Remove either throws at the first failure or collects refusals
 * and goes on. Exceptions are reduced to Win32 codes through Win32Code, so that in-use, denied and
 * not-found cases become EngineException messages, and skipped ones are retried at the next run.
 * GiveDate checks a file's times, stamp and size again on one open handle before dating it, and
 * Fingerprint and CopyData stream contents in chunks, checking cancellation before each one.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace NasSync.Engine;

public static class FileOps
{
    /// <summary>
    /// One MiB (0x10_0000 = 1,048,576 bytes), the chunk that Fingerprint reads at a time.
    /// </summary>
    public const int BufferSize = 0x10_0000;

    /// <summary>
    /// What's at the path, like lstat(2): a link isn't followed.
    /// </summary>
    public static Entry Lstat(string path)
    {
        // A failed stat still returns an Entry that carries the error code, so callers such as
        // ReallyGone can tell a "not found" from other failures.
        var (found, error, data) = Native.Stat(path);
        if (!found)
        {
            return new Entry(false, error, Kind.File, 0, default, 0);
        }
        // The reparse-point bit (0x400) alone isn't enough: only a reparse point with a link
        // target counts as a link. Any other entry falls through to the directory bit (0x10) or to
        // file.
        var kind = (data.FileAttributes & Native.FILE_ATTRIBUTE_REPARSE_POINT) != 0 && IsLink(path) ? Kind.Link :
            (data.FileAttributes & Native.FILE_ATTRIBUTE_DIRECTORY) != 0 ? Kind.Dir : Kind.File;
        // Size is built from the two 32-bit halves and kept only for files; folders and links
        // report 0.
        var size = kind == Kind.File ? (long)data.FileSizeHigh << 32 | data.FileSizeLow : 0;
        return new Entry(true, 0, kind, size, Stamp.FromFileTime(data.LastWriteTime.Value), data.FileAttributes);
    }

    /// <summary>
    /// Creates a folder and the missing ones above it, but never the «root» itself or anything above it.
    /// A file of the same name in the way isn't touched: the creation then fails with its name.
    /// </summary>
    public static void MakeFolders(string root, string dir)
    {
        // Already there as a folder or a link: nothing to do, and the root check below isn't
        // reached.
        var entry = Lstat(PathX.Extended(dir));
        if (entry.Exists && entry.Kind != Kind.File)
        {
            return;
        }
        // Trailing separators are trimmed from both paths, so a separator at the end of either
        // doesn't change the comparison.
        var top = PathX.Extended(root).TrimEnd('\\');
        var bottom = PathX.Extended(dir).TrimEnd('\\');
        // Requiring the root plus a separator as the prefix keeps a sibling such as "...\Data2"
        // from passing as being under "...\Data"; case is ignored.
        if (bottom.Length <= top.Length || !bottom.StartsWith(top + "\\", StringComparison.OrdinalIgnoreCase))
        {
            throw Fail(Native.ERROR_PATH_NOT_FOUND, "mkdir", bottom); // the path is outside the root, or the root itself
        }
        // Parents are created first, recursively, stopping before the root. Each call repeats the
        // checks above, so a parent that already exists returns at once.
        var parent = PathX.Parent(bottom);
        if (parent != null && parent.Length > top.Length)
        {
            MakeFolders(root, parent);
        }
        // On failure the path is looked at again. If a folder or link is there now, for example
        // one made meanwhile by another process, the call counts as done. A file or nothing there
        // means the error is thrown with its code.
        var error = Native.MakeFolder(bottom);
        if (error != 0)
        {
            entry = Lstat(bottom);
            if (!entry.Exists || entry.Kind == Kind.File)
            {
                throw Fail(error, "mkdir", bottom);
            }
        }
    }

    /// <summary>Deletes a file.</summary>
    public static int RemoveFile(string path)
    {
        return Native.RemoveFile(path);
    }

    /// <summary>
    /// When the file last changed, or null when its times can't be read.
    /// </summary>
    public static DateTime? ChangedAt(string path)
    {
        // Null when the times can't be read, so callers never compare against a made-up time.
        if (Native.Times(path) is not (var changeTime, var lastWrite, var created))
        {
            return null;
        }
        return Changed((changeTime, lastWrite, created));
    }

    private static DateTime Changed((long ChangeTime, long LastWrite, long Created) t)
    {
        // The first time is used when it is positive; otherwise the larger of the other two, never
        // below zero. Example: (0, 5, 7) gives 7, and (0, -1, -2) gives 0, the file-time epoch.
        return DateTime.FromFileTimeUtc(t.ChangeTime > 0 ? t.ChangeTime : Math.Max(Math.Max(t.LastWrite, t.Created), 0));
    }

    /// <summary>
    /// Dates a file with <paramref name="date"/>, after making sure it hasn't changed since it was seen (its change
    /// time, its stamp and its size). Returns the change time afterwards, or null when the file wasn't dated.
    /// </summary>
    public static DateTime? GiveDate(string path, Entry was, DateTime changed, DateTime date)
    {
        // All the checks and the write use this one handle, so they concern the same opened file
        // rather than whatever the path names later.
        using var handle = Native.OpenToDate(path);
        if (handle.IsInvalid)
        {
            return null;
        }
        // Any difference in the change time means the file moved on since it was seen, and it is
        // left undated.
        if (Native.Times(handle) is not (var changeTime, var lastWrite, var created) || Changed((changeTime, lastWrite, created)) != changed)
        {
            return null;
        }
        // The stamp is taken from the second time the handle reports and the length through the
        // handle; both are compared with what the earlier Entry recorded.
        if (!Stamp.FromFileTime(lastWrite).SameTime(was.Stamp) || RandomAccess.GetLength(handle) != was.Size)
        {
            return null;
        }
        File.SetLastWriteTimeUtc(handle, date);
        // The change time after the write is returned so the caller can keep it as the new value
        // to compare against; null if it can't be read back.
        return Native.Times(handle) is { } after ? Changed(after) : null;
    }

    /// <summary>A file's extra data streams, each with its size.</summary>
    public static IReadOnlyList<(string Name, long Size)> Streams(string path)
    {
        return Native.Streams(path);
    }

    /// <summary>Whether the path is a link, that is, has a link target.</summary>
    private static bool IsLink(string path)
    {
        try
        {
            // IO or access errors while reading the target count as "not a link".
            return new FileInfo(path).LinkTarget != null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether the path is a link: by its reparse tag, or by its link target when the tag can't be read.
    /// Failure is false, like when it isn't a link.
    /// </summary>
    public static bool IsLinkAt(string path)
    {
        var extended = PathX.Extended(path);
        // The reparse tag is preferred; only when it can't be read does the link-target check
        // decide.
        return Native.ReparseTag(extended) is { } tag ? Scanner.IsLinkTag(tag) : IsLink(extended);
    }

    /// <summary>
    /// The immediate links in a folder; null when the folder can't be listed.
    /// </summary>
    public static IReadOnlySet<string>? LinksIn(string dir)
    {
        var listed = Scanner.List(PathX.Extended(dir), out _);
        // A null listing stays null. Names are compared ordinally, so names that differ only in
        // case stay apart.
        return listed?.Where(e => e.Kind == Kind.Link).Select(e => e.Name).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Whether something is there, by the same path.</summary>
    public static bool Exists(string path)
    {
        // True only when the stat succeeded; links aren't followed.
        return Native.Stat(path).Found;
    }

    /// <summary>The Windows code out of an exception (0 when it has none).</summary>
    public static int Win32Code(Exception e)
    {
        // An HResult of the form 0x8007xxxx wraps a Win32 code in its low 16 bits. Example:
        // 0x80070020 as an int is negative and widens to 0xFFFFFFFF80070020. Masking with
        // 0xFFFF0000 gives 0x80070000, so the code is 0x20 = 32. Other HResults yield 0.
        var code = e.HResult;
        // 0x80070000 | code
        return (code & 0xFFFF_0000L) == 0x8007_0000L ? (int)(code & 0xFFFF) : 0;
    }

    /// <summary>Another program has it (sharing violation, lock violation).</summary>
    public static bool IsInUse(Exception e)
    {
        var code = Win32Code(e);
        // 32 and 33 are the sharing and lock violations named above.
        return code == Native.ERROR_SHARING_VIOLATION || code == 33;
    }

    /// <summary>
    /// The folder can't be taken apart because somebody uses it or a file in it, rather than a real failure.
    /// </summary>
    public static bool FolderInUse(Exception e, string path) 
    {
        if (IsInUse(e))
        {
            return true;
        }
        // Only an access denial, whether by exception type or by code 5, is looked into further;
        // other failures are real.
        if (e is not UnauthorizedAccessException && Win32Code(e) != 5)
        {
            return false;
        }
        using var handle = Native.OpenToDelete(path);
        // A denial counts as in use when the folder can still be opened for deletion, or when that
        // open hits a sharing violation. The last P/Invoke error must be read right after the
        // open, before another call overwrites it.
        return !handle.IsInvalid || Marshal.GetLastPInvokeError() == Native.ERROR_SHARING_VIOLATION;
    }

    /// <summary>Removes an empty folder, retrying a DIRECTORY_NOT_EMPTY (145) a few times, as a handle may not have been let go yet.</summary>
    private static void RemoveEmpty(string folder)
    {
        // Up to five attempts, 100 ms apart. The fifth not-empty error, or any other error, passes
        // on to the caller.
        for (var tries = 1; ; tries++)
        {
            try
            {
                Directory.Delete(folder, false);
                return;
            }
            catch (IOException e) when (tries < 5 && Win32Code(e) == 145)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>Whether somebody keeps the path open (sharing or lock violation), asked three times.</summary>
    public static bool HeldOpen(string path)
    {
        // Up to three opens, 200 ms apart, about 400 ms in all. The path is held open only if
        // every attempt hits a sharing or lock violation.
        var tries = 1;
        while (true)
        {
            using var handle = Native.OpenToDelete(path);
            // An open that succeeds, or that fails for another reason such as not found, ends the
            // check at once with false.
            if (!handle.IsInvalid || Marshal.GetLastPInvokeError() is not (Native.ERROR_SHARING_VIOLATION or 33))
            {
                return false;
            }
            if (tries == 3)
            {
                return true;
            }
            Thread.Sleep(200);
            tries++;
        }
    }

    /// <summary>
    /// Whether opening the path for deletion is refused with access denied.
    /// </summary>
    public static bool MayNotGo(string path) 
    {
        using var handle = Native.OpenToDelete(path);
        // Only an invalid handle with code 5 counts; a file in use or a missing one gives false.
        return handle.IsInvalid && Marshal.GetLastPInvokeError() == 5;
    }

    public static bool IsNotFound(Exception e)
    {
        // Matched by exception type or by the Win32 code inside the exception.
        return e is FileNotFoundException or DirectoryNotFoundException || Native.IsNotFound(Win32Code(e));
    }

    /// <summary>The file isn't there, and the folder holding the path still is: what a transfer reports beside the name.</summary>
    public static bool ReallyGone(string path)
    {
        var entry = Lstat(PathX.Extended(path));
        // Both conditions must hold, so a missing parent folder, where the whole location went,
        // isn't taken for a vanished file. A path without a folder part is never "really gone".
        return !entry.Exists && IsNotFound(entry.Error) && Path.GetDirectoryName(path) is { Length: > 0 } dir && Directory.Exists(dir);
    }

    /// <summary>The Win32 code of a «not found» (path or file).</summary>
    public static bool IsNotFound(int error)
    {
        return Native.IsNotFound(error);
    }

    /// <summary>The Win32 code of a refused access.</summary>
    public static bool IsDenied(int error)
    {
        return error == 5;
    }

    /// <summary>A message with its paths shown plainly: UNC as «\\host\share\…», other extended paths stripped.</summary>
    public static string Clean(string message)
    {
        // The UNC form is replaced first; otherwise removing the plain prefix would leave
        // "UNC\host\share". Example: "\\?\UNC\nas\share\a" becomes "\\nas\share\a", and "\\?\C:\a"
        // becomes "C:\a".
        return message.Replace(@"\\?\UNC\", @"\\").Replace(@"\\?\", "");
    }

    /// <summary>What the run log gets for a file that is in use: failed and to be retried at the next run, but not a collision to be asked about.</summary>
    public static EngineException InUse(string path)
    {
        // skip: true marks a failure to leave for the next run rather than one to ask about.
        return new EngineException(PathX.Display(path) + " is in use by another program, so it was left for the next run", skip: true);
    }

    /// <summary>When a replacement couldn't overwrite the target.</summary>
    public static EngineException NotReplaced(string path)
    {
        return new EngineException(
            PathX.Display(path) + " couldn't be replaced: it's in use by another program or protected. It will be tried again at the next run.", skip: true);
    }

    /// <summary>Carries a failure's message with the op and path it came from.</summary>
    public static EngineException Fail(Exception e, string op, string path)
    {
        // Sharing or lock violations always become the in-use message. Everything else keeps its
        // cleaned message with the op and the path appended, as in "... [mkdir(X)]".
        return IsInUse(e) ? InUse(path) : new EngineException($"{Clean(e.Message)} [{op}({PathX.Display(path)})]");
    }

    public static EngineException Fail(int error, string op, string path)
    {
        // The code is wrapped into an IOException whose HResult is 0x8007xxxx, so Win32Code
        // recovers it and an in-use code still takes the InUse path.
        return Fail(new IOException(Native.ErrorText(error), unchecked((int)0x8007_0000) | error), op, path);
    }

    /// <summary>A file that can't be read is left and tried again next time.</summary>
    public static EngineException Unreadable(Exception e, string path)
    {
        return IsInUse(e) ? InUse(path) : new EngineException("Couldn't read " + PathX.Display(path) + ": " + Clean(e.Message), skip: true);
    }

    /// <summary>Opens a file for a sequential read, sharing read, write and delete.</summary>
    public static SafeFileHandle OpenRead(string path)
    {
        // Sharing write and delete means other programs are not locked out of the file while it is
        // read.
        return File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, FileOptions.SequentialScan);
    }

    /// <summary>The first 16 bytes of a digest as two little-endian words.</summary>
    public static FP ToFP(ReadOnlySpan<byte> digest)
    {
        // Only the first 16 bytes of the digest are kept; a shorter span makes the read throw.
        return new FP(BinaryPrimitives.ReadUInt64LittleEndian(digest), BinaryPrimitives.ReadUInt64LittleEndian(digest[8..]));
    }

    /// <summary>
    /// A file's SHA-256 fingerprint; <paramref name="step"/> is called before every chunk.
    /// </summary>
    public static FP Fingerprint(string path, CancellationToken ct, NasFlow? flow = null, long size = 0, Action? step = null)
    {
        CopySource source;
        try
        {
            // Errors while opening become Unreadable failures, so a locked or denied file is
            // skipped for the next run.
            source = CopySource.Open(path, flow, size, ct);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw Unreadable(e, path);
        }
        using (source)
        using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            // The pooled buffer may be larger than asked for; only its first BufferSize bytes are
            // used. It is returned in finally, even when hashing throws.
            var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
            try
            {
                while (true)
                {
                    if (ct.IsCancellationRequested)
                    {
                        throw new EngineException("Stopped");
                    }
                    // step runs before every read, including the last one that returns 0, so a
                    // file read in n chunks calls it n + 1 times.
                    step?.Invoke();
                    int read;
                    try
                    {
                        read = source.Read(buffer.AsSpan(0, BufferSize));
                    }
                    catch (IOException e)
                    {
                        throw Unreadable(e, path);
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancellation inside the read is reported like the check above, as
                        // "Stopped".
                        throw new EngineException("Stopped");
                    }
                    if (read == 0)
                    {
                        break;
                    }
                    hash.AppendData(buffer, 0, read);
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
            // The first 16 bytes of the finished SHA-256 hash become the fingerprint.
            return ToFP(hash.GetHashAndReset());
        }
    }

    /// <summary>
    /// Sets a path's write time to the stamp; a failure is ignored.
    /// </summary>
    public static void SetDate(string path, Stamp s)
    {
        try
        {
            // ArgumentException is swallowed too; callers get no sign of whether the date was set.
            File.SetLastWriteTimeUtc(path, s.Utc);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
    }

    /// <summary>
    /// Clears the read-only attribute. Returns whether it was set and has been cleared.
    /// </summary>
    public static bool ClearReadOnly(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            if ((attrs & FileAttributes.ReadOnly) == 0)
            {
                return false;
            }
            // Only the read-only bit is removed; other attributes are kept.
            File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        // Reached when reading or setting the attributes failed. The result is false, as if
        // nothing was cleared, so callers won't try to restore it.
        return false;
    }

    public static void SetReadOnly(string path)
    {
        try
        {
            // Adds the bit to whatever attributes are there; failures are ignored.
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Removes a path and everything under it; a failure throws.</summary>
    public static void RemoveTree(string path)
    {
        // A null list makes Remove throw at the first failure instead of collecting it.
        Remove(path, null);
    }

    /// <summary>
    /// Removes whatever can go under a path, the rest stays. Returns the first refusal that isn't a skip, else the
    /// first refusal, or null when everything went.
    /// </summary>
    public static EngineException? RemoveWhatCan(string path)
    {
        var stays = new List<EngineException>();
        Remove(path, stays);
        // A real failure is reported ahead of skipped ones. Within each group the order is the
        // order in which they were found, depth first.
        return stays.Find(e => !e.Skip) ?? stays.FirstOrDefault();
    }

    /// <summary>A refusal that leaves the path where it is rather than failing the removal: denied, in use, not empty, or a mapped file.</summary>
    private static bool MayNot(Exception e)
    {
        // 5 is access denied, 145 directory not empty and 1224 the mapped-file case named above.
        return e is UnauthorizedAccessException || IsInUse(e) || Win32Code(e) is 5 or 145 or 1224;
    }

    /// <summary>
    /// Removes depth first. With stays null every failure throws; with a list, the refusals MayNot
    /// accepts are added and the walk goes on with the siblings.
    /// </summary>
    private static void Remove(string path, List<EngineException>? stays)
    {
        var (found, code, data) = Native.Stat(path);
        if (!found)
        {
            // A path that is already gone counts as success, so repeated removals don't fail.
            if (Native.IsNotFound(code))
            {
                return; // already gone
            }
            throw new EngineException($"{Native.ErrorText(code)} [stat({PathX.Display(path)})]");
        }
        var isFolder = (data.FileAttributes & Native.FILE_ATTRIBUTE_DIRECTORY) != 0;
        var isLink = (data.FileAttributes & Native.FILE_ATTRIBUTE_REPARSE_POINT) != 0;
        // The read-only bit is cleared first so that deletion isn't refused because of it. The
        // finally block puts it back if the path stayed.
        var wasReadOnly = (data.FileAttributes & 1) != 0 && ClearReadOnly(path);
        try
        {
            if (isFolder && !isLink)
            {
                List<string> names;
                try
                {
                    // The names are collected into a list before anything is deleted, so no
                    // deletion happens while the folder is being enumerated.
                    names = new DirectoryInfo(path).EnumerateFileSystemInfos().Select(i => i.Name).ToList();
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    if (stays == null || !MayNot(e))
                    {
                        throw Fail(e, "list", path);
                    }
                    stays.Add(Fail(e, "list", path));
                    return;
                }
                // The refusal count before the children is compared with the count after them, and
                // the folder itself is removed only when no child stayed. With stays null, before
                // is null and any failure would already have thrown, so the check passes.
                var before = stays?.Count;
                foreach (var name in names)
                {
                    Remove(PathX.Join(path, name), stays);
                }
                if (stays == null ? before == null : stays.Count == before)
                {
                    RemoveEmpty(path);
                    wasReadOnly = false; // gone
                }
                return;
            }
            // A link to a folder carries the folder bit too; deleting it without recursion removes
            // the link, not its target's contents.
            if (isFolder) // a reparse point is removed as such, not followed
            {
                Directory.Delete(path, false);
            }
            else
            {
                File.Delete(path);
            }
            wasReadOnly = false; // gone, whatever the sign
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Gone in the meantime, so there is nothing to restore.
            if (IsNotFound(e))
            {
                wasReadOnly = false;
                return;
            }
            if (stays == null || !MayNot(e))
            {
                throw Fail(e, "delete", path);
            }
            // The refusal is recorded and the path stays; its read-only bit is restored in
            // finally.
            stays.Add(Fail(e, "delete", path));
        }
        finally
        {
            if (wasReadOnly)
            {
                SetReadOnly(path);
            }
        }
    }

    /// <summary>Copies a file's data from <paramref name="src"/> to <paramref name="dst"/>, chunk by chunk.</summary>
    public static void CopyData(string src, string dst, long size, NasFlow? sourceFlow, NasFlow? targetFlow, CancellationToken ct)
    {
        CopySource source;
        try
        {
            // Each stage wraps its errors with its own op (open, create, read or write) and the
            // path it concerns, so the message tells which side failed.
            source = CopySource.Open(src, sourceFlow, size, ct);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw Fail(e, "open", src);
        }
        using (source)
        {
            CopyTarget target;
            try
            {
                target = CopyTarget.Create(dst, targetFlow, size, ct);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw Fail(e, "create", dst);
            }
            using (target)
            {
                while (true)
                {
                    if (ct.IsCancellationRequested)
                    {
                        throw new EngineException("Stopped");
                    }
                    // The target hands out the buffer to fill, and Wrote tells it how many bytes
                    // of it are valid; each read goes straight into that buffer.
                    var buffer = target.Next();
                    int count;
                    try
                    {
                        count = source.Read(buffer);
                    }
                    catch (IOException e)
                    {
                        throw Fail(e, "read", src);
                    }
                    catch (OperationCanceledException)
                    {
                        throw new EngineException("Stopped");
                    }
                    // A zero read ends the copy; a shorter read before that is passed on as its
                    // count.
                    if (count == 0)
                    {
                        break;
                    }
                    try
                    {
                        target.Wrote(count);
                    }
                    catch (IOException e)
                    {
                        throw Fail(e, "write", dst);
                    }
                    catch (OperationCanceledException)
                    {
                        throw new EngineException("Stopped");
                    }
                }
                try
                {
                    // Finish runs only after the source is exhausted; its errors are reported as
                    // write failures on dst.
                    target.Finish(targetFlow != null, null);
                }
                catch (IOException e)
                {
                    throw Fail(e, "write", dst);
                }
                catch (OperationCanceledException)
                {
                    throw new EngineException("Stopped");
                }
            }
        }
    }

    /// <summary>
    /// Whether a name is one of the engine's temporary files, such as an interrupted transfer leaves.
    /// </summary>
    public static bool IsTempName(string name)
    {
        // Both the fixed prefix and the fixed suffix must match, compared ordinally: the shape
        // TempName produces.
        return name.StartsWith(".unison.", StringComparison.Ordinal) && name.EndsWith(".unison.tmp", StringComparison.Ordinal);
    }

    /// <summary>
    /// A name for the file a transfer writes before it's moved into place: recognizable as temporary, with the base
    /// name cut to at most 107 UTF-8 bytes without splitting a surrogate pair, and a random tag.
    /// </summary>
    public static string TempName(string baseName)
    {
        // Example: a 120-byte ASCII name loses 13 characters to reach 107. A trailing character
        // outside the BMP is removed as both halves of its surrogate pair.
        var part = baseName;
        while (Encoding.UTF8.GetByteCount(part) > 107)
        {
            part = char.IsLowSurrogate(part[^1]) && part.Length >= 2 ? part[..^2] : part[..^1];
        }
        // The tag is 16 hex digits of a non-negative random 64-bit value. The name is the prefix,
        // the cut name, the tag and the suffix.
        return $".unison.{part}.{Random.Shared.NextInt64():x16}.unison.tmp";
    }

    /// <summary>
    /// What a path is, when found: the kind, the size (files only), the write stamp and the attributes.
    /// <paramref name="Error"/> is the code behind a "not there".
    /// </summary>
    public readonly record struct Entry(bool Exists, int Error, Kind Kind, long Size, Stamp Stamp, uint Attributes)
    {
        /// <summary>
        /// Bit 1 of the Windows attributes is the read-only flag.
        /// </summary>
        public bool ReadOnly => (Attributes & 1) != 0;
    }
}
