/*
 * Finding is the record of one file File Protection moved to quarantine: what it was, where it
 * came from, where its sealed copy is held, and what became of it. The findings are kept as JSON
 * (found.json plus the appended found.log), so every stored value is a settable property; Kind
 * and IsHeld are worked out from the rest and aren't stored.
 */
using System.Text.Json.Serialization;

namespace NasSync.Core.Protect;

/// <summary>One file that matched a reported hash and was sealed into quarantine. Status is
/// "held" while its copy is in the vault, then "restored" or "deleted".</summary>
public sealed class Finding
{
    /// <summary>The finding's id, also the name of its sealed copy.</summary>
    public string Id { get; set; } = "";

    /// <summary>The file's name when it was found.</summary>
    public string Name { get; set; } = "";

    /// <summary>Where it was found, or where it was put back to.</summary>
    public string Path { get; set; } = "";

    /// <summary>The sealed copy in the vault.</summary>
    public string Held { get; set; } = "";

    /// <summary>The SHA-256 of the file's bytes, lower-case hex.</summary>
    public string Sha256 { get; set; } = "";

    /// <summary>What found it: "scan", "bastion", a pair's id...</summary>
    public string Source { get; set; } = "";

    /// <summary>The name shown for the source; empty when there is none.</summary>
    public string SourceName { get; set; } = "";

    /// <summary>When and by whom the hash was reported, and its tags; empty when unknown.</summary>
    public string Report { get; set; } = "";

    /// <summary>The file's attributes when it was found.</summary>
    public int Mode { get; set; }

    /// <summary>The file's size, or null where it wasn't recorded.</summary>
    public long? Size { get; set; }

    /// <summary>When it was found, in Unix seconds.</summary>
    public double At { get; set; } = Protection.Now();

    /// <summary>When it was put back or deleted, in Unix seconds; null while it is held.</summary>
    public double? Done { get; set; }

    /// <summary>"held", "restored" or "deleted".</summary>
    public string Status { get; set; } = "held";

    /// <summary>Whether its copy is still in quarantine.</summary>
    [JsonIgnore]
    public bool IsHeld => Status == "held";

    /// <summary>The file's extension without its dot, in lower case; empty when it has none.</summary>
    [JsonIgnore]
    public string Kind => System.IO.Path.GetExtension(Name).TrimStart('.').ToLowerInvariant();

    /// <summary>A copy to hand out, so the cached list isn't changed through it.</summary>
    public Finding Copy() => (Finding)MemberwiseClone();
}
