namespace NasSync.Core;

// One word for the window's short list of those: the words and what tone to
// show them with.
public readonly record struct Light(string Words, Tone Tone);
