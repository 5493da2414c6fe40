/*
 * One file or folder inside a Bastion, as its catalog keeps it. Paths are relative with forward
 * slashes ("Photos/2020/a.jpg"); "" is the top and ".Trash" its Trash. A file's content is one
 * encrypted blob under data/, named by Blob; Hash is the SHA-256 of the plain content, which Check
 * and every copy out compare against.
 */
using System.Text.Json.Serialization;

namespace NasSync.Core.Bastion;

/// <summary>A file or folder in a Bastion.</summary>
public sealed class BastionEntry
{
    /// <summary>Its '/'-path inside the Bastion.</summary>
    public string Path { get; set; } = "";
    /// <summary>True for a folder.</summary>
    public bool Folder { get; set; }
    /// <summary>The content's size in bytes; 0 for a folder.</summary>
    public long Size { get; set; }
    /// <summary>Last write time of the content, UTC.</summary>
    public DateTime Modified { get; set; }
    /// <summary>The data/ file holding the content; empty for a folder.</summary>
    public string Blob { get; set; } = "";
    /// <summary>SHA-256 of the plain content, hex.</summary>
    public string Hash { get; set; } = "";
    /// <summary>When it went to the Trash, for what's in it.</summary>
    public DateTime? TrashedAt { get; set; }
    /// <summary>The path it had before it went to the Trash.</summary>
    public string? TrashedFrom { get; set; }

    /// <summary>The last part of the path.</summary>
    [JsonIgnore] public string Name => Path[(Path.LastIndexOf('/') + 1)..];
    /// <summary>The folder holding it; "" for the top.</summary>
    [JsonIgnore] public string Parent => Path.Contains('/') ? Path[..Path.LastIndexOf('/')] : "";

    /// <summary>A copy to hand out, so callers can't change the catalog.</summary>
    public BastionEntry Copy() => (BastionEntry)MemberwiseClone();
}
