/*
 * Tests of ShareKeeper's mount pass, run against a stand-in for Windows' connections (WNet exists
 * only on Windows): a share that isn't connected gets connected at its letter, a refused sign-in is
 * remembered so the host isn't asked again until the block is lifted, and a NAS that asks for
 * encryption is connected only through the encrypted call and only counts as connected when
 * Windows lists the connection.
 */
using NasSync.Core;
using NasSync.Core.Nas;

namespace NasSync.Tests;

/// <summary>ShareKeeper's EnsureAll against a stand-in INetApi.</summary>
public class ShareKeeperTests
{
    /// <summary>Windows' connections, as a test sets them: what answers, and what each connecting call returns.</summary>
    private sealed class FakeNet : INetApi
    {
        public int ConnectResult, EncryptedResult;
        public readonly List<string> Calls = new();
        public readonly List<(string Drive, string Share)> Open = new();
        public readonly HashSet<string> Answering = new(StringComparer.OrdinalIgnoreCase);

        public string? DriveTarget(string drive) =>
            Open.FirstOrDefault(c => string.Equals(c.Drive, drive, StringComparison.OrdinalIgnoreCase)).Share;

        public int Connect(string unc, string drive, string? user) => Made("connect", unc, drive, user, ConnectResult);

        public int ConnectEncrypted(string unc, string drive, string? user) => Made("encrypted", unc, drive, user, EncryptedResult);

        public bool Reachable(string host) => true;

        public bool FolderAnswers(string path) => Answering.Contains(path.TrimEnd('\\'));

        public IReadOnlyList<(string Drive, string Share)> Connections() => Open.ToList();

        private int Made(string how, string unc, string? drive, string? user, int rc)
        {
            Calls.Add($"{how} {unc} {drive} {user}");
            if (rc == 0)
            {
                Open.Add((drive ?? "", unc));
                Answering.Add(unc);
                if (drive is not null)
                    Answering.Add(drive);
            }
            return rc;
        }
    }

    private static NasSettings Nas(params string[] encrypted) => new()
    {
        Host = "nas",
        User = "bob",
        Shares = [new ShareSetting { Name = "Photos", Drive = "P:" }],
        EncryptConnection = [.. encrypted],
    };

    private static string StateFolder() => Path.Combine(Path.GetTempPath(), "nassync-shares-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void MountPassConnectsAShareAtItsLetter()
    {
        var net = new FakeNet();
        var keeper = new ShareKeeper(net, StateFolder());

        var status = Assert.Single(keeper.EnsureAll(Nas()));

        Assert.Equal(ShareState.Connected, status.State);
        Assert.Equal("P:", status.Drive);
        Assert.Equal([@"connect \\nas\Photos P: bob"], net.Calls);
        Assert.Equal(1, keeper.ConnectionsMade);
        // Once connected, the next pass finds the letter answering and connects nothing.
        Assert.Equal(ShareState.Connected, Assert.Single(keeper.EnsureAll(Nas())).State);
        Assert.Single(net.Calls);
    }

    [Fact]
    public void RefusedSignInIsNotTriedAgainUntilCleared()
    {
        var net = new FakeNet { ConnectResult = ShareKeeper.ErrorLogonFailure };
        var keeper = new ShareKeeper(net, StateFolder());

        var first = Assert.Single(keeper.EnsureAll(Nas()));
        var second = Assert.Single(keeper.EnsureAll(Nas()));

        Assert.Equal(ShareState.Failed, first.State);
        Assert.Equal(ShareKeeper.Explain(ShareKeeper.ErrorLogonFailure), first.Detail);
        Assert.Equal(ShareState.Failed, second.State);
        Assert.Single(net.Calls);
        Assert.NotNull(keeper.SignInNeeded("nas"));

        keeper.ClearSignInNeeded("nas");
        net.ConnectResult = 0;
        Assert.Equal(ShareState.Connected, Assert.Single(keeper.EnsureAll(Nas())).State);
        Assert.Equal(2, net.Calls.Count);
    }

    [Fact]
    public void NasAskingForEncryptionConnectsEncryptedOnly()
    {
        // The share's folder answers, but Windows doesn't list a connection to it, so for a NAS
        // that asks for encryption it isn't connected yet.
        var net = new FakeNet { EncryptedResult = ShareKeeper.ErrorWindowsCantEncrypt };
        net.Answering.Add(@"\\nas\Photos");
        var nas = Nas("nas");
        nas.Shares[0].Drive = "";
        var keeper = new ShareKeeper(net, StateFolder());

        var refused = Assert.Single(keeper.EnsureAll(nas));

        Assert.Equal(ShareState.Failed, refused.State);
        Assert.Equal(ShareKeeper.Explain(ShareKeeper.ErrorWindowsCantEncrypt), refused.Detail);
        Assert.Equal([@"encrypted \\nas\Photos  bob"], net.Calls);

        net.EncryptedResult = 0;
        Assert.Equal(ShareState.Connected, Assert.Single(keeper.EnsureAll(nas)).State);
        Assert.All(net.Calls, c => Assert.StartsWith("encrypted", c));
    }
}
