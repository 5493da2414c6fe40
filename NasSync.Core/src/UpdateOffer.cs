namespace NasSync.Core;

/// <summary>
/// A newer NAS Sync release, as much as the app needs of it: the version, the date, and the
/// notes the page shows.
/// </summary>
public sealed record UpdateOffer(string Version, string Released, string Notes);
