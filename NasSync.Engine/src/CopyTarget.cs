/*
 * Opens a destination file and takes data either by filling spans from Next and reporting them
 * with Wrote, or through Write. At moves the write position, and Finish settles the length and can
 * flush before Dispose. Create uses the plain stream for new files no larger than AtOnce, or when
 * uncached writes are off. Change, for existing files, uses the uncached path whenever it is still
 * on. The uncached target queues asynchronous positioned writes of whole pieces, bounded by the
 * flow's current limit. On the first refusal it rewrites what is in flight through an ordinary
 * handle and stays plain.
 */
namespace NasSync.Engine;

/// <summary>Where a copy goes.</summary>
public abstract class CopyTarget : IDisposable
{
    public abstract Microsoft.Win32.SafeHandles.SafeFileHandle Handle { get; }

    /// <summary>Room for more of the file.</summary>
    public abstract Span<byte> Next();
    /// <summary>How much of what came back from Next was used.</summary>
    public abstract void Wrote(int bytes);
    public abstract void At(long offset);
    /// <summary>
    /// Length, when given, is where the file ends.
    /// </summary>
    public abstract void Finish(bool flush, long? length = null);

    protected abstract void Dispose(bool disposing);

    /// <summary>
    /// With Pieces at 8, AtOnce is 8 × 131072 = 1048576, so a new file of that size goes plainly
    /// and anything larger goes uncached; when others use the share the threshold is 2 × 131072 =
    /// 262144.
    /// </summary>
    public static CopyTarget Create(string path, NasFlow flow, long size, CancellationToken ct = default)
        => flow is null || !flow.Direct || size <= flow.AtOnce
            ? new PlainTarget(path, FileMode.CreateNew)
            : new NasTarget(path, FileMode.CreateNew, flow, size, ct);

    /// <summary>
    /// No size threshold here: the file already exists and is opened rather than created.
    /// </summary>
    public static CopyTarget Change(string path, NasFlow flow, long size, CancellationToken ct = default)
        => flow is null || !flow.Direct
            ? new PlainTarget(path, FileMode.Open)
            : new NasTarget(path, FileMode.Open, flow, size, ct);

