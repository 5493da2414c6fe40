/*
 * The two columns the quarantine list shows for where a finding came from: what found it (a
 * pair, a Bastion, or the folder a check was run on, by name) and the folder the file was in.
 */
namespace NasSync.Core.Protect;

/// <summary>Where a held file came from, in the quarantine list's two columns.</summary>
public static class QuarantineColumns
{
    /// <summary>What found the file (its source's name, or the source itself when it has no
    /// name) and the folder it was in.</summary>
    public static (string Where, string Folder) From(Finding f) =>
        (f.SourceName.Length == 0 ? f.Source : f.SourceName, System.IO.Path.GetDirectoryName(f.Path) ?? "");
}
