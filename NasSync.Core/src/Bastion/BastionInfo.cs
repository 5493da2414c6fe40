/*
 * Settings this PC keeps for each Bastion. Bundle and NasBundle are derived from folder and name
 * through BastionVault.PathFor, and NasBundle is empty when there is no NAS folder.
 */
namespace NasSync.Core.Bastion;

/// <summary>One Bastion this PC knows about.</summary>
public sealed class BastionInfo
{
    /// <summary>
    /// Auto-lock minutes offered; 0 means only when the PC sleeps or locks, as LockText words it.
    /// </summary>
    public static readonly int[] LockChoices = [5, 15, 30, 60, 0];

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The folder it's kept in on this PC.</summary>
    public string PcFolder { get; set; } = "";
    /// <summary>The NAS share folder holding its copy, or empty.</summary>
    public string NasFolder { get; set; } = "";
    public int AutoLock { get; set; } = 15;

    public bool Hello { get; set; }
    /// <summary>The copy on the PC.</summary>
    public string Bundle => BastionVault.PathFor(PcFolder, Name);
    /// <summary>The copy on the NAS, or empty.</summary>
    public string NasBundle => NasFolder.Length == 0 ? "" : BastionVault.PathFor(NasFolder, Name);
    public bool Saved { get; set; }
    public static string LockText(int m) => m switch { 60 => "After 1 hour unused", 0 => "Only when the PC sleeps or locks", _ => $"After {m} minutes unused" };
    /// <summary>
    /// Every property is a string, int or bool, so changing this shallow copy leaves the original
    /// untouched.
    /// </summary>
    public BastionInfo Copy() => (BastionInfo)MemberwiseClone();
    /// <summary>
    /// An uppercase GUID with hyphens.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("D").ToUpperInvariant();
}
