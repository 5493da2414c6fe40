namespace NasSync.Core;

// How the app is doing as a whole.
public enum Tone { Good, Warn, Bad, Busy, Off, Caution = Warn, Error = Bad, Conflict = Warn }
