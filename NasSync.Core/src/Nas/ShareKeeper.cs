/*
 * Mounts the NAS shares listed in the settings through the INetApi back end and reports a
 * ShareStatus for each one. EnsureAll walks the shares in order and calls Ensure, or LookAt for
 * hosts it only looks at. Per host, it remembers a host that doesn't answer and a credential
 * conflict, so the host's later shares are reported without another attempt. A refused sign-in is
 * written to a per-host file under StateFolder, and Ensure, EnsureFor and Browse read that file
 * first and try nothing more until ClearSignInNeeded deletes it. Browse and EndBrowse are used as
 * a pair: Browse connects one share without a letter, and EndBrowse drops it unless the settings
 * have that share enabled.
 */
using System.ComponentModel;

namespace NasSync.Core.Nas;

// Keeps the NAS shares mounted, and says what's mounted right now.
//
//   Net        the part that touches Windows (WindowsNet here,
//              a fake one in the tests)
//   StateFolder   where a share that stopped working is remembered
//   StopRequested   stops the loops between shares
public sealed class ShareKeeper
{
    /// <summary>
    /// LookAt and Ensure both give this as the Detail of a NotConnected status when the share's
    /// host comes back empty.
    /// </summary>
    public const string NoAddress = "the NAS's name or address isn't set";

    // Windows's error codes
    public const int ErrorAccessDenied = 5;
    public const int ErrorBadNetName = 67;
    public const int ErrorAlreadyAssigned = 85;
    public const int ErrorInvalidPassword = 86;
    public const int ErrorSessionCredentialConflict = 1219;
    public const int ErrorLogonFailure = 1326;
    public const int ErrorNoNetwork = 1222;
    public const int ErrorBadNetPath = 53;
    public const int ErrorCancelled = 1223;
    public const int ErrorNotConnected = 2250;
    public const int ErrorOpenFiles = 2401;
    public const int ErrorDeviceInUse = 2404;
    /// <summary>
    /// The hex value is above int.MaxValue, so unchecked is needed to store it as a negative int
    /// that can be matched against Windows's code in Explain.
    /// </summary>
    public const int ErrorWindowsCantEncrypt = unchecked((int)0x20000001);

    /// <summary>
    /// When stateFolder is null, BlockFile returns null, so refused sign-ins are never remembered
    /// and SignInNeeded always returns null.
    /// </summary>
    public ShareKeeper(INetApi net, string stateFolder = null)
    {
        StateFolder = stateFolder;
        Net = net;
    }

    // The real one. It remembers what needs a sign-in in its own
    // folder, so a sign-in that comes back refused stops the
    // sign-ins running again.
    public static ShareKeeper ForThisPc()
        => new(new WindowsNet(),
               System.IO.Path.Combine(AppPaths.DataFolder, "Shares"));

    // The back end. Tests make one that stands in for Windows.
    public INetApi Net { get; }

    public string StateFolder { get; }

    // How many connections this keeper has made.
    private int _made;
    /// <summary>
    /// Only grows. It counts return code 0 from each connecting method, and also
    /// ErrorAlreadyAssigned in Ensure, with Interlocked so that concurrent calls don't lose counts.
    /// </summary>
    public int ConnectionsMade => _made;

    // Every loop here checks it between the shares.
    public volatile bool StopRequested;

    // What each share is, without changing anything.
    public List<ShareStatus> Look(NasSettings nas)
    {
        var shares = new List<ShareStatus>();
        // The connection list is read once per pass, and only when ReadsConnections needs it; when
        // it is null, the helpers that need it call Net.Connections themselves.
        var mine = ReadsConnections(nas) ? Net.Connections() : null;
        foreach (var share in nas.Shares)
        {
            // The flag is checked before each share, so a stopped pass returns statuses only for
            // the shares it already handled.
            if (StopRequested) break;
            shares.Add(LookAt(nas, share, mine));
        }
        return shares;
    }

