/*
 * Keeps the app alive after errors that nothing else caught, and offers the user a way to report
 * them. Report writes each error to the fault log, counts how many came in the last ten seconds,
 * and decides whether the app should end. At most one notice dialog is queued to the window's
 * thread at a time. Run wraps one of our own callbacks so that an error in it goes through Report.
 * MakeTestErrorsIfAsked, driven by an environment variable, throws test errors along several
 * paths. FocusTips, in the same file, hides tooltips while focus moves and then puts them back.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using NasSync.Core;
using NasSync.Core.Status;

namespace NasSync.App;

/// <summary>Keeps an error nothing else caught from putting the app away. The caller decides whether
/// to carry on.</summary>
internal static class Faults
{
    private static readonly TimeSpan NoticeEvery = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Report allows up to five errors inside any ten-second span; the sixth one inside that span
    /// makes Report return false.
    /// </summary>
    private const int MostInTenSeconds = 5;

    private static readonly Lock Gate = new();
    /// <summary>
    /// Holds the tick counts of errors in the last ten seconds, oldest at the front. Gate guards
    /// this queue and both notice fields.
    /// </summary>
    private static readonly Queue<long> Recent = new();
    /// <summary>
    /// The tick count at which the last notice was queued, or null if no notice has been queued
    /// yet.
    /// </summary>
    private static long? _noticeShown;
    private static bool _noticeOpen;

    /// <summary>Writes the error down and says whether the app carries on. False when there is no
    /// window to show a notice in, or when more than MostInTenSeconds errors came within ten seconds.
    /// A notice is shown at most once every ten minutes, and never while one is still open.</summary>
    public static bool Report(Exception e, string where)
    {
        FaultLog.Write("app", "an error nothing caught (" + where + ")", e);
        // Milliseconds since the system started, so a change to the wall clock does not affect the
        // counting.
        var now = Environment.TickCount64;
        var window = App.Window;
        bool carryOn, tellThem;
        lock (Gate)
        {
            // Old entries are dropped before this error is counted. For example, with errors at 0,
            // 1, 2, 3 and 4 s, an error at 5 s makes the count 6, which ends the app. An error at
            // 10.5 s would first drop the one at 0.
            while (Recent.Count > 0 && now - Recent.Peek() > (long)TimeSpan.FromSeconds(10).TotalMilliseconds)
                Recent.Dequeue();
            Recent.Enqueue(now);

            carryOn = window != null && Recent.Count <= MostInTenSeconds;
            // For example, after a notice at minute 0, an error at minute 4 shows nothing. One at
            // minute 10 shows a notice again, but only if the first dialog has closed.
            tellThem = carryOn && !_noticeOpen && (_noticeShown == null || now - _noticeShown >= NoticeEvery.TotalMilliseconds);
            // The slot is claimed inside the lock, so two errors on different threads cannot both
            // queue a dialog.
            if (tellThem) { _noticeOpen = true; _noticeShown = now; }
        }
        if (!carryOn)
        {
            Log.Write("app", window == null
                ? "ending: the error came with no window open"
                : $"ending: more than {MostInTenSeconds} errors in ten seconds");
            return false;
        }
        if (tellThem)
        {
            // The dialog is ours from here. If its thread will not take it, give the slot back rather
            // than keep the next error from ever showing.
            if (!window!.DispatcherQueue.TryEnqueue(() => _ = ShowNoticeAsync()))
                lock (Gate) _noticeOpen = false;
        }
        return true;
    }

    /// <summary>For a piece of our own work the window cannot stop, so an error in it is written down,
    /// told, and otherwise left alone, unless Report decides the app should end.</summary>
    public static void Run(Action callback)
    {
        // When Report says to end, ExceptionDispatchInfo rethrows the error with its original
        // stack trace, as if it had never been caught here.
        try { callback(); }
        catch (Exception e)
        {
            // Reported and carrying on: not rethrowing is the whole point, unless Report returned false.
            if (!Report(e, "in a callback")) ExceptionDispatchInfo.Capture(e).Throw();
        }
    }

    /// <summary>Tells the user that something stopped, and offers to report it.</summary>
    private static async Task ShowNoticeAsync()
    {
        try
        {
            // Only the Secondary button leads on to ReportProblemAsync; OK or dismissing just
            // closes the notice.
            if (await Ui.ShowAsync(new Dialog
                {
                    Badge = "\uE783",
                    Tint = Mac.C("MacOrange"),
                    Title = "Something didn't finish",
                    Subtitle = "NAS Sync ran into an unexpected problem, so the last thing it was doing in this window stopped. Syncs and mounts carry on in the background, and the details are in NAS Sync's log.",
                    Callout = "If it happens again, Report a Problem starts an email to support. Show Logs in Help opens the log to attach.",
                    Primary = "OK",
                    Secondary = "Report a Problem",
                    Close = "",
                }) == ContentDialogResult.Secondary)
                await Pages.HelpDialog.ReportProblemAsync();
        }
        catch (Exception e)
        {
            // Do not report this one: if showing the notice keeps failing, that must not end the app.
            Log.Write("app", "couldn't show the notice about the error: " + e.Message);
        }
        finally
        {
            // Runs after the dialog closes, after the report step, and after a failure to show, so
            // the next allowed error can show a notice.
            lock (Gate) _noticeOpen = false;
        }
    }

    /// <summary>Set to one of the kinds below, this throws a test error in that place shortly after
    /// start, so a check can show the window still being there after one has been thrown.</summary>
    public const string TestVariable = "NASSYNC_TEST_FAULT";

    public static void MakeTestErrorsIfAsked()
    {
        // An unset variable or an unknown kind throws nothing.
        var which = Environment.GetEnvironmentVariable(TestVariable);
        if (which == "timer")
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            // The timer is stopped before the throw, so the tick fires once.
            timer.Tick += (_, _) => { timer.Stop(); throw new InvalidOperationException("a test error in a timer's tick"); };
            timer.Start();
            return;
        }
        if (which == "queue")
        {
            // The queue is read here on the calling thread. The background task then posts to it
            // from a thread-pool thread.
            var queue = App.Window!.DispatcherQueue;
            _ = Task.Run(async () =>
            {
                await Task.Delay(1500);
                GuardedQueue.Post(queue, () => throw new InvalidOperationException("a test error in a queued callback"));
            });
            return;
        }
        if (which == "queue-timer")
        {
            Ui.After(App.Window!.DispatcherQueue, TimeSpan.FromMilliseconds(1500), () => throw new InvalidOperationException("a test error in a queue timer's tick"));
            return;
        }
        if (which == "storm")
        {
            // Eight errors fire 300 ms apart, from 1800 to 3900 ms after start. All fall inside
            // one ten-second span, which is more than MostInTenSeconds.
            for (var i = 1; i <= 8; i++)
                FailAfterAnAwait(1500 + i * 300, "test error " + i + " of a storm");
            return;
        }
        if (which != "after-await") return;
        // The error after the await comes back through the window's synchronization context.
        FailAfterAnAwait(1500, "a test error after an await");
    }

    /// <summary>
    /// Being async void, the error thrown after the await has no Task to land in.
    /// </summary>
    private static async void FailAfterAnAwait(int milliseconds, string message)
    {
        await Task.Delay(milliseconds);
        throw new InvalidOperationException(message);
    }
}

/// <summary>
/// Holds back the tooltips of an element gaining focus and of everything around it while focus
/// moves that way, and gives them back once focus has arrived, or after a second at most.
/// </summary>
internal static class FocusTips
{
    /// <summary>
    /// This hook id is passed to SetWindowsHookExW along with this thread's id, so Seen only sees
    /// messages this thread takes off its own queue.
    /// </summary>
    private const int GetMessageHook = 3;

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    private static HookProc? _seen;

    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    private static extern nint SetWindowsHookExW(int idHook, HookProc proc, nint module, uint threadId);

    [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    private static extern uint GetCurrentThreadId();

    /// <summary>
    /// Set by Seen on the first key-down message, and passed to FocusHold.ShouldHold. Nothing shown
    /// here sets it back to false.
    /// </summary>
    private static bool _keyPressed;
    /// <summary>
    /// The one hold in force, or null. Every stale callback compares its own Held with this field
    /// before acting.
    /// </summary>
    private static Held? _held;
    private static readonly TimeSpan AtMost = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Calling this again is a no-op; the hook and the GettingFocus handler are added only once.
    /// </summary>
    public static void Start()
    {
        if (_seen != null) return;
        _seen = Seen;
        // The delegate is kept in _seen so the hook's callback is never collected.
        SetWindowsHookExW(GetMessageHook, _seen, 0, GetCurrentThreadId());
        FocusManager.GettingFocus += Getting;
    }

    /// <summary>
    /// Maps WinUI's focus state onto FocusHold's own enum. Any value not listed becomes Unknown.
    /// </summary>
    private static FocusHold.Came Came(FocusState state) => state switch
    {
        FocusState.Programmatic => FocusHold.Came.Programmatic,
        FocusState.Keyboard => FocusHold.Came.Keyboard,
        FocusState.Pointer => FocusHold.Came.Pointer,
        _ => FocusHold.Came.Unfocused,
    };

    private static FocusHold.Device Device(FocusInputDeviceKind kind) => kind switch
    {
        FocusInputDeviceKind.Keyboard => FocusHold.Device.Keyboard,
        FocusInputDeviceKind.Mouse => FocusHold.Device.Mouse,
        FocusInputDeviceKind.Touch => FocusHold.Device.Touch,
        FocusInputDeviceKind.Pen => FocusHold.Device.Pen,
        FocusInputDeviceKind.GameController => FocusHold.Device.GameController,
        _ => FocusHold.Device.None,
    };

    /// <summary>
    /// Runs before focus moves. It decides whether to hold, then collects every tooltip from the
    /// new element up to the root and clears them.
    /// </summary>
    private static void Getting(object? sender, GettingFocusEventArgs e)
    {
        // Any earlier hold is let go first, so its tips come back before a new set is taken.
        GiveBack();
        if (e.Cancel) return;
        if (!FocusHold.ShouldHold(Came(e.FocusState), Device(e.InputDevice), _keyPressed)) return;
        if (e.NewFocusedElement is not UIElement target) return;

        var tips = new List<(UIElement Element, object Text)>();
        // Walks the visual tree from the target to the root. For example, a button inside a panel
        // that has its own tip adds two entries, button first.
        for (DependencyObject? o = target; o != null; o = VisualTreeHelper.GetParent(o))
            if (o is UIElement element && ToolTipService.GetToolTip(element) is { } text)
                tips.Add((element, text));
        if (tips.Count == 0) return;

        var held = new Held(target, tips);
        // The handler needs the Held instance itself, so it is assigned after construction rather
        // than passed in.
        held.Back = (_, _) => GiveBackLater(held);
        target.GotFocus += held.Back;
        _held = held;

        // Whatever was already showing yields, so there is never a second tooltip. They are put
        // back when the hold lets go.
        foreach (var (element, _) in tips)
            ToolTipService.SetToolTip(element, null);

        // The fallback after one second releases only this hold. If a later hold replaced it, or
        // it was already given back, it does nothing.
        Ui.After(target.DispatcherQueue, AtMost, () => { if (_held == held) GiveBack(); });
    }

    /// <summary>
    /// Records which element's GotFocus to unhook, and each element with the tip it had before
    /// clearing.
    /// </summary>
    private sealed class Held(UIElement element, List<(UIElement Element, object Text)> tips)
    {
        public UIElement Element { get; } = element;
        public List<(UIElement Element, object Text)> Tips { get; } = tips;
        public RoutedEventHandler Back { get; set; } = (_, _) => { };
    }

    /// <summary>
    /// Posting to the queue rather than giving back inside GotFocus means the tips return only
    /// after the focus change has finished.
    /// </summary>
    private static void GiveBackLater(Held held) =>
        GuardedQueue.Post(held.Element.DispatcherQueue, () => { if (_held == held) GiveBack(); });

    private static void GiveBack()
    {
        // Clears _held before restoring, so a repeated call or a late callback finds nothing to
        // do.
        if (_held is not { } held) return;
        _held = null;
        held.Element.GotFocus -= held.Back;
        foreach (var (element, text) in held.Tips)
            // Only where nothing else has set a tip in the meantime.
            if (ToolTipService.GetToolTip(element) == null) ToolTipService.SetToolTip(element, text);
    }

    /// <summary>
    /// The message hook callback. It only marks that a key was pressed, and always passes the
    /// message on.
    /// </summary>
    private static nint Seen(int code, nint wParam, nint lParam)
    {
        // PM_REMOVE only.
        if (code == 0 && wParam == 1 && lParam != 0)
        {
            // The message id sits right after the window handle in the MSG structure that lParam
            // points to.
            var msg = (uint)Marshal.ReadInt32(lParam, nint.Size);
            const uint WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;
            if (msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN) _keyPressed = true;
        }
        return CallNextHookEx(0, code, wParam, lParam);
    }
}
