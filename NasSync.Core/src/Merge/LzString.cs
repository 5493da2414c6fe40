/*
 * Packs text into lz-string's base64 form and unpacks it again. Compress matches ever longer
 * phrases in an LZW-style dictionary and writes each code at a bit width that grows as the
 * dictionary fills. Output packs those bits six at a time into alphabet characters. Decompress
 * rebuilds the same dictionary as spans of its own output and gives null for anything that doesn't
 * decode cleanly.
 */
using System.Runtime.InteropServices;

namespace NasSync.Core.Merge;

/// <summary>
/// lz-string in its base64 form, in plain C#.
///
/// Decompression is bounded: the output may not grow past <c>limit</c> characters, and
/// reading past the end of the input stops it, so text that isn't lz-string at all gives
/// null instead of growing without end.
/// </summary>
public static class LzString
{
    private const string Alphabet =
        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/=";

    /// <summary>
    /// Maps a character below 256 to its six-bit value, or -1 outside the alphabet; '=' maps to 64,
    /// whose low six bits are zero, so padding reads as zero bits.
    /// </summary>
    private static readonly sbyte[] Values = MakeValues();

    private static sbyte[] MakeValues()
    {
        var v = new sbyte[256];
        Array.Fill(v, (sbyte)-1);
        for (var i = 0; i < Alphabet.Length; i++)
            v[Alphabet[i]] = (sbyte)i;
        return v;
    }


    public static string? Compress(string text)
    {
        var o = new Output(text.Length / 3 + 16);

        // Codes 0, 1 and 2 are reserved as markers, so dictionary codes start at 3; a character
        // gets its code when first seen and stays in unsent until its literal has gone out.
        var byChar = new Dictionary<char, int>();
        var byPair = new Dictionary<long, int>();       // (w << 16) | c 
        var unsent = new HashSet<char>();
        var entries = 3;
        var bits = 2;
        var enlargeIn = 2;
        var w = -1;
        char? wChar = null;              // the single character w stands for, while it is one

        // Counts down the codes left at the current width; at zero the width grows by one bit,
        // e.g. bits 2 with enlargeIn 2 reaches zero after two entries and moves to 3 bits with
        // enlargeIn 4.
        void Grow()
        {
            if (--enlargeIn == 0) { enlargeIn = 1 << bits; bits++; }
        }

        // A first-time character is also its own dictionary entry, hence the extra Grow: the first
        // 'a' writes 0 in two bits and 97 in eight, and leaves bits at 3.
        void SendPhrase()
        {
            // a literal goes out as (0,byte)/(1,unit) the first time and as the back
            // reference after that 
            if (wChar is { } c && unsent.Contains(c))
            {
                if (c < 256) { o.Number(0, bits); o.Number(c, 8); }
                else { o.Number(1, bits); o.Number(c, 16); }
                Grow();
                unsent.Remove(c);
            }
            else
            {
                o.Number(w, bits);
            }
            Grow();
        }

        foreach (var c in text)
        {
            if (!byChar.TryGetValue(c, out var c2))
            {
                c2 = entries++;
                byChar[c] = c2;
                unsent.Add(c);
            }

            if (w < 0)
            {
                w = c2;
                wChar = c;
                continue;
            }

            var key = ((long)w << 16) | c;
            if (byPair.TryGetValue(key, out var phrase))
            {
                w = phrase;
                wChar = null;
                continue;
            }

            // No longer phrase matches: w goes out, w followed by c takes the next code, and
            // matching restarts from c.
            SendPhrase();
            byPair[key] = entries++;
            w = c2;
            wChar = c;
        }

        if (w >= 0) SendPhrase();

        // After the end marker the pending bits are shifted up with zeros to a full character;
        // with none pending, six zero bits still go out, so empty text comes out as Q===.
        o.Number(2, bits);
        while (true)
        {
            o.Value <<= 1;
            if (o.Position == 5) { o.Chars.Append(Alphabet[o.Value]); break; }
            o.Position++;
        }

        // pad the text out to a multiple of four characters
        switch (o.Chars.Length % 4)
        {
            case 1: o.Chars.Append("==="); break;
            case 2: o.Chars.Append("=="); break;
            case 3: o.Chars.Append('='); break;
        }

        return o.Chars.ToString();
    }

