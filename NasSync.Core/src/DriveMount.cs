/*
 * Holds the data shapes for drives: the saved list of chosen drives with its check settings, a
 * record of a drive present right now, a state object kept between runs, and a row for showing one
 * drive. DrivesState is the only type with behaviour. Load reads it from a JSON file and falls
 * back to an empty state on a read or parse failure. Save writes a temporary file first and then
 * swaps it in. AttachedDrive derives both of its letter forms from Path.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NasSync.Core;

/// <summary>One drive chosen to be made available, as saved in settings.</summary>
public sealed class ChosenDrive
{
    public string Id { get; set; } = "";
    public string Volume { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";

    /// <summary>The letter it last had.</summary>
    public string Letter { get; set; } = "";
    public bool Held { get; set; }

    /// <summary>Marks the Desktop entry.</summary>
    public bool Desktop { get; set; }
}

/// <summary>
/// Settings for making chosen drives available.
/// </summary>
public sealed class DriveMountSettings
{
    public List<ChosenDrive> Drives { get; set; } = new();

    /// <summary>Seconds between checks of the chosen drives.</summary>
    public int IntervalSeconds { get; set; } = 300;
    /// <summary>
    /// Defaults to on when the setting is absent from saved JSON.
    /// </summary>
    public bool On { get; set; } = true;
}

/// <summary>
/// A drive Windows has right now.
/// </summary>
public sealed record AttachedDrive(
    string Id, string Volume, string Name, string Path, string Kind, string FileSystem,
    long Total, long Free, bool Readable, string Model, int Disk)
{
    /// <summary>Letter without slash for a drive root; otherwise the path without its trailing slash.</summary>
    public string Letter => Path.Length == 3 && Path[1] == ':' ? Path[..2] : Path.TrimEnd('\\');

    /// <summary>Letter in capitals, or empty when the path isn't a drive root.</summary>
    public string DriveLetter => Path.Length == 3 && Path[1] == ':' ? Path[..2].ToUpperInvariant() : "";
}

/// <summary>
/// What is known about the drives, saved between runs.
/// </summary>
public sealed class DrivesState
{
    /// <summary>
    /// The collections start empty, and System.Text.Json keeps an initializer's value when a key is
    /// absent, so an older or partial file still loads with usable collections.
    /// </summary>
    public System.Collections.Generic.List<string> Attached { get; set; } = new();

    public System.Collections.Generic.List<string> Ready { get; set; } = new();

    public System.Collections.Generic.Dictionary<string, long> Seen { get; set; } = new();

    /// <summary>
    /// Uses default serializer options: property names as declared and no indentation.
    /// </summary>
    public string Json() => JsonSerializer.Serialize(this);

    public static DrivesState Load(string file)
    {
        // A missing file, or JSON that reads as null, yields a fresh empty state. Read, access and
        // parse failures do too, so a broken file means starting from nothing rather than
        // stopping. Any other exception still propagates.
        try { return File.Exists(file) ? JsonSerializer.Deserialize<DrivesState>(SharedFile.ReadAllText(file)) ?? new DrivesState() : new DrivesState(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new DrivesState(); }
    }

    public void Save(string file)
    {
        // The full text goes to the .tmp file before the target is touched. Failures are logged
        // and swallowed, so the caller can't tell that a save didn't happen.
        try { var tmp = file + ".tmp"; System.IO.File.WriteAllText(tmp, Json()); SharedFile.Replace(tmp, file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Write("drives", "couldn't note the drives: " + e.Message); }
    }

    /// <summary>
    /// These are serialized like the other properties even though they are declared after the
    /// methods, since the serializer takes every public read-write property regardless of its
    /// position.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string> Health { get; set; } = new();
    public System.Collections.Generic.Dictionary<string, long> HealthAt { get; set; } = new();
}

/// <summary>How one drive stands right now, for showing.</summary>
public sealed class DriveStatus
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string State { get; set; } = "";
    public string Path { get; set; } = "";
    public string FileSystem { get; set; } = "";
    public long Total { get; set; }
    public long Free { get; set; }

    /// <summary>The health label; "Failing" marks a failing drive.</summary>
    public string Health { get; set; } = "";
    /// <summary>
    /// The comparison is exact and case-sensitive, so "failing" in lower case doesn't count.
    /// </summary>
    public bool Failing => Health == "Failing";
    public string Model { get; set; } = "";
    /// <summary>
    /// Nullable, so a status can carry no time at all.
    /// </summary>
    public DateTime? SeenUtc { get; set; }
}
