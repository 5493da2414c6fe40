/*
 * Turns a sync pair's busy figures into the sentences a person reads. Every figure passes through
 * the same few formatters: Plural for counts, Schedule for the intended interval, Rate for runs
 * per hour and Time for durations. All of them format numbers in the current culture. Often is the
 * one branch point. Title, Headline, Summary, Detail and Overview all ask it, so they always agree
 * on whether a pair is described by how often it runs or by how long it runs. The folder helpers
 * name a folder, its counts, its kind and the reach of an exclusion pattern.
 */
using System;
using System.Globalization;
using System.IO;
using NasSync.Core.Status;

namespace NasSync.Core.Sync;

/// <summary>
/// Turns what <see cref="BusyMeasure"/> worked out into the sentences a person reads — and nothing
/// else. It never decides whether something is busy; it only says it, which is why it can be read
/// completely out of context: let the picture take the drive to be "built more than once an hour"
/// while everything on it turned out to be the repository, and it will faithfully announce a build
/// that never happened. The sentence follows the verdict; the verdict must never follow the sentence.
/// </summary>
public static class BusyWords
{
    /// <summary>
    /// A property rather than a cached field, so it reads the culture again on every call and
    /// follows a culture change on the current thread.
    /// </summary>
    private static CultureInfo Here => CultureInfo.CurrentCulture;

    /// <summary>"1 run", "3 runs", "47 of them": the number and the word were being put together again
    /// in nearly every caller, each a private copy of the same rule.</summary>
    public static string Plural(int n, string one, string? many = null) =>
        n.ToString("N0", Here) + " " + (n == 1 ? one : many ?? one + "s");

    /// <summary>How often a pair is <i>meant</i> to sync, in words. This, and only this, is where an
    /// interval becomes language — so a sentence can no longer go on saying "every hour" when the
    /// interval is not an hour any more.</summary>
    public static string Schedule(int interval)
    {
        // Anything under a minute, including zero or a negative value, is described as a minute.
        // The arm order matters: 86400 is caught as "once a day" before the hours arm, and 7200
        // becomes "every 2 hours". 172800 becomes "every 48 hours", 120 becomes "every 2 minutes",
        // and 90 fits no whole unit, so it becomes "every 90 seconds".
        int secs = Math.Max(60, interval);
        return secs switch
        {
            86_400 => "once a day",
            3_600 => "once an hour",
            _ when secs % 3_600 == 0 => $"every {secs / 3_600} hours",
            60 => "every minute",
            _ when secs % 60 == 0 => $"every {secs / 60} minutes",
            _ => $"every {secs} seconds",
        };
    }

    /// <summary>"about 12 an hour", or "about 12 a day" where that reads better — and so is never a
    /// misleading "12 an hour" for what was measured over a day.</summary>
    public static string Rate(double perHour) =>
        perHour >= 0.95
            ? "about " + Math.Round(perHour, MidpointRounding.AwayFromZero).ToString("N0", Here) + " an hour"
            : "about " + Math.Round(perHour * 24, MidpointRounding.AwayFromZero).ToString("N0", Here) + " a day";

    /// <summary>How long it spent syncing, in words a person says aloud.</summary>
    public static string Time(double seconds)
    {
        // 3570 seconds is 59.5 minutes, the point where the minutes would round up to 60, so from
        // there on the value reads in hours. At 3570 that gives "1.0" and so "1 hour". Below it,
        // 10 seconds rounds to 0 and is lifted to "1 minute", and 90 seconds rounds away from zero
        // to "2 minutes".
        if (seconds < 3_570)
            return Plural(Math.Max(1, (int)Math.Round(seconds / 60, MidpointRounding.AwayFromZero)), "minute");
        string h = (seconds / 3_600).ToString("0.0", Here);
        // The comparison uses the same culture's own "1.0", so it still matches where the decimal
        // mark is a comma. 5400 seconds reads as "1.5 hours".
        return h == 1.0.ToString("0.0", Here) ? "1 hour" : h + " hours";
    }

    /// <summary>Too busy — as opposed to busy in a way it asked for.</summary>
    public static bool Often(BusyVerdict v) => v.Day.PerHour >= 4 * v.UsualPerHour;

    /// <summary>
    /// Uses the same Often split and the same wording as Headline, so a title and its list line
    /// never disagree.
    /// </summary>
    public static string Title(BusyVerdict v) =>
        Often(v) ? "Runs far more often than its schedule" : "Spends much of the day syncing";

