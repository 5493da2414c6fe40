/*
 * Decides whether a file is a virtual disk by matching its extension, ignoring case, to a table of
 * byte marks, then looking for those marks in the file's bytes. The table is built once into a
 * frozen dictionary. Kind and CouldBe look only at the name. Is also opens the file read-only,
 * reads its first 1024 bytes once and tests each mark of the kind against them. A mark with a
 * negative offset is counted from the end and costs a separate 64-byte read in AtItsEnd; any I/O,
 * access or path failure gives false instead of an exception.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32.SafeHandles;
using NasSync.Engine;
using PlatformFile = System.IO.File;

namespace NasSync.Core.Sync;

// Is this file really a virtual disk? The name gives the kind it claims to be; the marks that kind leaves in the file's own bytes decide whether it is one.
//
// Each kind is known by its marks: `vmdk` and `vdi` (VMware, VirtualBox), `vhd`, `avhd` and `vpc`, which share the `conectix` cookie, `vhdx`/`avhdx` by `vhdxfile`, `qcow`/`qcow2` and `qed` by their own, `hds`/`hdd` by theirs, `asif` by `shdw`, and `img`/`raw` only by a GPT disk's header. `Is` reads the start of the file once; a mark counted from the end costs one more read there (`AtItsEnd`).
public static class VirtualDisks
{
    // The marks of each kind, keyed by the extension that names it.
    private static FrozenDictionary<string, Mark[]> All()
    {
        // Offset 512 puts the header after a first sector of 512 bytes, and its 8 bytes end at
        // 520, inside the 1024 bytes read at the start.
        var flat = Marked("EFI PART"u8, 512); // a GPT disk's header, in its second sector
        // Any one mark is enough, so a vmdk also passes when it carries only the GPT header of a
        // flat disk.
        var vmdk = new Mark[] { Marked("KDMV"u8), Marked("COWD"u8), Marked([0xBE, 0xBA, 0xFE, 0xCA, 0, 0, 0, 0]), Marked("# Disk DescriptorFile"u8), flat };
        // The negative offset sends this mark to AtItsEnd, which reads from the file length minus
        // 512.
        var footer = new Mark[] { Marked("conectix"u8), Marked("conectix"u8, -512) }; // vhd/avhd (a checkpoint) and vpc: the cookie at the start, or in the footer 512 bytes before the end
        var vhdx = new Mark[] { Marked("vhdxfile"u8) };
        var qcow = new Mark[] { Marked([(byte)'Q', (byte)'F', (byte)'I', 0xFB]) };
        var ntfs = new Mark[] { Marked("WithoutFreeSpace"u8), Marked("WithouFreSpacExt"u8) }; // hdd and hds share it
        var bytes = new Dictionary<string, Mark[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["vmdk"] = vmdk,
            ["vdi"] = new[] { Marked([0x7F, 0x10, 0xDA, 0xBE], 64) }, // VirtualBox
            ["vhd"] = footer,
            ["avhd"] = footer,
            ["vpc"] = footer,
            ["vhdx"] = vhdx,
            ["avhdx"] = vhdx, // Hyper-V's checkpoint disk, same header
            ["qcow"] = qcow,
            ["qcow2"] = qcow,
            ["qed"] = new[] { Marked("QED\0"u8) },
            ["hds"] = ntfs,
            ["hdd"] = ntfs,
            ["img"] = new[] { flat },
            ["raw"] = new[] { flat },
            ["asif"] = new[] { Marked("shdw"u8) },
        };
        // The ignore-case string comparer lets MarksOf look up a span of the path through the
        // alternate lookup without building a string.
        return bytes.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }

    private static FrozenDictionary<string, Mark[]> Marks { get; } = All ();

    // The marks of the kind a path's extension names, or null when it names none.
    private static Mark[] MarksOf (ReadOnlySpan<char> path)
    {
        var dot = path.LastIndexOf ('.');
        // Only the text after the last dot is looked up, so "Disk.backup.VHDX" matches "vhdx",
        // while a name with no dot or with a trailing dot finds nothing.
        return dot >= 0 && Marks.GetAlternateLookup<ReadOnlySpan<char>>().TryGetValue (path[(dot + 1)..], out var marks) ? marks : null;
    }

    // What kind a file's name alone says it is - the disk's own extension, lower-cased, or nothing. The file is not read; see `Is` for that.
    public static string Kind (string path) => MarksOf (path.AsSpan()) is not null ? path[(path.LastIndexOf ('.') + 1)..].ToLowerInvariant() : null;

    // How much of a file's start is read, and where a VHD footer keeps its disk type.
    private const int Head = 0x400, VhdKind = 0x3C;

    // Whether a file could be a disk, off the name alone - a ransom-like name never is.
    public static bool CouldBe (ReadOnlySpan<char> path) => MarksOf (path) is not null && !SafetyCheck.IsRansomName (path);

    // Whether the file is one - the marks its kind leaves in it. Folders, devices, reparse points and cloud placeholders are not opened.
    public static bool Is (string path)
    {
        if (MarksOf (path.AsSpan()) is not { } marks) return false;
        try
        {
            var cut = PathX.Extended (path);
            var name = PlatformFile.GetAttributes (cut);
            // Attributes are checked before opening, so these entries are never opened or read.
            if ((name & (FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0 || CloudFetch.CloudMarks (name)) return false;
            // Sharing read, write and delete lets the check run while another process still has
            // the file open.
            using var file = PlatformFile.OpenHandle (cut, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.RandomAccess);
            var first = At (file, 0, Head); // every mark not counted from the end sits within the start, so one read covers them all
            // A short file fails a start mark instead of throwing: a 40-byte file can't match the
            // vdi mark, which needs bytes 64 to 67.
            return marks.Any (m => m.At < 0 ? AtItsEnd (file, m) : first.Length >= m.At + m.Bytes.Length && first.AsSpan (m.At, m.Bytes.Length).SequenceEqual (m.Bytes));
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException) { return false; }
    }

    private static Mark Marked (ReadOnlySpan<byte> bytes, int at = 0) => new (at, bytes.ToArray());
    private readonly record struct Mark (int At, byte[] Bytes);

    // Whether a mark counted from the end is there. A VHD footer whose disk type is dynamic (3) or differencing (4) doesn't count here: those disks carry a copy of it at the start.
    private static bool AtItsEnd (SafeFileHandle file, Mark mark)
    {
        // For a 10,000-byte file this reads bytes 9,488 to 9,551, while a file under 512 bytes
        // gives a negative place and so no match.
        var end = At (file, RandomAccess.GetLength (file) + mark.At, 64);
        var met = end.Length == 64 && end.AsSpan().StartsWith (mark.Bytes);
        if (met)
        {
            // The disk type is a big-endian 32-bit value at byte 60 of the footer, within the 64
            // bytes read.
            var type = BinaryPrimitives.ReadInt32BigEndian (end.AsSpan (VhdKind));
            // Dynamic and differencing disks are still found by the same cookie at offset 0, which
            // comes first in their marks.
            met = type is not (3 or 4);
        }
        return met;
    }

    // Up to `count` bytes from `place` on - fewer where the file ends first, none before its start.
    private static byte[] At (SafeFileHandle file, long place, int count)
    {
        if (place < 0) return [];
        var read = new byte[count];
        var got = 0;
        // A read that returns zero means the file has ended, so the loop stops with what it has.
        while (got < count) // one read may return fewer bytes than asked for
        {
            var more = RandomAccess.Read (file, read.AsSpan (got), place + got);
            if (more <= 0) break;
            got += more;
        }
        // The buffer is cut to the bytes actually read, so callers check Length before looking at
        // an offset.
        return read[..got];
    }
}
