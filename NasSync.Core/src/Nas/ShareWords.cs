/*
 * Puts a NAS share's state into words: what the agent last reported for it (StatusOf), one word
 * and tone for it (Describe), the shares switched off but still mounted (OffButConnected), and the
 * enabled shares that aren't mounted, each with why (NeedMountingParts, NeedMounting).
 */
using NasSync.Core.Status;

namespace NasSync.Core.Nas;

/// <summary>
/// How a share's state reads, in the tray, the overview and on NAS Mount.
/// </summary>
public static class ShareWords
{
    /// <summary>What the agent last reported for a share, found by its UNC; null when it said nothing of it or the share has no host.</summary>
    public static ShareStatus? StatusOf(NasSettings nas, ShareSetting share, IEnumerable<ShareStatus> looks)
    {
        string host = nas.HostOf(share);
        if (host.Length == 0)
        {
            return null;
        }
        string unc = SharePaths.Unc(host, share.Name);
        return looks.FirstOrDefault(x => string.Equals(x.Unc, unc, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A share's state in a word or two, with its tone: not checked while the agent isn't
    /// running, waiting while Windows waits for a sign-in, then what the agent last reported.
    /// </summary>
    public static (string Word, Tone Tone) Describe(NasSettings nas, ShareSetting share, ShareStatus? probed, string? waiting, bool alive)
    {
        if (probed is { State: ShareState.Connected })
        {
            return ("Mounted", Tone.Good);
        }
        if (!share.Enabled)
        {
            return ("Off", Tone.Off);
        }
        if (nas.HostOf(share).Length == 0)
        {
            return ("No NAS address", Tone.Warn);
        }
        if (!alive)
        {
            return ("Not checked", Tone.Off);
        }
        if (waiting != null)
        {
            return ("Waiting for sign-in", Tone.Warn);
        }
        return probed?.State switch
        {
            ShareState.Unreachable => ("NAS doesn't answer", Tone.Bad),
            ShareState.LetterTaken => ("Drive letter taken", Tone.Warn),
            ShareState.Failed => ("Couldn't mount", Tone.Bad),
            ShareState.NotConnected => ("Not mounted", Tone.Warn),
            ShareState.Off => ("Off", Tone.Off),
            _ => ("Not checked yet", Tone.Off),
        };
    }

    /// <summary>How many shares are switched off in the settings but still mounted.</summary>
    public static int OffButConnected(NasSettings nas, IReadOnlyList<ShareStatus> shares) =>
        nas.Shares.Count(x => !x.Enabled && StatusOf(nas, x, shares) is { State: ShareState.Connected });

    /// <summary>The enabled shares that aren't mounted, each with why, in the order given.</summary>
    public static IEnumerable<(string Name, string Detail)> NeedMountingParts(NasSettings nas, List<ShareSetting> shares,
        List<ShareStatus> looks, Func<string, string?> signIn, bool alive) =>
        shares.Where(x => x.Enabled && nas.HostOf(x).Length > 0)
            .Select(x => (Share: x, Look: StatusOf(nas, x, looks)))
            .Where(x => x.Look is not { State: ShareState.Connected })
            .Select(x => (x.Share.Name,
                Spoken.MidSentence(Describe(nas, x.Share, x.Look, signIn(nas.HostOf(x.Share)), alive).Word)));

    /// <summary>The same, each as "name: why".</summary>
    public static IEnumerable<string> NeedMounting(NasSettings nas, List<ShareSetting> shares,
        List<ShareStatus> looks, Func<string, string?> signIn, bool alive) =>
        NeedMountingParts(nas, shares, looks, signIn, alive).Select(x => x.Name + ": " + x.Detail);
}
