/*
 * One row of the file browser: a file or folder with what the list shows about it. Browsable is
 * whether double-clicking goes into it rather than opening it.
 */
namespace NasSync.Core.Browser;

/// <summary>A file or folder as the browser lists it.</summary>
public sealed record BrowserItem(string Path, string Name, bool IsFolder, bool IsLink, bool Hidden,
    long? Size = null, DateTime? Modified = null)
{
    /// <summary>A folder, or a link to one: the browser goes into it rather than opening it.</summary>
    public bool Browsable => IsFolder;
}

/// <summary>How a file job ended: null Error means it worked.</summary>
public sealed record BrowserOutcome(string? Error);
