/*
 * A file's date as the engine keeps it: whole Unix seconds, the nanoseconds within that second,
 * and the file id where one is known.
 */
namespace NasSync.Engine;

/// <summary>A date with nanoseconds, and the file id (0 where unknown). Default means unknown or gone.</summary>
public readonly record struct Stamp(long Sec, int Nsec, ulong Ino)
{
    /// <summary>Ticks (100 ns) between 1601-01-01, where Windows file times start, and 1970-01-01.</summary>
    private const long UnixStart = 116444736000000000;

    /// <summary>A Windows file time (100 ns since 1601) as a stamp with no file id.</summary>
    public static Stamp FromFileTime(long fileTime)
    {
        var ticks = fileTime - UnixStart;
        var sec = Math.DivRem(ticks, TimeSpan.TicksPerSecond, out var rest);
        if (rest < 0) { sec--; rest += TimeSpan.TicksPerSecond; }
        return new Stamp(sec, (int)(rest * 100), 0);
    }

    /// <summary>The same date as a Windows file time (100 ns since 1601).</summary>
    public long FileTime => Sec * TimeSpan.TicksPerSecond + Nsec / 100 + UnixStart;

    /// <summary>The same date in UTC.</summary>
    public DateTime Utc => DateTime.FromFileTimeUtc(FileTime);

    /// <summary>Whether both stamps are the same instant, whatever their file ids.</summary>
    public bool SameTime(Stamp other) => Sec == other.Sec && Nsec == other.Nsec;
}

/// <summary>A content fingerprint: the first 16 bytes of the SHA-256, as two little-endian numbers.</summary>
public readonly record struct FP(ulong Hi, ulong Lo);
