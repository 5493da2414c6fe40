/*
 * Writes down errors that nothing caught, in the program's own log, with the whole exception, so
 * a problem report carries where it happened. Watch hooks the process's last-chance events once:
 * an exception that ends the process, and a task's exception that no one looked at.
 */
namespace NasSync.Core;

/// <summary>The record of errors nothing else caught.</summary>
public static class FaultLog
{
    private static int _watching;

    /// <summary>From now on, an error no code caught is written down under <paramref name="who"/>
    /// (agent, app, engine...) before the process goes. Only the first call hooks anything.</summary>
    public static void Watch(string who)
    {
        if (Interlocked.Exchange(ref _watching, 1) != 0) return;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
                Write(who, e.IsTerminating ? "ended by an error nothing caught" : "an error nothing caught", ex);
            else
                Log.Write(who, "ended by an error nothing caught: " + e.ExceptionObject);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
            Write(who, "an error in a task nothing waited for", e.Exception);
    }

    /// <summary>Writes <paramref name="what"/> happened, and the exception with its stack, to the
    /// log under <paramref name="who"/>.</summary>
    public static void Write(string who, string what, Exception e) => Log.Write(who, what + ": " + e);
}
