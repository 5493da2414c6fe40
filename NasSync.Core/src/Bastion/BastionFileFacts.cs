/*
 * One file of a Bastion's folder as BastionCopies lists it: size, last write in Unix seconds, and a
 * SHA-256 hash (empty for the encrypted data/ files, which are compared by size and date alone).
 */
namespace NasSync.Core.Bastion;

/// <summary>Size, date and hash of one file in a Bastion's folder.</summary>
public readonly record struct BastionFileFacts(long Size, long Time, string Hash);
