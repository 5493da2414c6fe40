/*
 * Restores a window's saved position and size when it is built, fitting them to the screens
 * present now, then writes them back as the window moves, resizes or changes presenter. The
 * constructor loads the saved place and applies it through Open and ScaleOf. It calls the given
 * fallback when nothing was saved or the saved place cannot be applied. Every change restarts a
 * one-shot 600 ms timer, and its tick, like closing, runs Note. Note compares the current place
 * with the last one written and saves only when they differ.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using NasSync.Core;
using NasSync.Core.Status;
using System;
using System.IO;
using System.Runtime.InteropServices;
using Windows.Graphics;
using WinRT.Interop;

namespace NasSync.App;

/// Keeps where the window sits and how big it is, between launches.
///
/// A WinUI window starts wherever the layout happens to leave it, so every
/// launch gives you the same default and you move it back — which on a screen
/// you never intended to use means moving it back onto the one you do.
///
/// Each window keeps its own place (the status window is not the main one), and
/// the place is remembered in logical units rather than pixels, because it was
/// saved on one screen and may be opened on one with a different scale — the
/// laptop's panel and a monitor on the same desk are rarely the same. A place
/// read back is fitted to the screens there are now; one that cannot be used at
/// all leaves the window opening the way it would have.
///
/// The position and size are written on a short pause, so a window being dragged
/// or resized writes once it comes to rest rather than on every frame of it.
internal sealed class WindowKeeper {

	private readonly AppWindow _window;
	private readonly nint     _hwnd;
	private readonly string   _file;
	private readonly (double Width, double Height) _least;

	private readonly DispatcherQueueTimer _later;
	/// <summary>
	/// _place is the latest place noted and _kept the last one written successfully, so when the
	/// two are equal there is nothing new to save.
	/// </summary>
	private WindowPlace _place;
	private WindowPlace _kept;

	[DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
	[DllImport("shcore.dll")] private static extern int GetDpiForMonitor(nint monitor, int type, out uint x, out uint y);

	public WindowKeeper (Microsoft.UI.Xaml.Window window, string name,
		double leastWidth, double leastHeight, Action first)
	{
		_window = window.AppWindow;
		_hwnd   = WindowNative.GetWindowHandle(window);
		_file   = Path.Combine(AppPaths.DataFolder, name);
		_least  = (leastWidth, leastHeight);

		// The timer comes from the window's own dispatcher queue, so Note runs on the window's UI
		// thread like the Changed and Closing handlers.
		_later = window.DispatcherQueue.CreateTimer();
		_later.Interval    = TimeSpan.FromMilliseconds(600);
		_later.IsRepeating = false;
		GuardedQueue.OnTick(_later, Note);

		WindowPlace was = WindowPlace.Load(_file);
		// first runs when nothing was saved or Open could not apply the saved place, leaving the
		// window at its default placement.
		if (was == null || !Open(was)) {
			first();
		}

		// The smallest a window minimises to is measured in the screen's own pixels,
		// and the screen it ends up on may have a different scale from the one it was
		// laid out on. Setting it from the current scale and then recording the place
		// measured at that same scale keeps the two from drifting apart.
		var scale = Scale;
		var presenter = _window.Presenter as OverlappedPresenter;
		if (presenter != null) {
			// For example, a least width of 400 on a 144 DPI screen (scale 1.5) becomes a minimum
			// of 600 pixels.
			presenter.PreferredMinimumWidth  = (int) (leastWidth  * scale);
			presenter.PreferredMinimumHeight = (int) (leastHeight * scale);
		}

		// Taken after Open, so a window that is never moved or resized writes nothing when it
		// closes.
		_place = Here();
		_kept  = _place;
		// A window left maximised opens maximised, on the screen it was left on.
		if (was?.Maximized == true && presenter != null) {
			presenter.Maximize();
			// Left as it was: being maximised, the position and size are the screen's.
			_place = _place with { Maximized = true };
			_kept  = _place;
		}

		_window.Changed += (window, e) => {
			if (e.DidPositionChange || e.DidSizeChange || e.DidPresenterChange) {
				// Stopping before starting restarts the pause, so a drag keeps pushing the write
				// back until 600 ms pass without a change.
				_later.Stop();
				_later.Start();
			}
		};
		// Saved as the window closes, rather than trusting the pause to have come round.
		_window.Closing += (window, e) => Note();
	}

	/// <summary>
	/// Pixels per logical unit, taken from the window's current screen: 96 DPI gives 1.0 and 144
	/// DPI gives 1.5.
	/// </summary>
	private double Scale => GetDpiForWindow(_hwnd) / 96.0;

	private WindowPlace Here ()
		=> new(_window.Position.X, _window.Position.Y, _window.Size.Width, _window.Size.Height,
			Scale, false);

	/// Puts the window back where it was.
	///
	/// Where it is, what it is a scale of, and how big it is are each taken from
	/// whatever is on its screen now: the screen may have changed resolution or
	/// scale, or the place may have been noted on a screen that is no longer
	/// there, in which case it is fitted to the primary screen instead.
	private bool Open (WindowPlace was)
	{
		try {
			var area = DisplayArea.GetFromRect(
				new RectInt32(was.X, was.Y, was.Width, was.Height), DisplayAreaFallback.None);
			// With no fallback, GetFromRect returns null when the saved rectangle lies on no
			// current screen. here records that, and the primary screen's work area is used
			// instead.
			var here = area != null;
			area ??= DisplayArea.Primary;
			var work = area.WorkArea;
			var (x, y, width, height) = was.On(
				work.X, work.Y, work.Width, work.Height, ScaleOf(area),
				here, _least.Width, _least.Height);

			_window.Move(new PointInt32(x, y));
			_window.MoveAndResize(new RectInt32(x, y, width, height));
			return true;
		} catch (Exception e) when (e is COMException or ArgumentException) {
			// The window showing at its defaults is better than the app not opening.
			Log.Write("app", "the window's place couldn't be used: " + e.Message);
			return false;
		}
	}

	/// The scale at which a screen's own size was worked out, so that its width
	/// and height in logical units can be worked out again the same way.
	private double ScaleOf (DisplayArea area)
	{
		var monitor = Microsoft.UI.Win32Interop.GetMonitorFromDisplayId(area.DisplayId);
		// A return of 0 means the call succeeded. Otherwise the window's own scale stands in for
		// the screen's.
		return GetDpiForMonitor(monitor, 0 /* MDT_EFFECTIVE_DPI */, out var x, out _) == 0
			? x / 96.0 : Scale;
	}

	/// Writes the place, after a pause from the last change to it, and as the
	/// window closes.
	private void Note ()
	{
		var presenter = _window.Presenter as OverlappedPresenter;
		if (presenter == null) {
			return;
		}
		switch (presenter.State) {
		// The position and size of a window that is maximised or minimised are the
		// screen's, not the window's, and would open the restored window on it.
		case OverlappedPresenterState.Minimized: return;
		// The last restored bounds are kept and only the flag is set, so the next launch restores
		// those bounds and then maximises.
		case OverlappedPresenterState.Maximized: _place = _place with { Maximized = true }; break;
		default:                                 _place = Here(); break;
		}
		// _kept moves only when Save reports success, so a failed write is tried again at the next
		// note.
		if (_place != _kept && _place.Save(_file)) {
			_kept = _place;
		}
	}
}
