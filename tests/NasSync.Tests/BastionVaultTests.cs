/*
 * The Bastion vault on a temporary folder: files go in encrypted and come out the same with the
 * right password, a wrong password is refused, a second opening is held off, damage is found, and
 * a new password replaces the old one; the trash keeps where things came from and puts them back;
 * and a Bastion takes only a name its rules allow.
 */
using NasSync.Core.Bastion;
using NasSync.Core.Browser;

namespace NasSync.Tests;

public sealed class BastionVaultTests : IDisposable
{
    private readonly string _root = DataFolder.NewTemporary("bastion");
    private string Bundle => BastionVault.PathFor(_root, "Work");

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>A folder with a small file and one over a chunk, locked into a new Bastion.</summary>
    private byte[] LockAFolder()
    {
        var folder = Path.Combine(_root, "Papers");
        Directory.CreateDirectory(Path.Combine(folder, "Tax"));
        var big = new byte[(1 << 20) + 123];
        new Random(1).NextBytes(big);
        File.WriteAllBytes(Path.Combine(folder, "Tax", "big.bin"), big);
        File.WriteAllText(Path.Combine(folder, "note.txt"), "secret words");
        BastionVault.Create(Bundle, "right password");
        using var s = BastionVault.Open(Bundle, "right password", "");
        s.Export(BastionIntake.Of(folder, () => false), "", "Papers", null, default, _ => { }, _ => null);
        return big;
    }

    [Fact]
    public void FilesComeOutAsTheyWentInWithTheRightPassword()
    {
        var big = LockAFolder();
        Assert.DoesNotContain(Directory.EnumerateFiles(Bundle, "*", SearchOption.AllDirectories),
            f => File.ReadAllText(f).Contains("secret words"));

        using var s = BastionVault.Open(Bundle, "right password", "");
        Assert.Equal(["Papers", "Papers/Tax", "Papers/Tax/big.bin", "Papers/note.txt"], s.Under("Papers").Select(e => e.Path));
        var target = Path.Combine(_root, "out.bin");
        s.Export(s.Find("Papers/Tax/big.bin")!, target, false, _ => { });
        Assert.Equal(big, File.ReadAllBytes(target));
        Assert.Empty(s.Check(_ => { }));
        Assert.Contains(s.ReadRecord().Events, e => e.Kind == "unlocked");
    }

    [Fact]
    public void AWrongPasswordIsRefusedAndASecondOpeningHeldOff()
    {
        LockAFolder();
        Assert.Throws<BastionPasswordException>(() => BastionVault.Open(Bundle, "wrong password", ""));
        Assert.False(BastionVault.PasswordWorks(Bundle, "wrong password"));

        using var s = BastionVault.Open(Bundle, "right password", "");
        Assert.Throws<IOException>(() => BastionVault.Open(Bundle, "right password", ""));
    }

    [Fact]
    public void DamageToAFileIsFoundAndRefusedOnTheWayOut()
    {
        LockAFolder();
        var blob = Directory.EnumerateFiles(Path.Combine(Bundle, "data"), "*", SearchOption.AllDirectories).OrderBy(f => new FileInfo(f).Length).First();
        var bytes = File.ReadAllBytes(blob);
        bytes[^20] ^= 1;
        File.WriteAllBytes(blob, bytes);

        using var s = BastionVault.Open(Bundle, "right password", "");
        Assert.Equal("Papers/note.txt: its encrypted data is damaged", Assert.Single(s.Check(_ => { })));
        Assert.Throws<IOException>(() => s.Export(s.Find("Papers/note.txt")!, Path.Combine(_root, "n.txt"), false, _ => { }));
        Assert.False(File.Exists(Path.Combine(_root, "n.txt")));
    }

    [Fact]
    public void ANewPasswordReplacesTheOld()
    {
        LockAFolder();
        Assert.Throws<BastionPasswordException>(() => BastionVault.ChangePassword(Bundle, "wrong password", "new password"));
        BastionVault.ChangePassword(Bundle, "right password", "new password");
        Assert.False(BastionVault.PasswordWorks(Bundle, "right password"));
        using var s = BastionVault.Open(Bundle, "new password", "");
        Assert.NotNull(s.Find("Papers/note.txt"));
    }

    [Fact]
    public void TrashKeepsWhereThingsCameFromAndPutBackReturnsThem()
    {
        LockAFolder();
        using var s = BastionVault.Open(Bundle, "right password", "");
        s.Trash(["Papers/Tax"]);
        var trashed = Assert.Single(s.Trashed());
        Assert.Equal("Papers/Tax", trashed.TrashedFrom);
        Assert.NotNull(s.Find(".Trash/Tax/big.bin"));

        s.PutBack(trashed.Path);
        Assert.Empty(s.Trashed());
        Assert.NotNull(s.Find("Papers/Tax/big.bin"));
    }

    /// <summary>A Bastion's name is one Windows can hold (the rule of Names.WindowsProblem), with no space around it and no dot first.</summary>
    [Theory]
    [InlineData("Work", true)]
    [InlineData("a:b", false)]
    [InlineData(" Work", false)]
    [InlineData(".Work", false)]
    public void ABastionTakesOnlyANameWindowsCanHold(string name, bool fine)
        => Assert.Equal(fine, BastionWords.NameProblem(name) == null);
}
