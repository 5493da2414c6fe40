/*
 * Points the program's data folder at a fresh temporary folder for the whole test run, before any test
 * reads it, so that no test touches the real per-user data.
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
}
