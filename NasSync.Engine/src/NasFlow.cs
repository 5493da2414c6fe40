/*
 * Paces copies to a share by turning what is known about other users of the share into a limit on
 * pieces in flight. It lends out sector-aligned, pinned buffers from a shared pool and routes
 * positioned reads and writes through replaceable delegates. Targets take a piece, fill it, send
 * it, and give it back once its write has ended; LetGo returns whatever finishes within a short
 * deadline. Direct is shared by every target using this flow, so one refusal turns uncached writes
 * off for all later copies. Counters record how many requests were made and the most that were in
 * flight at once.
 */
namespace NasSync.Engine;

/// <summary>
/// How many pieces a copy to the NAS keeps on the way at once, depending on who else uses the
/// share, and the pieces it writes with.
/// </summary>
public sealed class NasFlow
{
    /// <summary>
    /// One piece being written, copied or compared.
    /// </summary>
    public const int Piece = 131072;

    /// <summary>The most pieces on the way at once while nobody else uses the share.</summary>
    public const int Alone = 8;
    /// <summary>The most pieces on the way at once while someone else uses the share.</summary>
    public const int Beside = 2;
    /// <summary>The most pieces on the way at once while someone else is copying to the share.</summary>
    public const int Among = 1;

    /// <summary>Opens a file without the system cache.</summary>
    internal const FileOptions NoBuffering = (FileOptions)0x20000000;

    /// <summary>
    /// One deadline shared by all the pieces LetGo waits on, not a timeout for each piece.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Pool of pieces, guarded by locking the stack itself; it grows when empty and is never
    /// trimmed.
    /// </summary>
    private readonly Stack<NasPiece> _free = new();

    /// <summary>Protects <see cref="Busy"/> variable and the counts Note and NoteRead keep.</summary>
    private readonly Lock _lock = new();

    /// <summary>
    /// Whether writes without the cache still work here; turned off once a target had to go back
    /// to plain writes.
    /// </summary>
    private int _direct = 1;

    /// <summary>
    /// Last value set through Busy; ignored whenever Ask is given.
    /// </summary>
    private NasBusy _told;

    /// <summary>
    /// How to find out now. When given, it is asked instead of using what was last set on
    /// <see cref="Busy"/>.
    /// </summary>
    public Func<NasBusy>? Ask { get; init; }

    /// <summary>Who else wants the same share right now.</summary>
    public NasBusy Busy
    {
        get
        {
            // Ask is called on every read, without the lock, so each check of Pieces sees the
            // share as it is at that moment.
            if (Ask is { } ask)
            {
                return ask();
            }
            using (_lock.EnterScope())
            {
                return _told;
            }
        }
        set
        {
            using (_lock.EnterScope())
            {
                _told = value;
            }
        }
    }

    /// <summary>
    /// How many pieces of this task may be on the way at the same moment.
    /// </summary>
    public int Pieces
    {
        get
        {
            NasBusy now = Busy;
            // Only Others and Copying matter: no others gives 8, others with any copying gives 1,
            // and others who are not copying give 2.
            if (now.Others <= 0)
            {
                return Alone;
            }
            return now.Copying > 0 ? Among : Beside;
        }
    }

    /// <summary>The least of a file worth writing as parts that are not stuck together.</summary>
    internal long AtOnce => Math.Max(Beside, Pieces) * Piece;

    /// <summary>Whether targets may still write without the cache.</summary>
    internal bool Direct
    {
        // Volatile because targets on other threads turn this off while Create and Change read it
        // for later copies.
        get => Volatile.Read(in _direct) != 0;
        set => Volatile.Write(ref _direct, value ? 1 : 0);
    }

    /// <summary>
    /// Called just before each piece is read or written. <see langword="null"/> for nothing.
    /// </summary>
    public Action? Moving { get; init; }

    /// <summary>
    /// Most and MostRead keep the highest in-flight counts passed to Note and NoteRead; Sent and
    /// Asked count the calls.
    /// </summary>
    internal int Most { get; private set; }
    internal int Sent { get; private set; }
    internal int MostRead { get; private set; }
    internal int Asked { get; private set; }

    /// <summary>Stand-ins for the positioned calls behind <see cref="Send"/> and <see cref="Read"/>.</summary>
    internal Func<Microsoft.Win32.SafeHandles.SafeFileHandle, ReadOnlyMemory<byte>, long, CancellationToken, Task>? Sender { get; init; }
    internal Func<Microsoft.Win32.SafeHandles.SafeFileHandle, Memory<byte>, long, CancellationToken, Task<int>>? Reader { get; init; }

