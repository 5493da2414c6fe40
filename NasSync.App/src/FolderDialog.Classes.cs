/*
 * The two Windows common item dialog classes that FolderDialog.Run creates: the open dialog (for
 * folders and files to open) and the save dialog. Creating one with new makes the COM object,
 * which Run then reaches through IFileDialog and IFileOpenDialog.
 */
using System.Runtime.InteropServices;

namespace NasSync.App;

internal static partial class FolderDialog
{
    /// <summary>
    /// The shell's open dialog, CLSID_FileOpenDialog. It answers to IFileDialog and IFileOpenDialog.
    /// </summary>
    [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7"), ClassInterface(ClassInterfaceType.None)]
    private class FileOpenDialog
    {
    }

    /// <summary>
    /// The shell's save dialog, CLSID_FileSaveDialog. It answers to IFileDialog.
    /// </summary>
    [ComImport, Guid("C0B4E2F3-BA21-4773-8DBA-335EC946EB8B"), ClassInterface(ClassInterfaceType.None)]
    private class FileSaveDialog
    {
    }
}
