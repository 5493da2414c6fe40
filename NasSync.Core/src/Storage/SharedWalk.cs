/*
 * Runs a depth-first directory walk on a fixed number of background threads that all pull from one
 * last-in, first-out list guarded by a single lock. Each thread loops: it takes a folder from
 * Next, calls visit, and reports the result through Finished, which queues the found folders and
 * wakes idle threads. Next returns null once nothing waits and nothing runs. Meanwhile the calling
 * thread polls a completion event, calls tick, honours cancellation through Stop, and asks Stuck
 * whether every taken folder has been held too long; if so, it returns those folders and ends the
 * walk.
 */
namespace NasSync.Core.Storage;

/// <summary>
/// A pool of threads that walks a tree of directories, all of them sharing one list of
/// folders still to go into.
/// </summary>
public static class SharedWalk
{
	/// <summary>
	/// Walk a tree of directories with a pool of threads that share the one list of folders
	/// still to go into. Whichever thread is free takes them, so <c>threads</c> threads are
	/// kept busy until the list runs out.
	/// 
	/// <c>visit</c> runs on one folder and returns the folders inside it; every thread can call
	/// it at once, so it must only touch what that folder's own call put together. <c>name</c>
	/// names the threads, which is what shows up in the profiler.
	/// 
	/// A pool can stop making progress because every thread is blocked inside <c>visit</c>
	/// where it cannot be interrupted. Rather than leave the caller hanging until the network
	/// happens to come back, the walk gives up after <c>stuckAfter</c> and reports it through
	/// the return value: an empty list for a clean finish, or the folders that were taken and
	/// never finished when it gave up. Those are folders whose <c>visit</c> never returned, so
	/// handing them to a walker that really can stop loses nothing. A long scan falls inside
	/// the limit because the clock only runs while no thread is making progress.
	/// </summary>
	public static List<T> Run<T>(IEnumerable<T> first, int threads, Func<T, IReadOnlyList<T>> visit,
		CancellationToken ct, Action? tick = null, TimeSpan? every = null, TimeSpan? stuckAfter = null,
		string name = "NAS Sync walk")
		=> Run(first, threads, visit, ct, tick, every, stuckAfter, name, null);

	/// <summary>The one scan every shared walk goes through, so a test can read what it was.</summary>
	internal static List<T> Run<T>(IEnumerable<T> first, int threads, Func<T, IReadOnlyList<T>> visit,
		CancellationToken ct, Action? tick, TimeSpan? every, TimeSpan? stuckAfter, string name,
		Counts? counts)
	{
		// The same period sets how long an idle thread sleeps before rechecking and how often the
		// caller's loop ticks and checks for a cancel or a stall.
		var period = every ?? TimeSpan.FromMilliseconds(250);
		var queue = new WalkQueue<T>(first, counts);
		// A count of zero or less still starts one thread, so left can reach zero and done gets
		// set.
		var count = Math.Max(1, threads);
		var left = count;

		// Set only by the thread that brings left to zero, so a wait that returns true means every
		// thread has left its loop.
		var done = new ManualResetEventSlim();
		for (var i = 0; i < count; i++)
			new Thread(() =>
			{
				try
				{
					// Next returns null when the walk is over, stopped or cancelled, and that ends
					// this thread.
					while (queue.Next(period, ct) is var item && item is not null)
					{
						var (id, work) = item.Value;
						// Starts empty so that a visit that throws still reports its folder
						// finished, with nothing found, and the folder never shows up as stuck.
						IReadOnlyList<T> more = Array.Empty<T>();
						try { more = visit(work); }
						finally { queue.Finished(id, more); }
					}
				}
				finally
				{
					// Whether it broke, stopped, or ran to its end, count the thread out once.
					if (Interlocked.Decrement(ref left) == 0) done.Set();
				}
			})
			{ IsBackground = true, Name = name + " " + i }.Start();

		// Polls rather than waiting once, so cancel, tick and the stall check run every period
		// while threads work.
		while (!done.Wait(period))
			if (ct.IsCancellationRequested)
			{
				// Threads still inside visit keep running as background threads. Stop only keeps
				// them from taking more and makes Finished drop what they find. A cancel returns
				// the same empty list as a clean finish.
				queue.Stop();
				return [];
			}
			else
			{
				tick?.Invoke();
				// Once no thread has made progress for stuckAfter, give up and hand back the
				// folders that were taken and never finished, rather than hang until the
				// network comes back.
				if (stuckAfter is { } limit && queue.Stuck(limit) is { } leftover)
					return leftover;
			}

		// Every thread has left its loop, so nothing was left unfinished.
		return [];
	}

