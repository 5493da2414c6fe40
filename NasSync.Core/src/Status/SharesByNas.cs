/*
 * Builds one status row per storage host from the configured shares and their live status, then
 * words those rows for display. Rows collects distinct hosts in first-seen order and matches each
 * host's shares to status entries by UNC path. It counts connected and enabled-but-unmounted
 * shares and takes the largest connected drive as the host's space.
 */
using System.Globalization;
using NasSync.Core.Nas;

namespace NasSync.Core.Status;

/// <summary>Turns the share list plus their live availability into one row per <em>NAS</em>.</summary>
public static class SharesByNas
{
    /// <summary>One row per NAS the configured shares live on, in the order they first appear.</summary>
    public static List<NasRow> Rows(NasSettings nas, IReadOnlyList<ShareStatus> status)
    {
        // Hosts are compared with SameHost, so two spellings it treats as one host give one row;
        // shares with an empty host get no row.
        List<string> hosts = [];
        foreach (ShareSetting s in nas.Shares)
        {
            string h = nas.HostOf(s);
            if (h.Length > 0 && !hosts.Any(x => NasSettings.SameHost(x, h)))
            {
                hosts.Add(h);
            }
        }

        List<NasRow> rows = [];
        foreach (string host in hosts)
        {
            // states is built index for index from all, so states[i] belongs to all[i], or is null
            // when no status has that UNC; the unmounted count relies on this.
            List<ShareSetting> all = [.. nas.SharesOn(host)];
            List<ShareStatus?> states = [.. all.Select(s => StatusOf(status, SharePaths.Unc(host, s.Name)))];
            List<ShareStatus> connected = [.. states.Where(s => s?.State == ShareState.Connected)];

            // Enabled shares that are not mounted.
            int perGroup = all.Where((s, i) => s.Enabled && (states[i] is not { } st || st.State != ShareState.Connected)).Count();
            // With no connected share reporting a size, the row gets zero total and free and an
            // empty UNC, which Subtitle reads as no size known.
            ShareStatus? drive = connected.Where(s => s.Total > 0).MaxBy(s => s.Total);

            rows.Add(new NasRow(host, NasSettings.SameHost(host, nas.Host), all.Count, connected.Count,
                perGroup, drive?.Total ?? 0L, drive?.Free ?? 0L, drive?.Unc ?? ""));
        }
        return rows;
    }

    private static ShareStatus? StatusOf(IReadOnlyList<ShareStatus> status, string unc)
        => status.FirstOrDefault(s => string.Equals(s.Unc, unc, StringComparison.OrdinalIgnoreCase));

    // ---- words ----

    /// <summary>The number of NASes, with the right ending. "1 NAS", "3 NASes".</summary>
    public static string Count(int n) => n.ToString("N0", CultureInfo.CurrentCulture) + " NAS" + (n == 1 ? "" : "es");

    /// <summary>"2 of 3 shares mounted on 2 NASes · 5.1 TB free", or without the space when no drive size is known.</summary>
    public static string Subtitle(IReadOnlyList<NasRow> rows)
    {
        int mounted = rows.Sum(r => r.Shares);
        long free = rows.Sum(r => r.Free);

        // The middle count sums every row's shares, mounted or not: 1 and 1 connected of 2 and 1
        // shares reads "2 of 3 shares mounted on 2 NASes".
        return rows.Sum(r => r.Connected).ToString("N0", CultureInfo.CurrentCulture)
            + " of " + StatusRules.Count(mounted, "share") + " mounted on " + Count(rows.Count)
            + (rows.Sum(r => r.Total) > 0 ? " · " + Words.Size(free) + " free" : "");
    }

    /// <summary>"73%", for how much of a bar is filled.</summary>
    public static string Percent(double share) => (share * 100).ToString("0", CultureInfo.CurrentCulture) + "%";

    /// <summary>"1.1 TB free of 1.3 TB (13% used)", to read beside a bar.</summary>
    public static string Space(long free, long total)
        => Words.Size(free) + " free of " + Words.Size(total) + " (" + Percent(1 - (double) free / total) + " used)";

    /// <summary>The share's record text with its sizes left out, followed by its space when it has a size.</summary>
    public static string ShownKey(ShareStatus s) => s with { Total = 0L, Free = 0L } + (s.Total > 0 ? " " + Space(s.Free, s.Total) : "");
}
