/*
 * SpaceState defaults to Learning and SpaceTone to Primary, their first values.
 */
namespace NasSync.Core.Storage;

public enum SpaceState { Learning, Steady, Shrinking, Filling }
public enum SpaceTone { Primary, Secondary, Warn, Bad, Critical = Bad, Warning = Warn }
