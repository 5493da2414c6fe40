/*
 * Registers a per-user identity in the current user's registry classes, with a display name and an
 * icon when the icon file exists, then tells the shell that this process carries that id. Any
 * non-blank data-directory variable selects the test id. Use runs at start and Remove at exit, and
 * both log failures instead of throwing.
 */
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace NasSync.Core.Agent;

/// <summary>The identity the agent's pop-ups announce themselves by.</summary>
/// <remarks>
/// Without this a pop-up wears the host process's identity.
///
/// The test host keeps its own id. The notification ids are one namespace per
/// user no matter which data directory made them, and reusing the agent's id
/// would mix a test's pop-ups with the real agent's.
/// </remarks>
public static partial class NotificationIdentity
{
    /// <summary>The file name of the notifications' icon.</summary>
    public const string IconFile = "NotificationIcon.png";

    /// <summary>The agent's id outside the tests.</summary>
    private const string RealId = "NasSync.Agent";

    /// <summary>
    /// Source-generated shell call that returns an HRESULT; Use treats anything but zero as failure
    /// and logs it as eight hex digits.
    /// </summary>
    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int SetCurrentProcessExplicitAppUserModelID(string appId);

    /// <summary>The id this process's notifications will carry.</summary>
    public static string AppId => IdFor(Environment.GetEnvironmentVariable("NASSYNC_DATA_DIR"));

    /// <summary>
    /// Null, empty or whitespace-only input gives the real id; any other value, whatever directory
    /// it names, gives the one test id.
    /// </summary>
    internal static string IdFor(string? testData) =>
        string.IsNullOrWhiteSpace(testData) ? RealId : "NasSync.Agent.Test";

    /// <summary>Names the id and where its icon stands, once, at start.</summary>
    /// <returns>False when the id couldn't be registered or set.</returns>
    public static bool Use(string iconPath)
    {
        // Read once, so the registry key and the process id set below always name the same id.
        var id = AppId;
        try
        {
            // IconUri is a path to an ICO or a PNG; anything else, and the toast
            // takes the executable's icon.
            using (var k = Registry.CurrentUser.CreateSubKey(KeyPath(id)))
            {
                k.SetValue("DisplayName", "NAS Sync");
                // A missing icon isn't fatal: the key is still written and the id still set, just
                // with no icon value.
                if (File.Exists(iconPath)) k.SetValue("IconUri", iconPath);
                else Log.Write("agent", $"the notifications' icon isn't there: {iconPath}");
            }
            var hr = SetCurrentProcessExplicitAppUserModelID(id);
            if (hr != 0) { Log.Write("agent", $"the notifications' app ID couldn't be set (0x{hr:X8})"); return false; }
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or SecurityException)
        {
            Log.Write("agent", $"the notifications' app ID couldn't be registered: {e.Message}");
            return false;
        }
    }

    /// <summary>Takes the registration away; at a clean exit.</summary>
    public static void Remove()
    {
        // The false argument turns an already absent key into a no-op instead of an error.
        try { Registry.CurrentUser.DeleteSubKey(KeyPath(AppId), false); }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or SecurityException)
        { Log.Write("app", $"the notifications' app ID couldn't be removed: {e.Message}"); }
    }

    /// <summary>
    /// Use and Remove both build the key here, so they agree on where the registration lives.
    /// </summary>
    private static string KeyPath(string id) => @"Software\Classes\AppUserModelId\" + id;
}
