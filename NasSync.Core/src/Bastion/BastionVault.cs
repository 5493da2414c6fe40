/*
 * A Bastion on the drive is a folder named "<name>.bastion" holding:
 *   bastion.json  - plain JSON: the format, the PBKDF2-SHA256 salt and rounds, and the Bastion's own
 *                   256-bit key wrapped (AES-256-GCM) under the key the password makes. Changing the
 *                   password rewraps that key and touches nothing else.
 *   catalog       - sealed list of every file and folder (BastionEntry); catalog.previous is the one
 *                   before the last change, read when the newest can't be.
 *   record        - sealed history (BastionRecord).
 *   data/xx/<id>  - one sealed file per file's content, never rewritten in place.
 * Sealed files start with "NSBV", their SealedKind and an 8-byte random nonce prefix, then the
 * content in 1 MiB chunks, each AES-256-GCM with nonce = prefix + chunk number and the header,
 * chunk number and a last-chunk flag as associated data, so chunks can't be reordered, swapped
 * between files or cut off unnoticed. The last chunk is always shorter than a full one.
 * While a session is open, "<name>.bastion.nassync-lock" beside the folder is held with no sharing,
 * so a second window or PC can't open it at the same time; it goes when the session closes.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NasSync.Core.Bastion;

/// <summary>Making, opening and re-keying Bastions.</summary>
public static class BastionVault
{
    /// <summary>The file that says a folder is a Bastion.</summary>
    private const string HeaderFile = "bastion.json";
    /// <summary>The ending of the file held while a Bastion is open.</summary>
    private const string LockSuffix = ".nassync-lock";
    internal const int Chunk = 1 << 20;
    private const int Iterations = 600_000;
    private static readonly byte[] Magic = "NSBV"u8.ToArray();
    private static readonly byte[] KeyLabel = "NAS Sync Bastion key"u8.ToArray();

    /// <summary>Where a Bastion called <paramref name="name"/> lives in <paramref name="folder"/>.</summary>
    public static string PathFor(string folder, string name) => Path.Combine(folder, name + ".bastion");

    /// <summary>Whether there's a Bastion at <paramref name="bundle"/>.</summary>
    public static bool IsBastion(string bundle) => bundle.Length > 0 && File.Exists(Path.Combine(bundle, HeaderFile));

    /// <summary>Make a new, empty Bastion at <paramref name="bundle"/> with this password.</summary>
    public static void Create(string bundle, string password)
    {
        if (IsBastion(bundle)) throw new IOException("There's already a Bastion there.");
        var key = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(Path.Combine(bundle, "data"));
        // The session forgets its copy of the key when it closes; this one is wrapped below.
        using (var session = new BastionSession(bundle, (byte[])key.Clone(), Hold(bundle), false, [], new BastionRecord()))
            session.Save();
        // The header goes last: until it's there the folder isn't a Bastion.
        WriteHeader(bundle, Header.Made(key, password));
        CryptographicOperations.ZeroMemory(key);
    }

    /// <summary>Open a Bastion; throws <see cref="BastionPasswordException"/> for a wrong password. A NAS copy given is marked as open on this PC.</summary>
    public static BastionSession Open(string bundle, string password, string nas)
    {
        var key = ReadHeader(bundle).Unwrap(password);
        var held = Hold(bundle);
        try
        {
            var (entries, recovered) = BastionSession.ReadCatalog(bundle, key);
            var record = BastionSession.ReadRecordFile(bundle, key);
            var session = new BastionSession(bundle, key, held, recovered, entries, record);
            if (nas.Length > 0) BastionCopies.MarkOpen(nas, true);
            session.Note(new BastionEvent { At = DateTime.UtcNow, Kind = "unlocked" });
            return session;
        }
        catch
        {
            held.Dispose();
            throw;
        }
    }

    /// <summary>Whether <paramref name="password"/> opens the Bastion at <paramref name="bundle"/>.</summary>
    public static bool PasswordWorks(string bundle, string password)
    {
        try { ReadHeader(bundle).Unwrap(password); return true; }
        catch (BastionPasswordException) { return false; }
    }

    /// <summary>Give a locked Bastion a new password; its files stay as they are.</summary>
    public static void ChangePassword(string bundle, string old, string fresh)
    {
        var key = ReadHeader(bundle).Unwrap(old);
        using var held = Hold(bundle);
        WriteHeader(bundle, Header.Made(key, fresh));
        CryptographicOperations.ZeroMemory(key);
    }

    /// <summary>Hold the Bastion so nothing else opens it; throws when something already has.</summary>
    private static FileStream Hold(string bundle)
    {
        try
        {
            return new FileStream(bundle + LockSuffix, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException ex) when (ex is not FileNotFoundException and not DirectoryNotFoundException)
        { throw new IOException("It's open somewhere else: lock it there first.", ex); }
    }

    private static Header ReadHeader(string bundle)
    {
        var path = Path.Combine(bundle, HeaderFile);
        if (!File.Exists(path)) throw new FileNotFoundException("There's no Bastion at " + bundle + ".", path);
        var h = JsonSerializer.Deserialize<Header>(File.ReadAllText(path)) ?? throw new JsonException("bastion.json is empty.");
        if (h.Format != 1) throw new IOException("This Bastion was made by a newer NAS Sync.");
        return h;
    }

    private static void WriteHeader(string bundle, Header h)
    {
        SharedFile.Write(Path.Combine(bundle, HeaderFile), JsonSerializer.Serialize(h, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>What bastion.json holds.</summary>
    private sealed class Header
    {
        public int Format { get; set; } = 1;
        public string Kdf { get; set; } = "PBKDF2-SHA256";
        public int Iterations { get; set; }
        public string Salt { get; set; } = "";
        public string Nonce { get; set; } = "";
        /// <summary>The wrapped key followed by its tag.</summary>
        public string Key { get; set; } = "";

        public static Header Made(byte[] key, string password)
        {
            var h = new Header { Iterations = BastionVault.Iterations };
            var salt = RandomNumberGenerator.GetBytes(16);
            var nonce = RandomNumberGenerator.GetBytes(12);
            var kek = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, h.Iterations, HashAlgorithmName.SHA256, 32);
            var wrapped = new byte[key.Length + 16];
            using (var aes = new AesGcm(kek, 16))
                aes.Encrypt(nonce, key, wrapped.AsSpan(0, key.Length), wrapped.AsSpan(key.Length), KeyLabel);
            CryptographicOperations.ZeroMemory(kek);
            h.Salt = Convert.ToBase64String(salt);
            h.Nonce = Convert.ToBase64String(nonce);
            h.Key = Convert.ToBase64String(wrapped);
            return h;
        }

        public byte[] Unwrap(string password)
        {
            var wrapped = Convert.FromBase64String(Key);
            if (wrapped.Length != 48) throw new CryptographicException("bastion.json is damaged.");
            var kek = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), Convert.FromBase64String(Salt), Iterations, HashAlgorithmName.SHA256, 32);
            var key = new byte[32];
            try
            {
                using var aes = new AesGcm(kek, 16);
                aes.Decrypt(Convert.FromBase64String(Nonce), wrapped.AsSpan(0, 32), wrapped.AsSpan(32), key, KeyLabel);
                return key;
            }
            catch (AuthenticationTagMismatchException) { throw new BastionPasswordException(); }
            finally { CryptographicOperations.ZeroMemory(kek); }
        }
    }

    /// <summary>Encrypt <paramref name="from"/> into <paramref name="to"/> as a sealed file; returns the SHA-256 of the plain content.</summary>
    internal static byte[] Seal(Stream from, Stream to, byte[] key, SealedKind kind, Action<long>? progress = null, CancellationToken ct = default)
    {
        var header = new byte[13];
        Magic.CopyTo(header, 0);
        header[4] = (byte)kind;
        RandomNumberGenerator.Fill(header.AsSpan(5));
        to.Write(header);
        using var aes = new AesGcm(key, 16);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var plain = new byte[Chunk];
        var cipher = new byte[Chunk];
        Span<byte> tag = stackalloc byte[16];
        long done = 0;
        for (uint i = 0; ; i++)
        {
            ct.ThrowIfCancellationRequested();
            var n = from.ReadAtLeast(plain, Chunk, false);
            var last = n < Chunk;
            aes.Encrypt(Nonce(header, i), plain.AsSpan(0, n), cipher.AsSpan(0, n), tag, Associated(header, i, last));
            to.Write(cipher, 0, n);
            to.Write(tag);
            hash.AppendData(plain, 0, n);
            done += n;
            progress?.Invoke(done);
            if (last) return hash.GetHashAndReset();
        }
    }

    /// <summary>Decrypt a sealed file of <paramref name="kind"/> into <paramref name="to"/>; returns the SHA-256 of the plain content. Throws <see cref="CryptographicException"/> for anything changed or cut off.</summary>
    internal static byte[] Unseal(Stream from, Stream to, byte[] key, SealedKind kind, Action<long>? progress = null, CancellationToken ct = default)
    {
        var header = new byte[13];
        if (from.ReadAtLeast(header, 13, false) < 13 || !header.AsSpan(0, 4).SequenceEqual(Magic) || header[4] != (byte)kind)
            throw new CryptographicException("It isn't a Bastion " + kind.ToString().ToLowerInvariant() + " file.");
        using var aes = new AesGcm(key, 16);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var cipher = new byte[Chunk + 16];
        var plain = new byte[Chunk];
        long done = 0;
        for (uint i = 0; ; i++)
        {
            ct.ThrowIfCancellationRequested();
            var n = from.ReadAtLeast(cipher, cipher.Length, false);
            if (n < 16) throw new CryptographicException("It's been cut short.");
            var last = n < cipher.Length;
            aes.Decrypt(Nonce(header, i), cipher.AsSpan(0, n - 16), cipher.AsSpan(n - 16, 16), plain.AsSpan(0, n - 16), Associated(header, i, last));
            to.Write(plain, 0, n - 16);
            hash.AppendData(plain, 0, n - 16);
            done += n - 16;
            progress?.Invoke(done);
            if (last) return hash.GetHashAndReset();
        }
    }

    private static byte[] Nonce(byte[] header, uint chunk)
    {
        var nonce = new byte[12];
        header.AsSpan(5, 8).CopyTo(nonce);
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), chunk);
        return nonce;
    }

    private static byte[] Associated(byte[] header, uint chunk, bool last)
    {
        var aad = new byte[header.Length + 5];
        header.CopyTo(aad, 0);
        BinaryPrimitives.WriteUInt32BigEndian(aad.AsSpan(header.Length), chunk);
        aad[^1] = last ? (byte)1 : (byte)0;
        return aad;
    }
}
