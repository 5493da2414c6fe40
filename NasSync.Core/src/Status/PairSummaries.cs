/*
 * Turns a pair's saved settings, file notes and the agent's heartbeat into one PairSummary (tone,
 * words, detail, standing reason), and writes times, sizes and intervals as short text. For always
 * builds the at-rest summary through AtRest first. Only when a fresh heartbeat lists the pair as
 * running does it lay stopping, waiting or live-step words over that summary, and even then it
 * keeps the at-rest reason and brief. RowStatus and WidestRowStatus read a finished summary back
 * to add or measure a percent. Ago, AgoLong and AgoNamed all share one Relative routine, so every
 * clock picks units the same way.
 */
using System.Diagnostics.CodeAnalysis;
using NasSync.Core.Sync;

namespace NasSync.Core.Status;

/// <summary>
/// How the app describes one sync pair, everywhere it appears: its sidebar row, its
/// row and header in Status, the hero over its Files page, and the page's own
/// status readout. One function and one wording, so a pair reads the same in all
/// four.
///
/// Pure functions over the settings, the saved notes, and this instant of the
/// agent's heartbeat. No UI, so each boundary can be checked without a window.
/// </summary>
public static class PairSummaries
{
    /// <summary>
    /// The calm line a pair shows from the moment its End is pressed until the
    /// agent stops it: explains what stopping means for what is already copied,
    /// and what happens next (it syncs again at its next schedule, or when
    /// chosen). Named so the sidebar line and the hero hold identical text.
    /// </summary>
    public const string StoppingText = "This pair's sync is being ended. Files already copied stay. It syncs again at its next schedule, or when you choose Sync Now.";

    /// <summary>
    /// One pair's summary: its settings, its saved notes, and the agent's reading
    /// of this moment. While the agent's heartbeat is fresh and the pair is running,
    /// the words and detail come from the worker; the standing reason stays.
    /// </summary>
    /// <param name="p">This pair's saved settings.</param>
    /// <param name="files">The saved notes for its files.</param>
    /// <param name="agent">What the agent said about it, or null when it is not running.</param>
    /// <param name="conflicts">Files set aside for its last sync.</param>
    /// <param name="safety">The safety screen's word for it, or null.</param>
    /// <param name="waitsForPro">True when the plan does not sync this pair until Pro is back.</param>
    /// <param name="dest">The destination's root, read only when it is needed.</param>
    /// <param name="limit">The cloud drive's Fill & Spill limit, or 0.</param>
    /// <param name="anyTime">True when the pair may run at any time, so it names no time it waits for.</param>
    /// <param name="instant">True when the plan runs this pair the moment its folder changes, so its next run is not at a point in time and reads as a tag instead.</param>
    public static PairSummary For(Pair p, PairFiles files, AgentStatus? agent, int conflicts, SafetyCheck? safety = null, bool waitsForPro = false, Func<string?>? dest = null, int limit = 0, bool anyTime = false, bool instant = false)
    {
        // The at-rest summary is built even for a running pair, because its Reason, Tone and Brief
        // carry into every running result below.
        var rest = AtRest(p, files, conflicts, safety, waitsForPro, dest, limit, anyTime, instant);
        // When the pair has a standing reason, its at-rest tone wins over the one passed in, so a
        // pair with a problem never turns green just because it is syncing; the fourth argument
        // marks it running.
        PairSummary Runs(Tone tone, string words, string detail)
        {
            // A running pair keeps its standing reason and brief; the words,
            // tone, and detail are the worker's reading of this instant.
            return new PairSummary(rest.Reason == null ? tone : rest.Tone, words, detail, true, false, rest.Reason) { Brief = rest.Brief };
        }
        // The property pattern is false for a null agent as well as a stale one, so both fall back
        // to the at-rest summary, as does a pair the agent does not list as running.
        if (agent is not { Fresh: true } || !agent.RunningPairs.Contains(p.Id)) return rest;
        // Stopping is tested before Waiting, so a pair in both sets reads as stopping; the
        // Stopping flag set here is what makes RowStatus drop the percent.
        if (agent.Stopping.Contains(p.Id)) return Runs(Tone.Off, "Stopping…", StoppingText) with { Stopping = true };
        // LeftBehind only picks between the two waiting texts; both keep the Off tone unless a
        // standing reason overrides it.
        if (agent.Waiting.Contains(p.Id))
        {
            // Did not run yet is not a failure and says so plainly: neither kind
            // shows a raw note or an exception.
            return agent.LeftBehind.Contains(p.Id)
                ? Runs(Tone.Off, "Waiting for its last run to end",
                    "Its last sync was stopped while it waited for something that doesn't answer. This one starts as soon as that one has ended.")
                : Runs(Tone.Off, "Waiting for a slot",
                    "The most pairs that sync at once are already syncing (Settings, Schedules). This one starts as soon as one finishes.");
        }
        // The phase comes from the saved notes, not from the heartbeat, and picks the step title
        // whether or not a live ladder arrived.
        var phase = files.Phase(p.Id);
        // Without a live ladder, the agent's plain progress note fills the detail.
        var inline = agent.Progress.TryGetValue(p.Id, out var note) ? Progress(note) : "";
        // Both are assigned on either branch below; inline is only used when there is no live
        // ladder.
        string words, detail;
        // A live ladder supplies both words and detail together through Step, and the plain
        // progress note is ignored in that case.
        if (agent.Live.TryGetValue(p.Id, out var live))
        {
            // The live ladder, when the agent sent one, names the step and its detail.
            (words, detail) = live.Step(phase);
        }
        else
        { words = LiveRun.StepTitle(phase); detail = inline; }
        // Good is only the default tone; Runs swaps in the at-rest tone when a standing reason
        // exists.
        return Runs(Tone.Good, words, detail);
    }

