/*
 * LogEditKind names three edits: Insert, Remove or Reset; Insert is the zero default.
 */
namespace NasSync.Core;

public enum LogEditKind { Insert, Remove, Reset }
