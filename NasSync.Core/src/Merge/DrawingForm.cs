/*
 * Names three forms a drawing takes; Compressed is the zero default.
 */
namespace NasSync.Core.Merge;

public enum DrawingForm { Compressed, Json, Plain }
