/*
 * Shows the Windows common item dialog to choose folders, files to open, or a file name to save,
 * and returns file-system paths or null. Every public method funnels into Run. When a test
 * environment variable is set, Run returns answers from it instead of showing a dialog, cycling
 * through them with a per-kind counter. Otherwise it sets up the dialog's options, title, types
 * and start folder, shows it, and turns the chosen shell items into paths. It frees all COM
 * objects and unmanaged strings on every path out. A failure to open is logged and kept in
 * Failure, while a cancel leaves Failure null.
 */
using System.Runtime.InteropServices;
using NasSync.Core;

namespace NasSync.App;

/// <summary>
/// The common file dialog, for choosing folders, files to open, or a file to save.
/// </summary>
internal static partial class FolderDialog
{
    /// <summary>
    /// Dialog option flags that Run ORs onto the dialog's own defaults.
    /// </summary>
    const uint OverwritePrompt = 0x00000002, NoChangeDir = 0x00000008, PickFolders = 0x00000020,
        ForceFileSystem = 0x00000040, AllowMultiSelect = 0x00000200, PathMustExist = 0x00000800,
        FileMustExist = 0x00001000;
    const uint FileSystemPath = 0x80058000;
    /// <summary>
    /// The HRESULT that Show returns when the user dismisses the dialog; Run treats it as no
    /// choice, not as a failure.
    /// </summary>
    const int Cancelled = unchecked((int)0x800704C7);
    public const string ThisPc = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";

    /// <summary>
    /// Call counters for the canned answers, one per variable, so each call takes the next entry in
    /// turn.
    /// </summary>
    private static int _given;
    private static int _givenFiles;

    enum Kind { Folders, Open, Save }

    // Why the last chooser couldn't open, or null.
    public static string? Failure { get; private set; }

    /// <summary>
    /// Null when nothing was chosen, on cancel, or on failure.
    /// </summary>
    public static string? Pick(string? start, string title, string ok = "Choose", IntPtr owner = default) =>
        Run(Kind.Folders, start, title, ok, false, owner)?.FirstOrDefault();

    public static IReadOnlyList<string>? PickMany(string? start, string title, string ok = "Choose", IntPtr owner = default) =>
        Run(Kind.Folders, start, title, ok, true, owner);

    /// <summary>A file rather than a folder.</summary>
    public static string? PickFile(string? start, string title, string ok, IntPtr owner = default, params (string Name, string Spec)[] types) =>
        Run(Kind.Open, start, title, ok, false, owner, types)?.FirstOrDefault();

    /// <summary>Any number of files at once.</summary>
    public static IReadOnlyList<string>? PickFiles(string? start, string title, string ok, IntPtr owner = default, params (string Name, string Spec)[] types) =>
        Run(Kind.Open, start, title, ok, true, owner, types);

    /// <summary>Names a file that will be made rather than one that is chosen. Null when nobody saved.</summary>
    public static string? SaveFile(string? start, string title, string name, IntPtr owner = default, params (string Name, string Spec)[] types) =>
        Run(Kind.Save, start, title, "Save", false, owner, types, name)?.FirstOrDefault();

