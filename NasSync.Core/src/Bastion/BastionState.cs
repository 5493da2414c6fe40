/*
 * What this PC keeps about each Bastion apart from its settings, in one JSON file in the data
 * folder: the signatures of both copies when they were last level, whether the NAS copy still
 * waits for this PC's, when it was last copied and its password last set, the copy runs, and
 * whether a move into it has been explained. Every change is saved at once.
 */
using System.Text.Json;

namespace NasSync.Core.Bastion;

/// <summary>This PC's notes on each Bastion, keyed by id.</summary>
public sealed class BastionState(string file)
{
    /// <summary>The file in the data folder.</summary>
    public static string DefaultFile => Path.Combine(AppPaths.DataFolder, "bastion-state.json");

    private readonly Lock _gate = new();
    private Dictionary<string, Entry>? _all;

    /// <summary>What's kept about one Bastion.</summary>
    public sealed class Entry
    {
        /// <summary>This PC's copy's signature when both were last level.</summary>
        public string PcSignature { get; set; } = "";
        /// <summary>The NAS copy's signature when both were last level.</summary>
        public string NasSignature { get; set; } = "";
        /// <summary>The NAS copy still needs this PC's.</summary>
        public bool Pending { get; set; }
        public DateTime? CopiedAt { get; set; }
        public DateTime? PasswordSet { get; set; }
        public bool MoveExplained { get; set; }
        /// <summary>Copies to the NAS, oldest first.</summary>
        public List<BastionCopyRun> Copies { get; set; } = [];
    }

    /// <summary>What's kept about <paramref name="id"/>; a fresh entry when nothing is.</summary>
    public Entry Get(string id)
    {
        lock (_gate) return All().GetValueOrDefault(id) ?? new Entry();
    }

    /// <summary>Change what's kept about <paramref name="id"/> and save.</summary>
    public void Change(string id, Action<Entry> change)
    {
        lock (_gate)
        {
            var all = All();
            if (!all.TryGetValue(id, out var e)) all[id] = e = new Entry();
            change(e);
            // Only the last 50 copy runs are kept.
            if (e.Copies.Count > 50) e.Copies.RemoveRange(0, e.Copies.Count - 50);
            Save(all);
        }
    }

    /// <summary>Drop everything kept about <paramref name="id"/>.</summary>
    public void Forget(string id)
    {
        lock (_gate) if (All().Remove(id)) Save(All());
    }

    /// <summary>The Bastions whose NAS copy waits for this PC's.</summary>
    public List<string> PendingIds()
    {
        lock (_gate) return All().Where(x => x.Value.Pending).Select(x => x.Key).ToList();
    }

    private Dictionary<string, Entry> All()
    {
        if (_all != null) return _all;
        try { _all = JsonSerializer.Deserialize<Dictionary<string, Entry>>(SharedFile.ReadAllText(file)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return _all ??= [];
    }

    private void Save(Dictionary<string, Entry> all)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            SharedFile.Write(file, JsonSerializer.Serialize(all));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
