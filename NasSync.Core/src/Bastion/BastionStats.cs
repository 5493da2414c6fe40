/*
 * What a measure of an open Bastion found: files, folders and bytes outside its Trash, the room left
 * on the drive it's on, the space by kind of file, and the largest files.
 */
namespace NasSync.Core.Bastion;

/// <summary>The contents of an open Bastion at one moment.</summary>
public sealed class BastionStats
{
    /// <summary>When it was measured, UTC.</summary>
    public DateTime At { get; init; }
    /// <summary>Bytes of all its files outside the Trash.</summary>
    public double Bytes { get; init; }
    /// <summary>Files outside the Trash.</summary>
    public int Files { get; init; }
    /// <summary>Folders outside the Trash.</summary>
    public int Folders { get; init; }
    /// <summary>Free bytes on the drive holding it.</summary>
    public double Free { get; init; }
    /// <summary>Bytes and files per kind of file (FileKinds groups), largest first.</summary>
    public List<(string Name, double Bytes, int Files)> Kinds { get; init; } = [];
    /// <summary>The largest files by path inside the Bastion, largest first.</summary>
    public List<(string Path, double Bytes)> Largest { get; init; } = [];
}
