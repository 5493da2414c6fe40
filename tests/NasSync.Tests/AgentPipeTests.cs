/*
 * Tests of the agent's requests over its real pipe, as the app and `NasSync.Agent --stop` send
 * them: an agent service started on its own settings and status files answers through an
 * AgentPipeServer on a pipe name of the test's own. ping answers with the version, reload makes the
 * agent read its settings again, sync-now answers for a pair it doesn't know and while File Sync
 * is off, signed-in lifts a host's refused sign-in, an unknown command is refused, and stop is
 * answered and ends the server, after which the stopped agent's status file reads back through
 * AgentStatus.Load. The agent runs behind the licence gate (a new install's trial), with the
 * refusing licence server of stubs/.
 */
using NasSync.Core;
using NasSync.Core.Agent;
using NasSync.Core.Licensing;
using NasSync.Core.Nas;
using NasSync.Core.Status;
using NasSync.Stubs;

namespace NasSync.Tests;

/// <summary>AgentService's requests over AgentPipeServer and AgentPipeClient.</summary>
public sealed class AgentPipeTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "nassync-agent-" + Guid.NewGuid().ToString("N"));
    private readonly string _pipe = "NasSync.Tests." + Guid.NewGuid().ToString("N");
    private readonly CancellationTokenSource _end = new();
    private AgentService? _service;
    private Task? _server;

    private string SettingsFile => Path.Combine(_folder, "settings.json");
    private string StatusFile => Path.Combine(_folder, "status.json");

    /// <summary>
    /// Starts an agent on these settings and its pipe server, once the agent has read them (its
    /// dark appearance tells).
    /// </summary>
    private AgentService Start(AppSettings settings)
    {
        Directory.CreateDirectory(_folder);
        settings.Appearance = Appearances.Dark;
        File.WriteAllText(SettingsFile, SettingsStore.ToJson(settings));
        _service = new AgentService(new AgentOptions
        {
            SettingsFile = SettingsFile,
            StatusFile = StatusFile,
            WatchNetwork = false,
            Tick = TimeSpan.FromMilliseconds(100),
            License = new Licenses(new LicenseOptions { Folder = _folder, Enabled = true, Server = new RefusingLicenseServer() }),
        });
        _service.Start();
        Until(() => _service.Settings.Appearance == Appearances.Dark);
        _server = new AgentPipeServer(_pipe, _service.Handle).RunAsync(_end.Token);
        return _service;
    }

    private Task<AgentReply?> Send(string command, string? argument = null, double seconds = 10) =>
        AgentPipeClient.SendAsync(_pipe, new AgentRequest(command, argument), TimeSpan.FromSeconds(seconds));

    /// <summary>Waits up to five seconds for something to come true.</summary>
    private static bool Until(Func<bool> done)
    {
        for (var wait = System.Diagnostics.Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(5); Thread.Sleep(50))
            if (done()) return true;
        return done();
    }

    public void Dispose()
    {
        _end.Cancel();
        _service?.Dispose();
    }

    [Fact]
    public async Task PingAnswersWithTheVersion()
    {
        Start(new AppSettings());

        var reply = await Send("ping");

        Assert.NotNull(reply);
        Assert.True(reply.Ok);
        Assert.Equal(AppInfo.Version, reply.Version);
        Assert.Equal(Environment.ProcessId, reply.ProcessId);
    }

    [Fact]
    public async Task ReloadReadsTheSettingsAgain()
    {
        var service = Start(new AppSettings());
        // The settings change without their time stamp changing, so only a reload reads them.
        DateTime stamp = File.GetLastWriteTimeUtc(SettingsFile);
        var changed = new AppSettings { Appearance = Appearances.Dark };
        changed.FileSync.Pairs.Add(new Pair { Name = "Photos" });
        File.WriteAllText(SettingsFile, SettingsStore.ToJson(changed));
        File.SetLastWriteTimeUtc(SettingsFile, stamp);
        Thread.Sleep(400);
        Assert.Empty(service.Settings.FileSync.Pairs);

        var reply = await Send("reload");

        Assert.True(reply?.Ok);
        Assert.True(Until(() => service.Settings.FileSync.Pairs.Count == 1));
    }

    [Theory]
    [InlineData(true, "started")]
    [InlineData(false, "off")]
    public async Task SyncNowAnswersForAnUnknownPairAndWhileFileSyncIsOff(bool fileSync, string answer)
    {
        var settings = new AppSettings();
        settings.FileSync.Enabled = fileSync;
        Start(settings);

        var reply = await Send("sync-now", "no-such-pair");

        Assert.True(reply?.Ok);
        Assert.Equal(answer, reply.Answer);
    }

    [Fact]
    public async Task SignedInLiftsARefusedSignIn()
    {
        var service = Start(new AppSettings());
        service.Keeper.SetSignInNeeded("nas", ShareKeeper.Explain(ShareKeeper.ErrorLogonFailure));

        var reply = await Send("signed-in", "nas");

        Assert.True(reply?.Ok);
        Assert.Null(service.Keeper.SignInNeeded("nas"));
    }

    [Fact]
    public async Task UnknownCommandIsRefused()
    {
        Start(new AppSettings());

        var reply = await Send("dance");

        Assert.False(reply?.Ok);
        Assert.Equal("Unknown command \"dance\".", reply!.Message);
    }

    [Fact]
    public async Task StopIsAnsweredAndEndsTheServerThenTheStatusReadsBack()
    {
        var service = Start(new AppSettings());

        var reply = await Send("stop");
        await _server!.WaitAsync(TimeSpan.FromSeconds(5));
        service.Stop();

        Assert.True(reply?.Ok);
        Assert.Null(await Send("ping", seconds: 0.5));
        var status = AgentStatus.Load(StatusFile);
        Assert.NotNull(status);
        Assert.True(status.Stopped);
        Assert.Equal(AppInfo.Version, status.Version);
        Assert.Equal(Environment.ProcessId, status.ProcessId);
    }
}
