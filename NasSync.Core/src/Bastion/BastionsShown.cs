/*
 * What the app window last showed about each Bastion, written beside the settings so the tray
 * (another process) can say the same words: whether it's open, busy, and its status line and tone.
 * The window rewrites the file whenever the picture changes; uninstalling removes it.
 */
using System.Text.Json;

namespace NasSync.Core.Bastion;

/// <summary>The window's picture of every Bastion, shared with the other processes.</summary>
public sealed class BastionsShown
{
    /// <summary>The file beside the settings.</summary>
    public static string DefaultFile => Path.Combine(AppPaths.DataFolder, "bastions-shown.json");

    /// <summary>The window process that wrote it.</summary>
    public int ProcessId { get; set; }
    /// <summary>One per Bastion, in settings order.</summary>
    public List<Shown> Items { get; set; } = [];

    /// <summary>What the window shows about one Bastion.</summary>
    public sealed class Shown
    {
        /// <summary>The Bastion's id.</summary>
        public string Id { get; set; } = "";
        /// <summary>Its state in words.</summary>
        public string Words { get; set; } = "";
        /// <summary>The tone of its light.</summary>
        public Tone Tone { get; set; }
        /// <summary>Whether it is open.</summary>
        public bool Open { get; set; }
        /// <summary>Whether the window has something under way for it.</summary>
        public bool Busy { get; set; }
    }

    /// <summary>Write it for the other processes, replacing the file whole; a write that fails waits for the next change.</summary>
    public void Save(string? file = null)
    {
        file ??= DefaultFile;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            SharedFile.Write(file, JsonSerializer.Serialize(this));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Take the file away; null means the default one.</summary>
    public static void Remove(string? file)
    {
        try { File.Delete(file ?? DefaultFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
