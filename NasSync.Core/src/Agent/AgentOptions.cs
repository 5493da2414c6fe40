/*
 * Gathers into one init-only object what the agent's loop needs: the files it reads and writes,
 * the pair runners, storage, licence and alert hooks, switches for optional work, and the
 * intervals it waits on. Every property is set once through an object initializer and cannot
 * change afterwards. Defaults cover the paths, the intervals, network watching and the power and
 * metered checks; the rest stay null or false unless the caller sets them.
 */
using NasSync.Core.Alerts;
using NasSync.Core.Licensing;
using NasSync.Core.Nas;
using NasSync.Core.Storage;
using NasSync.Core.Sync;

namespace NasSync.Core.Agent;

/// Everything the agent's work needs, handed in one piece so the loop runs the same in the app, as
/// the service, and in the tests. The intervals are plain <see cref="TimeSpan"/>s rather than
/// timers.
public sealed class AgentOptions
{
    /// <summary>
    /// Both file paths default to the application's standard locations, so a caller can point them
    /// elsewhere by setting them.
    /// </summary>
    public string SettingsFile { get; init; } = AppPaths.SettingsFile;
    public string StatusFile { get; init; } = AppPaths.StatusFile;
    /// <summary>
    /// The null! default leaves this null despite its non-nullable type, so a caller that omits it
    /// hands the agent no runner.
    /// </summary>
    public PairRunner Runner { get; init; } = null!;

    /// The notes pair. Kept apart from Runner so its syncs do not queue behind the main file
    /// syncs, which are allowed to be slow; notes have to stay fast.
    public PairRunner? NotesRunner { get; init; }
    public ShareKeeper? Shares { get; init; }

    /// Off when the user has switched the app's own start-with-Windows off; on when it is on or
    /// the user has never chosen.
    public bool ManageStartAtSignIn { get; init; }

    /// Whether to compare the Desktop and Documents with their backup and put right what has been
    /// changed or removed there.
    public bool WatchFolders { get; init; }

    /// How much space a pair's side is using, read in the background rather than on demand.
    public bool MeasureUsage { get; init; }
    public bool UpdateProtection { get; init; }
    public StorageStore? Storage { get; init; }
    public Licenses? License { get; init; }
    public string? DrivesStateFile { get; init; }
    public string? DesktopFolder { get; init; }

    /// Where what the agent noticed goes, and where a person's saved logins are. Off when nothing
    /// is passed.
    public string? AlertsFolder { get; init; }
    public string? AlertsLog { get; init; }
    public IAlertPasswords? AlertPasswords { get; init; }

    /// How a report is sent.
    public Func<AlertSettings, string, string, string, string>? AlertMail { get; init; }
    public Func<DateTime>? AlertClock { get; init; }
    public SpaceHistory? Space { get; init; }

    /// <summary>
    /// The interval defaults range from two seconds for LiveEvery up to fifteen minutes for
    /// ProtectionEvery.
    /// </summary>
    public System.TimeSpan LookLimit { get; init; } = System.TimeSpan.FromMinutes(3);
    public System.TimeSpan UpdateWaits { get; init; } = System.TimeSpan.FromMinutes(1);
    public System.TimeSpan Tick { get; init; } = System.TimeSpan.FromSeconds(15);
    public System.TimeSpan StatusEvery { get; init; } = System.TimeSpan.FromSeconds(5);
    public System.TimeSpan LiveEvery { get; init; } = System.TimeSpan.FromSeconds(2);
    public System.TimeSpan AfterMountChange { get; init; } = System.TimeSpan.FromSeconds(30);
    public System.TimeSpan SettleAfterWake { get; init; } = System.TimeSpan.FromSeconds(10);

    /// A changed folder is pushed soon after the changes stop, rather than after the next sweep;
    /// this is the wait, and the most a steady stream of changes may be held off by.
    public System.TimeSpan InstantSettle { get; init; } = System.TimeSpan.FromSeconds(5);
    public System.TimeSpan InstantQuiet { get; init; } = System.TimeSpan.FromSeconds(12);
    /// <summary>
    /// Network watching is the only switch that starts on; the other bool switches default to
    /// false.
    /// </summary>
    public bool WatchNetwork { get; init; } = true;
    public System.TimeSpan ConflictsEvery { get; init; } = System.TimeSpan.FromMinutes(5);
    public System.TimeSpan ProtectionEvery { get; init; } = System.TimeSpan.FromMinutes(15);
    /// <summary>
    /// The power and metered checks are delegates that default to Schedule's methods, so another
    /// source can be supplied in their place.
    /// </summary>
    public System.Func<bool> OnBattery { get; init; } = Schedule.OnBattery;
    public System.Func<bool> OnMetered { get; init; } = Schedule.OnMetered;
}
