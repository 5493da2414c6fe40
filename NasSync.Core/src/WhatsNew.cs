/*
 * Loads the release notes embedded in the assembly once, removes superseded items, and selects
 * which releases a user should see. Since picks the version to compare from: a shown version
 * supplied by the caller or, failing that, the result of the before callback, such as
 * BeforeFromLogs. After then returns the releases above that version, up to the running one. All
 * ordering uses UpdateCheck.Newer, so versions compare numerically by component, and results keep
 * the order of the bundled list.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NasSync.Core;

/// <summary>One release's notes. <c>Date</c> is <c>yyyy-MM-dd</c>.</summary>
public sealed record ReleaseNote(string Version, string Date, IReadOnlyList<ReleaseItem> Items);

/// <summary>One dot point of a release's notes.</summary>
public sealed record ReleaseItem(string Title, string Text);

/// <summary>Release notes built into the app, and which of them a user is owed.</summary>
public static partial class WhatsNew
{
    /// <summary>The entries a user is owed for an update: strictly newer than the version last shown,
    /// up to the one they now run.</summary>
    public static IReadOnlyList<ReleaseNote> After(string since, string current, IReadOnlyList<ReleaseNote>? all = null)
    {
        // Since is exclusive and current inclusive: with notes 1.15.0, 1.14.0, 1.13.0 and 1.12.0,
        // since "1.12.0" and current "1.14.0" yield 1.14.0 and 1.13.0, in the list's own order.
        return [.. (all ?? All).Where(n => UpdateCheck.Newer(n.Version, since) && !UpdateCheck.Newer(n.Version, current))];
    }

    /// <summary>At most <see cref="LatestCount"/> releases not newer than the running one.</summary>
    public static IReadOnlyList<ReleaseNote> Latest(string current, IReadOnlyList<ReleaseNote>? all = null) =>
        [.. (all ?? All).Where(n => !UpdateCheck.Newer(n.Version, current)).Take(LatestCount)];

    /// <summary>The version to diff the notes against, or null when nothing is owed.
    /// <paramref name="shown"/> is the version the user has been shown; <paramref name="before"/>
    /// yields the build that ran before this one and is asked only when <paramref name="shown"/> is
    /// empty.</summary>
    public static string? Since(string shown, string current, Func<string?> before, IReadOnlyList<ReleaseNote>? all = null)
    {
        // Nothing is owed once the user has seen this version's notes, and before is then not
        // called.
        if (shown == current)
        {
            return null;
        }
        // The before callback is invoked only here, and only when no shown version is recorded.
        var anchor = shown.Length > 0 ? shown : before();
        // The anchor is returned only when at least one release lies above it and not above
        // current; for example, shown "1.13.0" with current "1.14.0" gives "1.13.0" only if a
        // 1.14.0 note exists.
        return anchor is { Length: > 0 }
            && After(anchor, current, all).Count > 0
            ? anchor
            : null;
    }

    /// <summary>The prior version read off this app's own logs: the logs are scanned newest first, and
    /// the first that names another version answers.</summary>
    public static string? BeforeFromLogs(string current, string? folder = null, int days = 120)
    {
        try
        {
            // The folder argument overrides the logs directory, and a missing directory answers
            // null.
            var dir = folder ?? AppPaths.LogsFolder;
            if (!Directory.Exists(dir))
            {
                return null;
            }
            // Sorting the date-shaped names in descending ordinal order puts the newest day first;
            // Take(days) caps the number of files read, not a span of days, so gaps between log
            // files reach further back.
            foreach (var log in Directory.EnumerateFiles(dir, "????-??-??.log").OrderByDescending(static f => f, StringComparer.Ordinal).Take(days))
            {
                // The newest file that names another version wins, and within that file the last
                // such line wins.
                var prior = LastOther(File.ReadLines(log), current);
                if (prior is not null)
                {
                    return prior;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // An I/O or access error on any file ends the whole scan with null instead of skipping
        // that file.
        return null;
    }

    /// <summary>The last version other than the running one that the lines of one log declare as
    /// started, or null when there is none.</summary>
    internal static string? LastOther(IEnumerable<string> lines, string current)
    {
        string? before = null;
        foreach (var line in lines)
        {
            var m = Started().Match(line);
            if (m.Success && m.Groups[1].Value != current)
            {
                // Overwritten on each match, so the latest other version in the file is kept;
                // lines for the running version are ignored and do not reset it.
                before = m.Groups[1].Value;
            }
        }
        return before;
    }

    /// <summary>
    /// Matches a closing bracket, then "started, version ", a dotted number and a comma or
    /// whitespace, so "[app] started, version 1.13.2, ..." captures 1.13.2; a version at the very
    /// end of a line does not match.
    /// </summary>
    [GeneratedRegex(@"\] started, version ([0-9]+(?:\.[0-9]+)*)[,\s]", RegexOptions.CultureInvariant)]
    private static partial Regex Started();

    /// <summary>
    /// Latest returns the first three matching entries in list order, which are the newest only if
    /// the bundled list is sorted newest first.
    /// </summary>
    private const int LatestCount = 3;

    /// <summary>Parses the notes, an array of releases. Lenient like <see cref="UpdateCheck.Parse"/>.</summary>
    public static IReadOnlyList<ReleaseNote> Parse(string json)
    {
        try
        {
            // Anything but a top-level array, including a literal null, gives an empty list;
            // malformed JSON is caught below.
            var root = JsonNode.Parse(json) as JsonArray;
            if (root is null)
            {
                return [];
            }
            var notes = new List<ReleaseNote>();
            // Non-object entries, and entries without a non-empty string version, are skipped
            // instead of failing the whole parse.
            foreach (var n in root.OfType<JsonObject>())
            {
                if (Text(n, "version") is not { Length: > 0 } version)
                {
                    continue;
                }
                // A missing or non-array items field reads as no items; items without text are
                // dropped, while an absent title becomes "".
                var items = (n["items"] as JsonArray ?? []).OfType<JsonObject>()
                    .Select(i => new ReleaseItem(Text(i, "title") ?? "", Text(i, "text") ?? ""))
                    .Where(i => i.Text.Length > 0).ToList();
                // The version is trimmed, so Superseded must name it without spaces; the date is
                // kept exactly as written.
                notes.Add(new ReleaseNote(version.Trim(), Text(n, "date") ?? "", items));
            }
            return notes;
        }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Same rule as UpdateCheck's reader: only a JSON string counts, and anything else is null.
    /// </summary>
    private static string? Text(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var t) ? t : null;

    /// <summary>
    /// Runs once, from All's initializer. Superseded must stay declared above All in this file,
    /// because static fields initialize in textual order and Without would otherwise see Superseded
    /// as null.
    /// </summary>
    private static IReadOnlyList<ReleaseNote> Bundled()
    {
        // The resource is looked up by its exact manifest name; when it is absent, All is empty
        // and Since always returns null.
        using var stream = typeof(WhatsNew).Assembly.GetManifestResourceStream("whatsnew.json");
        if (stream is null)
        {
            return [];
        }
        using var reader = new StreamReader(stream);
        return Without(Parse(reader.ReadToEnd()));
    }

    /// <summary>Items hidden from a release's notes, by version and title.</summary>
    public static readonly IReadOnlyList<(string Version, string Title)> Superseded =
        [
            ("1.14.0", "Choose when a pair syncs"),
        ];

    /// <summary>
    /// Rebuilds each release keeping only items whose (version, title) pair is not in Superseded,
    /// matched exactly and case-sensitively; a release stays in the list even when all its items
    /// are removed.
    /// </summary>
    public static IReadOnlyList<ReleaseNote> Without(IReadOnlyList<ReleaseNote> notes) =>
        [.. notes.Select(n => n with
        {
            Items = [.. n.Items.Where(i => !Superseded.Contains((n.Version, i.Title)))],
        })];

    /// <summary>The shipped notes, read from the bundled resource.</summary>
    public static IReadOnlyList<ReleaseNote> All { get; } = Bundled();

    /// <summary>A fix, for the chip: an item whose title begins "Fix".</summary>
    public static bool IsFix(ReleaseItem item)
    {
        // A case-insensitive prefix test in the invariant culture, so "Fixed ..." and "fixes ..."
        // both count, as does any title that merely starts with those three letters.
        return item.Title.StartsWith("fix", true, CultureInfo.InvariantCulture);
    }
}
