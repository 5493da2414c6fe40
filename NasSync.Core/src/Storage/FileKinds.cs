/*
 * Sorts files into content groups by extension. Ext reduces a file name to a lower-case extension,
 * GroupOf maps that extension to a group name, and ColorOf and GlyphOf turn the name into a
 * display colour and glyph. Anything unmatched becomes "Other", which gets OtherColor and no
 * glyph.
 */
namespace NasSync.Core.Storage;

/// <summary>The categories a drive is broken into — by what a file IS
/// (its content category), not the app it belongs to. Colours match
/// the ones used across the file area.</summary>
public static class FileKinds
{
    public sealed record Group(string Name, (double R, double G, double B) Color, string Glyph, HashSet<string> Exts);

    public static readonly (double R, double G, double B) OtherColor = (0.56, 0.58, 0.63);

    /// <summary>
    /// Groups are searched in order and the first set holding the extension wins, so an extension
    /// listed in two groups belongs to the earlier one.
    /// </summary>
    public static readonly Group[] Groups =
    {
        new("Photos", (0.96, 0.64, 0.22), "\uE91B", Set("jpg jpeg png heic heif gif tif tiff bmp webp raw cr2 cr3 nef arw dng orf rw2 raf srw psd psb xmp photoslibrary lrcat lrdata aplibrary")),
        new("Videos", (0.92, 0.36, 0.42), "\uE714", Set("mov mp4 m4v avi mkv wmv mts m2ts 3gp webm mpg mpeg braw r3d insv lrv fcpbundle imovielibrary tvlibrary")),
        new("Music & Audio", (0.84, 0.42, 0.86), "\uE8D6", Set("mp3 m4a m4b aac wav aiff aif flac alac ogg opus caf mid logicx band musiclibrary")),
        new("Documents",  (0.29, 0.56, 0.96), "\uE8A5", Set("pdf doc docx pages txt rtf md odt xls xlsx numbers csv ppt pptx key epub eml emlx msg one")),
        new("Archives & Disk Images", (0.58, 0.47, 0.96), "\uF012", Set("zip rar 7z tar gz tgz bz2 xz dmg iso img vmdk vdi qcow2 vhd vhdx pvm utm")),
        new("Backups", (0.18, 0.70, 0.70), "\uE81C", Set("sparsebundle sparseimage backupbundle tmbackup bak vbk vib hbk abk ipsw")),
        new("Apps & Code", (0.36, 0.73, 0.40), "\uE943", Set("app pkg framework bundle xcarchive dylib so o a jar exe msi swift py js ts json xml html css c h m cpp java go rs sh plist db sqlite log")),
    };

    /// <summary>Package bundles — one transferable file rather than a
    /// folder tree to descend, though the scan still counts their
    /// contents.</summary>
    public static readonly HashSet<string> Packages = Set(
        "photoslibrary aplibrary lrdata fcpbundle imovielibrary tvlibrary logicx band musiclibrary sparsebundle backupbundle app framework bundle xcarchive pvm utm");

    /// <summary>
    /// Splits on single spaces and skips the empty entries that doubled spaces would leave. The set
    /// compares ordinally, so lookups are case-sensitive and expect lower-case input like the value
    /// Ext returns.
    /// </summary>
    private static HashSet<string> Set(string words) =>
        new(words.Split(' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);

    /// <summary>Group name for an extension.</summary>
    public static string GroupOf(string ext) =>
        Groups.FirstOrDefault(g => g.Exts.Contains(ext))?.Name ?? "Other";

    /// <summary>
    /// Group names must match exactly, and "Other" or any unknown name gets OtherColor.
    /// </summary>
    public static (double R, double G, double B) ColorOf(string group) =>
        Groups.FirstOrDefault(g => g.Name == group)?.Color ?? OtherColor;

    /// <summary>
    /// Returns null for "Other" or any unknown name, even though the return type is declared
    /// non-nullable.
    /// </summary>
    public static string GlyphOf(string group) =>
        Groups.FirstOrDefault(g => g.Name == group)?.Glyph;

    /// <summary>Extension of a file name, lower-cased; "" for none.</summary>
    public static string Ext(string name)
    {
        int i = name.LastIndexOf('.');
        // Uses the last dot, so "a.tar.gz" gives "gz" and "Photo.JPG" gives "jpg". A dot at index
        // 0 (".profile") or at the very end ("file.") gives "".
        return i > 0 && i != name.Length - 1 ? name[(i + 1)..].ToLowerInvariant() : "";
    }
}