    /// <summary>
    /// Copies the data in through <see cref="Next"/> and <see cref="Wrote"/>.
    /// </summary>
    public virtual void Write(ReadOnlySpan<byte> data)
    {
        while (data.Length > 0)
        {
            Span<byte> to = Next();
            int step = Math.Min(to.Length, data.Length);
            data.Slice(0, step).CopyTo(to);
            Wrote(step);
            data = data[step..];
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Opening an existing file also allows reads and lets others read; a new file is write-only
    /// and unshared.
    /// </summary>
    private static FileAccess Access(FileMode mode) => mode == FileMode.Open ? FileAccess.ReadWrite : FileAccess.Write;
    private static FileShare Share(FileMode mode) => mode == FileMode.Open ? FileShare.Read : FileShare.None;

    /// <summary>Writes through a plain file stream.</summary>
    private sealed class PlainTarget : CopyTarget
    {
        private const int Size = 1048576;

        private readonly FileStream _file;
        private readonly byte[] _buffer;
        private bool _over;

        public PlainTarget(string path, FileMode mode)
        {
            // bufferSize 1 turns off FileStream's own buffer, so every write goes straight to the
            // handle.
            _file = new FileStream(path, mode, Access(mode), Share(mode), bufferSize: 1, mode == FileMode.Open ? FileOptions.None : FileOptions.SequentialScan);
            // The pool may return a larger array; Next only ever exposes the first Size bytes.
            _buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(Size);
        }

        public override Microsoft.Win32.SafeHandles.SafeFileHandle Handle => _file.SafeFileHandle;

        public override Span<byte> Next() => _buffer.AsSpan(0, Size);

        public override void Wrote(int bytes) => _file.Write(_buffer, 0, bytes);

        /// <summary>
        /// Writes the caller's span directly, skipping the copy into the rented buffer.
        /// </summary>
        public override void Write(ReadOnlySpan<byte> data) => _file.Write(data);

        public override void At(long offset) => _file.Position = offset;

        public override void Finish(bool flush, long? length = null)
        {
            if (length is { } value)
            {
                _file.SetLength(value);
            }
            if (flush)
            {
                _file.Flush(flushToDisk: true);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!_over)
            {
                _over = true;
                System.Buffers.ArrayPool<byte>.Shared.Return(_buffer);
                _file.Dispose();
            }
        }
    }

    /// <summary>
    /// Writes whole pieces without the cache, several on the way at once, and only ever the one
    /// writer. If the place will not take this way, it remembers that and goes on normally.
    /// </summary>
    private sealed class NasTarget : CopyTarget
    {
        private readonly string _path;
        private readonly FileMode _mode;
        private readonly NasFlow _flow;
        private readonly long _size;
        private readonly CancellationToken _ct;
        /// <summary>
        /// Writes in flight, oldest first; only Arrived and the plain fallback remove them, after
        /// their tasks end.
        /// </summary>
        private readonly Queue<Sent> _onTheWay = new();

        private Microsoft.Win32.SafeHandles.SafeFileHandle _file;
        private NasPiece _piece;
        /// <summary>How much of the current piece is filled.</summary>
        private int _filled;
        /// <summary>Where the next piece goes, where the data written so far ends, and how long the file is now.</summary>
        private long _at, _end, _length;
        /// <summary>
        /// _proved means an uncached write has succeeded, so later refusals are errors rather than
        /// a reason to fall back; _plain means writes now go synchronously through an ordinary
        /// handle.
        /// </summary>
        private bool _begun, _proved, _plain, _over;

        public NasTarget(string path, FileMode mode, NasFlow flow, long size, CancellationToken ct)
        {
            _path = path;
            _mode = mode;
            _flow = flow;
            _size = size;
            _ct = ct;
            try
            {
                _file = File.OpenHandle(path, mode, Access(mode), Share(mode), FileOptions.Asynchronous | NasFlow.NoBuffering, 0);
            }
            catch (IOException e) when (NasFlow.NotThisWay(e))
            {
                // If the share refuses the uncached open, the target starts plain and uncached
                // writes are switched off for the flow.
                _file = Plainly(mode);
            }
            // Known length of an existing file, so Begin and Finish skip setting a length it
            // already has.
            _length = mode == FileMode.Open ? RandomAccess.GetLength(_file) : 0;
            _end = _length;
        }

        public override Microsoft.Win32.SafeHandles.SafeFileHandle Handle => _file;

        public override Span<byte> Next()
        {
            _piece ??= _flow.Take();
            return _piece.Memory.Span[_filled..];
        }

        public override void Wrote(int bytes)
        {
            _filled += bytes;
            // Real end of the data, unaffected by the sector padding SendTheRest adds.
            _end = Math.Max(_end, _at + _filled);
            if (_filled == NasFlow.Piece)
            {
                Send(NasFlow.Piece);
            }
        }

        public override void At(long offset)
        {
            // The partial piece is written at the old position before moving; otherwise its bytes
            // would land at the new offset.
            SendTheRest();
            _at = offset;
        }

        public override void Finish(bool flush, long? length = null)
        {
            SendTheRest();
            while (_onTheWay.Count > 0)
            {
                Arrived();
            }
            // Cuts off sector padding and preallocation: after 5000 bytes, 8192 were written but
            // _end is 5000, so the file is set back to 5000.
            if ((length ?? _end) != _length)
            {
                _length = length ?? _end;
                RandomAccess.SetLength(_file, _length);
            }
            if (flush)
            {
                RandomAccess.FlushToDisk(_file);
            }
        }

        /// <summary>Rounds up to whole sectors.</summary>
        private static long Sectors(long bytes) => (bytes + NasPiece.Sector - 1) / NasPiece.Sector * NasPiece.Sector;

        /// <summary>
        /// Sends the part-filled piece, padded to whole sectors unless writing plainly.
        /// </summary>
        private void SendTheRest()
        {
            if (_filled is 0)
            {
                return;
            }
            // Uncached writes need whole sectors: 5000 filled bytes become 8192, and the 3192
            // bytes after the data are zeroed so leftover pool contents are not written.
            int extra = _plain ? _filled : (int)Sectors(_filled);
            _piece.Memory.Span[_filled..extra].Clear();
            Send(extra);
        }

        private void Send(int bytes)
        {
            Begin();
            // Pieces is read again on each round, so a share that gets busier lowers the limit at
            // once; the oldest write is awaited until there is room.
            while (_onTheWay.Count >= _flow.Pieces)
            {
                Arrived();
            }
            NasPiece piece = _piece;
            _flow.Moving?.Invoke();
            if (_plain)
            {
                // A plain write ends before returning, so the same piece stays with the target and
                // is reused.
                RandomAccess.Write(_file, piece.Memory.Span[..bytes], _at);
            }
            else
            {
                _onTheWay.Enqueue(new Sent(_flow.Send(_file, piece.Memory[..bytes], _at, _ct), piece, bytes, _at));
                _flow.Note(_onTheWay.Count);
                // The queued write owns the piece until Arrived returns it to the pool.
                _piece = null;
            }
            _at += bytes;
            _length = Math.Max(_length, _at);
            _filled = 0;
        }

        /// <summary>Once, before the first piece goes, sets the file to its whole length in sectors.</summary>
        private void Begin()
        {
            if (_begun)
            {
                return;
            }
            _begun = true;
            // Nothing is preallocated in plain mode or when the file is already long enough.
            if (_plain || _size <= _length)
            {
                return;
            }
            try
            {
                // A 1000000-byte file reserves 245 sectors, 1003520 bytes; Finish trims it back to
                // the data.
                long space = Sectors(_size);
                RandomAccess.SetLength(_file, space);
                _length = space;
            }
            // There may be no room, or the length cannot be changed through a handle like this;
            // the writes go on anyway.
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Waits for the oldest piece on the way. If the first write fails because the share will
        /// not take it this way, the rest go plainly.
        /// </summary>
        private void Arrived()
        {
            // Peeked rather than dequeued, so a refused write stays in the queue for
            // SendThemPlainly to redo.
            Sent sent = _onTheWay.Peek();
            try
            {
                // Cancellation and any other failure reach the caller with the write still queued;
                // Dispose then lets it go.
                sent.Write.WaitAsync(_ct).GetAwaiter().GetResult();
            }
            catch (IOException e) when (!_proved && NasFlow.NotThisWay(e))
            {
                SendThemPlainly();
                return;
            }
            _proved = true;
            _onTheWay.Dequeue();
            _flow.GiveBack(sent.Piece);
        }

        /// <summary>
        /// Waits out the pieces on the way, opens the file again for plain writes and writes them
        /// again.
        /// </summary>
        private void SendThemPlainly()
        {
            // Every request must end before the handle it uses is closed; failures are ignored
            // because each piece is rewritten below.
            foreach (Sent stuck in _onTheWay)
            {
                try
                {
                    stuck.Write.WaitAsync(_ct).GetAwaiter().GetResult();
                }
                catch (IOException)
                {
                }
            }
            _file.Dispose();
            _file = Plainly(FileMode.Open);
            while (_onTheWay.TryDequeue(out Sent s))
            {
                // Each piece goes back to its own offset with its own length, in the order it was
                // queued.
                RandomAccess.Write(_file, s.Piece.Memory.Span[..s.Bytes], s.At);
                _flow.GiveBack(s.Piece);
            }
        }

        private Microsoft.Win32.SafeHandles.SafeFileHandle Plainly(FileMode mode)
        {
            _plain = true;
            // Shared through the flow, so later Create and Change calls choose plain targets.
            _flow.Direct = false;
            return File.OpenHandle(_path, mode, Access(_mode), Share(_mode), _mode == FileMode.Open ? FileOptions.None : FileOptions.SequentialScan);
        }

        protected override void Dispose(bool disposing)
        {
            if (_over)
            {
                return;
            }
            _over = true;
            if (_piece is not null)
            {
                _flow.GiveBack(_piece);
            }
            // Pieces whose writes do not end in time stay out of the pool rather than being reused
            // while the share may still read from them.
            _flow.LetGo(_onTheWay.Select(s => (s.Write, s.Piece)));
            _file.Dispose();
        }

        private readonly record struct Sent(Task Write, NasPiece Piece, int Bytes, long At);
    }
}