	/// <summary>
	/// The one list of folders still to go into, shared by the pool. A thread waits while it
	/// is empty but other threads are still walking, since one of them may be about to find
	/// more.
	/// 
	/// It hands out the folder found last, so a walk goes down one branch before the next and
	/// the list of folders still waiting stays small.
	/// </summary>
	private sealed class WalkQueue<T>(IEnumerable<T> first, Counts? counts)
	{
		/// <summary>
		/// Guards every field below and is the monitor that idle threads wait on and are pulsed
		/// through.
		/// </summary>
		private readonly object _gate = new();

		/// <summary>
		/// The folders still to go into: each one is taken off the back, and what <c>visit</c>
		/// found is added at the back.
		/// </summary>
		private readonly List<T> _waiting = [.. first];

		/// <summary>
		/// What has been taken and not yet finished, with when it was taken. <c>Stuck</c> reads
		/// this to tell whether any thread is still making progress, and hands these back when
		/// none is.
		/// </summary>
		private readonly Dictionary<int, (long Taken, T Work)> _running = [];
		/// <summary>
		/// Ids start at 1 and rise by one per take, so sorting by id gives the order in which
		/// folders were taken.
		/// </summary>
		private int _lastId;
		/// <summary>
		/// How many threads are inside Monitor.Wait right now; Finished uses it to cap how many it
		/// wakes.
		/// </summary>
		private int _idle;
		/// <summary>
		/// Set by Stop or Stuck; once set, Next hands out nothing and Finished drops the folders it
		/// is given.
		/// </summary>
		private bool _over;

		/// <summary>The next folder to walk — its id, for handing it back, and the folder.</summary>
		public (int id, T work)? Next(TimeSpan every, CancellationToken ct)
		{
			lock (_gate)
			{
				while (true)
				{
					if (_over || ct.IsCancellationRequested) return null;
					if (_waiting.Count > 0)
					{
						var last = _waiting.Count - 1;
						var work = _waiting[last];
						_waiting.RemoveAt(last);
						// The take time feeds Stuck: a folder counts as stuck once it has been
						// held for the limit.
						_running[++_lastId] = (Environment.TickCount64, work);
						return (_lastId, work);
					}
					// Nothing waits and nothing runs, so the walk is over: wake every waiting
					// thread to see it.
					if (_running.Count == 0)
					{
						Monitor.PulseAll(_gate);
						return null;
					}
					// Monitor.Wait gives up the lock while it waits, and returns after every at
					// the latest so a cancel is seen.
					_idle++;
					Monitor.Wait(_gate, every);
					_idle--;
					// Counted whether the thread was woken by a pulse or by the timeout.
					if (counts is not null) counts.Wakeups++;
				}
			}
		}

		/// <summary>Reports a folder done, and adds the folders inside it to be walked.</summary>
		public void Finished(int id, IReadOnlyList<T> found)
		{
			lock (_gate)
			{
				// Removed even after the walk has ended, so _running only holds folders whose
				// visit has not returned.
				_running.Remove(id);
				if (_over) return;
				_waiting.AddRange(found);
				// The last folder finished with nothing new, so every waiting thread is woken and
				// each gets null from Next.
				if (_running.Count == 0 && _waiting.Count == 0)
				{
					Monitor.PulseAll(_gate);
					return;
				}
				// Wake one idle thread per folder found; waking more would only have them
				// compete for the same folders.
				for (var i = 0; i < Math.Min(found.Count, _idle); i++)
					Monitor.Pulse(_gate);
			}
		}

		/// <summary>Ends the walk: no thread waits for the list any more and takes no more.</summary>
		public void Stop()
		{
			lock (_gate)
			{
				_over = true;
				Monitor.PulseAll(_gate);
			}
		}

		/// <summary>
		/// The folders taken and never finished, once nothing is waiting and every running
		/// folder has been taken for at least <paramref name="limit"/>, ending the walk — or
		/// null while any thread is still making progress.
		/// </summary>
		public List<T>? Stuck(TimeSpan limit)
		{
			lock (_gate)
			{
				var now = Environment.TickCount64;
				if (_over || _waiting.Count > 0 || _running.Count == 0
					|| _running.Values.Any(r => now - r.Taken < limit.TotalMilliseconds)) return null;
				_over = true;
				Monitor.PulseAll(_gate);
				// Sorted by id, so the folders come back in the order they were taken.
				return [.. _running.OrderBy(r => r.Key).Select(r => r.Value.Work)];
			}
		}
	}

	/// <summary>The one tally a shared walk keeps: how often a waiting thread woke.</summary>
	internal sealed class Counts
	{
		/// <summary>
		/// Raised only under the queue's lock, so it needs no atomic update.
		/// </summary>
		public long Wakeups;
	}
}
