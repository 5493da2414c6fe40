/*
 * The other half of the quarantine vault: Unseal reads a copy that Seal wrote (the magic "NSQ1",
 * then one record per chunk: a big-endian length, the nonce, the encrypted bytes and the GCM
 * tag), decrypts it chunk by chunk into an output file and hashes the plain bytes, so the
 * caller can tell a faithful copy from a damaged one by comparing with the finding's SHA-256.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace NasSync.Core.Protect;

public sealed partial class Protection
{
    /// <summary>Decrypts a sealed copy into <c>output</c> and returns the SHA-256 of the plain
    /// bytes. A copy that isn't whole (no magic, a record cut short or out of bounds, a chunk
    /// that fails its tag) gives an empty digest, which matches no hash; null means it couldn't
    /// be read or the output couldn't be written.</summary>
    internal static string? Unseal(string held, string output, byte[] key)
    {
        try
        {
            using var aes = new AesGcm(key, TagSize);
            using var from = new FileStream(held, FileMode.Open, FileAccess.Read, FileShare.Read, 0, FileOptions.SequentialScan);
            using var into = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            Span<byte> head = stackalloc byte[4];
            if (ReadFull(from, head) != head.Length || !head.SequenceEqual(VaultMagic))
            {
                return "";
            }
            var boxed = new byte[Chunk + NonceSize + TagSize];
            var clear = new byte[Chunk];
            while (true)
            {
                var got = ReadFull(from, head);
                if (got == 0)
                {
                    break;
                }
                var length = got == head.Length ? BinaryPrimitives.ReadUInt32BigEndian(head) : 0;
                if (length <= NonceSize + TagSize || length > boxed.Length
                    || ReadFull(from, boxed.AsSpan(0, (int)length)) != length)
                {
                    return "";
                }
                var n = (int)length - NonceSize - TagSize;
                try
                {
                    aes.Decrypt(boxed.AsSpan(0, NonceSize), boxed.AsSpan(NonceSize, n), boxed.AsSpan(NonceSize + n, TagSize), clear.AsSpan(0, n));
                }
                catch (AuthenticationTagMismatchException)
                {
                    return "";
                }
                hash.AppendData(clear, 0, n);
                into.Write(clear, 0, n);
            }
            into.Flush(flushToDisk: true);
            return Convert.ToHexStringLower(hash.GetHashAndReset());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }
}