    /// <summary>
    /// Returns null on cancel, failure, or an empty canned entry. Failure is reset at the start of
    /// each call, so it only ever describes this call.
    /// </summary>
    private static List<string>? Run(Kind kind, string? start, string title, string ok, bool many, IntPtr owner, (string Name, string Spec)[]? types = null, string? name = null)
    {
        Failure = null;
        // A canned answer instead of the dialog, for checks that cannot click through one. Folders and
        // files each have a variable and a count of their own.
        if (kind == Kind.Folders)
        {
            var canned = Environment.GetEnvironmentVariable("NASSYNC_PICK_FOLDERS");
            if (!string.IsNullOrEmpty(canned))
            {
                // Entries are split on '|' and used round-robin. For example, with
                // "C:\a|C:\b*C:\c", the first call gives C:\a, a second call with many set gives
                // C:\b and C:\c, and a third gives C:\a again.
                var entries = canned.Split('|');
                var next = entries[_given++ % entries.Length];
                // A single pick returns the whole entry without splitting it on '*'.
                if (!many) return [next];
                var paths = next.Split('*', StringSplitOptions.RemoveEmptyEntries);
                return paths.Length > 0 ? paths.ToList() : null;
            }
        }
        else
        {
            var canned = Environment.GetEnvironmentVariable("NASSYNC_PICK_FILES");
            if (!string.IsNullOrEmpty(canned))
            {
                var entries = canned.Split('|');
                // File answers are always split on '*'. A single pick takes the first path, and an
                // entry left with no paths gives null.
                var paths = entries[_givenFiles++ % entries.Length].Split('*', StringSplitOptions.RemoveEmptyEntries);
                if (paths.Length == 0) return null;
                return many ? paths.ToList() : [paths[0]];
            }
        }
        object? dialog = null;
        var held = new List<IntPtr>();
        try
        {
            dialog = kind == Kind.Save ? new FileSaveDialog() : new FileOpenDialog();
            var d = (IFileDialog)dialog;
            // The dialog's current options are read first, so its defaults are kept and the flags
            // below are added to them.
            d.GetOptions(out var options);
            // Every kind gets these three flags; the kind then adds picking folders, requiring an
            // existing file, or prompting before overwriting.
            options |= NoChangeDir | ForceFileSystem | PathMustExist;
            options |= kind == Kind.Folders ? PickFolders | (many ? AllowMultiSelect : 0)
                     : kind == Kind.Open ? FileMustExist | (many ? AllowMultiSelect : 0)
                     : OverwritePrompt;
            d.SetOptions(options);
            if (title.Length > 0) d.SetTitle(title);
            d.SetOkButtonLabel(ok);
            if (kind != Kind.Folders && types is { Length: > 0 })
            {
                // The spec strings are only freed in finally, after the dialog is released,
                // because it may read them while it is showing.
                d.SetFileTypes((uint)types.Length, Specs(types, held));
                // The extension added to a name typed without one.
                if (kind == Kind.Save)
                {
                    // With a spec of "*.txt", the cut lands at index 1 and "txt" becomes the
                    // default extension. A spec with no dot, or one ending in a dot, sets no
                    // extension.
                    var cut = types[0].Spec.LastIndexOf('.');
                    if (cut >= 0 && cut < types[0].Spec.Length - 1) d.SetDefaultExtension(types[0].Spec[(cut + 1)..]);
                }
            }
            if (kind == Kind.Save && !string.IsNullOrEmpty(name)) d.SetFileName(name);
            // If the start path cannot be parsed into a shell item, the dialog opens wherever it
            // would by default, with no error.
            if (!string.IsNullOrEmpty(start) && SHCreateItemFromParsingName(start, 0, typeof(IShellItem).GUID, out var item) == 0)
            {
                d.SetFolder(item);
                Marshal.ReleaseComObject(item);
            }
            // With no owner given, the dialog is owned by the app's window when there is one.
            var result = d.Show(owner == 0 && App.Window != null ? App.Window.Handle : owner);
            if (result != 0)
            {
                if (result != Cancelled) Failed(kind, $"0x{result:X8}"); // the user cancelling is not a failure
                return null;
            }
            var picked = new List<string>();
            // Only Folders and Open kinds pass many as true, and both create a FileOpenDialog, so
            // the cast below holds.
            if (!many) { d.GetResult(out var single); Add(single!, picked); return picked; }
            ((IFileOpenDialog)dialog).GetResults(out var items);
            try
            {
                items.GetCount(out var count);
                for (uint i = 0; i < count; i++) { items.GetItemAt(i, out var one); Add(one!, picked); }
            }
            finally { Marshal.ReleaseComObject(items); }
            return picked;
        }
        catch (Exception e) when (e is COMException or InvalidCastException or UnauthorizedAccessException or ArgumentException or NotImplementedException)
        {
            // Only these exception kinds become a Failure. Any other kind propagates, though
            // finally still releases everything.
            Failed(kind, Describe(e));
            return null;
        }
        finally
        {
            // Drops every reference to the dialog's runtime wrapper at once. The spec blocks are
            // freed only after this.
            if (dialog != null) Marshal.FinalReleaseComObject(dialog);
            foreach (var block in held) Marshal.FreeCoTaskMem(block);
        }
    }

    // What a failure said beyond its class.
    internal static string Describe(Exception e)
    {
        // Gives the class name and the HResult as eight hex digits, then ": " and the message if
        // it is not blank.
        var text = $"{e.GetType().Name} 0x{e.HResult:X8}";
        var said = e.Message.Trim();
        return text + (said.Length > 0 ? ": " + said : "");
    }

