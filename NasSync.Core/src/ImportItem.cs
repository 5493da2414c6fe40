/*
 * Holds one import entry as an immutable record, with Now defaulting to empty.
 */
namespace NasSync.Core;

public sealed record ImportItem(string Part, string Name, string Detail, ImportChange Change, string Now = "");
