/*
 * Seven share states; an unset ShareState reads as Connected, its zero value.
 */
namespace NasSync.Core.Nas;

public enum ShareState { Connected, Unreachable, LetterTaken, Failed, NotConnected, Off, Unknown }
