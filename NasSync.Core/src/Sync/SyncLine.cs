/*
 * Declares Place, a folder with its sought file names, and LetterNow.
 */
namespace NasSync.Core.Sync;

/// <summary>
/// A folder, and the names of the files looked for in it.
/// </summary>
public sealed record Place(string Folder, params string[] Names);

public readonly record struct LetterNow(LetterHas Has, string Serial = "");
