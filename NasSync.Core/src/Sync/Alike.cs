/*
 * Alike is internal, so only its own assembly sees it; Same is default.
 */
namespace NasSync.Core.Sync;

internal enum Alike { Same, Other, Later }
