namespace NasSync.Core;

/// <summary>What importing a settings file would do: the settings read, the parts and items taken over, and the pairs it brings.</summary>
public sealed record ImportPlan(
    AppSettings From,
    IReadOnlySet<string> Parts,
    IReadOnlyList<ImportItem> Items,
    IReadOnlySet<string> Holds,
    BrowserLook Browser,
    IReadOnlyList<ImportedPair> Pairs,
    IReadOnlyList<string> NotesIgnored,
    int? FileEvery = null)
{
    /// <summary>How many items the import adds.</summary>
    public int Added => Items.Count(i => i.Change == ImportChange.New);

    /// <summary>How many items the import replaces.</summary>
    public int Replaced => Items.Count(i => i.Change == ImportChange.Replaces);
}