    /// <summary>
    /// Reads into <paramref name="to"/> from <paramref name="at"/>, a piece at a time unless the
    /// task is alone, and stops early at the end of the file.
    /// </summary>
    public int ReadPart(Microsoft.Win32.SafeHandles.SafeFileHandle file, Span<byte> to, long at)
    {
        int total = 0;
        while (total < to.Length)
        {
            // Each part ends at one more piece or at the end of the span, whichever comes first;
            // when alone it takes the whole remaining span. For example, a 300000-byte span that
            // is not alone reads 131072, then 131072, then 37856 bytes.
            Span<byte> part = to.Slice(total, Math.Min(to.Length, total + (Pieces == Alone ? to.Length : Piece)) - total);
            Moving?.Invoke();
            // Reads here are synchronous and one at a time, so NoteRead always records one in
            // flight.
            NoteRead(1);
            int read = RandomAccess.Read(file, part, at + total);
            total += read;
            // A short read ends the loop, so the result can be less than the span's length; zero
            // means nothing was left at that offset.
            if (read < part.Length)
            {
                break; // there is no more of the file after this
            }
        }
        return total;
    }

    internal Task Send(Microsoft.Win32.SafeHandles.SafeFileHandle file, ReadOnlyMemory<byte> piece, long at, CancellationToken ct)
        => Sender is not null ? Sender(file, piece, at, ct) : RandomAccess.WriteAsync(file, piece, at, ct).AsTask();

    internal Task<int> Read(Microsoft.Win32.SafeHandles.SafeFileHandle file, Memory<byte> piece, long at, CancellationToken ct)
        => Reader is not null ? Reader(file, piece, at, ct) : RandomAccess.ReadAsync(file, piece, at, ct).AsTask();

    internal void Note(int onTheWay)
    {
        using (_lock.EnterScope())
        {
            Most = Math.Max(Most, onTheWay);
            Sent++;
        }
    }

    internal void NoteRead(int onTheWay)
    {
        using (_lock.EnterScope())
        {
            MostRead = Math.Max(MostRead, onTheWay);
            Asked++;
        }
    }

    internal NasPiece Take()
    {
        lock (_free)
        {
            // An empty pool makes a new pinned piece rather than waiting for one to come back.
            return _free.TryPop(out NasPiece piece) ? piece : new NasPiece();
        }
    }

    internal void GiveBack(NasPiece p)
    {
        lock (_free)
        {
            _free.Push(p);
        }
    }

    /// <summary>
    /// Lets go of the pieces still on the way, and only waits a little while. When a share goes
    /// away in the middle, a request here may not finish at all and the piece is left where it is.
    /// </summary>
    internal void LetGo(IEnumerable<(Task Write, NasPiece Piece)> onTheWay)
    {
        // One deadline covers the whole list, so later pieces get only the time earlier waits left
        // over.
        DateTime until = DateTime.UtcNow + Patience;
        foreach ((Task write, NasPiece piece) in onTheWay)
        {
            try
            {
                TimeSpan wait = until - DateTime.UtcNow;
                // A zero wait only checks whether the write has already ended.
                if (!write.Wait(wait > TimeSpan.Zero ? wait : TimeSpan.Zero))
                {
                    // Stops at the first write still running, so that piece and every later one
                    // never go back to the pool while a request may still be using them.
                    return;
                }
            }
            catch (AggregateException)
            {
                // taken back, cancelled, or the share went away
            }
            // Faulted or cancelled writes have ended, so their pieces can be reused.
            GiveBack(piece);
        }
    }

    /// <summary>The share would not say yes.</summary>
    internal static bool NotThisWay(IOException e)
        => (e.HResult & 0xFFFF) is 1 /* function */ or 50 /* not supported */ or 87 /* bad parameter */;
}

/// <summary>
/// A piece of memory whose beginning sits on a sector boundary, as writes without the cache need.
/// </summary>
internal sealed class NasPiece
{
    public const int Sector = 4096;

    private readonly int _start;

    /// <summary>
    /// One sector extra, so Piece bytes always remain after the aligned start; pinning keeps the
    /// address computed below valid.
    /// </summary>
    private readonly byte[] _array = GC.AllocateUninitializedArray<byte>(NasFlow.Piece + Sector, pinned: true);

    public NasPiece()
    {
        long address = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(_array, 0).ToInt64();
        // Distance to the next multiple of 4096: an address ending in 256 gives (4096 - 256) &
        // 4095 = 3840, and an address that is already aligned gives 0.
        _start = (int)((Sector - (address & (Sector - 1))) & (Sector - 1));
    }

    public Memory<byte> Memory => _array.AsMemory(_start, NasFlow.Piece);
}
