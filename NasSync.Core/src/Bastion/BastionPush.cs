namespace NasSync.Core.Bastion;

/// <summary>What copying this PC's Bastion to the NAS did: any problem, the name a changed NAS copy was kept aside under, bytes copied, and the signatures of both ends.</summary>
public sealed record BastionPush(string? Problem, string? Aside, long Copied, bool Ran,
    string? PcSignature, string? NasSignature);
