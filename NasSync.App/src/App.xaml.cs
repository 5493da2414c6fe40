/*
 * The XAML application: loads App.xaml's resources, makes the one main window, and starts what runs
 * for the App's whole life on the window's thread (the status ticker, the update checks, the Bastion
 * watch, the tooltip hold). An error nothing caught goes to Faults, which decides whether the App
 * carries on. The page to open first comes from the command line as "--page <key>" (the tray opens
 * the App at a page this way); without one the Overview opens. A later start's key reaches the
 * running App through Reopened. Program.Main starts it through
 * XamlGeneratedProgram.XamlGeneratedMain() once Velopack and the elevation check have let it through;
 * that entry is generated from App.xaml (DISABLE_XAML_GENERATED_MAIN): by the XAML compiler on
 * Windows, by the stand-in in stubs/XamlStandIn elsewhere.
 */
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using NasSync.App.Pages;
using NasSync.Core;
using System;

namespace NasSync.App;

/// <summary>
/// The application object: the resources of App.xaml and the main window.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// The command-line switch that names the page to open at.
    /// </summary>
    public const string PageSwitch = "--page";

    /// <summary>
    /// The main window; null before launch and after it has closed.
    /// </summary>
    public static MainWindow? Window { get; private set; }

    /// <summary>
    /// Loads App.xaml and sends an error nothing caught on the window's thread to Faults.
    /// </summary>
    public App()
    {
        InitializeComponent();
        // Handled means carry on: Faults has written it down and, at most once in a while, told.
        UnhandledException += (_, e) => e.Handled = Faults.Report(e.Exception, "on the window's thread");
    }

    /// <summary>
    /// The page named after <see cref="PageSwitch"/> in the arguments, or "" when there is none.
    /// </summary>
    public static string PageIn(string[] args)
    {
        var i = Array.IndexOf(args, PageSwitch);
        return i >= 0 && i + 1 < args.Length ? args[i + 1].Trim() : "";
    }

    /// <summary>
    /// A second start handed its arguments to this App (Program.Main): the page they name is shown
    /// on the window's thread, and the window comes to the front.
    /// </summary>
    public static void Reopened(AppActivationArguments args)
    {
        var line = (args.Data as Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs)?.Arguments ?? "";
        var page = PageIn(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (Window is { } window)
        {
            GuardedQueue.Post(window.DispatcherQueue, () =>
            {
                if (page.Length > 0) window.ShowPage(page);
                window.Activate();
            });
        }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var window = new MainWindow();
        Window = window;
        // A close the window holds back (its Bastions still locking) leaves it the window.
        window.Closed += (_, e) => Window = e.Handled ? Window : null;

        // Each Start wants the window's thread, whose queue its timers and posts use.
        var queue = window.DispatcherQueue;
        AppState.Current.Start(queue);
        Updater.Current.Start(queue);
        BastionStore.Start(queue);
        FocusTips.Start();

        var page = PageIn(Environment.GetCommandLineArgs()[1..]);
        window.ShowPage(page.Length > 0 ? page : "overview");
        window.Activate();

        Faults.MakeTestErrorsIfAsked();
        // It waits for the window's root and for other dialogs by itself.
        _ = WhatsNewSheet.ShowAfterUpdateAsync();
    }
}
