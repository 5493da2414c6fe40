/*
 * Holds one diagram file split into its head, note lines, link lines, embedded text and scene,
 * with the text around them kept as written. A merge takes DrawingChoices for pieces erased on
 * each side and reports through DrawingJoin. DrawingProblem is the error raised when either side
 * cannot be read.
 */
namespace NasSync.Core.Merge;

/*DrawingFile  One diagram, held in its pieces. The rest is kept as-is.*/
public sealed class DrawingFile
{
    public string Head { get; set; } = "";
    public DrawingForm Form { get; set; }
    public List<DrawingEntry> Texts { get; set; } = new();
    public string TextsEnd { get; set; } = "";
    public List<DrawingEntry> Links { get; set; } = new();
    public bool HasLinks { get; set; }
    public string Embedded { get; set; } = "";
    public string Opening { get; set; } = "";
    public string Closing { get; set; } = "";
    public DrawingScene Scene { get; set; } = new();

    /// <summary>
    /// Scene is copied too, so every list here and in the scene is fresh, while entries, being
    /// records, are shared.
    /// </summary>
    public DrawingFile Copy() =>
        new()
        {
            Form = Form,
            Head = Head,
            Texts = Texts.ToList(),
            TextsEnd = TextsEnd,
            Links = Links.ToList(),
            HasLinks = HasLinks,
            Embedded = Embedded,
            Opening = Opening,
            Closing = Closing,
            Scene = Scene.Copy(),
        };
}

/*DrawingEntry  A note line, or a link - an Id and the whole line as written.*/
public sealed record DrawingEntry(string Id, string Text);

/*DrawingChoices  What to do with pieces erased on one side.*/
public readonly record struct DrawingChoices(
    bool BringBackErasedHere = true,
    bool KeepErasedInCopy = true)
{
    /// <summary>
    /// Without this constructor, new DrawingChoices() on a struct would set both flags to false.
    /// With it, the parameterless form, as used for DrawingJoin.Choices, matches the declared
    /// defaults of true and true.
    /// </summary>
    public DrawingChoices() : this(true, true)
    {
    }
}

/*DrawingJoin  What the join came to - its counts and the joined text.*/
public sealed class DrawingJoin
{
    public int FromCopyNew { get; set; }
    public int FromCopyChanged { get; set; }
    public int KeptOnlyHere { get; set; }
    public int KeptNewerHere { get; set; }
    public int Same { get; set; }
    public int ErasedHere { get; set; }
    public int ErasedInCopy { get; set; }
    /*When each erasing was recorded.*/
    public (DateTime Here, DateTime Copy)? ErasedHereWhen { get; set; }
    public (DateTime Here, DateTime Copy)? ErasedInCopyWhen { get; set; }
    public int Total { get; set; }
    public bool NotesDiffer { get; set; }
    public bool HasNews { get; set; }
    public string? Joined { get; set; }
    /// <summary>
    /// True when either side erased anything. For example, ErasedHere 0 and ErasedInCopy 2 give
    /// true.
    /// </summary>
    public bool HasChoices => ErasedHere + ErasedInCopy > 0;
    public DrawingChoices Choices { get; set; } = new();
}

/// <summary>
/// The detail and cause become the base exception's message and inner exception. InCopy marks which
/// side failed.
/// </summary>
public sealed class DrawingProblem(DrawingProblemKind kind, bool inCopy = false, string? detail = null, Exception? cause = null)
    : Exception(detail, cause)
{
    public DrawingProblemKind Kind { get; } = kind;
    public bool InCopy { get; } = inCopy;
}
