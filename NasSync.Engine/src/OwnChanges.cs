/*
 * The record of the engine's own changes on disk, written before each change is made, so the
 * folder watchers don't take them for the user's. One UTF-8 line each, read by
 * NasSync.Core.Sync.OwnRecord while it grows:
 *   S                      a run of the engine begins
 *   P <side> <size> <rel>  a file is written here at this size
 *   D <side> <rel>         the path goes away
 *   M <side> <rel>         a new name appears
 *   X <side> <rel>         the latest announcement for that path is taken back
 *   E                      a removal or move is done
 * Sides are 0 (this PC) and 1 (the NAS); paths are relative to the root, '/'-joined.
 */
using System.Globalization;
using System.Text;

namespace NasSync.Engine;

/// <summary>
/// Writes the engine's own changes to the record file before they happen.
/// </summary>
public class OwnChanges
{
    /// <summary>Starts the record for one run in <paramref name="file"/>, adding to what it holds.</summary>
    public OwnChanges(string file)
    {
        File = file;
        Line("S");
    }

    /// <summary>The record file.</summary>
    public string File { get; }

    /// <summary>Whether every announcement reached the record; false for good after a failed write.</summary>
    public bool Kept { get; private set; } = true;

    /// <summary>A file is (re)written at this path with this size.</summary>
    public void Put(int side, string rel, long size) => Line($"P {side} {size.ToString(CultureInfo.InvariantCulture)} {rel}");

    /// <summary>The path goes away: deleted, or moved aside.</summary>
    public void Go(int side, string rel) => Line($"D {side} {rel}");

    /// <summary>A new name appears: a conflict copy or a rename's target.</summary>
    public void Come(int side, string rel) => Line($"M {side} {rel}");

    /// <summary>The change at this path failed: its latest announcement is taken back.</summary>
    public void NotDone(int side, string rel) => Line($"X {side} {rel}");

    /// <summary>A removal or move that was announced has finished.</summary>
    public void Done() => Line("E");

    /// <summary>
    /// Adds one line. The file is opened for each line and shared, since the watcher reads it, and
    /// may delete it, while the engine writes.
    /// </summary>
    private void Line(string text)
    {
        try
        {
            using var stream = new FileStream(File, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            stream.Write(Encoding.UTF8.GetBytes(text + "\n"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Kept = false;
        }
    }
}
