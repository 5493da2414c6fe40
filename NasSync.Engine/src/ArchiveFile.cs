/*
 * Turns one node tree into a single archive file and back. Save streams the magic and then every
 * node depth-first through a buffered Writer. The Writer feeds a SHA-256 with exactly the bytes it
 * writes; Save then appends that digest and renames the finished temporary file over the old one.
 * Load checks length, digest and magic before a Reader walks the same layout. Reader and Writer
 * must keep every field in the same order and width, little-endian, or existing archives stop
 * loading.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NasSync.Engine;

/// <summary>
/// The engine's picture of "both sides, as of the last time we looked
/// together": one node tree, kept in a single file made of a magic
/// header, the nodes, and the SHA-256 of all of that at the end.
///
/// Its name lies in the archives folder: "ne" followed by sixteen lower
/// hex characters of the SHA-256 of the two roots, extended, lower-cased
/// and joined by a line feed. A file that is missing, unreadable or
/// damaged in any way loads as nothing.
/// </summary>
public static class ArchiveFile
{
    /// <summary>
    /// The first four bytes of every archive. Load compares the body's first Magic.Length bytes
    /// against it and the Reader starts just past it.
    /// </summary>
    private static readonly byte[] Magic = "NSE1"u8.ToArray();

    /// <summary>Where the engine keeps this pair's archive inside the
    /// archives folder.</summary>
    public static string PathFor(string archiveDir, string[] roots)
        => Path.Combine(archiveDir, "ne" + Hash16(Key(roots)));

    /// <summary>The filed lock for this pair: the same neighbourhood,
    /// telling "lk" apart from "ne".</summary>
    public static string LockPathFor(string archiveDir, string[] roots)
        => Path.Combine(archiveDir, "lk" + Hash16(Key(roots)));

    /// <summary>Both roots extended and lower-cased, joined by a line
    /// feed.</summary>
    private static string Key(string[] roots)
        => PathX.Extended(roots[0]).ToLowerInvariant() + "\n" + PathX.Extended(roots[1]).ToLowerInvariant();

    /// <summary>
    /// Keeps only the first 8 of the 32 digest bytes, which print as 16 lower-case hex characters.
    /// Every archive and lock name is therefore its two-letter prefix plus 16 characters.
    /// </summary>
    public static string Hash16(string s)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)).AsSpan(0, 8));

    /// <summary>Reads the whole file and hands back its one node, or
    /// null at the first sign that things are not as they should be.
    /// </summary>
    public static ANode? Load(string path)
    {
        byte[] b;
        // Any read failure other than these two exception types propagates to the caller instead
        // of loading as nothing.
        try { b = File.ReadAllBytes(path); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        // The file must hold more than the magic and the 32-byte digest, so at least one byte of
        // node data. A 36-byte file is rejected before hashing.
        if (b.Length <= Magic.Length + 32) return null;
        var body = b.AsSpan(0, b.Length - 32);
        // The digest covers the magic and all node bytes, that is everything but the last 32
        // bytes. A flipped bit anywhere fails here, before parsing starts.
        if (!SHA256.HashData(body).AsSpan().SequenceEqual(b.AsSpan(b.Length - 32))) return null;
        if (!body[..Magic.Length].SequenceEqual(Magic)) return null;
        // The reader starts just past the magic and stops where the digest begins, so it can never
        // read the digest as node data.
        var r = new Reader(b, Magic.Length, b.Length - 32);
        var node = r.Node();
        // One sticky flag stands for every parse failure, so a single check after the recursive
        // walk is enough.
        return r.Bad ? null : node;
    }

    /// <summary>Writes the whole picture at once to a name of its own,
    /// then moves it over the old file in one step. Returns whether the
    /// new copy was put in place; nothing is logged here, because the
    /// caller is the one that knows what the roots are called by.
    /// </summary>
    public static bool Save(ANode root, string path)
    {
        string tmp = path + ".new";
        try
        {
            using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            {
                using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // The writer hashes each block as it writes it, so the digest is built without
                // reading the file back.
                var w = new Writer(f, h);
                w.Bytes(Magic);
                w.Node(root);
                // Pushes the writer's last partial block into both the stream and the hash.
                // Without it the digest would miss the trailing bytes and the file would fail its
                // own check on load.
                w.Flush();
                f.Write(h.GetHashAndReset());
                f.Flush(true);   // the replacement has to be on disk before it is put so
            }
            // Overwrite is allowed, so an existing archive is replaced by the rename rather than
            // making it fail. Until this line the old file is untouched.
            File.Move(tmp, path, true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failure of the cleanup itself is swallowed, so the caller still gets false.
            try { File.Delete(tmp); } catch (Exception) { }
            return false;
        }
    }

    /// <summary>
    /// Walks a byte array between two offsets. Once any read runs short, Bad stays set and every
    /// later read yields zero or an empty string, so callers check Bad only where a bad value would
    /// steer parsing.
    /// </summary>
    private sealed class Reader
    {
        private readonly byte[] _data;
        private readonly int _end;
        private int _i;

        public Reader(byte[] data, int start, int end) { _data = data; _end = end; _i = start; }

        public bool Bad { get; private set; }

        private ReadOnlySpan<byte> Take(int n)
        {
            // An overrun does not move the position and returns an empty span, which the typed
            // readers turn into default values.
            if (_i + n > _end) { Bad = true; return default; }
            var s = _data.AsSpan(_i, n);
            _i += n;
            return s;
        }

        public byte U8() { var s = Take(1); return Bad ? (byte)0 : s[0]; }
        public int I32() { var s = Take(4); return Bad ? 0 : BinaryPrimitives.ReadInt32LittleEndian(s); }
        public uint U32() { var s = Take(4); return Bad ? 0U : BinaryPrimitives.ReadUInt32LittleEndian(s); }
        public long I64() { var s = Take(8); return Bad ? 0L : BinaryPrimitives.ReadInt64LittleEndian(s); }
        public ulong U64() { var s = Take(8); return Bad ? 0UL : BinaryPrimitives.ReadUInt64LittleEndian(s); }

        public string Str()
        {
            uint n = U32();
            // Lengths are stored unsigned, and anything above int.MaxValue cannot be a slice
            // length. A smaller length that reaches past the end trips Take instead.
            if (Bad || n > int.MaxValue) { Bad = true; return ""; }
            var s = Take((int)n);
            return Bad ? "" : Encoding.UTF8.GetString(s);
        }

        private Stamp ReadStamp() { long s = I64(); int ns = I32(); ulong ino = U64(); return new Stamp(s, ns, ino); }

        public ANode? Node()
        {
            byte k = U8();
            // Kind bytes outside 1 to 4 mean damage. The check comes before the cast, so no
            // unknown enum value is built.
            if (Bad || k is < 1 or > 4) { Bad = true; return null; }
            var kind = (Kind)k;
            ANode n = new(kind);
            switch (kind)
            {
                case Kind.File:
                    n.Size = I64();
                    // Arguments are evaluated left to right, so Hi is read before Lo, matching the
                    // order Writer writes them.
                    n.Fp = new FP(U64(), U64());
                    n.Times[0] = I64();
                    n.Times[1] = I64();
                    n.Stamps[0] = ReadStamp();
                    n.Stamps[1] = ReadStamp();
                    break;
                case Kind.Link:
                    n.Link = Str();
                    break;
                case Kind.Dir:
                {
                    uint count = U32();
                    // A count above one hundred million is taken as damage. The initial capacity
                    // is capped at 65536, so a large but bogus count cannot preallocate a huge
                    // dictionary before its entries fail to parse.
                    if (Bad || count > 100000000) { Bad = true; return null; }
                    var dict = new Dictionary<string, ANode>((int)Math.Min(count, 65536U), StringComparer.Ordinal);
                    for (uint i = 0; i < count; i++)
                    {
                        string name = Str();
                        var child = Bad ? null : Node();
                        if (Bad || child == null) { Bad = true; return null; }
                        // A repeated name replaces the earlier child, so the last entry with that
                        // name wins.
                        dict[name] = child;
                    }
                    n.Kids = dict;
                    break;
                }
                case Kind.Special:
                    Bad = true;   // nothing of that sort belongs in an archive
                    return null;
            }
            return Bad ? null : n;
        }
    }

    /// <summary>
    /// Collects output in a 1 MiB buffer. Each flush appends the same bytes, in the same order, to
    /// the hash and then to the stream, so the digest matches what was written.
    /// </summary>
    private sealed class Writer
    {
        private readonly Stream _out;
        private readonly IncrementalHash _hasher;
        private readonly byte[] _buf = new byte[1 << 20];
        private int _n;

        public Writer(Stream stream, IncrementalHash hasher)
        {
            _out = stream;
            _hasher = hasher;
        }

        private Span<byte> Room(int n)
        {
            // Flushing first frees the whole buffer. This relies on n never exceeding the buffer
            // size, which Bytes ensures by writing larger spans directly.
            if (_n + n > _buf.Length) Flush();
            var s = _buf.AsSpan(_n, n);
            _n += n;
            return s;
        }

        public void Flush()
        {
            if (_n == 0) return;
            _hasher.AppendData(_buf, 0, _n);
            _out.Write(_buf, 0, _n);
            _n = 0;
        }

        public void Bytes(ReadOnlySpan<byte> b)
        {
            // A span larger than the buffer skips it. The buffered bytes are flushed first, so the
            // hash and the stream still see the data in file order.
            if (b.Length > _buf.Length)
            {
                Flush();
                _hasher.AppendData(b);
                _out.Write(b);
                return;
            }
            b.CopyTo(Room(b.Length));
        }

        public void U8(byte v) => Room(1)[0] = v;
        public void I32(int v) => BinaryPrimitives.WriteInt32LittleEndian(Room(4), v);
        public void U32(uint v) => BinaryPrimitives.WriteUInt32LittleEndian(Room(4), v);
        public void I64(long v) => BinaryPrimitives.WriteInt64LittleEndian(Room(8), v);
        public void U64(ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(Room(8), v);

        public void Str(string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            // The length counts UTF-8 bytes, not characters: "é" is stored as length 2 followed by
            // two bytes.
            U32((uint)b.Length);
            Bytes(b);
        }

        private void PutStamp(Stamp s) { I64(s.Sec); I32(s.Nsec); U64(s.Ino); }

        public void Node(ANode n)
        {
            U8((byte)n.Kind);
            switch (n.Kind)
            {
                case Kind.File:
                    I64(n.Size);
                    U64(n.Fp.Hi);
                    U64(n.Fp.Lo);
                    I64(n.Times[0]);
                    I64(n.Times[1]);
                    PutStamp(n.Stamps[0]);
                    PutStamp(n.Stamps[1]);
                    break;
                case Kind.Link:
                    Str(n.Link ?? "");
                    break;
                case Kind.Dir:
                    // A null child map is written as an empty directory and reads back as a
                    // directory with an empty, non-null map.
                    U32(n.Kids == null ? 0 : (uint)n.Kids.Count);
                    if (n.Kids != null)
                        foreach (var (name, kid) in n.Kids)
                        {
                            Str(name);
                            Node(kid);
                        }
                    break;
                case Kind.Special:
                    break;
            }
        }
    }
}
