namespace NasSync.Core;

// What a change to the start-at-sign-in shortcut ended on, for the app to
// say: the words, and whether they report a failure.
public sealed record StartChange(bool Failed, string Words);
