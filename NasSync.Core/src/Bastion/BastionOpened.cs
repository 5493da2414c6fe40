/*
 * Opening a file that's in a Bastion means decrypting a copy of it to this PC and handing that to
 * its app. Each Bastion's copies live in their own folder under DefaultRoot, one subfolder per copy
 * so names never clash, with opened.json listing which Bastion path each copy is of and its size
 * and date when it was made. A copy whose size or date has changed since was saved in its app and
 * goes back in: while the Bastion is open (BringBack, CatchUp after an unlock) and as it locks
 * (PutBack, which then deletes every copy not still open in an app). Tidy deletes the unchanged
 * copies of locked Bastions; a changed one waits for the next unlock.
 */
using System.Diagnostics;
using System.Text.Json;

namespace NasSync.Core.Bastion;

/// <summary>The decrypted copies of Bastion files opened on this PC.</summary>
public sealed class BastionOpened(string root)
{
    /// <summary>Where opened copies go: in the data folder.</summary>
    public static string DefaultRoot => Path.Combine(AppPaths.DataFolder, "Opened");

    private const string ListFile = "opened.json";
    private readonly Lock _gate = new();

    /// <summary>One opened copy.</summary>
    private sealed record Copy(string Path, string Local, long Size, long Ticks);

    /// <summary>Decrypt a copy of <paramref name="file"/> (or use the one already out) and open it in its app; null when it opened, or why not.</summary>
    public string? Open(string id, BastionSession s, BastionEntry file)
    {
        string local;
        lock (_gate)
        {
            var list = Read(id);
            var copy = list.FirstOrDefault(c => Same(c.Path, file.Path) && File.Exists(c.Local));
            if (copy == null)
            {
                var entry = s.Find(file.Path);
                if (entry == null || entry.Folder) return "It isn't in the Bastion any more.";
                var folder = Path.Combine(root, id, Guid.NewGuid().ToString("N")[..12]);
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, entry.Name);
                s.Unpack(entry, path);
                copy = Stamp(entry.Path, path);
                list.RemoveAll(c => Same(c.Path, file.Path));
                list.Add(copy);
                Write(id, list);
            }
            local = copy.Local;
        }
        try
        {
            using var started = Process.Start(new ProcessStartInfo(local) { UseShellExecute = true });
            return null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        { return ex.Message; }
    }