    /// <summary>The sidebar's line: the status, with the progress after it once a live note is in hand and the transfer is moving bytes.</summary>
    public static string RowStatus(PairSummary sum, LiveRun? live) =>
        sum.Running && !sum.Stopping && live is { ItemTotal: > 0, Item.Length: > 0 } ? $"{sum.Words} · {live.Percent}%" : sum.Words;

    /// <summary>
    /// The badge's longest line for this pair. The badge is sized to its widest
    /// point, so it does not resize while the run moves between steps, and a
    /// step that shows a percent is measured at 100%.
    /// </summary>
    public static string WidestRowStatus(PairSummary sum, LiveRun? live, string phase)
    {
        // With no live run there is nothing to measure, so the badge is sized to the plain words.
        if (live is null) return sum.Words;
        var title = live.WidestTitle(phase);
        // The percent suffix is reserved for a live item in hand, a "Syncing " title or
        // "Copying…", and measured at its widest, so "Copying…" is sized as "Copying… · 100%".
        var reference = live is { ItemTotal: > 0, Item.Length: > 0 } || title.StartsWith("Syncing ", StringComparison.Ordinal) || title == "Copying…"
            ? title + " · 100%" : title;
        return reference;
    }

    /// <summary>What a pair syncs to: "NAS" (a share, or a drive letter a share maps to), "USB Drive" (an external volume), or "Drive" (an internal or unlabeled disk).</summary>
    public static string DestKind(Pair p, AppSettings s)
    {
        // A UNC path such as \\server\share is always a NAS, whatever shares are configured.
        if (p.Nas.StartsWith(@"\\", StringComparison.Ordinal)) return "NAS";
        // Only a second character of ':' yields a letter, uppercased so "z:\Backup" and
        // "Z:\Backup" match alike; anything else leaves '\0'.
        var letter = p.Nas.Length >= 2 && p.Nas[1] == ':' ? char.ToUpperInvariant(p.Nas[0]) : '\0';
        // A letter counts as NAS when a configured share maps to it; shares with an empty Drive
        // are skipped before indexing into it.
        if (letter != 0 && s.Nas.Shares.Any(x => x.Drive.Length > 0 && char.ToUpperInvariant(x.Drive[0]) == letter)) return "NAS";
        // A path with no drive letter is reported as "Drive"; only a letter PcDrives reports as
        // external becomes "USB Drive".
        return letter == 0 || !PcDrives.IsExternalDrive(letter) ? "Drive" : "USB Drive";
    }

