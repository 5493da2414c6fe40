/*
 * Opening a cloud drive's app from the Add a Pair sheet and from the Fill & Spill wait note, so the
 * user can sign in: its folder then turns up in the sheet, which reads the cloud folders again when
 * the window comes back in front. The app is started through the shell, off the page thread; if it
 * won't start, the user is told so.
 */
using System.Diagnostics;
using NasSync.Core;
using static NasSync.Core.CloudDrives;

namespace NasSync.App.Pages;

internal sealed partial class AddPairSheet
{
    /// <summary>
    /// Starts <paramref name="app"/>, the installed app of <paramref name="svc"/>; says so when it
    /// can't be started.
    /// </summary>
    internal static async Task OpenAppAsync(ServiceInfo svc, string app)
    {
        var problem = await Task.Run(() =>
        {
            try
            {
                using var started = Process.Start(new ProcessStartInfo(app) { UseShellExecute = true });
                return null;
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
            {
                return e.Message;
            }
        });
        if (problem == null)
        {
            Log.Write("app", "opened " + svc.App);
            return;
        }
        Log.Write("app", svc.App + " couldn't be opened: " + problem);
        await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE753", Warning = true,
            Title = svc.App + " didn't open",
            Subtitle = "Windows said: " + problem + " Open it from the Start menu, sign in, and its folder appears here.",
            Close = Ui.OkButton, Primary = "",
        });
    }
}
