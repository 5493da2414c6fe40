/*
 * Immutable group of items to settle, sharing one kind, title, text and optional fix.
 */
using System.Collections.Generic;
using NasSync.Core.Sync;
namespace NasSync.Core.Status;
public sealed record ResolveGroup(
    string Kind, string Title, string Text, ResolveFix? Fix, IReadOnlyList<ResolveItem> Items,
    bool Deleting=false){
  /// <summary>
  /// Keeps deleting and non-deleting groups of one Kind apart, e.g. Kind "x" gives "x" or
  /// "x-deleting".
  /// </summary>
  public string Key=>Kind+(Deleting?"-deleting":"");
}
