using NasSync.Core;
using NasSync.Core.Agent;
using NasSync.Core.Alerts;
using NasSync.Core.Licensing;
using NasSync.Core.Nas;
using NasSync.Core.Storage;
using NasSync.Core.Sync;

namespace NasSync.Agent;

// The Windows face of the program. It runs in these ways:
//
//   NasSync.Agent                  the tray agent, one per signed-in user
//   NasSync.Agent --stop           asks the running agent to quit, and says whether it did (exit code 0 or 1)
//   NasSync.Agent --engine         the copying process; it reads requests from stdin and writes the
//                                  protocol to stdout
//   NasSync.Agent --headless       the agent with no window and no icon
//   NasSync.Agent --drive-letter   sets a drive letter and leaves
static class Program
{
    private const string SingleInstanceName = @"Local\NasSync.Agent";

    [STAThread]
    private static int Main(string[] args)
    {
        // Sets a drive letter and leaves, before the single-instance lock below.
        if (args.Length == 4 && args[0] == "--drive-letter")
        {
            FaultLog.Watch("drive letter");
            return DriveMount.ApplyLetter(args[1], args[2], args[3]);
        }

        // The copying process: runs the engine on stdin and stdout with the rest of the arguments.
        if (args.Length != 0 && args[0] == "--engine")
        {
            FaultLog.Watch("engine");
            // Both ways are UTF-8 without a byte order mark, whatever the console's code page.
            var utf8 = new System.Text.UTF8Encoding(false);
            using var input = new StreamReader(Console.OpenStandardInput(), utf8);
            using var output = new StreamWriter(Console.OpenStandardOutput(), utf8);
            return EngineHost.Run(args[1..], input, output, Console.IsInputRedirected);
        }

        if (args.Contains("--stop", StringComparer.OrdinalIgnoreCase))
        {
            var answer = AgentPipeClient.SendAsync("stop", TimeSpan.FromSeconds(3), default).GetAwaiter().GetResult();
            return answer is { Ok: true } ? 0 : 1;
        }

        // The agent runs as the signed-in user without elevation.
        if (Elevation.StartAgainWithout("agent", args)) return 0;

        // One running per person; a second instance just leaves.
        using var single = new OneInstance(SingleInstanceName);
        if (!single.IsFirst) return 0;

        Log.Write("agent", $"started, version {AppInfo.Version}, process {Environment.ProcessId}");
        FaultLog.Watch("agent");
        AppLocations.Remember(AppLocations.Agent);
        try
        {
            if (args.Contains("--headless", StringComparer.OrdinalIgnoreCase))
            {
                RunHeadless();   // no window, no icon
                return 0;
            }

            NotificationIdentity.Use(Path.Combine(AppContext.BaseDirectory, "NotificationIcon.png"));
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => FaultLog.Write("agent", "an error nothing caught (in the tray)", e.Exception);
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using var tray = new Tray();
            Application.Run(tray);
        }
        catch (Exception ex)
        {
            // An exception nothing above caught is logged, and the exit code is 2.
            Log.Write("agent", $"ended with an error: {ex}");
            return 2;
        }
        finally
        {
            Log.Write("agent", "quit");
        }
        return 0;
    }

    /// <summary>
    /// Runs the agent service and its pipe with no window.
    /// </summary>
    private static void RunHeadless()
    {
        using var service = new AgentService(Options(manageStartAtSignIn: false), null);
        service.Start();
        var pipe = new AgentPipeServer(AgentPipe.NameForCurrentUser(), service.Handle);
        pipe.RunAsync(CancellationToken.None).GetAwaiter().GetResult();
        service.Stop();
    }

    /// <summary>
    /// The agent service's options, the same for the tray and the headless agent but for whether it
    /// looks after the start at sign-in.
    /// </summary>
    internal static AgentOptions Options(bool manageStartAtSignIn) =>
        new()
        {
            ManageStartAtSignIn = manageStartAtSignIn,
            WatchFolders = true,
            MeasureUsage = true,
            UpdateProtection = true,
            License = Licenses.Current,
            AlertsFolder = AlertCenter.DefaultFolder,
            DesktopFolder = DesktopShortcuts.Desktop,
            Space = SpaceHistory.Default,
        };
}