    private static void Failed(Kind kind, string why)
    {
        // Kept for callers to read after a null result, so they can tell a failure from a cancel.
        Failure = why;
        Log.Write("app", $"the {(kind == Kind.Folders ? "folder" : "file")} chooser couldn't open: {why}");
    }

    // One block holding a name and a spec pointer per type; the strings behind them are freed with it
    // once the chooser has read them.
    private static nint Specs((string Name, string Spec)[] types, List<IntPtr> held)
    {
        // An array with one name pointer and one spec pointer per type, in that order, 2 × pointer
        // size bytes each. Every allocation goes into held, to be freed by Run.
        var block = Marshal.AllocCoTaskMem(nint.Size * 2 * types.Length);
        held.Add(block);
        for (var i = 0; i < types.Length; i++)
        {
            var name = Marshal.StringToCoTaskMemUni(types[i].Name);
            var spec = Marshal.StringToCoTaskMemUni(types[i].Spec);
            held.Add(name); held.Add(spec);
            Marshal.WriteIntPtr(block, nint.Size * 2 * i, name);
            Marshal.WriteIntPtr(block, nint.Size * 2 * i + nint.Size, spec);
        }
        return block;
    }

    private static void Add(IShellItem item, List<string> list)
    {
        try
        {
            // Asks for a file-system path. The returned string is freed by us, and the item is
            // released even when the call throws, so Run never releases items passed here.
            item.GetDisplayName(FileSystemPath, out var p);
            try
            {
                var path = Marshal.PtrToStringUni(p);
                if (!string.IsNullOrEmpty(path)) list.Add(path);
            }
            finally { Marshal.FreeCoTaskMem(p); }
        }
        finally { Marshal.ReleaseComObject(item); }
    }

    /// <summary>
    /// Returns an HRESULT; Run only uses the item when this is zero.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, nint bindContext, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem item);

    /// <summary>
    /// The slots are declared in vtable order, up to GetDisplayName, the last one called.
    /// </summary>
    [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint bindContext, ref Guid handler, ref Guid riid, out nint result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint form, out nint name);
    }

    // Declared up to the calls used, in the order of the interface's vtable.
    [ComImport, Guid("b63ea76d-1f85-456f-a19c-48159efa858b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemArray
    {
        /// <summary>
        /// The slots before GetCount are declared only to keep it and GetItemAt at their vtable
        /// positions.
        /// </summary>
        void BindToHandler(nint bindContext, ref Guid handler, ref Guid riid, out nint result);
        void GetPropertyStore(int flags, ref Guid riid, out nint store);
        void GetPropertyDescriptionList(nint keyType, ref Guid riid, out nint list);
        void GetAttributes(int flags, uint mask, out uint attributes);
        void GetCount(out uint count);
        void GetItemAt(uint index, out IShellItem item);
    }

    // Every slot in the vtable's order: the order is the interface's, not the order the call sites
    // appear in.
    [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialog
    {
        /// <summary>
        /// PreserveSig makes Show return its HRESULT instead of throwing, so Run can tell a cancel
        /// apart from a failure.
        /// </summary>
        [PreserveSig]
        int Show(nint owner);
        void SetFileTypes(uint count, nint specs);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(nint events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem item);
        void SetFolder(IShellItem item);
        void GetFolder(out IShellItem item);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName(out nint name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
        void AddPlace(IShellItem item, int place);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int result);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(nint filter);
    }

    /// <summary>
    /// This repeats every IFileDialog slot before its own. A ComImport interface takes its vtable
    /// layout only from the members declared in it, so GetResults must come after all of them.
    /// </summary>
    [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        [PreserveSig]
        int Show(nint owner);
        void SetFileTypes(uint count, nint specs);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(nint events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem item);
        void SetFolder(IShellItem item);
        void GetFolder(out IShellItem item);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName(out nint name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
        void AddPlace(IShellItem item, int place);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int result);
        void SetClientGuid(ref Guid guid);
        void ClearClientData();
        void SetFilter(nint filter);
        /// <summary>
        /// Used by Run only for multiple selection; the array is released after each of its items
        /// has been read.
        /// </summary>
        void GetResults(out IShellItemArray items);
        void GetSelectedItems(out IShellItemArray items);
    }
}
