/*
 * Immutable records describing one offered per-item action and one way to exclude items.
 */
using System.Collections.Generic;
using NasSync.Core.Sync;
namespace NasSync.Core.Status;
public sealed record ResolveChoice(PairAct Act, string Title, string Text);
public sealed record ExcludeChoice(ExcludeHow How, string Title, IReadOnlyList<string> Add, int Cant);
