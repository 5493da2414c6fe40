/*
 * What Windows' shell knows about files, for the browser and the Bastion's file list: the icon and
 * the kind Explorer shows for a name (asked by extension and cached, except for files that carry
 * their own icon), Explorer's own name order, the Open With chooser, and showing items selected in
 * an Explorer window. The icon comes from SHGetFileInfo as an HICON and is copied into a
 * WriteableBitmap, which is why this lives with the WinUI pages rather than in the core.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using NasSync.Core.Browser;

namespace NasSync.App.Pages;

/// <summary>Icons, kinds, name order and Explorer actions from the Windows shell.</summary>
internal static class BrowserShell
{
    private const uint ShgfiIcon = 0x100, ShgfiTypeName = 0x400, ShgfiUseFileAttributes = 0x10;
    private const uint FileAttributeNormal = 0x80, FileAttributeDirectory = 0x10;
    private static readonly Dictionary<string, ImageSource> Icons = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> Kinds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Explorer's order for two names: numbers inside them compare as numbers, "File 2" before "File 10".</summary>
    public static int CompareNames(string a, string b) => StrCmpLogicalW(a, b);

    /// <summary>The kind Explorer shows for an item, such as "Folder" or "Text Document".</summary>
    public static string Kind(BrowserItem item)
    {
        if (item.IsFolder) return "Folder";
        var ext = Path.GetExtension(item.Name);
        if (Kinds.TryGetValue(ext, out var known)) return known;
        var info = new SHFILEINFOW();
        var kind = SHGetFileInfoW("x" + ext, FileAttributeNormal, ref info, (uint)Marshal.SizeOf<SHFILEINFOW>(), ShgfiTypeName | ShgfiUseFileAttributes) != 0
                   && info.szTypeName.Length > 0
            ? info.szTypeName
            : ext.Length > 1 ? ext[1..].ToUpperInvariant() + " File" : "File";
        return Kinds[ext] = kind;
    }

    /// <summary>The icon Explorer shows for an item; files with icons of their own (programs, shortcuts, icons) are asked by path.</summary>
    public static ImageSource Icon(BrowserItem item)
    {
        var ext = item.IsFolder ? "" : Path.GetExtension(item.Name);
        var own = !item.IsFolder && ext.ToLowerInvariant() is ".exe" or ".lnk" or ".ico" or ".url" && File.Exists(item.Path);
        var key = item.IsFolder ? "\\folder" : ext;
        if (!own && Icons.TryGetValue(key, out var cached)) return cached;
        var info = new SHFILEINFOW();
        var image = SHGetFileInfoW(own ? item.Path : item.IsFolder ? "folder" : "x" + ext,
                        item.IsFolder ? FileAttributeDirectory : FileAttributeNormal, ref info, (uint)Marshal.SizeOf<SHFILEINFOW>(),
                        ShgfiIcon | (own ? 0 : ShgfiUseFileAttributes)) != 0 && info.hIcon != 0
            ? Bitmap(info.hIcon)
            : new WriteableBitmap(1, 1);
        if (!own) Icons[key] = image;
        return image;
    }

    /// <summary>Windows' Open With chooser for a file, over the given window.</summary>
    public static void OpenWith(string path, nint window)
    {
        var info = new OPENASINFO { pcszFile = path, oaifInFlags = 0x1 | 0x4 | 0x20 }; // allow registration, run it, hide the registration box
        if (SHOpenWithDialog(window, ref info) < 0)
            // Without the chooser, Windows' own "open with" verb does the same.
            Process.Start(new ProcessStartInfo("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + path) { UseShellExecute = false });
    }

    /// <summary>Open an Explorer window for each folder holding the paths, with them selected; null when it went, or why not.</summary>
    public static string? ShowInExplorer(IReadOnlyList<string> paths)
    {
        string? problem = null;
        foreach (var group in paths.GroupBy(p => BrowserFiles.Parent(p), StringComparer.OrdinalIgnoreCase))
        {
            var folder = ILCreateFromPathW(group.Key.Length == 0 ? group.First() : group.Key);
            var items = group.Key.Length == 0 ? [] : group.Select(ILCreateFromPathW).Where(p => p != 0).ToArray();
            try
            {
                if (folder == 0) { problem = group.First() + " couldn't be found."; continue; }
                var children = items.Select(ILFindLastID).ToArray();
                var hr = SHOpenFolderAndSelectItems(folder, (uint)children.Length, children, 0);
                if (hr < 0) problem = Marshal.GetExceptionForHR(hr)?.Message;
            }
            finally
            {
                if (folder != 0) ILFree(folder);
                foreach (var item in items) ILFree(item);
            }
        }
        return problem;
    }

    /// <summary>Copy an icon's pixels into a bitmap the UI can show, and free the icon.</summary>
    private static ImageSource Bitmap(nint icon)
    {
        try
        {
            if (!GetIconInfo(icon, out var ii)) return new WriteableBitmap(1, 1);
            try
            {
                GetObjectW(ii.hbmColor, Marshal.SizeOf<BITMAP>(), out var bm);
                var (w, h) = (bm.bmWidth, bm.bmHeight);
                if (w <= 0 || h <= 0) return new WriteableBitmap(1, 1);
                var header = new BITMAPINFOHEADER { biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
                var pixels = new byte[w * h * 4];
                var dc = GetDC(0);
                try { GetDIBits(dc, ii.hbmColor, 0, (uint)h, pixels, ref header, 0); }
                finally { ReleaseDC(0, dc); }
                // An icon with no alpha at all is an old opaque one: show it whole.
                var anyAlpha = false;
                for (var i = 3; i < pixels.Length; i += 4) if (pixels[i] != 0) { anyAlpha = true; break; }
                for (var i = 0; i < pixels.Length; i += 4)
                {
                    if (!anyAlpha) { pixels[i + 3] = 255; continue; }
                    // WriteableBitmap wants premultiplied colour.
                    var a = pixels[i + 3];
                    pixels[i] = (byte)(pixels[i] * a / 255);
                    pixels[i + 1] = (byte)(pixels[i + 1] * a / 255);
                    pixels[i + 2] = (byte)(pixels[i + 2] * a / 255);
                }
                var bitmap = new WriteableBitmap(w, h);
                using (var stream = bitmap.PixelBuffer.AsStream()) stream.Write(pixels, 0, pixels.Length);
                bitmap.Invalidate();
                return bitmap;
            }
            finally
            {
                if (ii.hbmColor != 0) DeleteObject(ii.hbmColor);
                if (ii.hbmMask != 0) DeleteObject(ii.hbmMask);
            }
        }
        finally { DestroyIcon(icon); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFOW
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OPENASINFO
    {
        public string pcszFile;
        public string? pcszClass;
        public int oaifInFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ICONINFO
    {
        public int fIcon, xHotspot, yHotspot;
        public nint hbmMask, hbmColor;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType, bmWidth, bmHeight, bmWidthBytes;
        public ushort bmPlanes, bmBitsPixel;
        public nint bmBits;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfoW(string path, uint attributes, ref SHFILEINFOW info, uint size, uint flags);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHOpenWithDialog(nint window, ref OPENASINFO info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint ILCreateFromPathW(string path);

    [DllImport("shell32.dll")]
    private static extern nint ILFindLastID(nint pidl);

    [DllImport("shell32.dll")]
    private static extern void ILFree(nint pidl);

    [DllImport("shell32.dll")]
    private static extern int SHOpenFolderAndSelectItems(nint folder, uint count, nint[] items, uint flags);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string a, string b);

    [DllImport("user32.dll")]
    private static extern bool GetIconInfo(nint icon, out ICONINFO info);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint window, nint dc);

    [DllImport("gdi32.dll")]
    private static extern int GetObjectW(nint handle, int size, out BITMAP bitmap);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER info, uint usage);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);
}