    /// <summary>
    /// The row as standing settings and storage say it, with no agent: paused,
    /// waiting for Pro, its problem and whether the last sync happened, or when it
    /// last synced and when it runs next.
    /// </summary>
    private static PairSummary AtRest(Pair p, PairFiles files, int conflicts, SafetyCheck? safety, bool waitsForPro, Func<string?>? dest, int limit, bool anyTime, bool instant)
    {
        // Paused is checked first, so a turned-off pair never shows "Waits for Pro" or any
        // problem, and no facts are gathered for it.
        if (!p.Enabled) return new PairSummary(Tone.Off, "Paused", "Turned off: it doesn't run until it's turned on again.", false);
        if (waitsForPro) return new PairSummary(Tone.Warn, "Waits for Pro", "NAS Sync Basic syncs one pair, your free pair. This one keeps its settings and syncs again when Pro is back; to sync it instead, choose Use as My Free Pair in its menu.", false, true);
        var facts = PairFacts.Of(p, files, safety, conflicts, dest, limit);
        var reason = PairReasons.Of(facts);
        // last is the short "ago" text for the saved run's epoch second, for example "3 hr. ago",
        // and null when the pattern does not match.
        var last = files.Last(p.Id) is (var unix, _) ? Words.Ago(Utc(unix)) : null;
        // A problem facing you or a protection that paused it means the last sync
        // did not happen; so does a failure, a missing folder, or missing
        // encryption that has not been cleared.
        var waits = (facts.WaitsForYou || facts.State is "guarded" or "protect" or "emptied")
                    || (!facts.Cleared && facts.State is "error" or "unavailable" or "unencrypted");
        // Cleared applies only to the three states a user can set aside; the `or` patterns bind to
        // State, so this reads Cleared && (State is one of three).
        var cleared = facts.Cleared && facts.State is "error" or "unavailable" or "unencrypted";
        // A cleared problem with no remaining reason still shows as a warning with " · cleared",
        // for example "Last sync failed · cleared".
        if (reason == null && cleared)
        {
            // Cleared rows are always Warn, never Bad, even for a failed sync.
            const Tone tone = Tone.Warn;
            var words = (facts.State == "error" ? "Last sync failed"
                       : facts.State == "unavailable" ? "Waiting for a folder"
                       : "Waiting for encryption") + " · cleared";
            // The detail is the reason as it read before it was cleared.
            var inner = facts with { Cleared = false };
            // Re-running PairReasons with Cleared off recovers the original wording; if even that
            // yields no reason, the detail is empty.
            return new PairSummary(tone, words, PairReasons.Of(inner)?.Text ?? "", false) { Cleared = true };
        }
        // From here, nothing needs saying, so the row reports schedule and last-sync time only.
        if (reason == null)
        {
            // A pair that may run at any time names no time it waits for.
            var waitsAt = anyTime ? (string?)null : Schedule.Waits(p, DateTime.Now);
            // Only "stopped" and "ok" with a known last sync are named here; every other state,
            // and "ok" with no last sync, falls through to "Not synced yet".
            switch (facts.State)
            {
            case "stopped":
                return new PairSummary(Tone.Off, "Stopped", "Stopped before it finished. Files already copied stay; the next run picks up the rest.", false);
            // A synced pair that is waiting for a scheduled time shows that time as its words, in
            // the quiet Off tone.
            case "ok" when last != null && waitsAt != null:
                return new PairSummary(Tone.Off, waitsAt, Schedule.TagTip(p, instant), false);
            // With no wait to name, the row reads for example "Synced 5 min. ago" in Good.
            case "ok" when last != null:
                return new PairSummary(Tone.Good, $"Synced {last}", "", false);
            }
            // A pair that has not synced yet still names the time it waits for.
            if (waitsAt != null) return new PairSummary(Tone.Off, "Not synced yet · w" + waitsAt[1..], Schedule.TagTip(p, instant), false);
            // Reached when there is no wait to name, including when anyTime suppressed it.
            return new PairSummary(Tone.Off, "Not synced yet", "It runs on the next schedule, or now with Sync Now.", false);
        }
        // A cleared pair that still has a reason skips the state labels by switching on "ok", so
        // only conflicts or warnings can name it; conflicts outrank warnings.
        var (label, shownTone) = (cleared ? "ok" : facts.Shown) switch
        {
            "guarded" => ("Paused for safety", Tone.Bad),
            "protect" => ("Paused by File Protection", Tone.Bad),
            "emptied" => ("Paused: a folder is empty", Tone.Bad),
            "error" => ("Last sync failed", Tone.Bad),
            "unavailable" => ("Waiting for a folder", Tone.Warn),
            "unencrypted" => ("Waiting for encryption", Tone.Warn),
            _ when facts.Conflicts > 0 => (StatusRules.Count(facts.Conflicts, "conflict"), Tone.Warn),
            _ => ($"{(facts.State == "ok" && last != null ? $"Synced {last} · " : "")}{StatusRules.Count(facts.Warnings.Count, "warning")}", Tone.Warn),
        };
        // The label is short; the detail always carries the full reason text.
        var detail = reason.Text;
        // WaitsForYou forces Bad over any label tone; DidntSync comes from waits, and Partly adds
        // that some files also failed.
        return new PairSummary(facts.WaitsForYou ? Tone.Bad : shownTone, label, detail, false, false, reason) with
        {
            DidntSync = waits,
            Partly = waits && facts.Failed.Count > 0,
            Cleared = cleared,
            Brief = PairReasons.Brief(facts),
        };
    }

