/*
 * The browser's copy and move: each Op takes one file or folder to a full destination path. A move
 * on the same volume is a rename; anything else is copied file by file under a partial name beside
 * the target, optionally read back and compared, and only then given its real name, so a stopped
 * or failed copy never leaves half a file under the real name. An overwrite sends what was there
 * out of the way (MoveAside) just before the new one takes its name. A move removes the source only
 * once its copy is whole. Nothing goes into itself: a folder can't be copied or moved inside itself.
 */
using System.Security.Cryptography;

namespace NasSync.Core.Browser;

/// <summary>Copies or moves files and folders for the browser, reporting as it goes.</summary>
public sealed class TransferWorker(List<TransferWorker.Op> ops, bool move, bool verify, TransferControl control,
    Action<long, long, int, int, string, string> progress)
{
    /// <summary>One source and the full path it goes to; <paramref name="Overwrite"/> replaces what's there.</summary>
    public sealed record Op(string Src, string Dest, bool Overwrite);

    private const int Chunk = 1 << 20;
    private readonly List<string> _failures = [];
    private long _total, _done;
    private int _files, _filesDone;
    private string _current = "";

    /// <summary>Sends away what an overwrite replaces; throws when it can't. Without it an overwrite deletes.</summary>
    public Action<string>? MoveAside { get; set; }

    /// <summary>Told the source of every finished move, so a trash folder it came out of can be tidied.</summary>
    public Action<string>? AfterPutBack { get; set; }

    /// <summary>One line per thing that didn't go: "name: why".</summary>
    public IReadOnlyList<string> Failures => _failures;

    /// <summary>Whether <paramref name="path"/> is <paramref name="root"/> or somewhere below it.</summary>
    public static bool Inside(string path, string root)
    {
        var r = root.TrimEnd('\\', '/');
        return string.Equals(path.TrimEnd('\\', '/'), r, StringComparison.OrdinalIgnoreCase)
            || path.Length > r.Length && path.StartsWith(r, StringComparison.OrdinalIgnoreCase) && path[r.Length] is '\\' or '/';
    }

    /// <summary>Do every op in turn; blocks until done or stopped.</summary>
    public void Run()
    {
        Report("preparing");
        foreach (var op in ops)
            foreach (var (_, _, size) in Files(op.Src)) { _files++; _total += size; }
        foreach (var op in ops)
        {
            if (control.Cancelled) break;
            var name = Path.GetFileName(op.Src.TrimEnd('\\', '/'));
            try
            {
                if (string.Equals(op.Src, op.Dest, StringComparison.OrdinalIgnoreCase)) throw new IOException("It's already there.");
                if (Inside(op.Dest, op.Src)) throw new IOException("It can't go inside itself.");
                if (move && BrowserVolume.Same(op.Src, op.Dest)) Rename(op);
                else if (Copy(op) && move) Remove(op.Src);
                if (move && !control.Cancelled) AfterPutBack?.Invoke(op.Src);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _failures.Add(name + ": " + ex.Message); }
        }
        Report(control.Cancelled ? "cancelled" : "finished");
    }

    /// <summary>A move within one volume: one rename, after what it replaces has gone.</summary>
    private void Rename(Op op)
    {
        var size = Files(op.Src).Sum(f => f.Size);
        var count = Files(op.Src).Count();
        _current = Path.GetFileName(op.Src);
        Report("copying");
        if (op.Overwrite && Exists(op.Dest)) Aside(op.Dest);
        if (Directory.Exists(op.Src)) Directory.Move(op.Src, op.Dest);
        else File.Move(op.Src, op.Dest);
        _done += size;
        _filesDone += count;
        Report("copying");
    }

    /// <summary>Copy one op whole; false when it was stopped part way.</summary>
    private bool Copy(Op op)
    {
        if (!Directory.Exists(op.Src)) return CopyFile(op.Src, op.Dest, op.Overwrite);
        // A replaced folder is built beside what's there and swapped in once it's whole.
        var build = op.Overwrite && Exists(op.Dest)
            ? Path.Combine(Path.GetDirectoryName(op.Dest)!, BrowserFiles.UniqueName(Path.GetFileName(op.Dest), Path.GetDirectoryName(op.Dest)!))
            : op.Dest;
        Directory.CreateDirectory(build);
        foreach (var folder in Directory.EnumerateDirectories(op.Src, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(build, Path.GetRelativePath(op.Src, folder)));
        foreach (var (path, rel, _) in Files(op.Src))
            if (!CopyFile(path, Path.Combine(build, rel), false)) return false;
        if (build != op.Dest)
        {
            Aside(op.Dest);
            Directory.Move(build, op.Dest);
        }
        return true;
    }

    /// <summary>One file, through a partial name, read back when asked; false when stopped.</summary>
    private bool CopyFile(string src, string dest, bool overwrite)
    {
        _current = Path.GetFileName(src);
        Report("copying");
        if (!overwrite && Exists(dest)) throw new IOException("\"" + Path.GetFileName(dest) + "\" is already there.");
        var folder = Path.GetDirectoryName(dest)!;
        var part = Path.Combine(folder, ".nassync-partial-" + Path.GetFileName(dest));
        try
        {
            using (var from = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, Chunk))
            using (var to = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, Chunk))
            {
                var buffer = new byte[Chunk];
                int n;
                while ((n = from.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Wait();
                    to.Write(buffer, 0, n);
                    _done += n;
                    Report("copying");
                }
            }
            File.SetLastWriteTimeUtc(part, File.GetLastWriteTimeUtc(src));
            if (verify && !Same(src, part)) throw new IOException("The copy didn't read back the same as the original.");
            if (overwrite && Exists(dest)) Aside(dest);
            File.Move(part, dest);
            _filesDone++;
            Report("copying");
            return true;
        }
        catch (OperationCanceledException) { PartialFile.Remove(part); return false; }
        catch { PartialFile.Remove(part); throw; }
    }

    /// <summary>Holds while paused; throws once stopped.</summary>
    private void Wait()
    {
        while (control.Paused && !control.Cancelled) Thread.Sleep(200);
        if (control.Cancelled) throw new OperationCanceledException();
    }

    private void Aside(string path)
    {
        if (MoveAside != null) MoveAside(path);
        else Remove(path);
    }

    private void Report(string phase) => progress(_total, _done, _files, _filesDone, _current, phase);

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>Every file under a source with its path relative to it ("" names the source itself) and size.</summary>
    private static IEnumerable<(string Path, string Rel, long Size)> Files(string src)
    {
        if (File.Exists(src)) return [(src, Path.GetFileName(src), new FileInfo(src).Length)];
        if (!Directory.Exists(src)) return [];
        return new DirectoryInfo(src).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 })
            .Select(f => (f.FullName, Path.GetRelativePath(src, f.FullName), f.Length));
    }

    private static bool Same(string a, string b)
    {
        using var x = File.OpenRead(a);
        using var y = File.OpenRead(b);
        return x.Length == y.Length && SHA256.HashData(x).AsSpan().SequenceEqual(SHA256.HashData(y));
    }

    private static void Remove(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, true);
        else File.Delete(path);
    }
}
