/*
 * Records one scan of a share as a tree of named nodes with byte and file totals, plus timing and
 * folder counts. Paths into a tree are resolved one name at a time through Children: Find gives up
 * at the first missing name, while DiskPath keeps going.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace NasSync.Core.Storage;

public sealed class StorageNode
{
    public string Name { get; set; } = "";
    public long Bytes { get; set; }
    public int Files { get; set; }
    public List<StorageNode> Children { get; set; } = new();
    public StorageKind Kind { get; set; }
    public StorageNode? Find(IEnumerable<string> path)
    {
        var n = this;
        // Names compare ordinally and case-sensitively, the first child with a matching name wins,
        // and an empty path returns this node.
        foreach (var p in path) { var c = n.Children.FirstOrDefault(x => x.Name == p); if (c == null) return null; n = c; }
        return n;
    }

    public List<string> DiskPath(IEnumerable<string> path)
    {
        var n = this;
        var segments = new List<string>();
        foreach (var p in path)
        {
            var c = n.Children.FirstOrDefault(x => x.Name == p);
            // An unknown name is still emitted but the walk stays on the current node. For the
            // path A, x, B with x missing, the output is A, x, B and B is looked up under A.
            if (c == null) { segments.Add(p); continue; }
            // Nodes of kind Type are descended into but add no segment to the output.
            if (c.Kind != StorageKind.Type) segments.Add(p);
            n = c;
        }
        return segments;
    }
}

public sealed class StorageScan
{
    public string Share { get; set; } = "";
    /// <summary>When THIS scan finished.</summary>
    public DateTime Date { get; set; }
    public double Seconds { get; set; }
    public int Folders { get; set; }
    public int Unreadable { get; set; }
    public StorageNode Tree { get; set; } = new();
    public StorageNode Types { get; set; } = new();
    /// <summary>When the last FULL scan finished.</summary>
    public DateTime? FullDate { get; set; }
    /// <summary>
    /// LastFull falls back to Date when no full-scan date is stored, and it is left out of the
    /// JSON.
    /// </summary>
    [JsonIgnore]
    public DateTime LastFull => FullDate ?? Date;
    /// <summary>Changed-folder refresh? Their subtrees were carried
    /// forward, not re-read; 'changed' says how many directories the
    /// journal named.</summary>
    public bool Quick { get; set; }
    public int? Changed { get; set; }
    public StorageGrowth? Growth { get; set; }
}

public sealed class FolderRecord
{
    public double M { get; set; }
    public long B { get; set; }
    public int F { get; set; }
    public List<string> Bn { get; set; } = new();
    public List<long> Bs { get; set; } = new();
    public Dictionary<string, long[]> T { get; set; } = new();
    public List<string> S { get; set; } = new();
}
