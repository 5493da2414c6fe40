/*
 * LockWithCopy offers Lock, Wait, StopThenLock or Ask; Lock is the zero default.
 */
namespace NasSync.Core.Bastion;

public enum LockWithCopy { Lock, Wait, StopThenLock, Ask }
