/*
 * Names two drawing problems; Unreadable is the zero default value.
 */
namespace NasSync.Core.Merge;

public enum DrawingProblemKind { Unreadable, MarkdownImages }
