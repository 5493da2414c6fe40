/*
 * Constants naming the engine and the record format version.
 */
namespace NasSync.Engine;

public static class EngineInfo
{
    /// <summary>The engine's display name.</summary>
    public const string Name = "NAS Sync Engine";
    /// <summary>
    /// Format version of the per-sync record.
    /// </summary>
    public const int ArchiveFormat = 1;
}
