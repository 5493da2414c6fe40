namespace NasSync.Core.Merge;

// The three answers on the conflict screen, in this order: keep this computer's copy, take the other
// one, or keep both.
public enum MergePick { Current, Version, Both, New = Current }
