/*
 * Sets up startup so that Velopack sees setup, update and uninstall events before the app starts.
 * An update stops the background agent, and an uninstall stops it and then removes its sign-in
 * start and notification entries. Otherwise Main may return early through Elevation, or hand a
 * second start's arguments to the App already running, and only then starts the XAML app.
 * StopAgent sends a stop request over the pipe, then waits for or kills each agent process
 * running from this app's folder.
 */
using NasSync.Core;
using NasSync.Core.Agent;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Windows.AppLifecycle;
using Velopack;

namespace NasSync.App;

public static class Program
{
    /// <summary>
    /// WinUI needs its UI thread in a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        // Velopack first: a setup run is handled and the process exits before anything below
        // happens, and on an update or an uninstall it asks the hooks below what to do without
        // starting the app at all.
        VelopackApp.Build()
            .OnBeforeUpdateFastCallback(_ => Installer.StopAgent("update"))
            .OnBeforeUninstallFastCallback(_ => Installer.Uninstalling())
            .SetAutoApplyOnStartup(false)
            .Run();

        // Before the framework starts, which would otherwise show its own window first.
        if (Elevation.StartAgainWithout("app", Environment.GetCommandLineArgs()[1..]))
        {
            // A true result ends this process here, before any UI is created.
            return;
        }

        // One App: a second start hands its arguments (the tray's --page key) to the copy already
        // running and ends before any window is made. The hand-over runs on a pool thread while
        // this single-threaded one waits, since blocking it on a call started here could hang.
        var main = AppInstance.FindOrRegisterForKey("main");
        if (!main.IsCurrent)
        {
            var args = AppInstance.GetCurrent().GetActivatedEventArgs();
            Task.Run(() => main.RedirectActivationToAsync(args).AsTask()).Wait();
            return;
        }
        main.Activated += (_, args) => App.Reopened(args);

        XamlGeneratedProgram.XamlGeneratedMain();
    }
}

/// <summary>
/// What happens to the background program when the app is updated or taken off.
/// </summary>
internal static class Installer
{
    /// <summary>
    /// Asks the background program to quit and waits for it, ending it outright if it
    /// doesn't.
    /// </summary>
    public static void StopAgent(string why)
    {
        try
        {
            // A null reply or a reply with Ok false leaves ok false. It only changes the wording
            // of the last log line, and the process search below runs either way.
            var ok = AgentPipeClient.SendAsync("stop", TimeSpan.FromSeconds(3)).GetAwaiter().GetResult()?.Ok ?? false;

            // Matched by the folder it runs from. By name alone, two copies of this same
            // program side by side would be mistaken for one another.
            var here = AppContext.BaseDirectory;

            foreach (var proc in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("NasSync.Agent.exe")))
            using (proc)
            {
                string? path = null;
                try
                {
                    // Reading MainModule can fail for a process that has already exited or that
                    // this process may not inspect. The path then stays null and that process is
                    // skipped.
                    path = proc.MainModule?.FileName;
                }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                }

                // This is a case-insensitive prefix test on the path, and a null path fails it.
                if (path?.StartsWith(here, StringComparison.OrdinalIgnoreCase) != true)
                {
                    continue;
                }

                // Each match gets eight seconds after the stop request before it is killed, then
                // three more to finish ending.
                if (!proc.WaitForExit(8000))
                {
                    proc.Kill();
                    var done = proc.WaitForExit(3000);
                    Log.Write("app", why + ": the agent didn't quit when asked, so it was ended" + (done ? "" : ", which Windows hasn't finished yet"));
                }
            }

            Log.Write("app", why + ": the agent " + (ok ? "quit" : "wasn't running"));
        }
        catch (Exception e) when (e is IOException or InvalidOperationException
                                    or System.ComponentModel.Win32Exception or TimeoutException or UnauthorizedAccessException)
        {
            Log.Write("app", why + ": the agent couldn't be stopped: " + e.Message);
        }
    }

    /// <summary>
    /// Takes back what this app put in place apart from its own program files: starting at
    /// sign-in, the bastions it has shown and its notification identity.
    /// </summary>
    public static void Uninstalling()
    {
        StopAgent("uninstall");

        var taken = StartAtSignIn.Apply(false, null, null);
        Core.Bastion.BastionsShown.Remove(null);
        NotificationIdentity.Remove();

        Log.Write("app", "uninstalled" + (taken == null ? "" : ": " + taken.Words));
    }
}