    // What one share is, like Look.
    private ShareStatus LookAt(NasSettings nas, ShareSetting share,
                               IReadOnlyList<(string Drive, string Share)> uses)
    {
        var host = nas.HostOf(share);
        var unc = SharePaths.Unc(host, share.Name);
        var drive = SharePaths.Drive(share.Drive);

        if (!share.Enabled)
            return OffStatus(share, host, unc, drive, uses);
        if (host.Length == 0)
            return new ShareStatus(share.Name, unc, drive ?? "",
                                   ShareState.NotConnected, NoAddress);

        var letterUnc = drive == null ? null : Net.DriveTarget(drive);

        // If the letter already points at this share, the drive root is probed; otherwise the UNC
        // path is probed through Answers. The comparison ignores case and the target's trailing
        // backslash, so a target of "\\NAS\Photos\" matches "\\nas\photos".
        var answers =
            drive != null && letterUnc != null &&
            string.Equals(letterUnc.TrimEnd('\\'), unc, StringComparison.OrdinalIgnoreCase)
                ? Net.FolderAnswers(drive + @"\")
                : Answers(nas, host, unc, uses);

        // LookAt never calls Reachable or Connect, so it only reports Connected, NotConnected or
        // Off, and never Unreachable or Failed.
        return new ShareStatus(share.Name, unc, drive ?? "",
                               answers ? ShareState.Connected : ShareState.NotConnected,
                               answers ? "" : "Not connected");
    }

    // The whole pass. leave says which hosts are only looked at, not
    // mounted. A host that doesn't answer isn't asked again for its
    // other shares.
    public List<ShareStatus> EnsureAll(NasSettings nas, Func<string, bool> leave = null)
    {
        var shares      = new List<ShareStatus>();
        var unanswered  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var asked       = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // host → why
        var mine        = ReadsConnections(nas) ? Net.Connections() : null;
        foreach (var share in nas.Shares)
        {
            if (StopRequested) break;

            var host = nas.HostOf(share);
            // Only enabled shares take this shortcut; disabled ones still reach OffStatus through
            // LookAt or Ensure.
            if (unanswered.Contains(host) && share.Enabled)
            {
                shares.Add(new ShareStatus(share.Name,
                    SharePaths.Unc(host, share.Name),
                    SharePaths.Drive(share.Drive) ?? "",
                    ShareState.Unreachable, host + " doesn't answer"));
                continue;
            }
            // A host that gave a credential conflict isn't connected again, because the same
            // conflict would come back. Its other shares are only looked at, and any that aren't
            // connected are marked Failed with the same conflict text.
            if (share.Enabled && asked.TryGetValue(host, out var refused))
            {
                var st = LookAt(nas, share, mine);
                shares.Add(st.State != ShareState.Connected ? st with
                {
                    State = ShareState.Failed, Detail = refused
                } : st);
                continue;
            }

            // A left host goes through LookAt, which never returns Unreachable or a failure, so
            // such a host is never added to unanswered or asked.
            var skip = leave is not null && leave(host);
            var status = skip ? LookAt(nas, share, mine) : Ensure(nas, share, mine);
            shares.Add(status);
            if (status.State == ShareState.Unreachable)         unanswered.Add(host);
            else if (IsConflict(status))                        asked[host] = status.Detail;
        }
        return shares;
    }

    // Windows already holds a connection to this host as another account (1219)
    public static bool IsConflict(ShareStatus st)
        => st.State == ShareState.Failed && st.Detail == Explain(ErrorSessionCredentialConflict);

    // Whether the share answers; one that asks for encryption has to be
    // among the connections too
    private bool Answers(NasSettings nas, string host, string unc,
                         IReadOnlyList<(string Drive, string Share)> uses)
    {
        // For a host that asks for encryption, a folder probe alone isn't enough: the share must
        // also be in Windows's connection list.
        if (!nas.AsksEncryption(host))
            return Net.FolderAnswers(unc);

        // When uses is null, a fresh connection list is read here.
        var here = (uses ?? Net.Connections()).Any(c => SameShare(c.Share, unc));
        return here && Net.FolderAnswers(unc);
    }

    // Whether a path may be read now: a path on a share that asks for
    // encryption only once that share is connected.
    public static bool MayLook(NasSettings nas, string path, INetApi net)
    {
        // If the path resolves to a share root on a host that asks for encryption, the answer is
        // whether that share is connected; any other path, including one not on a share, may be
        // read.
        var unc = Encryption.ShareRoot(path, net);
        if (unc is { } u && SharePaths.Split(u) is var (host, _)
                         && nas.AsksEncryption(host))
            return net.Connections().Any(c => SameShare(c.Share, u));
        return true;
    }

    // When the connection list is needed at all: a NAS asking for
    // encryption, or a disabled share.
    private static bool ReadsConnections(NasSettings nas)
        => nas.EncryptConnection.Count > 0
        || nas.RequireEncryption.Count > 0
        || nas.Shares.Any(x => !x.Enabled);

    // A disabled share isn't taken down: it shows as connected where a
    // connection to it exists, and as off otherwise.
    private ShareStatus OffStatus(ShareSetting share, string host, string unc,
                                  string drive,
                                  IReadOnlyList<(string Drive, string Share)> uses)
    {
        // With an empty host there is no list to search, so the share is reported as Off.
        var conns = host.Length > 0
            ? (uses ?? Net.Connections())
                .Where(c => SameShare(c.Share, unc)).ToList()
            : null;
        if (conns is null || conns.Count == 0)
            return new ShareStatus(share.Name, unc, drive ?? "", ShareState.Off);
        var letters = conns.Select(c => SharePaths.Drive(c.Drive))
                           .OfType<string>().ToList();
        // The configured letter wins if a connection uses it; otherwise the first connection's
        // letter is used, or "" when the share is connected only by UNC. For example, a configured
        // letter of P: with connections on Q: and P: gives P:.
        var letter = drive is not null &&
                     letters.Contains(drive, StringComparer.OrdinalIgnoreCase)
            ? drive
            : letters.FirstOrDefault() ?? "";
        return new ShareStatus(share.Name, unc, letter, ShareState.Connected);
    }

    // Make sure this share's drive letter is mounted
    public ShareStatus Ensure(NasSettings nas, ShareSetting share,
                              IReadOnlyList<(string Drive, string Share)> uses = null)
    {
        var host   = nas.HostOf(share);
        var unc    = SharePaths.Unc(host, share.Name);
        var drive  = SharePaths.Drive(share.Drive);

        if (!share.Enabled)
            return OffStatus(share, host, unc, drive, uses);

        if (host.Length == 0)
            return Fail(ShareState.NotConnected, NoAddress);

        // Already mounted?
        string current = null;
        // There are three checks for the letter: it may be mapped to a different share, it may be
        // a local drive, or it may already be mapped here and answering. A letter mapped here that
        // doesn't answer falls through to a reconnect.
        if (drive != null)
        {
            current = Net.DriveTarget(drive);
            if (current != null && !SameShare(current, unc))
                return Fail(ShareState.LetterTaken,
                    $"{drive} is already used for {current}");
            if (current == null && DriveInUseLocally(drive))
                return Fail(ShareState.LetterTaken,
                    $"{drive} is a drive on this PC");
            if (current != null && Net.FolderAnswers(drive + @"\"))
                return Fail(ShareState.Connected);
        }
        else if (Answers(nas, host, unc, uses))
            return Fail(ShareState.Connected);

        // Signed in once, refused there: don't do it again every cycle.
        var prior = SignInNeeded(host);
        // The block is checked only after the already-connected checks, so a share that works
        // still reports Connected while its host is blocked.
        if (prior is not null)
            return Fail(ShareState.Failed, prior);

        // The NAS doesn't answer at all.
        if (!Net.Reachable(host))
            return Fail(ShareState.Unreachable, host + " doesn't answer");

        // The account from the settings, unless Windows already saved
        // that one for this host.
        var named = Named(host, nas.UserOf(share));
        int rc;
        // The letter is passed only when it isn't mapped yet; when it is already mapped to this
        // share, only the UNC connection is made.
        if (nas.AsksEncryption(host))
            rc = Net.ConnectEncrypted(unc, current == null ? drive : null, named);
        else
            rc = Net.Connect(unc, current == null ? drive : null, named);

        // Remember a refused sign-in, and stop asking.
        if (IsRefusedSignIn(rc))
        {
            // The reason is saved before returning, so the next cycle stops at the SignInNeeded
            // check instead of signing in again.
            SetSignInNeeded(host, Explain(rc));
            return Fail(ShareState.Failed, Explain(rc));
        }
        switch (rc)
        {
            case 0:                                              // done
            // An already-assigned code counts as success and is counted like a new connection.
            case ErrorAlreadyAssigned:
                System.Threading.Interlocked.Increment(ref _made);
                // A letter that was already mounted has to answer too
                if (current != null && !Net.FolderAnswers(drive + @"\"))
                    return Fail(ShareState.Failed, drive + " doesn't answer");
                return Fail(ShareState.Connected);
        }
        return Fail(ShareState.Failed, Explain(rc));

        // The local function captures share, unc and drive, so every return, Connected included,
        // carries the same name, path and letter.
        ShareStatus Fail(ShareState state, string detail = "") =>
            new(share.Name, unc, drive ?? "", state, detail);
    }

    // The account from the settings, or null to use the one Windows
    // saved for this host
    private string Named(string host, string account)
    {
        // A blank account gives null. If Windows's saved user for the host is the same account,
        // the result is also null, so the saved credentials are used. Otherwise the account is
        // trimmed, so " bob " with nothing saved gives "bob".
        if (!string.IsNullOrWhiteSpace(account))
        {
            var saved = Net.SavedUser(host);
            if (saved == null || !Credentials.SameAccount(host, saved, account))
                return account.Trim();
        }
        return null;
    }

    // For a path about to be read: if it's on a NAS share, be sure
    // that share is connected first.
    public void EnsureFor(NasSettings nas, string path)
    {
        // A path that doesn't split into host and share is left alone. This method reports
        // nothing, never maps a letter, and takes the account from nas.UserFor(host) rather than
        // from a share's setting.
        if (SharePaths.Split(path) is not var (host, share)) return;
        var unc = SharePaths.Unc(host, share);
        if (Answers(nas, host, unc, null)) return;
        if (SignInNeeded(host) != null) return;          // asked once, not during every file
        if (!Net.Reachable(host)) return;
        var named = Named(host, nas.UserFor(host));
        int rc;
        if (nas.AsksEncryption(host)) rc = Net.ConnectEncrypted(unc, null, named);
        else                          rc = Net.Connect(unc, null, named);
        if (IsRefusedSignIn(rc)) { SetSignInNeeded(host, Explain(rc)); return; }
        if (rc == 0) System.Threading.Interlocked.Increment(ref _made);
    }

    // What Browse did: whether the share opened, whether Browse made the
    // connection, Windows's code, and why it was blocked.
    public readonly record struct Browsed(bool Opened, bool Made, int Code, string Blocked);

    // Connects just this share, for choosing folders in it.
    public Browsed Browse(NasSettings nas, string host, string share, string user)
    {
        var unc = SharePaths.Unc(host, share);

        // The list is read before connecting, so opened describes the connections that existed
        // before this call.
        var mine = Net.Connections();
        if (Answers(nas, host, unc, mine))
            return new(Opened: true, Made: false, 0, null);

        var prior = SignInNeeded(host);
        if (prior != null)
            return new(false, false, 0, Blocked: prior);
        if (!Net.Reachable(host))
            return new(false, false, ErrorBadNetPath, Blocked: null);

        // A letterless connection to this share that already existed means a code of 0 isn't
        // counted as Made.
        var opened = mine.Any(
            c => c.Drive.Length == 0 && SameShare(c.Share, unc));
        var named = Named(host, user);
        int rc = nas.AsksEncryption(host)
            ? Net.ConnectEncrypted(unc, null, named)
            : Net.Connect(unc, null, named);

        if (IsRefusedSignIn(rc))
        {
            SetSignInNeeded(host, Explain(rc));
            // On the refusing call, only the code is returned; later calls come back at the prior
            // check with the saved text in Blocked.
            return new(false, false, rc, Blocked: null);
        }
        switch (rc)
        {
            case 0:
            case ErrorAlreadyAssigned:
                if (rc == 0)
                {
                    System.Threading.Interlocked.Increment(ref _made);
                    Log.Write("mount", unc + ": connected to choose folders in it");
                }
                return new(true, rc == 0 && !opened, 0, null);
        }
        return new(false, false, rc, null);
    }

    // Lets go of what Browse connected, unless the share is an enabled
    // one. Returns why it couldn't, or null.
    public string EndBrowse(NasSettings nas, string host, string share)
    {
        var mine = nas.Find(host, share);
        // A share enabled in the settings is left connected, because the regular passes keep it.
        if (mine is { Enabled: true }) return null;

        var unc = SharePaths.Unc(host, share);
        var rc = Net.Disconnect(unc);
        // Not being connected counts as success. Other failures besides open files are only
        // logged, and null is returned, so the caller gets no reason.
        if (rc == 0 || rc == ErrorNotConnected)
        {
            Log.Write("mount", unc + ": disconnected, connected only to choose folders in it");
            return null;
        }
        if (rc == ErrorOpenFiles || rc == ErrorDeviceInUse)
            return "files on it are open in another app";

        Log.Write("mount", unc + ": not disconnected, " + Explain(rc));
        return null;
    }

    // Unmount this share: its drive letter when it points here, and the
    // UNC connection. Returns why it couldn't, or null. remount skips the
    // check for other letters still on the share.
    public string Disconnect(NasSettings nas, string unc, bool remount = false)
    {
        // The configured letter is disconnected only when it currently points at this UNC path,
        // and the UNC connection is always disconnected. rc is the first code that is neither 0
        // nor not-connected. For example, 2250 from the letter and 0 from the UNC give 0.
        var mine = nas.Shares.FirstOrDefault(x =>
            SameShare(SharePaths.Unc(nas.HostOf(x), x.Name), unc));
        var rcs = new List<int>();
        if (mine is not null && SharePaths.Drive(mine.Drive) is { } drive
                             && Net.DriveTarget(drive) is { } target
                             && SameShare(target, unc))
            rcs.Add(Net.Disconnect(drive));
        rcs.Add(Net.Disconnect(unc));
        var rc = rcs.FirstOrDefault(r => r != 0 && r != ErrorNotConnected);

        switch (rc)
        {
            case 0:
                // Another letter on this share, connected outside the app
                if (!remount)
                {
                    // This runs after the disconnects, so any letter still listed on the share is
                    // a mapping this call didn't remove, and it is returned as the reason.
                    var stray = Net.Connections()
                        .Where(c => c.Drive.Length > 0 && SameShare(c.Share, unc))
                        .Select(c => c.Drive).FirstOrDefault();
                    if (stray is not null)
                    {
                        var why = stray + " is connected outside NAS Sync";
                        Log.Write("mount", unc + ": not unmounted, " + why);
                        return why;
                    }
                }
                Log.Write("mount", unc + ": unmounted"); return null;
            default:
                var msg = rc is ErrorOpenFiles or ErrorDeviceInUse
                    ? "files on it are open in another app" : Explain(rc);
                Log.Write("mount", unc + ": not unmounted, " + msg);
                return msg;
        }
    }

    // The codes Windows gives when the sign-in is what's wrong
    public static bool IsRefusedSignIn(int rc)
        => rc == ErrorInvalidPassword || rc == ErrorLogonFailure;

    /// <summary>
    /// There is one file per host. The host is trimmed, and any character other than a letter,
    /// digit, '-' or '.' becomes '_', so "my nas" gives "sign-in-needed.my_nas".
    /// </summary>
    private string BlockFile(string host)
        => StateFolder == null ? null
            : System.IO.Path.Combine(StateFolder,
                "sign-in-needed." + new string(host.Trim().Select(c
                    => char.IsLetterOrDigit(c) || c == '-' || c == '.' ? c : '_').ToArray()));

    // Has this NAS already said no to the sign-in we have for it?
    public string SignInNeeded(string host)
    {
        var f = BlockFile(host);
        // If the file exists but can't be read, a generic reason is returned, so the host stays
        // blocked rather than being tried again.
        try { return f != null && File.Exists(f) ? File.ReadAllText(f).Trim() : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return "the NAS didn't accept the sign-in"; }
    }

    public void SetSignInNeeded(string host, string why)
    {
        var f = BlockFile(host);
        if (f == null) return;
        // The folder is created first so the write can't fail on a missing folder; writing again
        // replaces the earlier reason.
        Directory.CreateDirectory(StateFolder);
        File.WriteAllText(f, why);
        Log.Write("mount", host + ": " + why + " Nothing more is tried until the sign-in is changed.");
    }

    public void ClearSignInNeeded(string host)
    {
        var f = BlockFile(host);
        // This is the only code path here that lifts a block; it does nothing when there is no
        // state folder or no file.
        if (f != null && File.Exists(f)) File.Delete(f);
    }

    /// <summary>
    /// Trailing backslashes on both sides are ignored, and the comparison ignores case.
    /// </summary>
    private static bool SameShare(string a, string b) =>
        string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'),
                      StringComparison.OrdinalIgnoreCase);

    // A drive on this PC already has this letter
    private static bool DriveInUseLocally(string drive)
    {
        try
        {
            // DriveInfo names end in a backslash, such as "C:\", so it is trimmed to match the
            // letter form used here, which has none.
            return System.IO.DriveInfo.GetDrives().Any(
                d => string.Equals(d.Name.TrimEnd('\\'), drive,
                                   StringComparison.OrdinalIgnoreCase));
        }
        catch (IOException) { return false; }   // unreadable drive info
    }

    // Windows's own text for anything else
    public static string Explain(int rc) => rc switch
    {
        ErrorWindowsCantEncrypt =>
            "this version of Windows can't require encryption for a share "
          + "(Windows 11 24H2 and later can). Turn off Encrypt Connection "
          + "for this NAS, or update Windows",
        // 1326 is what a wrong password comes back as too
        ErrorInvalidPassword or ErrorLogonFailure =>
            "the NAS didn't accept the sign-in. Sign in again on NAS Sync's NAS Mount page.",
        ErrorAccessDenied => "the NAS didn't allow this account to use the share",
        ErrorBadNetName => "the NAS has no share by that name",
        ErrorBadNetPath => "the NAS couldn't be found on the network",
        ErrorSessionCredentialConflict =>
            "Windows is already connected to this NAS with a different account. "
          + "Disconnect the other connection, or use the same account.",
        ErrorNoNetwork => "this PC isn't on a network",
        ErrorCancelled => "the sign-in was cancelled",
        // "win32 error {code}" leaves the user to look the code up
        _ => new Win32Exception(rc).Message,
    };
}
