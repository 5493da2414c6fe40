using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace NasSync.Core.Sync;

/// <summary>One recorded file of a side: relative path, key, size, attributes and write time.</summary>
internal readonly record struct SyncedFile(int Side, string Rel, string Key, long Size, FileAttributes Marks, long MTime);

/// <summary>The flags of a walk and the directories it could not read completely.</summary>
internal sealed record SyncedWalk(bool NoPc, bool NoOther, IReadOnlyList<(int Side, string Key)> Unread);
