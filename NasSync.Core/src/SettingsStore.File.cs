/*
 * The half of SettingsStore that touches the file itself, always from inside Locked. Text reads it,
 * trying again for a while when another program holds it; Write puts the whole JSON in its place
 * through a file beside it, so a reader never sees half a save.
 */
namespace NasSync.Core;

public static partial class SettingsStore
{
    /// <summary>The file's text, or null when there is no file or it holds nothing but blanks. A
    /// file that stays busy through <paramref name="tries"/> reads throws its last IOException.</summary>
    private static string? Text(string path, int tries)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var text = SharedFile.ReadIfThere(path);
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }
            catch (IOException) when (attempt < tries)
            {
                Thread.Sleep(SharedFile.Wait);
            }
        }
    }

    /// <summary>Saves the settings as they are, making the folder when it isn't there.</summary>
    private static void Write(AppSettings s, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        SharedFile.Write(path, ToJson(s));
    }
}