    public static string? Decompress(string text, int limit = 1 << 27)
    {
        // line breaks are skipped; any other character outside the alphabet means the text
        // isn't lz-string
        var input = new List<byte>(text.Length);
        foreach (var c in text)
        {
            if (c == '\n' || c == '\r') continue;
            if (c > 255 || Values[c] < 0) return null;
            input.Add((byte)Values[c]);
        }
        if (input.Count == 0) return null;

        int value = input[0], position = 32, index = 1;
        var output = new List<char>(Math.Min(input.Count * 3, limit));

        var starts = new List<int> { 0, 0, 0 };
        var lengths = new List<int> { 0, 0, 0 };
        var wStart = 0;
        var wLength = 1;
        var bits = 3;
        var enlargeIn = 4;

        // Reads count bits, the first as the lowest bit of the result, as Output.Number wrote
        // them; past the last character it feeds zero bits while index runs past input.Count,
        // which the main loop takes as the end of input.
        int Raw(int count)
        {
            var r = 0;
            for (var i = 1; i != 1 << count; i <<= 1)
            {
                if ((value & position) != 0) r |= i;
                if ((position >>= 1) == 0)
                {
                    position = 32;
                    value = index < input.Count ? input[index] : 0;
                    index++;
                }
            }
            return r;
        }

        // ahead of the first phrase the index is the first code and the character next to
        // it goes in as itself: the front of the text has nothing before it to point at
        int first = Raw(2);
        // The first character becomes dictionary code 3; a 2 here, as Compress writes for empty
        // text, gives null.
        switch (first)
        {
            case 0: output.Add((char)Raw(8)); break;
            case 1: output.Add((char)Raw(16)); break;
            default: return null;
        }
        starts.Add(0);
        lengths.Add(1);
        wStart = 0;
        wLength = 1;

        while (true)
        {
            // stop when the input has run out or the output has grown past the limit
            if (index > input.Count || output.Count > limit) return null;

            var code = Raw(bits);
            char? c = code switch
            {
                0 => (char)Raw(8),
                1 => (char)Raw(16),
                _ => null,
            };

            // code 2 marks the end of the stream
            if (code == 2) return new string(CollectionsMarshal.AsSpan(output));

            if (c is { } lit)
            {
                starts.Add(output.Count);
                lengths.Add(1);
                if (--enlargeIn == 0) { enlargeIn = 1 << bits; bits++; }
                output.Add(lit);
                AddTo(output.Count - 1, 1);
                continue;
            }

            var at = output.Count;
            if (code < starts.Count)
            {
                var s = starts[code];
                var len = lengths[code];
                for (var i = 0; i < len; i++) output.Add(output[s + i]);
                AddTo(at, len);
            }
            else if (code == starts.Count)
            {
                // A code one past the dictionary is the entry being defined: w plus its own first
                // character, e.g. w = ab gives aba.
                for (var i = 0; i < wLength; i++) output.Add(output[wStart + i]);
                output.Add(output[wStart]);
                AddTo(at, wLength + 1);
            }
            else
            {
                return null;
            }
        }

        // w ends exactly where the new phrase starts, so the span at wStart of length wLength + 1
        // is w plus that phrase's first character: with output ab, w the b at 1 and ab appended at
        // 2, it adds the span reading ba.
        void AddTo(int at, int length)
        {
            starts.Add(wStart);
            lengths.Add(wLength + 1);
            if (--enlargeIn == 0) { enlargeIn = 1 << bits; bits++; }
            wStart = at;
            wLength = length;
        }
    }

    /// <summary>
    /// Value holds the pending bits and Position their count; the first bit of each six ends up
    /// highest in its character.
    /// </summary>
    private sealed class Output
    {
        public readonly System.Text.StringBuilder Chars;
        public int Value;
        public int Position;

        public Output(int capacity) => Chars = new System.Text.StringBuilder(capacity);

        public void Bit(int b)
        {
            Value = (Value << 1) | b;
            if (Position == 5) { Chars.Append(Alphabet[Value]); Value = 0; Position = 0; }
            else Position++;
        }

        public void Number(int n, int bits)
        {
            for (var i = 0; i < bits; i++) { Bit(n & 1); n >>= 1; }
        }
    }
}