    /// <summary>Take in what was saved in its app since; the copies stay out. Returns the names brought back.</summary>
    public List<string> BringBack(string id, BastionSession s)
    {
        lock (_gate)
        {
            var list = Read(id);
            var brought = new List<string>();
            for (var i = 0; i < list.Count; i++)
            {
                var c = list[i];
                if (!Changed(c) || InUse(c.Local)) continue;
                try
                {
                    s.Rewrite(c.Path, c.Local);
                    list[i] = Stamp(c.Path, c.Local);
                    brought.Add(Path.GetFileName(c.Local));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            Write(id, list);
            return brought;
        }
    }

    /// <summary>After an unlock: take in what was saved in the copies left from last time, and delete those no app holds.</summary>
    public BastionPutBack CatchUp(string id, BastionSession s, IReadOnlySet<string> leftovers)
    {
        lock (_gate)
        {
            var result = new BastionPutBack();
            var list = Read(id);
            foreach (var c in list.Where(c => leftovers.Contains(c.Path)).ToList())
            {
                var name = Path.GetFileName(c.Local);
                try
                {
                    if (Changed(c)) { s.Rewrite(c.Path, c.Local); result.BroughtBack.Add(name); }
                    if (InUse(c.Local)) { list[list.IndexOf(c)] = Stamp(c.Path, c.Local); continue; }
                    Remove(c.Local);
                    list.Remove(c);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { result.Reasons.Add(name + ": " + ex.Message); }
            }
            Write(id, list);
            return result;
        }
    }

    /// <summary>
    /// As the Bastion locks: take in every changed copy and delete every copy. A copy still open in
    /// an app stops that, unless <paramref name="force"/>, which takes in what was last saved.
    /// </summary>
    public BastionPutBack PutBack(string id, BastionSession s, bool force)
    {
        lock (_gate)
        {
            var result = new BastionPutBack();
            var list = Read(id);
            foreach (var c in list.ToList())
            {
                var name = Path.GetFileName(c.Local);
                if (!File.Exists(c.Local)) { list.Remove(c); continue; }
                if (InUse(c.Local) && !force) { result.InUse.Add(name); continue; }
                try
                {
                    if (Changed(c)) s.Rewrite(c.Path, c.Local);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    result.Problems.Add(name + ": " + ex.Message);
                    result.Reasons.Add(name + " (" + ex.Message + ")");
                    continue;
                }
                try
                {
                    Remove(c.Local);
                    list.Remove(c);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    list[list.IndexOf(c)] = Stamp(c.Path, c.Local);
                    result.Reasons.Add(name + " (still open in an app)");
                }
            }
            Write(id, list);
            return result;
        }
    }

    /// <summary>The Bastion paths with a copy still on this PC.</summary>
    public IReadOnlySet<string> Listed(string id)
    {
        lock (_gate) return Read(id).Where(c => File.Exists(c.Local)).Select(c => c.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The copies saved since they were opened that haven't gone back in.</summary>
    public List<string> Waiting(string id)
    {
        lock (_gate) return Read(id).Where(Changed).Select(c => c.Local).ToList();
    }

    /// <summary>Let go of a Bastion's copies: unchanged ones are deleted, changed ones stay where they are and are listed.</summary>
    public List<string> Forsake(string id)
    {
        lock (_gate)
        {
            var kept = new List<string>();
            foreach (var c in Read(id))
            {
                if (!File.Exists(c.Local)) continue;
                if (Changed(c)) { kept.Add(c.Local); continue; }
                try { Remove(c.Local); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { kept.Add(c.Local); }
            }
            File.Delete(Path.Combine(root, id, ListFile));
            return kept;
        }
    }

    /// <summary>An entry moved inside the Bastion: its copies follow it.</summary>
    public void Moved(string id, string from, string to)
    {
        lock (_gate)
        {
            var list = Read(id);
            var changed = false;
            for (var i = 0; i < list.Count; i++)
                if (Same(list[i].Path, from) || list[i].Path.StartsWith(from + "/", StringComparison.OrdinalIgnoreCase))
                {
                    list[i] = list[i] with { Path = to + list[i].Path[from.Length..] };
                    changed = true;
                }
            if (changed) Write(id, list);
        }
    }

    /// <summary>Delete the unchanged copies of every Bastion <paramref name="open"/> says is locked; at startup also anything the lists don't name.</summary>
    public void Tidy(Func<string, bool> open, bool startup)
    {
        lock (_gate)
        {
            if (!Directory.Exists(root)) return;
            foreach (var folder in Directory.EnumerateDirectories(root))
            {
                var id = Path.GetFileName(folder);
                if (open(id)) continue;
                var list = Read(id);
                foreach (var c in list.ToList())
                {
                    if (File.Exists(c.Local) && (Changed(c) || InUse(c.Local))) continue;
                    try { Remove(c.Local); list.Remove(c); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
                Write(id, list);
                if (!startup) continue;
                // A copy being written when the app stopped is in no list.
                foreach (var sub in Directory.EnumerateDirectories(folder)
                             .Where(d => !list.Any(c => Same(Path.GetDirectoryName(c.Local)!, d))))
                    try { Directory.Delete(sub, true); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    private List<Copy> Read(string id)
    {
        try { return JsonSerializer.Deserialize<List<Copy>>(File.ReadAllText(Path.Combine(root, id, ListFile))) ?? []; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    private void Write(string id, List<Copy> list)
    {
        var file = Path.Combine(root, id, ListFile);
        if (list.Count == 0) { if (File.Exists(file)) File.Delete(file); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        SharedFile.Write(file, JsonSerializer.Serialize(list));
    }

    private static Copy Stamp(string path, string local)
    {
        var info = new FileInfo(local);
        return new Copy(path, local, info.Length, info.LastWriteTimeUtc.Ticks);
    }

    private static bool Changed(Copy c)
    {
        var info = new FileInfo(c.Local);
        return info.Exists && (info.Length != c.Size || info.LastWriteTimeUtc.Ticks != c.Ticks);
    }

    /// <summary>Whether an app holds the file, so it can't be had alone.</summary>
    private static bool InUse(string path)
    {
        try { using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None); return false; }
        catch (FileNotFoundException) { return false; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    /// <summary>Delete a copy and the folder made for it.</summary>
    private static void Remove(string local)
    {
        if (File.Exists(local)) File.Delete(local);
        var folder = Path.GetDirectoryName(local)!;
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

/// <summary>What putting opened copies back did: what came back, what's still open in an app, and what stayed on this PC and why.</summary>
public sealed class BastionPutBack
{
    /// <summary>Files that went back into the Bastion.</summary>
    public List<string> BroughtBack { get; } = [];
    /// <summary>Files still open in an app, left on this PC for now.</summary>
    public List<string> InUse { get; } = [];
    /// <summary>Files that couldn't go in, "name: why".</summary>
    public List<string> Problems { get; } = [];
    /// <summary>Everything kept on this PC, with why, for the log.</summary>
    public List<string> Reasons { get; } = [];
}
