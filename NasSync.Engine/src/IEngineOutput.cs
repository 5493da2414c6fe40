/*
 * Defines where engine text and progress go. Implementers must provide Out and Err, while Progress
 * and Planned default to doing nothing. NullOutput discards everything, and ListOutput collects
 * both streams into one list.
 */
namespace NasSync.Engine;

/// <summary>
/// Where the engine sends its lines.
/// </summary>
public interface IEngineOutput
{
    void Out(string line);
    void Err(string line);

    /// <summary>
    /// How far a copy has got while it is still going, and how many items the run plans to go
    /// through. Both default to doing nothing.
    /// </summary>
    void Progress(string show, long done, long total) { }
    void Planned(int items) { }
}

/// <summary>A sink that drops every line it is given.</summary>
public sealed class NullOutput : IEngineOutput
{
    public void Out(string line) { }
    public void Err(string line) { }
    public static readonly NullOutput Instance = new();
}

/// <summary>Collects lines, for the tests.</summary>
public sealed class ListOutput : IEngineOutput
{
    /// <summary>
    /// Out and Err may be called from several threads, so the adds and Text share one lock.
    /// </summary>
    private readonly Lock _lock = new();
    public List<string> Lines { get; } = [];
    public void Out(string line)
    {
        using (_lock.EnterScope())
        {
            Lines.Add(line);
        }
    }
    public void Err(string line)
    {
        using (_lock.EnterScope())
        {
            Lines.Add(line);
        }
    }
    /// <summary>
    /// Error lines and ordinary lines appear interleaved in arrival order, joined by newlines.
    /// </summary>
    public string Text { get { using (_lock.EnterScope()) { return string.Join("\n", Lines); } } }
}
