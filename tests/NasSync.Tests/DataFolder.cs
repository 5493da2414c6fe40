/*
 * Points the program's data folder at a fresh temporary folder for the whole test run, before any test
 * reads it, so that no test touches the real per-user data; and makes the fresh temporary folders
 * the tests keep their own files in.
 */
using System.Runtime.CompilerServices;

namespace NasSync.Tests;

static class DataFolder
{
    [ModuleInitializer]
    internal static void UseTemporaryFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "nassync-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("NASSYNC_DATA_DIR", folder);
    }

    /// <summary>A new empty folder in the temporary folder, its name starting with what it holds.</summary>
    internal static string NewTemporary(string what) => Directory.CreateTempSubdirectory("nassync-" + what + "-").FullName;
}
