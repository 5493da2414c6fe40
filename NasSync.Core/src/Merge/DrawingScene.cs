/*
 * Holds one diagram's scene as an ordered list of pieces, keeping the text before, between and
 * after them as-is. Copy gives a version whose lists can be changed on their own.
 */
namespace NasSync.Core.Merge;

public sealed record DrawingPiece(string Id, double Version, double Nonce, bool Deleted,
                                  string Index, string Kind, string FileId, double Updated, string Text);

/*Scene  Holds the pieces, in order. The rest is kept.*/
public sealed class DrawingScene
{
    public string BeforeElements { get; set; } = "";
    public List<DrawingPiece> Pieces { get; set; } = new();
    public string BetweenElementsAndFiles { get; set; } = "";
    public List<(string Key, string Text)> FileEntries { get; set; } = new();
    public bool HasFiles { get; set; }
    public string End { get; set; } = "";

    /// <summary>
    /// Builds new lists holding the same pieces and file entries, so adding, dropping or reordering
    /// on the copy leaves this scene alone. The pieces are records with init-only members and the
    /// strings are immutable, so sharing them passes no changes across.
    /// </summary>
    public DrawingScene Copy() =>
        new()
        {
            BeforeElements = BeforeElements,
            Pieces = Pieces.ToList(),
            BetweenElementsAndFiles = BetweenElementsAndFiles,
            FileEntries = FileEntries.ToList(),
            HasFiles = HasFiles,
            End = End,
        };
}
