/*
 * Turns each kind of sync pause (malware, ransomware, or both) into the words the app shows for
 * it: banner notes, resume-bar points, callouts, and the question asked when File Protection is
 * turned off. A pause is recorded as a `kind|why` line, and ShownPause splits that line so Read
 * can work out the kind again from both halves. TurningOff merges several pauses into one
 * OffQuestion, whose properties pick the list title and callout depending on whether any files are
 * listed. ProtectMeta holds what is known about the shared malware-hash file, and
 * ProtectFacts.Read takes a snapshot of it, plus the held-file count, for the status display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NasSync.Core.Protect;

/// <summary>What a pause is for, and the words each kind carries with it:
/// the banner names what stopped, the resume bar says what resuming does,
/// and turning protection off asks about it.</summary>
public static class PauseKinds
{
    /// <summary>
    /// Saved never writes this name, but Read's default arm maps any word other than "malware" or
    /// "ransomware", this one included, to Both.
    /// </summary>
    public const string BothName = "malware+ransomware";

    /// <summary>
    /// ResumePoints puts this first for both the malware and the combined kinds, so the two lists
    /// open with the same quarantine rule.
    /// </summary>
    public const string QuarantinePoint =
        "Files in quarantine won't be copied; a file you put back will be.";

    /// <summary>
    /// This is the last point for the ransomware and combined kinds, and it follows the point that
    /// says when resuming is fine.
    /// </summary>
    public const string IfYouDidnt =
        "If you didn't, don't: ransomware may be at work. Disconnect the PC from the network"
        + " and restore the files from a backup or Version History.";

    /// <summary>
    /// ResumeListed always uses this as its title, and OffQuestion.ListTitle uses it only when
    /// Files is non-empty.
    /// </summary>
    public const string ListTitle = "Files that look encrypted";

    /// <summary>
    /// OffQuestion.Callout uses this in place of the kind's resume callout whenever the question
    /// lists files.
    /// </summary>
    public const string TurnOffListed =
        "Turning it off copies these files to the other side, and File Protection no longer"
        + " checks them, even if they change before they're copied.";

    public const string TurnOff = "Turn Off File Protection";

    /// <summary>The kind's name inside a pause's recorded words (<c>malware|why</c>).</summary>
    public static string Saved(this PauseKind k) => k switch
    {
        PauseKind.Malware => "malware",
        _ => "ransomware",
    };

    /// <summary>Which kind a pause's recorded words say. A malware match the
    /// same scan also saw encrypted is both, and is named that way.</summary>
    public static PauseKind Read(string saved, string why)
    {
        // Any unrecognised word falls to Both. For example, a recorded line with no '|' gives
        // ShownPause.Kind an empty word, so the pause reads as Both.
        var kind = saved switch
        {
            "malware" => PauseKind.Malware,
            "ransomware" => PauseKind.Ransomware,
            _ => PauseKind.Both,
        };
        // This overrides the recorded word only when all three phrases appear, compared ordinally
        // and so case-sensitively. For example, "malware|a.exe matched a hash reported as malware.
        // Also b.doc looks as if encrypted by ransomware" reads as Both, although its saved word
        // says malware.
        return why.Contains("matched a hash reported as malware", StringComparison.Ordinal)
            && why.Contains(". Also ", StringComparison.Ordinal)
            && why.Contains("as if encrypted by ransomware", StringComparison.Ordinal)
            ? PauseKind.Both
            : kind;
    }

    /// <summary>The kind a scan's results say, when they say either; null
    /// when they say neither.</summary>
    public static PauseKind? Of(bool malware, bool ransomware) =>
        malware && ransomware ? PauseKind.Both
        : malware ? PauseKind.Malware
        : ransomware ? PauseKind.Ransomware
        : null;

    /// <summary>
    /// Both counts as malware here, so only a pure ransomware pause returns false.
    /// </summary>
    public static bool WithMalware(this PauseKind k) => k != PauseKind.Ransomware;

    /// <summary>
    /// Both counts as ransomware here, which is why ResumeListed and OffQuestion.Red treat a
    /// combined pause like a ransomware one.
    /// </summary>
    public static bool WithRansomware(this PauseKind k) => k != PauseKind.Malware;

    /// <summary>The note the Protection banner says under a pause.</summary>
    public static string BannerNote(this PauseKind k) => k switch
    {
        PauseKind.Malware =>
            "Nothing has been copied. Once you resume, files in quarantine won't be copied;"
            + " a file you put back will be.",
        PauseKind.Ransomware =>
            "Nothing has been copied, so the other side still has the files as they were."
            + " If you didn't change these files, don't resume: restore them from a backup"
            + " or Version History.",
        _ =>
            "Nothing has been copied, so the other side still has the files as they were. Once"
            + " you resume, files in quarantine won't be copied; a file you put back will be."
            + " If you didn't change the files that look encrypted, don't resume: restore them"
            + " from a backup or Version History.",
    };

    /// <summary>The points a resume bar lists under its line.</summary>
    public static IReadOnlyList<string> ResumePoints(this PauseKind k) => k switch
    {
        PauseKind.Malware => [QuarantinePoint, "The rest of the pair syncs as usual."],
        PauseKind.Ransomware =>
        [
            "If you or an app you trust changed these files (encrypted them on purpose,"
            + " or saved them in a new format), resume.",
            IfYouDidnt,
        ],
        _ =>
        [
            QuarantinePoint,
            "If you or an app you trust changed the files that look encrypted (encrypted them"
            + " on purpose, or saved them in a new format), resume.",
            IfYouDidnt,
        ],
    };

    /// <summary>The callout a resume bar says beside its button, next to a
    /// list of files; empty where there is no list.</summary>
    public static string ResumeCallout(this PauseKind k) => k switch
    {
        PauseKind.Malware => "",
        PauseKind.Ransomware => "Resuming copies these files to the other side as they are now.",
        _ => "Resuming copies the files that look encrypted to the other side as they are now.",
    };

    /// <summary>The title and explanation a resume bar says above its file
    /// list: what will happen to the files when they are copied over. Null
    /// for a pause without ransomware.</summary>
    public static (string Title, string Subtitle)? ResumeListed(
        this PauseKind k, Rechecks? checks)
    {
        // Only a pure malware pause gets no list, because Both passes WithRansomware.
        if (!k.WithRansomware()) return null;
        // A null checks value takes the default arm, so the text then makes no claim about whether
        // files are checked again.
        var text = checks switch
        {
            // One that changes before resume is caught again.
            Rechecks.On => "Resuming copies these files to the other side exactly as they are now."
                + " If one changes again before it's copied, File Protection checks it again.",
            // This pair's own setting turned the recheck off.
            Rechecks.PairOff => "Resuming copies these files to the other side. File Protection is"
                + " off for this pair, so they aren't checked again, even if they change before"
                + " they're copied.",
            // The ransomware guard is off.
            Rechecks.GuardOff => "Resuming copies these files to the other side. The ransomware guard is off, so"
                + " they aren't checked again, even if they change before they're copied.",
            // Not known whether they are checked again.
            _ => "Resuming copies these files to the other side.",
        };
        // The title never varies with checks; only the explanation does.
        return (ListTitle, text);
    }

    /// <summary>What the app said a pause was for (a banner note, a played
    /// message), with the pairs that stay paused noted after. Unchanged when
    /// none does.</summary>
    public static string ProtectSaid(string said, IReadOnlyList<string> kept) =>
        kept.Count == 0
            ? said
            : $"{said} {Joined(kept)} {(kept.Count == 1 ? "stays" : "stay")}"
                + " paused until you choose Resume Sync in File Protection.";

    /// <summary>The question turning File Protection off asks, null where
    /// nothing is paused. <paramref name="paused"/> is each pause with its
    /// kind and reason; <paramref name="count"/> is how many pairs it turns
    /// off for; <paramref name="files"/> gives each pause's files, listed
    /// with the pair's name in front once there is more than one.</summary>
    public static OffQuestion? TurningOff(
        IReadOnlyList<(string Id, PauseKind Kind, string Why)> paused,
        int count,
        IReadOnlyList<IReadOnlyList<string>>? files = null)
    {
        // An empty list yields no question at all, rather than a question with an empty title.
        if (paused.Count == 0) return null;
        // The kinds may come from different pauses. For example, [Malware, Ransomware] gives Both,
        // [Malware, Both] also gives Both, and [Ransomware, Ransomware] falls back to the first
        // pause's kind, Ransomware.
        var kind = paused.Any(p => p.Kind.WithMalware()) && paused.Any(p => p.Kind.WithRansomware())
            ? PauseKind.Both
            : paused[0].Kind;
        // A single pause for a single pair is named by itself; otherwise each
        // file carries its pair's name.
        var one = paused.Count == 1 && count == 1 ? (ValueTuple<string, PauseKind, string>?)paused[0] : null;
        // files is matched to paused by position. A pause with no entry in files adds nothing, and
        // entries beyond paused.Count are ignored. When one is null, each file gets its pair's
        // prefix. For example, pause "Photos" with file "a.jpg" becomes "Photos: a.jpg", while a
        // single pause for a single pair lists "a.jpg" as is.
        var all = files == null
            ? new List<string>()
            : paused
                .Select((p, i) => i < files.Count
                    ? files[i].Select(f => (one.HasValue ? "" : p.Id + ": ") + f)
                    : Array.Empty<string>())
                .SelectMany(x => x).ToList();
        // The positional pattern matches only when the nullable tuple has a value. Otherwise the
        // title uses count, not paused.Count: one pause with count 3 reads "for 3 pairs".
        var title = one is (var id, _, _)
            ? $"Turn off File Protection for {id}?"
            : $"Turn off File Protection for {count} pairs?";
        // In the multi-pair case the pronoun follows paused.Count, so one pause among three pairs
        // gives "resumes it".
        var subtitle = one is (_, _, var why)
            ? $"File Protection paused it: {why}. Turning it off resumes it at once, and"
                + " its files are no longer checked."
            : $"File Protection paused {Joined(paused.Select(p => p.Id).ToList())}."
                + $" Turning it off resumes {(paused.Count == 1 ? "it" : "them")} at once,"
                + " and their files are no longer checked.";
        // Files is set through its init accessor, so it is the already-built list, prefixed or
        // not.
        return new OffQuestion(kind, title, subtitle) { Files = all };
    }

    /// <summary>A short list in English: "a", "a and b", "a, b, and c".</summary>
    public static string Joined(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => names[0],
        2 => $"{names[0]} and {names[1]}",
        _ => string.Join(", ", names.Take(names.Count - 1))
            + ", and " + names[^1],
    };
}

/// <summary>The turning-File-Protection-off question's words: its kind, its
/// title and subtitle, and the paused files it lists, if any.</summary>
public sealed record OffQuestion(
    PauseKind Kind, string Title, string Subtitle)
{
    /// <summary>Any of the pauses involved is ransomware's.</summary>
    public bool Red => Kind.WithRansomware();

    /// <summary>See <see cref="PauseKinds.ResumePoints"/>.</summary>
    public IReadOnlyList<string> Points => Kind.ResumePoints();

    /// <summary>The paused files the question lists.</summary>
    public IReadOnlyList<string> Files { get; init; } = [];

    /// <summary><see cref="PauseKinds.ListTitle"/> where there is a list;
    /// empty otherwise.</summary>
    public string ListTitle => Files.Count == 0 ? "" : PauseKinds.ListTitle;

    /// <summary><see cref="PauseKinds.TurnOffListed"/> where there is a
    /// list; the kind's resume callout otherwise.</summary>
    public string Callout =>
        Files.Count == 0 ? PauseKinds.ResumeCallout(Kind) : PauseKinds.TurnOffListed;
}

/// <summary>A pause as shown: its recorded line, the files it holds, and
/// whether they are checked again.</summary>
public sealed record ShownPause(
    string Line, IReadOnlyList<string> Files, Rechecks? Checks = null)
{
    /// <summary>What the line says was wrong.</summary>
    public string Why => Line[(Line.IndexOf('|') + 1)..];

    /// <summary>What the line is for, read from its recorded words:
    /// <c>malware|why</c> a malware pause, <c>ransomware|why</c> a
    /// ransomware one, anything else both, and a malware match the same
    /// scan also saw encrypted both.</summary>
    public PauseKind Kind => PauseKinds.Read(
        Line.IndexOf('|') is >= 0 and var at ? Line[..at] : "", Why);
}

/// <summary>Where a known hash came from: when, who reported it, and its
/// tags, each empty when unknown.</summary>
public sealed record HashReport(string When = "", string Who = "", string Tags = "");

/// <summary>What is known about the shared malware hash file.</summary>
public sealed class ProtectMeta
{
    /// <summary>
    /// ProtectFacts.Read copies this into ProtectFacts.Updated.
    /// </summary>
    public double Updated { get; set; }
    /// <summary>
    /// The default is an empty string, never null.
    /// </summary>
    public string Etag { get; set; } = "";

    public double YearAt { get; set; }

    /// <summary>
    /// ProtectFacts.Read copies this into ProtectFacts.Hashes.
    /// </summary>
    public int Count { get; set; }

    public double Tried { get; set; }

    public long Checked { get; set; }

    /// <summary>
    /// The default is an empty string, never null.
    /// </summary>
    public string Problem { get; set; } = "";
}

/// <summary>What the malware page draws its status from: how many files are
/// held, how many hashes the shared file has, when it was updated, and
/// whether an update is running now.</summary>
public sealed record ProtectFacts(int Held, int Hashes, double Updated, bool Updating)
{
    /// <summary>Nothing read yet: none held, one hash, stamped now.</summary>
    public static ProtectFacts Unknown =>
        new(0, 1, Protection.Now(), false);

    /// <summary>The facts on disk right now.</summary>
    public static ProtectFacts Read(Protection p)
    {
        // Meta() is called once, so Count and Updated come from the same returned object.
        var meta = p.Meta();
        // The held count and Updating flag are read straight from p, separately from the meta
        // snapshot.
        return new(p.HeldCount(), meta.Count, meta.Updated, p.Updating);
    }
}