    /// <summary>One phase's native counter ticks: "0 3 C:\path\file.bin" → "C:\path\file.bin · 0%". Any other text passes through unchanged, as does a note whose total is 0.</summary>
    public static string Progress(string text)
    {
        // The limit of 3 keeps a path with spaces whole, for example "2 3 C:\My Files\a.bin" gives
        // the path "C:\My Files\a.bin".
        var parts = text.Split(' ', 3);
        // Integer division truncates, so 2 of 3 reads "66%", and the clamp keeps a done count past
        // the total at 100%; a zero or unparsable total returns the text unchanged.
        return parts.Length == 3 && long.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, out var done) && long.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out var total) && total > 0
            ? $"{parts[2]} · {Math.Clamp(done * 100 / total, 0, 100)}%" : text;
    }

    /// <summary>
    /// The saved epoch second as a UTC instant, so one run reads the same on any
    /// clock that opens the data.
    /// </summary>
    private static DateTime Utc(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
}

/// <summary>
/// Human words for times, sizes, and intervals, used wherever the app shows them.
/// </summary>
public static class Words
{
    /// <summary>The words a pair's storage status starts with once its spill has handed files to the NAS.</summary>
    public const string StorageWarning = "Spilled";

    /// <summary>Whether <paramref name="text"/> starts with <paramref name="start"/>, letter for letter.</summary>
    public static bool Starts(this string text, string start) => text.StartsWith(start, StringComparison.Ordinal);

    /// <summary>
    /// How long ago, in the short form: "just now", then "5 sec. ago",
    /// "3 min. ago", "2 hr. ago", "1 day ago"/"4 days ago", "2 wk. ago",
    /// "5 mo. ago", "1 yr. ago". Shared so every clock in the app does the
    /// arithmetic the same way.
    /// </summary>
    public static string Ago(DateTime utc, DateTime? nowUtc = null) => Relative(utc, nowUtc, Style.Short, 30);

    /// <summary>The long form: spelled-out units with "ago" ("3 minutes ago", "4 days ago"), and "just now" under <paramref name="justNow"/> seconds.</summary>
    public static string AgoLong(DateTime utc, DateTime? nowUtc = null, int justNow = 30) => Relative(utc, nowUtc, Style.Long, justNow);

    /// <summary>
    /// A single finished day, week, month, or year gets a name: yesterday,
    /// last week, last month, last year; under a second it is "now"; every other
    /// moment is spelled out with "ago" in its largest whole unit (3 minutes ago,
    /// 2 hours ago, 5 days ago, 3 months ago, 2 years ago).
    /// </summary>
    public static string AgoNamed(DateTime utc, DateTime? nowUtc = null) => Relative(utc, nowUtc, Style.Named, 1);
    /// <summary>
    /// Short serves Ago, Long serves AgoLong and Named serves AgoNamed; it picks the "now" wording,
    /// whether single units get names, and the unit words.
    /// </summary>
    private enum Style { Short, Long, Named }

