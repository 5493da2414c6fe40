/*
 * PauseKind is Malware, Ransomware or Both; Rechecks defaults to On.
 */
namespace NasSync.Core.Protect;

public enum PauseKind { Malware, Ransomware, Both }

public enum Rechecks { On, PairOff, GuardOff }
