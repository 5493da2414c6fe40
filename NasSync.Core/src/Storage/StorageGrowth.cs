/*
 * Turns a scan's per-folder byte records into running totals per folder prefix, compares two such
 * totals to pick the few folders that explain a share's change, and saves the totals beside the
 * scan for the next comparison. Sizes adds each record to the whole-share key "" and to each of
 * its first Depth ancestor prefixes. Make keeps only changes at or above a threshold scaled to the
 * share. It then drops a parent whose change is mostly one part, drops anything under a folder
 * already named, and keeps the largest few. Read and Write move the saved totals to and from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NasSync.Core.Status;

namespace NasSync.Core.Storage;

// What a share's folders are holding, now against last time, and the folders behind the change.
//
// A scan saves its folder sizes beside its own file; the next scan compares its sizes against them.

public sealed class StorageGrowth
{
    // Folders down to three levels are what a share is sorted into; anything deeper is counted
    // in them. At most the five largest changes are named.
    public const int Depth = 3;
    public const int Most = 5;

    public DateTime Since { get; set; }

    public double Change { get; set; }

    public double Threshold { get; set; }

    public List<Folder> Folders { get; set; } = [];

    /// <summary>A tenth of a gigabyte, or a fifth of a percent of the share, whichever is more.</summary>
    public static double ThresholdFor(double share)
    {
        // E.g. a 2 TB share gives 4e9 bytes, while any share under 50 GB uses the 1e8 floor.
        return Math.Max(1e8, share * 0.002);
    }

    /// <summary>Bytes in every folder and in every folder down to <paramref name="depth"/>, from a scan's records.</summary>
    public static Dictionary<string, double> Sizes(
        IReadOnlyDictionary<string, FolderRecord> records, int depth = Depth)
    {
        var sizes = new Dictionary<string, double>(StringComparer.Ordinal);
        void Add(string key, double b) => sizes[key] = sizes.GetValueOrDefault(key) + b;

        foreach (var (key, record) in records)
        {
            // Every record counts toward "", so sizes[""] is the share's total whatever the depth.
            Add("", record.B);
            if (key.Length == 0) continue;

            var at = "";
            // Only the first depth parts make keys. For example "a/b/c/d" adds its bytes to "a",
            // "a/b" and "a/b/c" but makes no entry of its own. Records keyed "a" and "a/x" both
            // add to "a".
            foreach (var part in key.Split('/').Take(depth))
            {
                at = at.Length == 0 ? part : at + "/" + part;
                Add(at, record.B);
            }
        }

        return sizes;
    }

    /// <summary>
    /// What changed between two scans' folder sizes: the folders whose size moved by at least the
    /// threshold, each named only where no folder above it is named. Where a parent moved with its
    /// part by as much, the part names the change and the parent is left out. The largest
    /// <see cref="Most"/> changes are kept.
    /// </summary>
    public static StorageGrowth Make(
        IReadOnlyDictionary<string, double> old, IReadOnlyDictionary<string, double> @new, DateTime since)
    {
        // The threshold uses the larger of the two totals, so a share that shrank sharply is still
        // judged against its former size.
        var threshold = ThresholdFor(Math.Max(
            @new.GetValueOrDefault(""), old.GetValueOrDefault("")));

        var change = new Dictionary<string, double>(StringComparer.Ordinal);
        // The root is left out of this loop, and its change is reported on its own as Change. A
        // key missing on one side counts as zero there, so a folder that appeared or vanished
        // changes by its whole size.
        foreach (var key in old.Keys.Union(@new.Keys).Where(k => k.Length > 0))
        {
            var c = @new.GetValueOrDefault(key) - old.GetValueOrDefault(key);
            if (Math.Abs(c) >= threshold) change[key] = c;
        }

        var keep = change.Keys.ToHashSet(StringComparer.Ordinal);
        foreach (var (key, c) in change)
        {
            // When the parent moved with it by as much, the part is the change and the parent
            // is left out.
            var p = Parent(key);
            // A parent is dropped only when it exists in both scans, moved the same way, and the
            // part is at least 80% of its change. E.g. parent +10 GB with part +9 GB names only
            // the part. With part +7 GB both stay kept, and the next step then hides the part
            // under its parent.
            if (p != null && change.TryGetValue(p, out var pc)
                && old.ContainsKey(p) && @new.ContainsKey(p)
                && pc > 0 == c > 0 && Math.Abs(c) >= 0.8 * Math.Abs(pc))
                keep.Remove(p);
        }

        // A folder is named only if none of its ancestors is still kept. The ordinal path
        // tie-break keeps the order fixed when two changes are equal.
        var folders = keep.Where(k => !Under(k).Any(keep.Contains))
            .Select(k => new Folder
            {
                Path = k.Split('/').ToList(),
                Change = change[k],
                Now = @new.GetValueOrDefault(k),
                NotedGone = !@new.ContainsKey(k),
                NotedAdded = !old.ContainsKey(k),
            })
            .OrderByDescending(f => Math.Abs(f.Change))
            .ThenBy(f => string.Join('/', f.Path), StringComparer.Ordinal)
            .Take(Most)
            .ToList();

        return new StorageGrowth
        {
            Since = since,
            Change = @new.GetValueOrDefault("") - old.GetValueOrDefault(""),
            Folders = folders,
            Threshold = threshold,
        };
    }

    public sealed class Folder
    {
        public List<string> Path { get; set; } = [];

        public double Change { get; set; }

        public double Now { get; set; }

        /// <summary>Set by the scan that made this; where it is missing it is worked out from the sizes.</summary>
        [JsonPropertyName("gone")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? NotedGone { get; set; }

        [JsonPropertyName("added")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? NotedAdded { get; set; }

        [JsonIgnore]
        public bool IsNew => NotedAdded ?? (Change > 0 && Now == Change);

        [JsonIgnore]
        public bool Gone => NotedGone ?? (Now == 0 && Change < 0);

        [JsonIgnore]
        public string NowText => Gone ? "removed" : IsNew ? "new" : Now != 0 ? $"now {Words.Gb(Now)}" : "now empty";
    }

    /// <summary>The sizes a scan found and the date of that scan.</summary>
    public sealed class Saved
    {
        public DateTime Date { get; set; }

        public Dictionary<string, double> Sizes { get; set; } = [];
    }

    public static string SizesFile(string scanFile)
    {
        // Cuts the last five characters, so "x.json" becomes "x.sizes.json".
        return scanFile[..^5] + ".sizes.json";
    }

    public static Saved? Read(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(path), StorageStore.Json)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing, unreadable or malformed file all return null, which means no saved
            // baseline.
            return null;
        }
    }

    /// <summary>Written beside the file and moved over it, so a read never finds it half written.</summary>
    public static void Write(Saved saved, string path)
    {
        var temp = path + ".new";
        File.WriteAllText(temp, JsonSerializer.Serialize(saved, StorageStore.Json), new UTF8Encoding(false));
        // The move with overwrite replaces the old file in one step. A failure before it leaves
        // the old file as it was.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>The folder one above, or null at the top.</summary>
    internal static string? Parent(string k)
    {
        var i = k.LastIndexOf('/');
        return i < 0 ? null : k[..i];
    }

    /// <summary>The folders above <paramref name="k"/>, nearest first.</summary>
    private static IEnumerable<string> Under(string k)
    {
        for (var p = Parent(k); p != null; p = Parent(p))
            yield return p;
    }
}
