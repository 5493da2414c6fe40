/*
 * Recolors an icon by decoding each PNG frame of an .ico to RGBA, rotating the hue of every
 * visible pixel, and re-encoding the frames into a new .ico. Turn drives the whole path: ReadIco
 * splits the container into frames, ReadPng decodes one frame, TurnPixels changes the colors in
 * place, and WritePng and WriteIco rebuild the file. The decoder and encoder are small PNG
 * implementations that share the row-filter arithmetic, the Paeth predictor and the signature
 * bytes. IsWhole checks the frames only on the surface, without decoding them.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace NasSync.Core.Nas;

/// <summary>
/// Turning an <c>.ico</c>'s colors: hue-rotating every colored pixel leaves the alpha — the shape — untouched. Writes its <c>.ico</c>s out PNG-in-ICO;
/// reads any <c>.ico</c> whose images are PNG. <see cref="ReadPng"/> reads non-interlaced 8-bit truecolor PNGs, with or without alpha, and everything
/// short of that throws.
/// </summary>
internal static class IconHue
{
    /// <summary>Every frame of an <c>.ico</c> turned by <paramref name="angle"/> radians — alpha and therefore shape untouched. Throws
    /// <see cref="InvalidDataException"/> on a file that isn't a readable <c>.ico</c> of PNG frames.</summary>
    public static byte[] Turn(byte[] ico, double angle)
    {
        // Each frame keeps the directory's width and height bytes as read, so the rebuilt
        // directory describes every frame the way the original did.
        var frames = new List<(byte Width, byte Height, byte[] Png)>();
        foreach (var (width, height, png) in ReadIco(ico))
        {
            var (w, h, rgba) = ReadPng(png);
            TurnPixels(rgba, angle);
            // Every frame is re-encoded with the Paeth filter, whatever filters the source PNG
            // used.
            frames.Add((width, height, WritePng(w, h, rgba, 4)));
        }
        return WriteIco(frames);
    }

    /// <summary>The hue-rotate matrix (Rec.709 luma weights) on raw pixels, straight alpha, four bytes a pixel, computed in linear light. Fully
    /// transparent pixels are left as they are.</summary>
    internal static void TurnPixels(byte[] rgba, double angle)
    {
        // Each matrix row sums to 1 at every angle, because the cos and sin terms of a row cancel.
        // A gray pixel (r = g = b) therefore maps to itself, and angle 0 gives the identity.
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        double[] matrix =
        [
            0.213 + cos * 0.787 - sin * 0.213, 0.715 - cos * 0.715 - sin * 0.715, 0.072 - cos * 0.072 + sin * 0.928,
            0.213 - cos * 0.213 + sin * 0.143, 0.715 + cos * 0.285 + sin * 0.140, 0.072 - cos * 0.072 - sin * 0.283,
            0.213 - cos * 0.213 - sin * 0.787, 0.715 - cos * 0.715 + sin * 0.715, 0.072 + cos * 0.928 + sin * 0.072,
        ];
        // The loop condition stops before a trailing partial pixel when the length is not a
        // multiple of four.
        for (int i = 0; i + 3 < rgba.Length; i += 4)
        {
            // Alpha is never written, so the shape stays the same. Pixels with alpha 0 keep their
            // hidden RGB bytes unchanged.
            if (rgba[i + 3] == 0) continue;
            // Channels are decoded to linear light through the Linear table before the matrix
            // runs. For example, byte 128 becomes about 0.216.
            double r = Linear[rgba[i]], g = Linear[rgba[i + 1]], b = Linear[rgba[i + 2]];
            rgba[i] = Level(matrix[0] * r + matrix[1] * g + matrix[2] * b);
            rgba[i + 1] = Level(matrix[3] * r + matrix[4] * g + matrix[5] * b);
            rgba[i + 2] = Level(matrix[6] * r + matrix[7] * g + matrix[8] * b);
        }
    }

    /// <summary>The linear intensity to a byte.</summary>
    private static byte Level(double v)
    {
        // The matrix can push a channel outside 0..1 for saturated colors, so the value is clamped
        // before it is encoded back to sRGB. For example, 0.216 encodes to about 0.502, times 255
        // gives 128, so byte 128 survives the round trip unchanged.
        v = Math.Clamp(v, 0, 1);
        return (byte)Math.Round((v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055) * 255, MidpointRounding.AwayFromZero);
    }

    private static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Whether every frame of an <c>.ico</c> is a PNG that starts with the PNG signature and ends with an IEND chunk. False for a file that
    /// isn't a readable <c>.ico</c>.
    /// </summary>
    internal static bool IsWhole(byte[] ico)
    {
        // A frame must be at least 20 bytes long, begin with the signature and end with the exact
        // IEND bytes. Anything ReadIco rejects makes the result false instead of throwing.
        try { return ReadIco(ico).All(f => f.Png.Length >= Signature.Length + End.Length && Signature.SequenceEqual(f.Png.AsSpan(0, Signature.Length)) && End.SequenceEqual(f.Png.AsSpan(f.Png.Length - End.Length))); }
        catch (InvalidDataException) { return false; }
    }

    // The IEND chunk as every PNG ends: zero length, its type, its CRC.
    private static readonly byte[] End = [0x00, 0x00, 0x00, 0x00, 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82];

    /// <summary>An <c>.ico</c>'s frames: width, height, and the image bytes each carries, in the order listed; a non-<c>.ico</c> or a truncated one
    /// throws <see cref="InvalidDataException"/>.</summary>
    internal static List<(byte Width, byte Height, byte[] Png)> ReadIco(byte[] ico)
    {
        // The header is checked as reserved 0 followed by type 1. Anything shorter than the 6-byte
        // header is rejected.
        if (ico.Length < 6 || BinaryPrimitives.ReadUInt16LittleEndian(ico) != 0 || BinaryPrimitives.ReadUInt16LittleEndian(ico.AsSpan(2)) != 1)
            throw new InvalidDataException("not an icon");
        int count = BinaryPrimitives.ReadUInt16LittleEndian(ico.AsSpan(4));
        // Each directory entry is 16 bytes, so two frames need at least 38 bytes before any image
        // data.
        if (count == 0 || 6 + 16 * count > ico.Length)
            throw new InvalidDataException("an icon cut short");
        var frames = new List<(byte Width, byte Height, byte[] Png)>();
        for (int i = 0; i < count; i++)
        {
            var entry = ico.AsSpan(6 + 16 * i, 16);
            // An entry holds the image size at byte 8 and its file offset at byte 12, both
            // little-endian.
            int size = BinaryPrimitives.ReadInt32LittleEndian(entry[8..]), offset = BinaryPrimitives.ReadInt32LittleEndian(entry[12..]);
            // The sum is taken as a long so that a huge offset plus size cannot wrap past the
            // bounds check.
            if (size <= 0 || offset < 0 || (long)offset + size > ico.Length)
                throw new InvalidDataException("an icon cut short");
            frames.Add((entry[0], entry[1], ico.AsSpan(offset, size).ToArray()));
        }
        return frames;
    }

    private static byte[] WriteIco(List<(byte Width, byte Height, byte[] Png)> frames)
    {
        using var stream = new MemoryStream();
        Span<byte> header = stackalloc byte[6];
        // The header stays reserved 0 and is then given type 1 and the frame count.
        header.Clear();
        BinaryPrimitives.WriteUInt16LittleEndian(header[2..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(header[4..], (ushort)frames.Count);
        stream.Write(header);
        // Image data starts right after the directory. Two frames of 1000 and 2000 bytes get
        // offsets 38 and 1038.
        int offset = 6 + 16 * frames.Count;
        Span<byte> entry = stackalloc byte[16];
        foreach (var (width, height, png) in frames)
        {
            entry.Clear();
            entry[0] = width;
            entry[1] = height;
            // Every entry declares 1 plane and 32 bits a pixel, and leaves the color count and
            // reserved bytes at zero.
            BinaryPrimitives.WriteUInt16LittleEndian(entry[4..], 1);
            BinaryPrimitives.WriteUInt16LittleEndian(entry[6..], 32);
            BinaryPrimitives.WriteInt32LittleEndian(entry[8..], png.Length);
            BinaryPrimitives.WriteInt32LittleEndian(entry[12..], offset);
            stream.Write(entry);
            offset += png.Length;
        }
        // The images are written in the same order as the entries, so the running offsets computed
        // above point at them.
        foreach (var frame in frames) stream.Write(frame.Png);
        return stream.ToArray();
    }

    /// <summary>
    /// A PNG's pixels, straight alpha, four bytes a pixel. Reads bit depth 8, color type 2 (RGB) or 6 (RGBA), no interlace, with any of the five
    /// standard row filters, up to 4096 pixels a side. Anything else throws <see cref="InvalidDataException"/>.
    /// </summary>
    internal static (int Width, int Height, byte[] Rgba) ReadPng(byte[] png)
    {
        // The first eight bytes must equal the signature that WritePng writes.
        if (png.Length < 8 || !Signature.SequenceEqual(png.AsSpan(0, 8))) throw new InvalidDataException("not a PNG");
        int width = 0, height = 0, src = 0;
        using (var streams = new MemoryStream())
        {
            // Chunks in order: IHDR is read and IDAT collected, the rest is skipped by its own length, CRCs unchecked;
            // IEND ends the image.
            for (int i = 8; i + 12 <= png.Length;)
            {
                int length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(i));
                // Each chunk is a 4-byte length, a 4-byte type, the body and a 4-byte CRC, hence
                // the 12. The check is done in long arithmetic so that a large length cannot
                // overflow.
                if (length < 0 || i + 12L + length > png.Length) throw new InvalidDataException("a PNG cut short");
                var type = png.AsSpan(i + 4, 4);
                var body = png.AsSpan(i + 8, length);
                if (type.SequenceEqual("IHDR"u8) && length >= 13)
                {
                    width = BinaryPrimitives.ReadInt32BigEndian(body);
                    height = BinaryPrimitives.ReadInt32BigEndian(body[4..]);
                    // Bytes 8 to 12 of IHDR are bit depth, color type, compression method, filter
                    // method and interlace. Only depth 8, type 2 or 6, and zeros for the other
                    // three pass.
                    if (body[8] != 8 || body[9] is not (2 or 6) || body[10] != 0 || body[11] != 0 || body[12] != 0)
                        throw new InvalidDataException("a kind of PNG NAS Sync doesn't read");
                    // src is the number of bytes per source pixel. It stays 0 if no IHDR was seen,
                    // which the size check below rejects.
                    src = body[9] == 6 ? 4 : 3;
                }
                else if (type.SequenceEqual("IDAT"u8)) streams.Write(body);
                else if (type.SequenceEqual("IEND"u8)) break;
                i += 12 + length;
            }
            // Width and height are bounded before any allocation, which keeps the buffer sizes
            // below within int range.
            if (src == 0 || width is <= 0 or > 4096 || height is <= 0 or > 4096) throw new InvalidDataException("a PNG without its size");
            int bpp = src, stride = width * bpp;
            // Every row carries one leading filter byte. A 16×16 RGBA image needs 16 × 65 = 1040
            // bytes.
            var raw = new byte[height * (stride + 1)];
            streams.Position = 0;
            try
            {
                using var zlib = new ZLibStream(streams, CompressionMode.Decompress);
                // Exactly the expected number of bytes is read. Extra decompressed data is
                // ignored, and a short stream becomes InvalidDataException.
                zlib.ReadExactly(raw);
            }
            catch (EndOfStreamException) { throw new InvalidDataException("a PNG cut short"); }
            var pixels = new byte[width * height * src];
            for (int y = 0; y < height; y++)
            {
                byte filter = raw[y * (stride + 1)];
                int row = y * (stride + 1) + 1, at = y * stride;
                for (int i = 0; i < stride; i++)
                {
                    // The neighbors come from already reconstructed pixels, not the filtered
                    // bytes. Outside the image they count as 0: left in the first pixel, up in the
                    // first row.
                    int left = i < bpp ? 0 : pixels[at + i - bpp], up = y > 0 ? pixels[at - stride + i] : 0,
                        upLeft = i < bpp || y <= 0 ? 0 : pixels[at - stride + i - bpp];
                    // The byte cast wraps modulo 256. For example, raw 250 plus a prediction of 10
                    // gives 4.
                    pixels[at + i] = (byte)(raw[row + i] + filter switch
                    {
                        0 => 0, 1 => left, 2 => up, 3 => (left + up) / 2,
                        4 => Paeth(left, up, upLeft),
                        _ => throw new InvalidDataException("a PNG row with a filter NAS Sync doesn't know")
                    });
                }
            }
            if (src == 4) return (width, height, pixels);
            var rgba = new byte[width * height * 4];
            // RGB input is widened to RGBA with alpha 0xFF, fully opaque.
            for (int s = 0, d = 0; s < pixels.Length; s += 3, d += 4)
            {
                rgba[d] = pixels[s];
                rgba[d + 1] = pixels[s + 1];
                rgba[d + 2] = pixels[s + 2];
                rgba[d + 3] = 0xFF;
            }
            return (width, height, rgba);
        }
    }

    /// <summary>RGBA as a PNG: bit depth eight, color type 6, an sRGB chunk, every row with the same filter, compressed at the smallest size.</summary>
    /// <param name="filter">The row filter every line carries: 0 none, 1 sub, 2 up, 3 average, anything else Paeth.</param>
    internal static byte[] WritePng(int width, int height, byte[] rgba, byte filter = 4)
    {
        int stride = width * 4;
        // The filter is applied to each byte against the unfiltered RGBA neighbors, which is what
        // the reconstruction in ReadPng reverses.
        var raw = new byte[height * (stride + 1)];
        for (int y = 0; y < height; y++)
        {
            int row = y * (stride + 1), at = y * stride;
            raw[row] = filter;
            for (int i = 0; i < stride; i++)
            {
                int left = i < 4 ? 0 : rgba[at + i - 4], up = y > 0 ? rgba[at - stride + i] : 0,
                    upLeft = i < 4 || y <= 0 ? 0 : rgba[at - stride + i - 4];
                // The subtraction wraps through the byte cast. For example, 4 minus 10 stores 250.
                raw[row + 1 + i] = (byte)(rgba[at + i] - filter switch
                {
                    0 => 0, 1 => left, 2 => up, 3 => (left + up) / 2, _ => Paeth(left, up, upLeft)
                });
            }
        }
        using var data = new MemoryStream();
        // leaveOpen keeps data readable after the zlib stream is disposed. Disposing the stream
        // flushes the last compressed block and the trailer before data.ToArray runs.
        using (var zlib = new ZLibStream(data, CompressionLevel.SmallestSize, leaveOpen: true)) zlib.Write(raw);
        using var png = new MemoryStream();
        png.Write(Signature);
        var info = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(info, width);
        BinaryPrimitives.WriteInt32BigEndian(info.AsSpan(4), height);
        info[8] = 8;
        // Bytes 10 to 12 stay 0: the standard compression, the standard filter method and no
        // interlace.
        info[9] = 6;
        Chunk(png, "IHDR"u8, info);
        // The sRGB chunk has a single body byte, rendering intent 0. It is written before IDAT, as
        // PNG requires for this chunk.
        Chunk(png, "sRGB"u8, new byte[] { 0 });
        Chunk(png, "IDAT"u8, data.ToArray());
        Chunk(png, "IEND"u8, []);
        return png.ToArray();
    }

    // PNG's Paeth predictor.
    private static int Paeth(int a, int b, int c)
    {
        // This picks whichever of left, up and upper-left lies closest to left + up - upLeft, with
        // ties going to left and then up. For example, a=10, b=20, c=15 gives p=15, and c wins
        // with distance 0.
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    private static void Chunk(Stream png, ReadOnlySpan<byte> type, ReadOnlySpan<byte> body)
    {
        Span<byte> word = stackalloc byte[4];
        // The length field counts only the body, not the type or the CRC.
        BinaryPrimitives.WriteInt32BigEndian(word, body.Length);
        png.Write(word);
        png.Write(type);
        png.Write(body);
        // The CRC runs over the type and the body, and only those.
        BinaryPrimitives.WriteUInt32BigEndian(word, Crc(Crc(0xFFFFFFFF, type), body) ^ 0xFFFFFFFF);
        png.Write(word);
    }

    private static uint Crc(uint crc, ReadOnlySpan<byte> bytes)
    {
        // This is a table-driven CRC that consumes one byte a step, lowest byte first.
        foreach (var b in bytes) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    /// <summary>
    /// Each of the 256 entries is built by eight shift-and-conditional-XOR steps, matching the
    /// CRC-32 that PNG chunks use.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n => Enumerable.Range(0, 8)
        .Aggregate((uint)n, (c, _) => (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1)).ToArray();

    /// <summary>
    /// The 256 byte levels are precomputed from sRGB to linear light, so TurnPixels does table
    /// lookups instead of calling Pow for every channel.
    /// </summary>
    private static readonly double[] Linear = Enumerable.Range(0, 256).Select(v => v / 255.0)
        .Select(v => v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4)).ToArray();
}