    /// <summary>
    /// A moment in this PC's clock, with its date ("May 3, 2026 at 3:22 PM").
    /// </summary>
    public static string When(DateTime utc)
    {
        // The UTC moment is shown on this PC's clock, so the same run reads differently on PCs in
        // other time zones.
        var local = utc.ToLocalTime();
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // "t" is the culture's short time pattern, so the time part follows the user's settings
        // (12- or 24-hour).
        return local.ToString("MMM d, yyyy", culture) + " at " + local.ToString("t", culture);
    }

    /// <summary>
    /// Picks the largest whole unit: calendar months and years first, then elapsed weeks, days,
    /// hours, minutes and seconds, each truncated rather than rounded.
    /// </summary>
    private static string Relative(DateTime utc, DateTime? nowUtc, Style style, int justNowSeconds)
    {
        // Callers pass nowUtc to pin the clock; otherwise the current UTC time is used.
        var now = nowUtc ?? DateTime.UtcNow;
        var elapsed = now - utc;
        // A moment in the future has negative elapsed time and also lands here, as "just now" or
        // "now".
        if (elapsed.TotalSeconds < justNowSeconds) return style == Style.Named ? "now" : "just now";
        // Months and years are calendar distances (Jan 31 → Mar 1 is one month, 29
        // days); the rest are elapsed time. Both name the same local clock moment.
        var (then, today) = (utc.ToLocalTime(), now.ToLocalTime());
        // The raw month difference can overshoot: Mar 15 to Apr 10 gives 1, but Apr 15 is still
        // ahead, so it drops to 0 and the 26 days read as 3 weeks.
        var months = (today.Year - then.Year) * 12 + today.Month - then.Month;
        if (months > 0 && today < then.AddMonths(months)) months--;
        // For example 90 minutes truncates to 1 hour, and 45 days that span one calendar month
        // read as one month rather than 6 weeks.
        var (amount, unit) = months >= 12 ? (months / 12, 'y')
            : months >= 1 ? (months, 'M')
            : elapsed.TotalDays >= 7 ? ((int)(elapsed.TotalDays / 7), 'w')
            : elapsed.TotalDays >= 1 ? ((int)elapsed.TotalDays, 'd')
            : elapsed.TotalHours >= 1 ? ((int)elapsed.TotalHours, 'h')
            : elapsed.TotalMinutes >= 1 ? ((int)elapsed.TotalMinutes, 'm')
            : ((int)elapsed.TotalSeconds, 's');
        // lastness: a finished day, week, month, or year reads as that name.
        if (style == Style.Named && amount == 1 && unit is 'd' or 'w' or 'M' or 'y') return unit switch { 'd' => "yesterday", 'w' => "last week", 'M' => "last month", _ => "last year" };
        // The short form (min., day/days, yr.) for Ago; spelled out otherwise.
        string word = style == Style.Short ? unit switch { 's' => "sec.", 'm' => "min.", 'h' => "hr.", 'd' => amount == 1 ? "day" : "days", 'w' => "wk.", 'M' => "mo.", _ => "yr." }
            : unit switch { 's' => amount == 1 ? "second" : "seconds", 'm' => amount == 1 ? "minute" : "minutes", 'h' => amount == 1 ? "hour" : "hours", 'd' => amount == 1 ? "day" : "days", 'w' => amount == 1 ? "week" : "weeks", 'M' => amount == 1 ? "month" : "months", _ => amount == 1 ? "year" : "years" };
        // Every style except Named's single named units ends in "ago".
        return $"{amount} {word} ago";
    }

