/*
 * Holds the confirmation prompt's text as one immutable record, along with a folder's counted
 * contents and the outcome of looking at it. All of these are init-only data with no behavior
 * beyond Whole.
 */
namespace NasSync.Core.Sync;

// ---------------------------------------------------------------------------
//  PAIR ASK - WHAT goes on the wire
//
//  The text a user is shown when a pair is asked about is data: assembled
//  once and carried to every surface that shows it.
// ---------------------------------------------------------------------------

// The facts a pair is asked on before anything is mirrored - one record, so a
// surface that draws it cannot disagree with one that notifies.
public sealed record PairAskText
{
    /// <summary>
    /// Every text and list defaults to empty rather than null, so a surface can draw an unset field
    /// without checking for null.
    /// </summary>
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public IReadOnlyList<(string Label, string Text)> Facts { get; init; } = Array.Empty<(string Label, string Text)>();
    /// <summary>
    /// Keys and values are plain strings with no fixed key set here; when unset, this is an empty
    /// dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> Paths { get; init; } = new Dictionary<string, string>();
    public string PointsTitle { get; init; } = "";
    public IReadOnlyList<string> Points { get; init; } = Array.Empty<string>();
    public string ListTitle { get; init; } = "";
    public IReadOnlyList<string> List { get; init; } = Array.Empty<string>();
    public string Callout { get; init; } = "";
    public bool Warns { get; init; }
    public bool Deletes { get; init; }
}

// A folder's contents as this side sees them: the file count, the bytes, the
// largest entries, how many files could not be read and how many folders live
// only in the cloud. WHOLE when nothing was left out.
public sealed record MirrorCount(int Files, long Bytes, IReadOnlyList<string> Largest,
    int Unread = 0, int CloudFolders = 0)
{
    /// <summary>
    /// True only when nothing was skipped: Files 10, Unread 0 and CloudFolders 2 still give false,
    /// since two folders went uncounted.
    /// </summary>
    public bool Whole => Unread == 0 && CloudFolders == 0;
}

// What a look at a folder found: how the look went, and the count when there is one.
public sealed record MirrorFound(MirrorLook Look, MirrorCount? Count = null);