    /// <summary>The headline a list shows beside a pair, when there is room for only one line.</summary>
    public static string Headline(string name, BusyVerdict v) =>
        name + (Often(v) ? " runs far more often than its schedule" : " spends much of the day syncing");

    /// <summary>
    /// What the finding says. The figures say <i>how often</i> when the pair runs far more often than
    /// its schedule, and <i>how long</i> otherwise.
    /// </summary>
    public static string Summary(BusyVerdict v, int interval)
    {
        // The count is always the last day's runs, whichever branch follows. With Often, that is
        // "96 runs in the last 24 hours, about 4 an hour". Otherwise, the runs' total time is
        // used.
        string runs = Plural(v.Day.Runs, "run") + " in the last 24 hours";
        return Often(v)
            ? $"{runs}, {Rate(v.Day.PerHour)}. Its schedule runs it {Schedule(interval)}."
            : $"{runs} took {Time(v.Day.Seconds)} in all.";
    }

    /// <summary>
    /// The effort behind a diagnosis, in one plain sentence: how much work was actually done and how
    /// many times.
    /// </summary>
    public static string Detail(BusyVerdict v)
    {
        // "All of them" appears only when every run copied something. The size clause is left out
        // when no bytes were copied, so a pair that changed nothing never shows a zero size.
        string did = (v.Day.Active == v.Day.Runs ? "All of them" : $"{v.Day.Active:N0} of them") + " copied changes" +
                     (v.Day.Bytes > 0 ? $" ({Words.Size(v.Day.Bytes)})" : "");
        return Often(v)
            ? $"{did}, and syncing took {Time(v.Day.Seconds)}."
            : did + ".";
    }

    /// <summary>A folder named the way a person knows it — not "Documents/Projects/Study/app-to-show".</summary>
    public static string Folder(BusyFolder f) =>
        f.Path.Length == 0 ? "Files at the top of the pair" : f.Path.Replace('/', '\\');

    /// <summary>"12 changes · 140 runs · 430 KB": what one folder did.</summary>
    public static string Counts(BusyFolder f) =>
        Plural(f.Changes, "change") + " · " + Plural(f.Runs, "run") + (f.Bytes > 0 ? " · " + Words.Size(f.Bytes) : "");

    /// <summary>
    /// Any kind not listed gets an empty label, not an exception.
    /// </summary>
    public static string KindLabel(BusyKind k) => k switch
    {
        BusyKind.History => "Repository history",
        BusyKind.Build => "Build output",
        BusyKind.Packages => "Downloaded packages",
        BusyKind.Cache => "Cache",
        BusyKind.VirtualMachine => "Virtual machine",
        _ => "",
    };

    /// <summary>
    /// Any unlisted kind gets an empty note, matching KindLabel.
    /// </summary>
    public static string KindNote(BusyKind k) => k switch
    {
        // History changes with every commit, and this pair's copy may be the only other copy of it.
        // It stays in; this only explains why.
        BusyKind.History => "Repository history: every commit changes it. It stays in, as this pair's copy may be the only other copy of that history.",
        BusyKind.Build => "Build output: made again whenever the project is built.",
        BusyKind.Packages => "Downloaded packages: the project can download them again.",
        BusyKind.Cache => "A cache: made again as it's needed.",
        BusyKind.VirtualMachine => "A virtual machine: its disk changes whenever it runs.",
        _ => "",
    };

    /// <summary>
    /// What excluding it would mean. A pattern without a path separator matches <i>every</i> folder
    /// so named in this pair; one with a separator matches that folder only.
    /// </summary>
    public static string Scope(string pattern) =>
        pattern.Contains('\\') || pattern.Contains('/')
            ? "This folder only"
            : "Every folder named " + pattern + " in this pair";

    /// <summary>The figures alone, for a screen that already says what the folder is.</summary>
    public static string Overview(BusyVerdict v, int interval)
    {
        // The same figures as Summary, shortened to a phrase with no final full stop.
        string runs = Plural(v.Day.Runs, "run") + " in the last 24 hours";
        return Often(v)
            ? $"{runs}, {Rate(v.Day.PerHour)} (its schedule: {Schedule(interval)})"
            : $"{runs}, {Time(v.Day.Seconds)} spent syncing";
    }
}