    /// <summary>
    /// A stamp that sits ahead of this PC's clock: "now" within half a minute,
    /// "in 5 min." within the hour, or the clock moment when it is further off.
    /// </summary>
    public static string In(DateTime utc, DateTime? nowUtc = null)
    {
        // A moment already past gives a negative span, which reads as "now".
        var ahead = utc - (nowUtc ?? DateTime.UtcNow);
        // Minutes are rounded and held at least 1, so 89 seconds reads "in 1 min."; past an hour
        // only the local time shows, with no date.
        return ahead <= TimeSpan.FromSeconds(30) ? "now"
            : ahead < TimeSpan.FromHours(1) ? $"in {Math.Max(1, (int)Math.Round(ahead.TotalMinutes))} min."
            : "at " + utc.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// A byte count written out: "12 KB", "3.4 MB", "1.2 GB", with "1 byte" and
    /// "N bytes" below a kilobyte. One shared form, so the app never shows raw
    /// numbers where a size belongs.
    /// </summary>
    public static string Size(long bytes) => bytes < 1024 * 1024
        ? bytes == 1 ? "1 byte" : bytes < 1024 ? $"{bytes} bytes" : (bytes / 1024.0).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " KB"
        : bytes < 1024L * 1024 * 1024
        ? (bytes / (1024.0 * 1024)).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " MB"
        : bytes < 1024L * 1024 * 1024 * 1024
        ? Figures(bytes / (1024.0 * 1024 * 1024)) + " GB"
        : Figures(bytes / (1024.0 * 1024 * 1024 * 1024)) + " TB";

    /// <summary>
    /// A byte count written in binary gigabytes: "432 GB", "5.20 GB", and in
    /// megabytes from a tenth of one up ("14 MB", "0.5 MB"), so a size far below
    /// a gigabyte still reads as what it is instead of a round "0 GB".
    /// </summary>
    public static string Gb(double bytes)
    {
        const double gb = 1024.0 * 1024 * 1024;
        // From one binary gigabyte up the figures thin out: 5.2 GiB reads "5.20 GB", 12.34 reads
        // "12.3 GB", and 100 or more shows whole numbers with the culture's group separators.
        if (bytes >= gb)
        {
            var shown = bytes / gb;
            return shown.ToString(shown >= 100 ? "N0" : shown >= 10 ? "0.0" : "0.00", System.Globalization.CultureInfo.CurrentCulture) + " GB";
        }
        // Between a tenth of a megabyte and a gigabyte, sizes read in megabytes: 500 KiB is about
        // 0.49 MB and reads "0.5 MB", while 100 MiB and above show whole megabytes.
        if (bytes >= 0.1 * 1024 * 1024)
        {
            var shown = bytes / (1024.0 * 1024);
            return shown.ToString(bytes >= 100 * 1024 * 1024 ? "0" : "0.0", System.Globalization.CultureInfo.CurrentCulture) + " MB";
        }
        // Zero or a negative value reads "0 MB"; SignedGb avoids the negative case by passing the
        // absolute value.
        return bytes > 0 ? "< 0.1 MB" : "0 MB";
    }

    /// <summary>
    /// A signed byte difference in gigabytes ("+12 GB", "−5.20 GB");
    /// an even amount reads as "0" rather than "+0 MB".
    /// </summary>
    public static string SignedGb(double bytes) =>
        bytes == 0 ? "0" : (bytes < 0 ? "−" : "+") + Gb(Math.Abs(bytes));

    /// <summary>
    /// A quantity written with at most three significant figures: "572", "57.2",
    /// "5.72".
    /// </summary>
    private static string Figures(double v) => v.ToString(v >= 100 ? "0" : v >= 10 ? "0.#" : "0.##", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// A number of seconds written out: "0.7 s", "15 s", "2 min 37 s",
    /// "1 h 23 min". Under ten seconds shows tenths; from a minute up the
    /// figures are whole.
    /// </summary>
    public static string Seconds(double s)
    {
        // Seconds truncate once a minute is reached: 157 reads "2 min 37 s", and 5000 reads "1 h
        // 23 min" (83 whole minutes, 23 past the hour).
        return s < 60 ? s.ToString(s < 10 ? "0.0" : "0", System.Globalization.CultureInfo.CurrentCulture) + " s"
            : s < 3600 ? $"{(int)s / 60} min {(int)s % 60:00} s"
            : $"{(int)s / 3600} h {(int)s / 60 % 60:00} min";
    }

    /// <summary>
    /// A sync interval written out: "Every hour", "Every 2 hours",
    /// "Every 30 minutes", and in seconds when it is not a whole number of
    /// minutes.
    /// </summary>
    public static string Every(int seconds) => seconds switch
    {
        3600 => "Every hour",
        >= 3600 when seconds % 3600 == 0 => $"Every {seconds / 3600} hours",
        60 => "Every 1 minute",
        >= 60 when seconds % 60 == 0 => $"Every {seconds / 60} minutes",
        _ => $"Every {seconds} seconds",
    };
}
