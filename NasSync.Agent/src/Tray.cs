/*
 * The tray agent: the notification-area icon and its menu, around the agent service. It starts the
 * AgentService with this as its events, serves the agent's pipe for the window and for --stop, and
 * shows the service's status: the icon takes the overall tone (and turns while something runs),
 * its tip is TrayMenu.Tip, and its menu is TrayMenu.Build over the facts read when it opens, with
 * the icons of Icons, put where TrayMenu.Place says. A menu line's action is done here (opening
 * the window at a page, a folder or a link, what the window does to the pair files and settings)
 * or asked of the service (mount, sync). Notices become pop-ups that open the matching page when
 * clicked. After sleep the service is told it woke.
 * Quit, or a stop request over the pipe, stops the service and ends the program.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using NasSync.Core;
using NasSync.Core.Agent;
using NasSync.Core.Alerts;
using NasSync.Core.Bastion;
using NasSync.Core.Licensing;
using NasSync.Core.Nas;
using NasSync.Core.Protect;
using NasSync.Core.Status;
using NasSync.Core.Storage;
using NasSync.Core.Sync;

namespace NasSync.Agent;

/// <summary>
/// The icon in the notification area, its menu and pop-ups, for the agent service it runs.
/// </summary>
sealed class Tray : ApplicationContext, IAgentEvents
{
    /// <summary>The icon's outline: a NAS box with rounded corners, in a 32-pixel square.</summary>
    private const string Box = "M7 3 L25 3 Q29 3 29 7 L29 25 Q29 29 25 29 L7 29 Q3 29 3 25 L3 7 Q3 3 7 3 Z";

    private readonly AgentService _service;
    private readonly CancellationTokenSource _stop = new();
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu = new() { ShowItemToolTips = true };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 250 };
    private readonly SynchronizationContext _ui;
    private readonly Protection _protect = Protection.Default;

    /// <summary>Guards what the service's threads hand over: the status, its overview and the
    /// Bastion light.</summary>
    private readonly Lock _gate = new();
    private AgentStatus? _status;
    private Overview? _overview;
    private Light? _bastion;

    /// <summary>The requests asked of the service so far, the last one at the end.</summary>
    private Task _asked = Task.CompletedTask;

    /// <summary>The page the last pop-up opens when clicked.</summary>
    private string _popUpPage = "";

    /// <summary>How far the busy mark has turned, and what the icon was last drawn as.</summary>
    private int _frame;
    private string _drawn = "";
    private int _ticks;
    private bool _over;

    /// <summary>Shows the icon, starts the service with this tray as its events, and serves the pipe.</summary>
    public Tray()
    {
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        _icon = new NotifyIcon { Text = "NAS Sync" };
        // Either button opens the menu, built afresh each time.
        _icon.MouseUp += (_, _) => ShowMenu();
        _icon.BalloonTipClicked += (_, _) => OpenApp(_popUpPage);
        Redraw(Tone.Off, false);
        _icon.Visible = true;

        _service = new AgentService(Program.Options(manageStartAtSignIn: true), this);
        _service.Start();
        SystemEvents.PowerModeChanged += PowerChanged;

        // The pipe serves the window and --stop; it ends after answering a stop, which ends the tray.
        var pipe = new AgentPipeServer(AgentPipe.NameForCurrentUser(), _service.Handle);
        _ = Task.Run(() => pipe.RunAsync(_stop.Token)).ContinueWith(t =>
        {
            if (t.Exception is { } e)
            {
                Log.Write("agent", "the pipe stopped with an error: " + e.GetBaseException().Message);
            }
            _ui.Post(_ => ExitThread(), null);
        }, TaskScheduler.Default);

        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    // ----- what the service tells -----

    /// <summary>A pop-up that opens the window when clicked.</summary>
    public void Notice(string title, string message) =>
        PopUp(title, message, AlertPages.Of(title));

    /// <summary>A pop-up for a pair that changed state, when there is something to say.</summary>
    public void StateChanged(Pair pair, string from, string to, string title, string message)
    {
        if (title.Length > 0)
        {
            PopUp(title, message, TrayMenu.ClickPage(title, pair));
        }
    }

    /// <summary>A pop-up about a pair, opening that pair's page when clicked.</summary>
    public void Notify(Pair pair, string title, string message) =>
        PopUp(title, message, TrayMenu.ClickPage(title, pair));

    /// <summary>A run's progress shows through the status the service writes next; nothing more
    /// is done here.</summary>
    public void Progress(Pair pair, string text) { }

    /// <summary>Keeps the status and its overview, and shows them on the window's thread.</summary>
    public void StatusChanged(AgentStatus status, Overview overview)
    {
        using (_gate.EnterScope())
        {
            _status = status;
            _overview = overview;
        }
        _ui.Post(_ => Show(), null);
    }

    /// <summary>The Bastion light last read, for the service's overview.</summary>
    public Light? Bastion
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _bastion;
            }
        }
    }

    /// <summary>The status and its overview the service last handed over.</summary>
    private (AgentStatus? Status, Overview? Overview) Latest()
    {
        using (_gate.EnterScope())
        {
            return (_status, _overview);
        }
    }

    /// <summary>Shows a pop-up on the window's thread, remembering the page it leads to.</summary>
    private void PopUp(string title, string message, string page) => _ui.Post(_ =>
    {
        if (_over)
        {
            return;
        }
        _popUpPage = page;
        _icon.ShowBalloonTip(10_000, title, message.Length > 0 ? message : title, ToolTipIcon.None);
    }, null);

    /// <summary>Tells the service when the PC wakes from sleep.</summary>
    private void PowerChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
        {
            _service.Resumed();
        }
    }

    // ----- the icon -----

    /// <summary>Every quarter second: the busy mark turns; every five seconds the Bastion light
    /// the overview asks for is read again.</summary>
    private void Tick()
    {
        if (++_ticks % 20 == 1)
        {
            var settings = SettingsStore.TryLoad(1);
            if (settings is not null)
            {
                var bastions = Bastions(settings, Licenses.Current.Info().Basic);
                using (_gate.EnterScope())
                {
                    _bastion = bastions.Count > 0 ? TrayMenu.BastionLight(bastions) : null;
                }
            }
        }
        Show();
    }

    /// <summary>The tip and the icon from the latest status.</summary>
    private void Show()
    {
        if (_over)
        {
            return;
        }
        var (status, overview) = Latest();
        var busy = TrayMenu.Busy(status);
        if (busy)
        {
            _frame = (_frame + 1) % 8;
        }
        Redraw(overview?.Overall.Tone ?? Tone.Off, busy);
        var tip = status is not null && overview is not null ? TrayMenu.Tip(status, overview) : "NAS Sync";
        if (_icon.Text != tip)
        {
            _icon.Text = tip;
        }
    }

    /// <summary>Draws the icon when its tone, or the busy mark's turn, changed.</summary>
    private void Redraw(Tone tone, bool busy)
    {
        var key = tone + "|" + (busy ? _frame : -1);
        if (key == _drawn)
        {
            return;
        }
        _drawn = key;
        using var bitmap = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using var shape = PathData.Parse(Box);
            using var fill = new SolidBrush(ToneColor(tone));
            g.FillPath(fill, shape);
            if (busy)
            {
                // A three-quarter ring that turns an eighth each frame.
                using var pen = new Pen(Color.White, 3.5f);
                g.DrawArc(pen, 9, 9, 14, 14, _frame * 45, 270);
            }
            else
            {
                // Two drive bays.
                using var white = new SolidBrush(Color.White);
                g.FillRectangle(white, 9, 10, 14, 3);
                g.FillRectangle(white, 9, 19, 14, 3);
            }
        }
        var handle = bitmap.GetHicon();
        try
        {
            var old = _icon.Icon;
            _icon.Icon = (Icon)Icon.FromHandle(handle).Clone();
            old?.Dispose();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }

    /// <summary>The icon's colour for a tone.</summary>
    private static Color ToneColor(Tone tone) => tone switch
    {
        Tone.Good => Color.FromArgb(52, 199, 89),
        Tone.Warn => Color.FromArgb(255, 149, 0),
        Tone.Bad => Color.FromArgb(255, 59, 48),
        Tone.Busy => Color.FromArgb(10, 132, 255),
        _ => Color.FromArgb(142, 142, 147),
    };

    // ----- the menu -----

    /// <summary>Builds the menu and shows it beside the pointer, inside the screen the pointer is on.</summary>
    private void ShowMenu()
    {
        if (_over)
        {
            return;
        }
        FillMenu();
        var at = Cursor.Position;
        var where = TrayMenu.Place(at, _menu.GetPreferredSize(Size.Empty), Screen.FromPoint(at).WorkingArea);
        // The menu's window comes to the front, so a click anywhere else closes it.
        SetForegroundWindow(_menu.Handle);
        _menu.Show(where, ToolStripDropDownDirection.BelowRight);
    }

    /// <summary>Builds the menu afresh from what is known right now.</summary>
    private void FillMenu()
    {
        var old = _menu.Items.Cast<ToolStripItem>().ToList();
        _menu.Items.Clear();
        foreach (var item in old)
        {
            // The icons are kept by Icons for the next time, so the lines let go of them first.
            Unhook(item);
            item.Dispose();
        }
        // The icons are drawn for this screen's scale, in the menu's text colour.
        var size = (int)Math.Round(16 * _menu.DeviceDpi / 96.0);
        _menu.ImageScalingSize = new Size(size, size);
        Fill(_menu.Items, TrayMenu.Build(Facts()), size);
    }

    /// <summary>Takes the icon off a line and off the lines of its submenu.</summary>
    private static void Unhook(ToolStripItem item)
    {
        item.Image = null;
        if (item is ToolStripMenuItem menu)
        {
            foreach (ToolStripItem sub in menu.DropDownItems)
            {
                Unhook(sub);
            }
        }
    }

    /// <summary>One menu item for each line, with its submenu, its icon and what a click does.</summary>
    private void Fill(ToolStripItemCollection into, IEnumerable<TrayLine> lines, int size)
    {
        foreach (var line in lines)
        {
            if (line.Separator)
            {
                into.Add(new ToolStripSeparator());
                continue;
            }
            var item = new ToolStripMenuItem(line.Text)
            {
                Enabled = line.Enabled,
                Checked = line.Checked,
                ToolTipText = line.Tip,
                ShortcutKeyDisplayString = line.Detail.Length > 0 ? line.Detail : null,
                Image = Icons.Draw(line.Icon, size, SystemColors.MenuText),
            };
            if (line.Heading)
            {
                item.Font = new Font(item.Font, FontStyle.Bold);
            }
            if (line.Sub.Count > 0)
            {
                Fill(item.DropDownItems, line.Sub, size);
            }
            else if (line.Act != TrayAct.None)
            {
                var (act, arg) = (line.Act, line.Arg);
                item.Click += (_, _) => Do(act, arg);
            }
            into.Add(item);
        }
    }

    /// <summary>Everything the menu is built from, read now.</summary>
    private TrayFacts Facts()
    {
        var settings = SettingsStore.TryLoad(3) ?? new AppSettings();
        // The same files, safety check and protection the service's runs keep.
        var files = _service.Job.Runner.Files;
        var safety = _service.Job.Runner.Safety;
        var protect = _service.Job.Runner.Protect ?? _protect;
        var license = Licenses.Current.Info();
        var (status, overview) = Latest();
        var bastions = Bastions(settings, license.Basic);
        overview ??= Lights.Compute(settings, files, status, p => _service.Conflicts(p.Id), ProtectFacts.Read(protect), null, license.Basic, safety,
            null, bastions.Count > 0 ? TrayMenu.BastionLight(bastions) : null);
        var facts = new Dictionary<string, PairFacts>(StringComparer.Ordinal);
        var reasons = new Dictionary<string, string>(StringComparer.Ordinal);
        var used = new Dictionary<string, long>(StringComparer.Ordinal);
        var waits = new Dictionary<string, SpillWait>(StringComparer.Ordinal);
        foreach (var p in settings.FileSync.Pairs)
        {
            var f = PairFacts.Of(p, files, safety, _service.Conflicts(p.Id), () => PairSummaries.DestKind(p, settings), settings.Safety.Percent);
            facts[p.Id] = f;
            if (p.Enabled && PairReasons.Brief(f) is { } reason)
            {
                reasons[p.Id] = reason.Text;
            }
            if (FillSpill.Used(files, p.Id) is { } u)
            {
                used[p.Id] = u;
            }
            if (FillSpill.Wait(files, p.Id) is { } w)
            {
                waits[p.Id] = w;
            }
        }
        if (PairReasons.Notes(settings, files, safety, license.Basic) is (var words, Tone.Warn or Tone.Bad))
        {
            reasons["notes"] = words;
        }
        return new TrayFacts
        {
            Settings = settings,
            Overview = overview,
            Agent = status,
            NotesLast = NotesSync.LastSync(files),
            Bastions = bastions,
            License = license,
            Held = protect.HeldCount(),
            Used = used,
            SpillWaits = waits,
            Reasons = reasons,
            Facts = facts,
            StartAtSignInChangeable = StartAtSignIn.Folder is not null,
            NowUtc = DateTime.UtcNow,
        };
    }

    /// <summary>The Bastions as the window last showed them, while that window still runs, and
    /// from their folders otherwise.</summary>
    private static List<TrayBastion> Bastions(AppSettings settings, bool basic)
    {
        BastionsShown? shown = null;
        try
        {
            if (File.Exists(BastionsShown.DefaultFile))
            {
                shown = JsonSerializer.Deserialize<BastionsShown>(File.ReadAllText(BastionsShown.DefaultFile));
            }
            if (shown is not null)
            {
                using var window = Process.GetProcessById(shown.ProcessId);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            // Unreadable, or written by a window that has closed since.
            shown = null;
        }
        var state = new BastionState(BastionState.DefaultFile);
        return TrayMenu.BastionsNow(settings, shown, b => BastionVault.IsBastion(b.Bundle), id => state.Get(id).Pending, basic);
    }

    // ----- what a menu line does -----

    /// <summary>Does what a menu line stands for.</summary>
    private void Do(TrayAct act, string arg)
    {
        try
        {
            switch (act)
            {
                case TrayAct.Open:
                    OpenApp(arg);
                    break;
                case TrayAct.Folder:
                    Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { arg }, UseShellExecute = false })?.Dispose();
                    break;
                case TrayAct.Web:
                    Process.Start(new ProcessStartInfo(arg) { UseShellExecute = true })?.Dispose();
                    break;
                case TrayAct.MountNow:
                    Ask("mount-now");
                    break;
                case TrayAct.Mount:
                {
                    // As the window mounts one share: it is switched on, then the mount pass
                    // mounts every wanted share that isn't connected.
                    var (host, name) = (arg.Split('\t')[0], arg.Split('\t')[^1]);
                    SettingsStore.Update(s => (s.Nas.Find(host, name) ?? new()).Enabled = true);
                    Ask("reload");
                    Ask("mount-now");
                    break;
                }
                case TrayAct.SyncFiles:
                    Ask("sync-now");
                    break;
                case TrayAct.SyncNotes:
                    Ask("sync-now", "notes");
                    break;
                case TrayAct.EnableNotes:
                    SettingsStore.Update(s => s.Notes.Enabled = true);
                    Ask("reload");
                    Ask("sync-now", "notes");
                    break;
                case TrayAct.Again:
                    Ask("sync-now", arg);
                    break;
                case TrayAct.Ignore:
                {
                    var files = _service.Job.Runner.Files;
                    var done = Attention.Ignore(files, _service.Job.Runner.Safety, arg, Attention.Items(files, arg), AlertCenter.ForgetIn(AlertCenter.DefaultFolder));
                    if (done.Problem is { } problem)
                    {
                        PopUp("Nothing was ignored", problem, arg);
                        break;
                    }
                    var settings = SettingsStore.TryLoad(3);
                    Log.Write("agent", "[" + (settings?.FindPair(arg)?.DisplayName ?? arg) + "] " + Resolve.CountItems(done.Ignored) + " ignored");
                    // As the window does: a sync follows when Ignore says so and the pair is on.
                    if (done.Sync && (arg == "notes" ? settings?.Notes.Enabled == true : settings?.FindPair(arg) is { Enabled: true }))
                    {
                        files.Answered(arg);
                        Ask("sync-choice", arg);
                    }
                    Ask("reload");
                    break;
                }
                case TrayAct.Clear:
                    if (Attention.Clear(_service.Job.Runner.Files, _service.Job.Runner.Safety, arg, AlertCenter.ForgetIn(AlertCenter.DefaultFolder)))
                    {
                        Log.Write("agent", "[" + (arg == "notes" ? "Notes Sync" : SettingsStore.TryLoad(3)?.FindPair(arg)?.DisplayName ?? arg) + "] cleared");
                    }
                    Ask("reload");
                    break;
                case TrayAct.StartAtSignIn:
                {
                    // As the window does: the shortcut is changed first, and the setting saved only
                    // when that didn't fail.
                    var on = !(SettingsStore.TryLoad(3) ?? new AppSettings()).StartAtSignIn;
                    var change = StartAtSignIn.Apply(on, Environment.ProcessPath!);
                    if (change is not null)
                    {
                        Log.Write("agent", change.Words);
                    }
                    if (change?.Failed == true)
                    {
                        PopUp("Start at Sign-In wasn't changed", change.Words, "settings");
                        break;
                    }
                    SettingsStore.Update(s => s.StartAtSignIn = on);
                    Ask("reload");
                    break;
                }
                case TrayAct.Quit:
                    ExitThread();
                    break;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log.Write("agent", $"the tray couldn't do {act} {arg}: {e.Message}");
            PopUp("NAS Sync couldn't do that", e.Message, "");
        }
    }

    /// <summary>Asks the service, off the window's thread, as the window would over the pipe; one
    /// request after another, in the order asked.</summary>
    private void Ask(string command, string? argument = null) =>
        _asked = _asked.ContinueWith(_ =>
        {
            var reply = _service.Handle(new AgentRequest(command, argument));
            if (!reply.Ok)
            {
                PopUp("NAS Sync", reply.Message, "");
            }
        }, TaskScheduler.Default);

    /// <summary>Starts the window, at a page when one is named ("--page key", which the window's
    /// start reads).</summary>
    private void OpenApp(string page)
    {
        if (AppLocations.Find(AppLocations.App) is not { } app)
        {
            Log.Write("agent", "the window wasn't found, so it couldn't be opened");
            PopUp("NAS Sync's window isn't there", "It should be beside the agent, in " + AppContext.BaseDirectory + ".", "");
            return;
        }
        var start = new ProcessStartInfo(app) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(app)! };
        if (page.Length > 0)
        {
            start.ArgumentList.Add("--page");
            start.ArgumentList.Add(page);
        }
        Process.Start(start)?.Dispose();
    }

    // ----- the end -----

    /// <summary>Stops the service and the pipe, takes the icon away and ends the program.</summary>
    protected override void ExitThreadCore()
    {
        if (!_over)
        {
            _over = true;
            _timer.Stop();
            _icon.Visible = false;
            SystemEvents.PowerModeChanged -= PowerChanged;
            _stop.Cancel();
            _service.Stop();
        }
        base.ExitThreadCore();
    }

    /// <summary>Lets go of the timer, the icon, the menu and the service.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _icon.Icon?.Dispose();
            _icon.Dispose();
            _menu.Dispose();
            _service.Dispose();
            _stop.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>Frees the icon handle a bitmap made.</summary>
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);

    /// <summary>Brings a window to the front.</summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);
}
