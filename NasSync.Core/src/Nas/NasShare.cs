namespace NasSync.Core.Nas;
/// <summary>
/// One file share on the NAS: its name and the remark the server gives it.
/// </summary>
public sealed record NasShare(string Name, string Remark);
