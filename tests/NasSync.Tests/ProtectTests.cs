/*
 * Tests of the File Protection rules the jobs rest on: a check moves a file whose hash is listed
 * into the sealed quarantine and records the finding, Put Back unseals the same bytes and allows
 * the hash, an allowed hash is left alone, a damaged or foreign copy in quarantine stays there,
 * Delete ends a finding once, and a root that isn't there is counted as not listed. The files are
 * remembered as already read, so the check decides them by their hashes without reading them again
 * (reading goes through the engine's Windows paths).
 */
using System.Security.Cryptography;
using NasSync.Core.Protect;
using NasSync.Core.Status;

namespace NasSync.Tests;

/// <summary>Protection's check, quarantine and unsealing.</summary>
public sealed class ProtectTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "nassync-protect-" + Guid.NewGuid().ToString("N"));
    private readonly string _watched;
    private readonly Protection _p;

    public ProtectTests()
    {
        _watched = Directory.CreateDirectory(Path.Combine(_root, "Watched")).FullName;
        _p = new Protection(Path.Combine(_root, "Protect"), Path.Combine(_root, "Quarantine"));
        Directory.CreateDirectory(_p.Folder);
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, true); }
        catch (IOException) { }
    }

    /// <summary>Writes a file under the watched folder and remembers its hash as read; a listed
    /// one also goes on the hash list.</summary>
    private (string Path, string Hash) File(string name, byte[] bytes, bool listed)
    {
        var path = Path.Combine(_watched, name);
        System.IO.File.WriteAllBytes(path, bytes);
        var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        if (listed)
        {
            System.IO.File.AppendAllText(_p.ListFile, hash + "\t2026-01-02\tresearcher\tmalware\n");
        }
        var kept = _p.LoadChecked(_watched);
        var f = Protection.FileOf(path)!;
        kept[f.Path] = new CheckedFile(f.Size, f.Modified, f.Created, hash);
        _p.SaveChecked(_watched, kept);
        return (f.Path, hash);
    }

    private ScanResult Check() => _p.Scan([_watched], "scan", "Watched", remember: true);

    /// <summary>The job: a listed file goes to quarantine and comes back whole, over several
    /// sealed chunks, and its hash is allowed so it isn't stopped again.</summary>
    [Fact]
    public void CheckQuarantinesAListedFileAndPutBackRestoresIt()
    {
        var bytes = RandomNumberGenerator.GetBytes((3 << 20) + 17);
        var (path, hash) = File("Invoice.PDF.EXE", bytes, listed: true);
        File("notes.txt", "clean"u8.ToArray(), listed: false);

        var r = Check();

        Assert.Equal(2, r.Checked);
        var held = Assert.Single(r.Found);
        Assert.False(System.IO.File.Exists(path));
        Assert.StartsWith("reported 2026-01-02 by @researcher", held.Report);
        var found = _p.Found();
        Assert.True(Assert.Single(found).IsHeld);
        Assert.Equal((".exe", 1), ProtectActivity.Of(found, found, DateTime.UtcNow).Kinds.Single());

        Assert.Null(_p.Restore(held.Id));

        Assert.Equal(bytes, System.IO.File.ReadAllBytes(path));
        var back = Assert.Single(_p.Found());
        Assert.Equal("restored", back.Status);
        Assert.False(back.IsHeld);
        Assert.False(System.IO.File.Exists(held.Held));
        Assert.Contains(hash, _p.Allowed());
    }

    /// <summary>A hash the user allowed isn't quarantined, though it is listed.</summary>
    [Fact]
    public void AnAllowedHashIsLeftWhereItIs()
    {
        var (path, hash) = File("tool.exe", "allowed"u8.ToArray(), listed: true);
        _p.Allow(hash);

        var r = Check();

        Assert.Equal(1, r.Checked);
        Assert.Empty(r.Found);
        Assert.True(System.IO.File.Exists(path));
    }

    /// <summary>A copy in quarantine that was cut short, changed or isn't a sealed copy isn't put
    /// back: the finding stays held and nothing is written.</summary>
    [Theory]
    [InlineData("cut")]
    [InlineData("flip")]
    [InlineData("magic")]
    public void ADamagedCopyStaysInQuarantine(string damage)
    {
        var (path, _) = File("bad.bin", RandomNumberGenerator.GetBytes(5000), listed: true);
        var held = Assert.Single(Check().Found);
        var sealedCopy = System.IO.File.ReadAllBytes(held.Held);
        switch (damage)
        {
            case "cut": System.IO.File.WriteAllBytes(held.Held, sealedCopy[..^10]); break;
            case "flip": sealedCopy[100] ^= 1; System.IO.File.WriteAllBytes(held.Held, sealedCopy); break;
            case "magic": sealedCopy[0] = (byte)'X'; System.IO.File.WriteAllBytes(held.Held, sealedCopy); break;
        }

        Assert.Equal("Its copy in quarantine is damaged, so it was left there.", _p.Restore(held.Id));

        Assert.True(Assert.Single(_p.Found()).IsHeld);
        Assert.Equal([], Directory.GetFileSystemEntries(_watched));
        Assert.False(System.IO.File.Exists(path));
    }

    /// <summary>Delete removes the sealed copy and ends the finding; after that neither Delete nor
    /// Put Back finds it in quarantine.</summary>
    [Fact]
    public void DeleteEndsAFindingOnce()
    {
        File("bad.bin", "gone"u8.ToArray(), listed: true);
        var held = Assert.Single(Check().Found);

        Assert.Null(_p.Delete(held.Id));

        Assert.False(System.IO.File.Exists(held.Held));
        Assert.Equal("deleted", Assert.Single(_p.Found()).Status);
        Assert.Equal("It isn't in quarantine.", _p.Delete(held.Id));
        Assert.Equal("It isn't in quarantine.", _p.Restore(held.Id));
    }

    /// <summary>A root that isn't there is counted as not listed, and nothing is checked.</summary>
    [Fact]
    public void AMissingRootIsCountedAsNotListed()
    {
        var r = _p.Scan([Path.Combine(_root, "Gone")], "scan", "Gone");

        Assert.Equal(1, r.NotListed);
        Assert.Equal(0, r.Checked);
        Assert.Empty(r.Found);
    }
}
