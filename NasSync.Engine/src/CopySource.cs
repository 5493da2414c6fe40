/*
 * Gives a copy one forward-only byte stream over a source file. Open picks a positional read on an
 * ordinary handle when there is no bound NasFlow or the file is at most flow.AtOnce bytes.
 * Otherwise it picks a NasSource, which borrows fixed pieces from the flow, keeps up to
 * flow.Pieces asynchronous reads queued in file order, and hands their bytes out as Read is
 * called. The flow is shared across files, so a refused unbuffered read turns off direct reads for
 * later files too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NasSync.Engine;

/// <summary>
/// The thing a file is copied from.
///
/// A file without a bound device (<see cref="NasFlow"/>), or one small
/// enough for the device to take at once, is a plain file handle read
/// where it stands. Any other file is read in pieces of 128 KiB, with up
/// to <c>Pieces</c> reads outstanding.
///
/// A NAS that refuses an unbuffered read is asked again cached: a first
/// read that fails that way is retried through a cached handle, and the
/// device is read cached from then on.
/// </summary>
public abstract class CopySource : IDisposable
{
    /// <summary>Up to this size a NAS-bound file is opened cached rather
    /// than unbuffered.</summary>
    internal const long CacheUpTo = 1L << 30;

    public abstract Microsoft.Win32.SafeHandles.SafeFileHandle Handle { get; }
    public abstract int Read(Span<byte> to);
    protected abstract void Dispose(bool disposing);

    /// <summary>The size is the caller's: they have measured the file,
    /// and this does not measure it again. The token cancels the reads
    /// that are waiting on the device.</summary>
    public static CopySource Open(string path, NasFlow? flow, long size, CancellationToken ct = default)
        => flow == null || size <= flow.AtOnce
            ? new PlainSource(path)
            : new NasSource(path, flow, size, ct);

    /// <summary>
    /// Loops because Read may return fewer bytes than asked, such as only what is left of the
    /// current piece. A result short of to.Length means the source ended.
    /// </summary>
    public int ReadFully(Span<byte> to)
    {
        int have = 0;
        while (have < to.Length)
        {
            int r = Read(to.Slice(have));
            if (r <= 0) break;
            have += r;
        }
        return have;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private sealed class PlainSource : CopySource
    {
        private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _file;
        private long _at;

        public PlainSource(string path) => _file = FileOps.OpenRead(path);

        public override Microsoft.Win32.SafeHandles.SafeFileHandle Handle => _file;

        public override int Read(Span<byte> to)
        {
            // The read is positional, so the handle carries no shared offset and _at alone tracks
            // progress. A zero at the end leaves _at unchanged.
            int r = RandomAccess.Read(_file, to, _at);
            _at += r;
            return r;
        }

        protected override void Dispose(bool disposing) => _file.Dispose();
    }

    private sealed class NasSource : CopySource
    {
        private readonly string _path;
        private readonly NasFlow _flow;
        private readonly CancellationToken _ct;
        private readonly long _length;
        private Microsoft.Win32.SafeHandles.SafeFileHandle _file;
        private bool _cached;                        // how _file was opened
        private NasPiece? _piece;                    // the piece being handed out
        private int _from, _to;
        private long _next;                          // the next read goes here
        // One read per piece, in order: what has been asked for and has
        // not been handed out yet.
        private readonly Queue<Asked> _onTheWay = new();
        private bool _proved;
        private bool _atEnd;
        private bool _over;
        private readonly record struct Asked(Task<int> Read, NasPiece Piece, long At);

        public NasSource(string path, NasFlow flow, long size, CancellationToken ct)
        {
            _path = path;
            _flow = flow;
            _ct = ct;
            // Example: with a Direct flow, a 512 MiB file is opened cached and a 2 GiB file
            // unbuffered. Once a flow is not Direct, every file is opened cached.
            _cached = size <= CacheUpTo || !flow.Direct;
            // A NAS that refuses the unbuffered open is asked again
            // cached.
            try
            {
                // The fallback is tried only when _cached is false, and OpenCached sets it, so the
                // retry cannot repeat.
                _file = Open();
            }
            catch (IOException ex) when (!_cached && NasFlow.NotThisWay(ex))
            {
                _file = OpenCached();
            }
            // The length comes from the open handle, not from the caller's size, so Ask stops at
            // the file's real end.
            _length = RandomAccess.GetLength(_file);
        }

        public override Microsoft.Win32.SafeHandles.SafeFileHandle Handle => _file;

        /// <summary>
        /// Hands the copy the bytes of the file in order, one piece at a
        /// time, asking the bound device for the next reads before the
        /// oldest one comes back, up to the number of reads in flight.
        /// Returns zero only at the end. A cancelled wait ends as the
        /// caller's own cancellation.
        /// </summary>
        public override int Read(Span<byte> to)
        {
            // Refills only when the current piece is used up. Setting _atEnd with an empty queue
            // lets the loop exit and Read return zero.
            while (_from == _to && !_atEnd)
            {
                Ask();
                if (_onTheWay.Count == 0)
                {
                    // Nothing left to ask for: the end of the file.
                    _atEnd = true;
                    continue;
                }
                Arrived();
            }
            // A short read still hands out its bytes. For a 300 KiB file the reads land at 0, 128
            // KiB and 256 KiB, and the last returns 44 KiB. _atEnd is set, yet those 44 KiB are
            // delivered before Read returns zero.
            int n = Math.Min(to.Length, _to - _from);
            if (n > 0)
            {
                _piece!.Memory.Span.Slice(_from, n).CopyTo(to);
                _from += n;
            }
            return n;
        }

        private Microsoft.Win32.SafeHandles.SafeFileHandle Open()
            => File.OpenHandle(_path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                FileOptions.Asynchronous | (_cached ? FileOptions.RandomAccess : NasFlow.NoBuffering));

        private Microsoft.Win32.SafeHandles.SafeFileHandle OpenCached()
        {
            _cached = true;
            // This NAS refuses unbuffered reads: the other files under
            // it are not asked for them either.
            _flow.Direct = false;
            return Open();
        }

        /// <summary>Gives back the piece that has been handed out and
        /// keeps the queue no deeper than <see cref="NasFlow.Pieces"/>,
        /// never asking past the file's end.</summary>
        private void Ask()
        {
            // The previous piece goes back only once Read has drained it, so the caller's bytes
            // are copied before the buffer returns to the flow.
            if (_piece != null)
            {
                _flow.GiveBack(_piece);
                _piece = null;
                _from = _to = 0;
            }
            // Reads are queued at consecutive 128 KiB offsets, so queue order is file order and
            // the oldest read always holds the next bytes to hand out.
            while (_next < _length && _onTheWay.Count < _flow.Pieces)
            {
                var piece = _flow.Take();
                _flow.Moving?.Invoke();
                // The last piece may come back as a short read.
                _onTheWay.Enqueue(new(_flow.Read(_file, piece.Memory, _next, _ct), piece, _next));
                _flow.NoteRead(_onTheWay.Count);
                _next += NasFlow.Piece;
            }
        }

        /// <summary>Waits for the read that has been waiting longest and
        /// hands out its piece; a short read marks the end of the file.
        /// If the very first unbuffered read is refused, everything
        /// outstanding is asked for again through a cached handle.</summary>
        private void Arrived()
        {
            var asked = _onTheWay.Peek();
            int size;
            try
            {
                // Only the oldest read is waited for; the later ones keep going on the device
                // meanwhile.
                size = asked.Read.WaitAsync(_ct).GetAwaiter().GetResult();
            }
            catch (IOException ex) when (!_cached && !_proved && NasFlow.NotThisWay(ex))
            {
                // This applies only before any read has succeeded and only on an unbuffered
                // handle; otherwise the refusal propagates. Returning leaves no piece out, so
                // Read's loop calls Ask again, which reissues the reads through the new cached
                // handle.
                AskForThemAgain();
                return;
            }
            // Once one read has succeeded, later refusals on this handle are no longer retried.
            _proved = true;
            _onTheWay.Dequeue();
            (_piece, _from, _to) = (asked.Piece, 0, size);
            _atEnd = size < NasFlow.Piece;
        }

        /// <summary>Drops every outstanding read, gives their pieces
        /// back, and reopens the file cached so that reading starts again
        /// at the oldest offset that was asked for.</summary>
        private void AskForThemAgain()
        {
            // Restarting at the oldest queued offset rereads everything not yet handed out,
            // because nothing from the queue has been delivered yet.
            _next = _onTheWay.Peek().At;
            while (_onTheWay.TryDequeue(out var asked))
            {
                // Each read is waited for before its piece goes back, so the device is done with
                // that buffer before another read can take it.
                try { asked.Read.WaitAsync(_ct).GetAwaiter().GetResult(); }
                catch (IOException) { }   // refused already; only its piece matters now
                _flow.GiveBack(asked.Piece);
            }
            _file.Dispose();
            _file = OpenCached();
        }

        protected override void Dispose(bool disposing)
        {
            // Dispose can run twice. The flag keeps pieces from being given back twice and the
            // handle from being disposed again.
            if (_over) return;   // already disposed
            _over = true;
            // The piece being handed out goes back, and the reads still
            // on the way are left to the flow together with their pieces.
            if (_piece != null) _flow.GiveBack(_piece);
            // The outstanding reads are not awaited here. The flow receives each task with its
            // piece, so Dispose does not block on the device.
            _flow.LetGo(_onTheWay.Select<Asked, (Task, NasPiece)>(a => (a.Read, a.Piece)));
            _file.Dispose();
        }
    }
}
