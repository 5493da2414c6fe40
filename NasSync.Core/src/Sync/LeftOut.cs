using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
namespace NasSync.Core.Sync;

// A path left out of the backup, and why.
public sealed record LeftOut (LeftOutWhy Why, string Path, bool Patterns = false)
{
    // The pattern that leaves this path out.
    public string Pattern => Patterns ? "Path " + Path : DefaultIgnores.ExactPattern (Path);
    // The path as shown, with backslashes.
    public string Shown => (Patterns ? WholeFolders.Plain (Path) : Path).Replace ('/', '\\');
}
