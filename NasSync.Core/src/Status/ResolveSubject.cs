/*
 * Immutable record of a copy's subject, with a default for every field.
 */
using NasSync.Core.Sync;
namespace NasSync.Core.Status;
public sealed record ResolveSubject(
    string Name="",
    string Dest="NAS",
    string Cloud="the cloud",
    bool Notes=false){
  /// <summary>
  /// Any Dest other than exactly "NAS" counts as a drive.
  /// </summary>
  public bool Drive=>Dest!="NAS";
}
