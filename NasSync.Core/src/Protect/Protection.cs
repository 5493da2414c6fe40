/*
 * Keeps synced folders clear of files whose SHA-256 is on a downloaded malware list, and watches
 * for files that stop looking like their kind. UpdateList merges two feeds into a tab-separated
 * list. Scan and CheckPair hash files and check them against it; CheckPair also keeps per-folder
 * records between looks. Matches are sealed into an AES-GCM vault by Quarantine and logged as
 * Findings. CheckPair puts a pair on hold through PairFiles when enough changed files look
 * encrypted, and Resume lifts the hold, pinning the named files as accepted. Named mutexes over
 * the data folder serialize shared files across processes, and static caches reuse parsed files
 * until their stamps change.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using NasSync.Core.Bastion;
using NasSync.Core.Browser;
using NasSync.Core.Sync;

using NasSync.Engine;

namespace NasSync.Core.Protect;

public sealed partial class Protection
{
    /// <summary>
    /// When set, DefaultFetch reads year.csv and sha256.txt from the folder it names instead of
    /// downloading, and makes ETags from the files' write times.
    /// </summary>
    public const string FeedVariable = "NASSYNC_PROTECT_FEED";
    /// <summary>
    /// The CSV feed, parsed by ParseCsv; UpdateList fetches it with the saved ETag when forced,
    /// when its last success is over 20 hours old, or when no list file exists.
    /// </summary>
    public const string YearUrl = "https://tweetfeed.live/feeds/year.csv";
    /// <summary>
    /// A plain-text feed with one hash per line, parsed by ParseTxt and fetched on every update
    /// without an ETag.
    /// </summary>
    public const string RecentUrl = "https://api.tweetfeed.live/v1/blocklist/sha256.txt";
    /// <summary>
    /// 1 GiB. Larger files are never hashed: Scan counts them as TooBig, and CheckPair records them
    /// with an empty hash.
    /// </summary>
    public const long MaxHashBytes = 1L << 30;

    /// <summary>
    /// These are the names of per-pair state kept through PairFiles. The first holds the hold line
    /// ('kind|message'). The second holds that line followed by the files it names. The third holds
    /// the pins of files accepted when a hold was lifted.
    /// </summary>
    public const string PauseFile = "protect";
    public const string EncryptedFile = "protect-encrypted";
    public const string AcceptFile = "protect-accept";

    /// <summary>
    /// How long a newly appeared file stays in a folder's recent record, so files that appeared in
    /// an earlier look can still count toward a ransomware hold.
    /// </summary>
    internal static readonly TimeSpan RecentFor = TimeSpan.FromHours(1);
    /// <summary>
    /// Ten thousand 100-ns ticks, which is one millisecond. It is the largest gap between two
    /// modification times that still lets RenamedScrambled treat a new file as an old one under
    /// another name.
    /// </summary>
    private const long SameDate = 10000L;

    /// <summary>
    /// Shared camel-case options for list.json, found.json and each found.log line, so all three
    /// read back with the same property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Guards Lists, a process-wide cache that maps a list file's path to its Stamp and parsed map;
    /// List rebuilds an entry only when the stamp differs.
    /// </summary>
    private static readonly Lock ListLock = new();
    private static readonly Dictionary<string, (string Key, Dictionary<string, HashReport> Map)> Lists = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One HttpClient serves all downloads and is created on first use. It decompresses
    /// automatically and gives up after 120 seconds, which DefaultFetch reports as the server not
    /// answering.
    /// </summary>
    private static readonly Lazy<HttpClient> Http = new(() =>
    {
        var client = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All })
        { Timeout = TimeSpan.FromSeconds(120) };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "NAS Sync (File Protection)");
        return client;
    });

    /// <summary>
    /// Clock starts as the real UTC time; CheckPair reads it once per call to decide which noted
    /// files are still recent.
    /// </summary>
    public Protection(string folder, string vault)
    {
        Folder = folder;
        Vault = vault;
        Clock = () => DateTime.UtcNow;
    }

    /// <summary>
    /// Builds a fresh instance over the application's data folder on each call; instances on the
    /// same folder share state only through the files, the name-derived mutexes and the static
    /// caches.
    /// </summary>
    public static Protection Default => new(
        Path.Combine(AppPaths.DataFolder, "Protect"),
        Path.Combine(AppPaths.DataFolder, "Quarantine"));

    public string Folder { get; }
    public string Vault { get; }
    public string ListFile => Path.Combine(Folder, "hashes.tsv");
    public string MetaFile => Path.Combine(Folder, "list.json");
    public string FoundFile => Path.Combine(Folder, "found.json");
    public string FoundLog => Path.Combine(Folder, "found.log");
    public string AllowFile => Path.Combine(Folder, "allowed.txt");

    /// <summary>
    /// When null, UpdateList uses DefaultFetch. It takes (url, etag) and returns a status, a body,
    /// the new ETag and a problem text.
    /// </summary>
    public Func<string, string, FetchResult>? Fetch { get; set; }

    /// <summary>
    /// Seconds since the Unix epoch, with millisecond precision: the unit of every time kept in
    /// ProtectMeta, in findings and in bastion notes.
    /// </summary>
    public static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>
    /// The full folder path is upper-cased and hashed, and the first 8 bytes become 16 hex
    /// characters. Every instance on the same folder, in any casing, therefore opens the same named
    /// mutex for a given purpose.
    /// </summary>
    private string LockName(string what) =>
        "Local\\NASSync-Protect-" + what + "-" +
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(Folder).ToUpperInvariant())), 0, 8);

    /// <summary>Runs <c>body</c> under a machine-wide lock on this folder's records.</summary>
    public void WithLock(Action body)
    {
        // The folder is created first, since every body run here reads or writes files inside it.
        Directory.CreateDirectory(Folder);
        using var mutex = new Mutex(false, LockName("found"));
        // When WaitOne throws AbandonedMutexException, the calling thread has still acquired the
        // mutex, so the body runs and the release in finally is still due.
        try { mutex.WaitOne(); }
        catch (AbandonedMutexException) { /* the process that held it died; ours is still good */ }
        try { body(); }
        finally { mutex.ReleaseMutex(); }
    }

    internal static string Stamp(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A change to write time, creation time or length changes the stamp. '-' stands for a
            // missing or unreadable file, so such files compare equal to each other between calls.
            return info.Exists ? $"{info.LastWriteTimeUtc.Ticks}.{info.CreationTimeUtc.Ticks}.{info.Length}" : "-";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "-"; }
    }

    internal static string ReadText(string path)
    {
        // Missing and unreadable files both read as empty text, so the parsers built on this see
        // no lines rather than an error.
        try { return File.Exists(path) ? SharedFile.ReadAllText(path) : ""; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    internal static void WriteText(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The text goes to a '.new' sibling first and is then swapped over the target with
        // SharedFile.Replace, so a failed write leaves the old file untouched; errors reach the
        // caller.
        var temp = path + ".new";
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        SharedFile.Replace(temp, path);
    }

    internal static void TryDelete(string path)
    {
        // Deletion errors are swallowed, so clean-up never interrupts the caller's own result.
        try { SharedFile.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public ProtectMeta Meta()
    {
        try
        {
            // A missing file, an unreadable file, invalid JSON or a JSON null all yield a default
            // ProtectMeta, so callers never get an exception here.
            return !File.Exists(MetaFile)
                ? new ProtectMeta()
                : JsonSerializer.Deserialize<ProtectMeta>(SharedFile.ReadAllText(MetaFile), Json) ?? new ProtectMeta();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ProtectMeta();
        }
    }

    private void SaveMeta(ProtectMeta meta)
    {
        // Write failures are dropped; the next successful save overwrites the metadata whole.
        try { WriteText(MetaFile, JsonSerializer.Serialize(meta, Json)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Counted(int n)
    {
        // Zero or negative counts skip both the lock and the write.
        if (n <= 0)
        {
            return;
        }
        // The read, add and save all happen under the folder lock, so two processes counting at
        // once don't overwrite each other's increment.
        WithLock(() =>
        {
            var meta = Meta();
            meta.Checked += n;
            SaveMeta(meta);
        });
    }

    public IReadOnlyDictionary<string, HashReport> List()
    {
        // The lock makes the stamp check and the cache update a single step for all threads of the
        // process.
        using var scope = ListLock.EnterScope();
        var key = Stamp(ListFile);
        // A cached map is reused only while the list file's stamp is unchanged; a rewrite by any
        // process changes its write time or length and forces a fresh parse.
        if (Lists.TryGetValue(ListFile, out var cached) && cached.Key == key)
        {
            return cached.Map;
        }
        var map = new Dictionary<string, HashReport>(StringComparer.Ordinal);
        // Each line reads 'hash<TAB>when<TAB>who<TAB>tags', and missing trailing fields become
        // empty. Only the first field's length is checked, so blank lines and short first fields
        // are skipped.
        foreach (var line in ReadText(ListFile).Split('\n'))
        {
            var fields = line.TrimEnd('\r').Split('\t');
            if (fields[0].Length == 64)
            {
                map[fields[0]] = new HashReport(
                    fields.Length > 1 ? fields[1] : "",
                    fields.Length > 2 ? fields[2] : "",
                    fields.Length > 3 ? fields[3] : "");
            }
        }
        // The map returned is the cached instance itself; UpdateList copies it before merging
        // instead of changing it.
        Lists[ListFile] = (key, map);
        return map;
    }

    public static bool IsHex64(ReadOnlySpan<char> s)
    {
        // The input must be exactly 64 ASCII hex characters, in either case, which is the length
        // of a SHA-256 in hex. A '0x' prefix or surrounding spaces make it fail.
        if (s.Length != 64)
        {
            return false;
        }
        foreach (var c in s)
        {
            if (!char.IsAsciiHexDigit(c))
            {
                return false;
            }
        }
        return true;
    }

    private static IEnumerable<string> Lines(string text) =>
        text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0);

    public static Dictionary<string, HashReport> ParseCsv(string text)
    {
        var found = new Dictionary<string, HashReport>(StringComparer.Ordinal);
        foreach (var line in Lines(text))
        {
            // Splitting into at most 6 fields keeps commas in the last field. A row needs at least
            // 4 fields, with 'sha256' third and a hex hash fourth. Fields 1, 2 and 5 become when,
            // who and tags. Example: 'w,u,sha256,<hash>,t' gives HashReport('w','u','t') under the
            // lower-cased hash.
            var c = line.Split(',', 6);
            if (c.Length >= 4 && c[2] == "sha256" && IsHex64(c[3]))
            {
                // Keys are lower-cased so they compare ordinally with the lower-case hex that
                // Sha256 produces; when a hash repeats, its last row wins.
                found[c[3].ToLowerInvariant()] = new HashReport(c[0], c[1], c.Length > 4 ? c[4] : "");
            }
        }
        return found;
    }

    public static Dictionary<string, HashReport> ParseTxt(string text)
    {
        var found = new Dictionary<string, HashReport>(StringComparer.Ordinal);
        foreach (var line in Lines(text))
        {
            // Lines starting with '#' are skipped. Every other line must be a bare hash after
            // trimming, and it carries no report details.
            var h = line.Trim();
            if (!h.StartsWith('#') && IsHex64(h))
            {
                found[h.ToLowerInvariant()] = new HashReport("", "", "");
            }
        }
        return found;
    }

    public bool UpdateDue(ProtectSettings o)
    {
        var meta = Meta();
        var now = Now();
        // An update is due only when protection is on, the last clean update is over 21600 s (6
        // hours) old and the last attempt is over 1800 s (30 minutes) old. A failing feed is
        // therefore retried at most twice an hour.
        return o.On && now - meta.Updated > 21600 && now - meta.Tried > 1800;
    }

    /// <summary>Whether a list update is running, in this process or another.</summary>
    public bool Updating
    {
        get
        {
            // Polls the same named mutex that UpdateList holds. A zero-wait acquire that fails
            // means someone else holds it; one that succeeds is released at once.
            using var mutex = new Mutex(false, LockName("update"));
            try { if (!mutex.WaitOne(0)) return true; }
            catch (AbandonedMutexException) { }
            mutex.ReleaseMutex();
            return false;
        }
    }

    /// <summary>
    /// Returns the problem text, or null. Null means the update succeeded, or that another update
    /// was already running and this call did nothing.
    /// </summary>
    public string? UpdateList(bool force = false)
    {
        Directory.CreateDirectory(Folder);
        using var update = new Mutex(false, LockName("update"));
        // A zero wait makes a second caller return at once instead of queuing behind a running
        // download; an abandoned mutex still counts as acquired.
        try { if (!update.WaitOne(0)) return null; }
        catch (AbandonedMutexException) { }
        try
        {
            var meta = Meta();
            var tried = Now();
            // The attempt time is saved before any download, so UpdateDue backs off even if this
            // process dies mid-fetch.
            WithLock(() =>
            {
                var m = Meta();
                m.Tried = tried;
                SaveMeta(m);
            });
            var fetch = Fetch ?? DefaultFetch;
            // Collects every hash fetched this time, from both feeds, before it is merged with the
            // list already on disk.
            var gone = new Dictionary<string, HashReport>(StringComparer.Ordinal);
            var file = File.Exists(ListFile);
            // Without a list file the saved ETag isn't sent, so a 304 can't leave the list empty.
            var needYear = force || Now() - meta.YearAt > 72000 || !file;
            string? problem = null;
            if (needYear)
            {
                var r = fetch(YearUrl, file ? meta.Etag : "");
                // A 200 adds the feed's rows and saves its new ETag. A 304 only refreshes YearAt.
                // Any other result leaves the ETag alone and becomes the problem.
                if (r is { Status: 200 } && r.Text is { } yearText)
                {
                    foreach (var (h, what) in ParseCsv(yearText))
                    {
                        // TryAdd keeps the first report of each hash, so CSV rows, which carry
                        // dates and tags, win over the same hash from the plain-text feed.
                        gone.TryAdd(h, what);
                    }
                    meta.Etag = r.Etag;
                    meta.YearAt = Now();
                }
                else if (r.Status == 304)
                {
                    meta.YearAt = Now();
                }
                else
                {
                    problem = r.Problem;
                }
            }
            var recent = fetch(RecentUrl, "");
            if (recent is { Status: 200 } && recent.Text is { } recentText)
            {
                foreach (var (h, what) in ParseTxt(recentText))
                {
                    gone.TryAdd(h, what);
                }
            }
            else
            {
                // The year file's problem, if any, is the one reported.
                problem ??= recent.Problem;
            }
            // Merging starts from the existing list, so hashes that have left both feeds stay
            // listed. A fetched entry replaces an existing one only when that entry has no date
            // and the fetched one does.
            var keep = new Dictionary<string, HashReport>(List(), StringComparer.Ordinal);
            foreach (var (h, fresher) in gone)
            {
                if (!keep.TryGetValue(h, out var already) || (already.When.Length == 0 && fresher.When.Length > 0))
                {
                    keep[h] = fresher;
                }
            }
            // The file is rewritten only when something was fetched or no file existed. Sorting
            // the hashes ordinally gives identical text for identical content.
            if (gone.Count > 0 || !file)
            {
                var sb = new StringBuilder();
                foreach (var h in keep.Keys.Order(StringComparer.Ordinal))
                {
                    var what = keep[h];
                    // Tabs and line breaks inside fields become spaces, so each entry stays one
                    // line of four tab-separated fields that List can split.
                    static string Clean(string fs) => fs.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
                    sb.Append(h).Append('\t').Append(Clean(what.When)).Append('\t')
                      .Append(Clean(what.Who)).Append('\t').Append(Clean(what.Tags)).Append('\n');
                }
                WriteText(ListFile, sb.ToString());
            }
            // Meta is re-read under the lock and only this update's fields are set on it, so a
            // concurrent Counted isn't lost.
            WithLock(() =>
            {
                var m = Meta();
                m.Etag = meta.Etag;
                m.YearAt = meta.YearAt;
                m.Tried = tried;
                m.Count = keep.Count;
                // Updated moves only on a clean run, so UpdateDue keeps retrying after a partial
                // failure; on success Problem is cleared to empty.
                if (problem is null)
                {
                    m.Updated = Now();
                }
                m.Problem = problem ?? "";
                SaveMeta(m);
            });
            return problem;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On a write failure the final save is skipped, so Updated stays unchanged and the
            // update stays due once the 30-minute back-off from Tried passes.
            return "its files couldn't be written (" + ex.Message + ")";
        }
        finally
        {
            // Released on every path out of the try, early returns and exceptions included.
            update.ReleaseMutex();
        }
    }

    public static FetchResult DefaultFetch(string url, string etag)
    {
        var test = Environment.GetEnvironmentVariable(FeedVariable);
        if (!string.IsNullOrWhiteSpace(test))
        {
            // The CSV feed maps to year.csv in that folder, and any other URL maps to sha256.txt.
            var path = Path.Combine(test, url == YearUrl ? "year.csv" : "sha256.txt");
            try
            {
                // The ETag is the file's last-write ticks in quotes, so an unchanged file yields
                // the same tag and therefore a 304, just as a server's conditional GET would.
                var tag = "\"" + File.GetLastWriteTimeUtc(path).Ticks.ToString(CultureInfo.InvariantCulture) + "\"";
                return !File.Exists(path)
                    ? new FetchResult(404, null, "", "the list's server answered 404")
                    : tag == etag
                        ? new FetchResult(304, null, etag, "")
                        : new FetchResult(200, SharedFile.ReadAllText(path), tag, "");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new FetchResult(0, null, "", "the list couldn't be read");
            }
        }
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // no-cache asks caches along the way to revalidate. If-None-Match lets the server
            // answer 304 when nothing has changed since the saved ETag.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            if (etag.Length > 0)
            {
                request.Headers.TryAddWithoutValidation("If-None-Match", etag);
            }
            // The send is synchronous; the client's 120-second timeout surfaces as the
            // TaskCanceledException caught below.
            using var response = Http.Value.Send(request);
            var status = (int)response.StatusCode;
            var tag = response.Headers.ETag?.ToString() ?? "";
            if (status == 304)
            {
                return new FetchResult(304, null, tag, "");
            }
            // Any status other than 200 or 304 is a failure whose code goes into the problem text,
            // for example 'the list's server answered 503'.
            if (status != 200)
            {
                return new FetchResult(status, null, tag, $"the list's server answered {status}");
            }
            // The body is decoded as UTF-8; a connection dropped while reading it raises
            // IOException, which is reported as a cut-short download.
            using var stream = response.Content.ReadAsStream();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return new FetchResult(200, reader.ReadToEnd(), tag, "");
        }
        catch (TaskCanceledException)
        {
            return new FetchResult(0, null, "", "the list's server didn't answer");
        }
        catch (HttpRequestException)
        {
            return new FetchResult(0, null, "", "the list's server couldn't be reached");
        }
        catch (IOException)
        {
            return new FetchResult(0, null, "", "the download was cut short");
        }
    }

    /// <summary>
    /// One trimmed hash per line, matched ordinally, so entries must be lower-case to match the
    /// hashes that Sha256 and the list produce.
    /// </summary>
    public HashSet<string> Allowed() =>
        Lines(ReadText(AllowFile)).Select(l => l.Trim()).ToHashSet(StringComparer.Ordinal);

    public void Allow(string hash) =>
        WithLock(() =>
        {
            // The check and the append both happen under the folder lock, so two processes don't
            // both add the same hash.
            if (!Allowed().Contains(hash))
            {
                File.AppendAllText(AllowFile, hash + "\n", new UTF8Encoding(false));
            }
        });

    /// <summary>The file's SHA-256, read in chunks; <c>progress</c> gets each chunk's length.
    /// Returns null when the file couldn't be read or <c>cancelled</c> said to stop.</summary>
    public static string? Sha256(string path, Action<int>? progress = null, Func<bool>? cancelled = null,
        NasFlow? flow = null, long size = 0, CancellationToken ct = default)
    {
        // A pooled buffer may be larger than Chunk, so reads are capped at Chunk bytes; finally
        // returns the buffer on every path.
        var buf = System.Buffers.ArrayPool<byte>.Shared.Rent(Chunk);
        try
        {
            using var source = CopySource.Open(PathX.Extended(path), flow, size, ct);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            while (true)
            {
                // Cancellation is polled before each chunk, so a stop takes effect within one
                // chunk (1 MiB) of reading.
                if (cancelled?.Invoke() == true) return null;
                var n = source.Read(buf.AsSpan(0, Chunk));
                if (n == 0) break;
                hash.AppendData(buf, 0, n);
                progress?.Invoke(n);
            }
            return Convert.ToHexStringLower(hash.GetHashAndReset());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException) { return null; }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(buf); }
    }

    /// <summary>Streams can return fewer bytes than asked; this reads until the buffer is full
    /// or the stream ends.</summary>
    internal static int ReadFull(Stream s, Span<byte> buf)
    {
        // Example: for a 16-byte span, a stream that gives 10 bytes and then 6 returns 16. A
        // stream that gives 10 and then 0 returns 10, the end of the stream.
        var got = 0;
        while (got < buf.Length)
        {
            var n = s.Read(buf[got..]);
            if (n == 0)
            {
                break;
            }
            got += n;
        }
        return got;
    }

    // ----- telling a scrambled file from a real one -----

    private const int Chunk = 1 << 20;

    /// <summary>
    /// Maps lower-case extensions to the byte sequences a file of that kind may begin with;
    /// matching any one of them counts as looking like the kind.
    /// </summary>
    private static Dictionary<string, byte[][]> BuildMagic()
    {
        static byte[] A(string s) => Encoding.ASCII.GetBytes(s);
        byte[][] zip = [[0x50, 0x4B]];
        byte[][] ole = [[0xD0, 0xCF, 0x11, 0xE0]];
        byte[][] tif = [[0x49, 0x49, 0x2A, 0], [0x4D, 0x4D, 0x00, 0x2A]];
        byte[][] jpg = [[0xFF, 0xD8, 0xFF]];
        var magic = new Dictionary<string, byte[][]>(StringComparer.Ordinal)
        {
            ["pdf"] = [A("%PDF")],
            ["png"] = [[0x89, 0x50, 0x4E, 0x47]],
            ["jpg"] = jpg,
            ["jpeg"] = jpg,
            ["gif"] = [A("GIF8")],
            ["tif"] = tif,
            ["tiff"] = tif,
            ["psd"] = [A("8BPS")],
            ["rtf"] = [A("{\\rtf")],
            ["gz"] = [[0x1F, 0x8B]],
            ["7z"] = [[0x37, 0x7A, 0xBC, 0xAF]],
            ["sqlite"] = [A("SQLite format 3")],
            ["mp3"] = [A("ID3"), [0xFF, 0xFB], [0xFF, 0xF3], [0xFF, 0xF2]],
        };
        // Extensions that share a signature all point to the same array.
        foreach (var e in (ReadOnlySpan<string>)["zip", "docx", "xlsx", "pptx", "pages", "numbers", "key", "epub", "jar", "odt", "ods"])
        {
            magic[e] = zip;
        }
        foreach (var e in (ReadOnlySpan<string>)["doc", "xls", "ppt", "msg"])
        {
            magic[e] = ole;
        }
        return magic;
    }

    /// <summary>The signatures a file of each extension begins with.</summary>
    private static readonly Dictionary<string, byte[][]> Magic = BuildMagic();

    /// <summary>
    /// For these kinds the marker 'ftyp' at offset 4 takes the place of a leading signature, and
    /// LooksScrambled checks for it.
    /// </summary>
    private static readonly HashSet<string> FtypKinds = new(new[] { "heic", "heif", "mov", "mp4", "m4a", "m4v", "3gp", "avif" }, StringComparer.Ordinal);

    /// <summary>
    /// Kinds with no signature; for these only the byte entropy of the head decides.
    /// </summary>
    private static readonly HashSet<string> TextKinds = new(new[] { "txt", "md", "csv", "tsv", "html", "htm", "xml", "json", "yaml", "yml", "swift", "py", "js", "ts", "css", "log", "ini", "sh", "c", "h", "java", "rb", "go" }, StringComparer.Ordinal);
    /// <summary>
    /// Starts of formats that have no extension rule here. LooksEncrypted clears any file of an
    /// unjudged kind that begins with one of them.
    /// </summary>
    private static readonly byte[][] OtherStarts =
    [
        [0x78, 0x01], [0x78, 0x5E], [0x78, 0x9C], [0x78, 0xDA],
        [0x00, 0x00, 0x01, 0xBA],
        [0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11],
        "BZh"u8.ToArray(),
        [0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00],
        [0x28, 0xB5, 0x2F, 0xFD],
        "Rar!"u8.ToArray(),
        [0x04, 0x22, 0x4D, 0x18],
        [0x1F, 0x9D], [0x5D, 0x00, 0x00],
        "bvx"u8.ToArray(),
        "xar!"u8.ToArray(),
        "MSCF"u8.ToArray(),
        "OggS"u8.ToArray(),
        "fLaC"u8.ToArray(),
        "RIFF"u8.ToArray(),
        [0x1A, 0x45, 0xDF, 0xA3], // matroska
        [0xFF, 0xF1], [0xFF, 0xF9], [0xFF, 0x0A], // adts
        [0x00, 0x00, 0x00, 0x0C, 0x4A, 0x58, 0x4C, 0x20], // jpeg2000
        "wOFF"u8.ToArray(), "wOF2"u8.ToArray(), "AT&TFORM"u8.ToArray(), "FORM"u8.ToArray(),
        // Encrypted disk images and camera raw files, whose bodies are dense by nature.
        "encrcdsa"u8.ToArray(), // a Mac's encrypted disk image
        "FUJIFILM"u8.ToArray(), "IIRO"u8.ToArray(), "IIRS"u8.ToArray(), [0x49, 0x49, 0x55, 0x00],
        "FOVb"u8.ToArray(), // a Sigma camera
    ];
    /// <summary>
    /// Every start that clears an unjudged file in LooksEncrypted: all signatures from Magic plus
    /// OtherStarts.
    /// </summary>
    private static readonly byte[][] KnownStarts = [.. Magic.Values.SelectMany(m => m), .. OtherStarts];

    /// <summary>
    /// Folder names that Files never descends into, and that make FilesUnder return nothing when
    /// they appear anywhere in an event path; matching ignores case.
    /// </summary>
    private static readonly HashSet<string> SkipFolders = new(new[]
    {
        ".NAS Sync Quarantine", ".nassync-bastion", ".Trashes", ".fseventsd", ".Spotlight-V100",
        "NAS Sync Trash", "$RECYCLE.BIN", "System Volume Information",
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lists one level per call, so Files walks the tree itself. IgnoreInaccessible is false so a
    /// listing error surfaces and the folder can be reported as unread. No attributes are skipped,
    /// so hidden and system files are seen.
    /// </summary>
    private static readonly EnumerationOptions OneFolder = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = false,
        AttributesToSkip = FileAttributes.None,
        ReturnSpecialDirectories = false,
        MatchType = MatchType.Simple,
    };

    /// <summary>
    /// Shannon entropy in bits per byte, from 0 to 8. 1024 equal bytes give 0, equal counts of two
    /// values give 1, and each of the 256 values four times gives 8. The 7.5 threshold used below
    /// therefore means nearly uniform bytes.
    /// </summary>
    public static double Entropy(ReadOnlySpan<byte> d)
    {
        if (d.IsEmpty)
        {
            return 0;
        }
        // One counter per byte value on the stack; summing -f·log2(f) over the nonzero frequencies
        // gives the result.
        Span<int> count = stackalloc int[256];
        foreach (var b in d)
        {
            count[b]++;
        }
        double total = d.Length, bits = 0;
        foreach (var c in count)
        {
            if (c > 0)
            {
                var f = c / total;
                bits -= f * Math.Log2(f);
            }
        }
        return bits;
    }

    private static string Ext(string path) => Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

    private static byte[]? Head(string path)
    {
        // Reads at most the first 64 KiB, and every test of a file's look works on this head.
        var buf = new byte[65536];
        try
        {
            // A buffer size of 0 turns off FileStream's own buffering. Sharing ReadWrite and
            // Delete lets the file be read while others have it open for writing or deleting.
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 0);
            var n = ReadFull(f, buf);
            // A file shorter than the buffer yields a trimmed copy, so Length is the number of
            // bytes actually read.
            return n == buf.Length ? buf : buf[..n];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// True for any extension with rules of its own: a signature, an ftyp marker or a text kind.
    /// Every other kind goes through the generic test in LooksEncrypted.
    /// </summary>
    public static bool Judged(string path)
    {
        var e = Ext(path);
        return Magic.ContainsKey(e) || FtypKinds.Contains(e) || TextKinds.Contains(e);
    }

    /// <summary>MPEG transport stream: 0x47 every 188 bytes, 192 on Blu-rays; its payload is
    /// entropy-dense by design.</summary>
    public static bool TransportStream(ReadOnlySpan<byte> d) => Ts(d, 0, 188) || Ts(d, 4, 192);

    /// <summary>
    /// Needs more than s + 2n bytes, with the sync byte at s, s + n and s + 2n. With s = 0 and n =
    /// 188 it checks bytes 0, 188 and 376; the 192-byte form starts 4 bytes in.
    /// </summary>
    internal static bool Ts(ReadOnlySpan<byte> d, int s, int n) =>
        d.Length > s + 2 * n && d[s] == 0x47 && d[s + n] == 0x47 && d[s + 2 * n] == 0x47;

    internal static string Parent(string key) => Path.GetDirectoryName(key) ?? "";

    /// <summary>
    /// A judged kind is left to LooksScrambled. Any other file needs at least 1024 head bytes, a
    /// start matching none of KnownStarts, no 'ftyp' at offset 4, no transport-stream pattern and
    /// entropy above 7.5.
    /// </summary>
    public static bool LooksEncrypted(string path)
    {
        if (Judged(path))
        {
            return LooksScrambled(path);
        }
        // A kind without rules of its own: noise-like bytes that start like no known format.
        var b = Head(path);
        if (b is null || b.Length < 1024)
        {
            return false;
        }
        // Only the first 16 bytes are compared, which covers the longest start in KnownStarts.
        var start = b[..16];
        return !(KnownStarts.Any(m => start.AsSpan().StartsWith(m)) || start.AsSpan(4, 4).SequenceEqual("ftyp"u8) || TransportStream(b))
               && Entropy(b) > 7.5;
    }

    /// <summary>Whether an archive is password-locked, as far as its header tells.</summary>
    public static bool LockedArchive(string path, bool namedAfterGone)
    {
        // Only .zip, .7z and .rar are examined, and only their first 64 KiB. An unreadable head,
        // or one shorter than 32 bytes, counts as not locked.
        var kind = Ext(path);
        if (kind is not ("zip" or "7z" or "rar"))
        {
            return false;
        }
        var b = Head(path);
        if (b is null || b.Length < 32)
        {
            return false;
        }
        // Little-endian 16-bit read that yields 0 past the end of the head instead of throwing.
        int U16(int i) => b.Length > i + 1 ? b[i] | (b[i + 1] << 8) : 0;
        // An archive named after a file that went away whose body reads like uniform noise.
        bool Random() => namedAfterGone && b.Length >= 1024 && Entropy(b.AsSpan(32)) > 7.5;
        switch (kind)
        {
            case "zip":
                // A zip must start with the four-byte signature. If bit 0 of the byte at offset 6
                // is set, it counts as locked; otherwise it counts only when the 16-bit value at
                // offset 8 is 99.
                if (!b.AsSpan().StartsWith(stackalloc byte[] { 0x50, 0x4B, 3, 4 }))
                {
                    return false;
                }
                return (b[6] & 1) == 0 ? U16(8) == 99 : true;
            case "rar":
                // The eight-byte signature selects the newer layout, whose header fields are
                // variable-length integers starting at offset 12.
                if (b.AsSpan().StartsWith(stackalloc byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x01, 0 }))
                {
                    var j = 12;
                    // Each byte gives seven value bits, lowest first, and reading continues while
                    // the top bit is set; it stops at the head's end or after 64 bits. Example:
                    // bytes 0x84 0x01 give 4 | (1 << 7) = 132, and j moves past both.
                    ulong VInt()
                    {
                        ulong v = 0;
                        var shift = 0;
                        while (j < b.Length && shift < 64)
                        {
                            var c = b[j++];
                            v |= (ulong)(c & 0x7F) << shift;
                            shift += 7;
                            if ((c & 0x80) == 0)
                            {
                                break;
                            }
                        }
                        return v;
                    }
                    // The first integer is read only to step past it; the second is compared with
                    // 4.
                    VInt();
                    if (VInt() == 4)
                    {
                        return true;
                    }
                    // If that comparison fails, only the noise test on the body can mark it.
                    return Random();
                }
                // The seven-byte signature selects the older layout, which also needs more than 13
                // bytes and 0x73 at offset 9; anything else counts as not locked.
                if (!b.AsSpan().StartsWith(stackalloc byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0 }) || b.Length <= 13 || b[9] != 0x73)
                {
                    return false;
                }
                // Bit 0x80 of the 16-bit field at offset 10 marks it locked outright.
                if ((U16(10) & 0x80) != 0)
                {
                    return true;
                }
                // The next header starts at 7 plus the 16-bit size at offset 12. When its type
                // byte is 0x74, bit 4 of its flags decides. Example: a size of 13 puts it at 20,
                // so the type is read at 22 and the flags at 23.
                var fileHeader = 7 + U16(12);
                if (b.Length > fileHeader + 4 && b[fileHeader + 2] == 0x74)
                {
                    return (U16(fileHeader + 3) & 4) != 0;
                }
                return false;
            default:
                // For 7z the signature only confirms the kind, and the result rests on the noise
                // test.
                if (!b.AsSpan().StartsWith(stackalloc byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }))
                {
                    return false;
                }
                return Random();
        }
    }

    public static bool LooksScrambled(string path)
    {
        // Kinds with no rules here are never called scrambled.
        var kind = Ext(path);
        var magic = Magic.GetValueOrDefault(kind);
        if (magic is null && !FtypKinds.Contains(kind) && !TextKinds.Contains(kind))
        {
            return false;
        }
        var b = Head(path);
        // Heads under 1024 bytes and transport streams are never called scrambled.
        if (b is null || b.Length < 1024 || Ts(b, 0, 188) || Ts(b, 4, 192))
        {
            return false;
        }
        var n = b.Length;
        Span<byte> d = b.AsSpan(0, n);
        var entropy = Entropy(d);
        // Text kinds have no signature, so a near-uniform head is enough.
        if (TextKinds.Contains(kind))
        {
            return entropy > 7.5;
        }
        if (FtypKinds.Contains(kind))
        {
            // An ftyp kind counts as scrambled only when the marker at offset 4 is missing and the
            // head is near-uniform. n is at least 1024 here, so the length test never decides.
            return (n <= 8 || !d.Slice(4, 4).SequenceEqual("ftyp"u8)) && entropy > 7.5;
        }
        // magic can't be null here, because the text and ftyp kinds returned above. A matching
        // signature clears the file. A head that matches none counts only if it is also
        // near-uniform, so a wrong header over ordinary bytes doesn't count.
        foreach (var m in magic!)
        {
            if (n >= m.Length && d[..m.Length].SequenceEqual(m))
            {
                return false;
            }
        }
        return entropy > 7.5;
    }

    public static ProtectFile? FileOf(string path, int root = 0)
    {
        try
        {
            var f = new FileInfo(path);
            // Directories and missing paths give null, and malformed paths are caught as
            // ArgumentException. Times are kept as UTC ticks, the unit every record here compares.
            return f.Exists && (f.Attributes & FileAttributes.Directory) == 0
                ? new ProtectFile(f.FullName, f.Length, f.LastWriteTimeUtc.Ticks, f.CreationTimeUtc.Ticks, root)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Every file under one root. Folders that can't be listed (and aren't simply gone)
    /// are added to <c>unread</c>; reparse points are skipped, except in bastion mode those that
    /// aren't links.</summary>
    public static List<ProtectFile> Files(string root, IgnoreSet? ignores = null, Action<int>? found = null,
        Func<bool>? cancelled = null, int rootIndex = 0, bool bastion = false, string rel = "",
        List<string>? unread = null)
    {
        // The walk uses an explicit stack rather than recursion; a cancel returns whatever was
        // found so far.
        var list = new List<ProtectFile>();
        var pace = new Pace(0.25);
        var pending = new Stack<(string Path, string Rel)>();
        pending.Push((root, rel));
        while (pending.Count > 0)
        {
            if (cancelled?.Invoke() == true)
            {
                break;
            }
            var (path, rel0) = pending.Pop();
            IEnumerable<FileSystemInfo> items;
            try
            {
                // ToList forces the whole listing here, so an error during enumeration is caught
                // for this folder instead of escaping later.
                items = new DirectoryInfo(path).EnumerateFileSystemInfos("*", OneFolder).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                // A folder that vanished between its listing and this one is the same nothing;
                // only one that is still there could have hidden files in it.
                if (path != root && Gone(path, root))
                {
                    continue;
                }
                // The root itself is reported as unread even when it has gone.
                unread?.Add(path);
                continue;
            }
            var subs = new List<(string Path, string Rel)>();
            foreach (var item in items)
            {
                var name = item.Name;
                // Temporary names, reparse points (except non-link ones in bastion mode) and
                // ignored entries are all dropped before folders and files are told apart, so an
                // ignored folder hides its whole subtree.
                if (FileOps.IsTempName(name))
                {
                    continue;
                }
                var reparse = (item.Attributes & FileAttributes.ReparsePoint) != 0;
                if (reparse && !(bastion && !BastionIntake.IsLink(item)))
                {
                    continue;
                }
                var childRel = rel0.Length == 0 ? name : rel0 + "/" + name;
                // Ignore rules see the folded name and the '/'-joined path relative to where the
                // walk started, for example 'Docs/a.txt'.
                if (ignores is not null && ignores.Matches(Names.Fold(name), Names.Fold(childRel)))
                {
                    continue;
                }
                if ((item.Attributes & FileAttributes.Directory) != 0)
                {
                    if (!SkipFolders.Contains(name))
                    {
                        subs.Add((item.FullName, childRel));
                    }
                    continue;
                }
                // '.DS_Store', names starting with '._' and names PathSync.IsICloudStandIn accepts
                // are never hashed or judged.
                if (Housekeeping(name))
                {
                    continue;
                }
                try
                {
                    // The cast is valid because folders were handled above; a file whose length
                    // can't be read at that moment is left out.
                    list.Add(new ProtectFile(item.FullName, ((FileInfo)item).Length, item.LastWriteTimeUtc.Ticks, item.CreationTimeUtc.Ticks, rootIndex));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    continue;
                }
                // Progress calls are throttled by pace and pass the running count of files found
                // so far.
                if (found is not null && pace.Due())
                {
                    found(list.Count);
                }
            }
            for (var i = subs.Count - 1; i >= 0; i--) // keep the listing's own order
            {
                pending.Push(subs[i]);
            }
        }
        return list;
    }

    private static bool Housekeeping(string name) =>
        name == ".DS_Store"
        || name.StartsWith("._", StringComparison.Ordinal)
        || PathSync.IsICloudStandIn(name);

    /// <summary>The files under one event's path, so bigger watched trees needn't be listed in
    /// full for every few changed files (ignores and the other edges apply as in Files).</summary>
    public static List<ProtectFile> FilesUnder(string root, string rel, IgnoreSet ignores, Func<bool>? cancelled = null, int rootIndex = 0, List<string>? unread = null)
    {
        var parts = rel.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // An event path through a skipped folder, or one the ignore set covers, yields nothing
        // before the disk is touched.
        if (parts.Any(SkipFolders.Contains) || PathSync.Ignored(rel, ignores))
        {
            return [];
        }
        var path = PathX.Join(root, rel);
        FileAttributes attrs;
        try
        {
            // Attributes decide between folder, file and reparse point. If they can't be read, the
            // path counts as unread unless it is gone.
            attrs = File.GetAttributes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            if (!Gone(path, root))
            {
                unread?.Add(path);
            }
            return [];
        }
        // A reparse point at the event path is skipped outright, since this path never runs in
        // bastion mode.
        if ((attrs & FileAttributes.ReparsePoint) != 0)
        {
            return [];
        }
        if ((attrs & FileAttributes.Directory) != 0)
        {
            // A folder event walks that folder with rel as the base, so ignore rules still see
            // paths relative to the pair's root.
            return Files(path, ignores, null, cancelled, rootIndex, false, rel, unread);
        }
        var name = parts[^1];
        if (FileOps.IsTempName(name) || Housekeeping(name))
        {
            return [];
        }
        // A single file is returned only while it still exists and isn't a folder.
        return FileOf(path, rootIndex) is { } f ? [f] : [];
    }

    /// <summary>Whether a path that can't be opened is gone outright rather than in use: the lookup
    /// said so, and its folder is still there to have held it.</summary>
    private static bool Gone(string path, string root) =>
        FileOps.Lstat(PathX.Extended(path)) is { Exists: false, Error: var e } && FileOps.IsNotFound(e)
        && Directory.Exists(root);

    /// <summary>Whether a (path separated by '\\') falls within any of the watched folders.</summary>
    private static bool IsIn(string path, List<string> folders) => folders.Any(f =>
        path.Equals(f, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(f.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));

    /// <summary>Hash every file under the roots (files over MaxHashBytes are counted, not read)
    /// and quarantine those whose hash is on the list and hasn't been allowed. In "remember" mode
    /// (a single folder) the hashes are stored and re-used while a file's size and timestamps are
    /// unchanged, and stored hashes under folders that couldn't be listed are kept.</summary>
    public ScanResult Scan(IReadOnlyList<string> roots, string source, string sourceName, bool remember = false,
        int? parallel = null, Action<ScanStatus>? status = null, Func<bool>? cancelled = null, bool bastion = false)
    {
        // Every cancellation check goes through this, and a missing callback counts as never
        // cancelled.
        bool Cancelled() => cancelled?.Invoke() ?? false;
        var bad = List();
        var ok = Allowed();
        var res = new ScanResult();
        var st = new ScanStatus();
        var files = new List<ProtectFile>();
        var unread = new List<string>();
        // In the listing phase an existing directory is walked, a root that is a file is taken
        // alone, and any other root counts as not listed.
        for (var i = 0; i < roots.Count && !Cancelled(); i++)
        {
            var r = roots[i];
            if (Directory.Exists(r))
            {
                var before = files.Count;
                // The callback adds the count from earlier roots, so progress keeps rising across
                // roots: 300 files in root 0 and then 40 found in root 1 report 340.
                files.AddRange(Files(r, found: n => { st.Files = before + n; status?.Invoke(st); }, cancelled: cancelled, rootIndex: i, bastion: bastion, unread: unread));
            }
            else if (FileOf(r, i) is { } one)
            {
                files.Add(one);
            }
            else
            {
                unread.Add(r);
            }
        }
        res.NotListed = unread.Count;
        // A cancel during listing returns before any hashing, with nothing counted or saved.
        if (Cancelled())
        {
            res.Stopped = true;
            return res;
        }
        // A file over the 1 GB limit is never read, and files whose timestamps haven't changed
        // since the last pass are already decided, so the byte total covers only what is read.
        var beyond = files.Where(f => f.Size <= MaxHashBytes).ToList();
        // Example: 1000 files of which 3 exceed 1 GiB give TooBig 3 and Total 997.
        res.TooBig = files.Count - beyond.Count;
        res.Total = beyond.Count;
        // Remembering needs exactly one root, and that root must be a directory; otherwise every
        // file is read.
        var rememberAt = remember && roots.Count == 1 && Directory.Exists(roots[0]) ? roots[0] : null;
        var kept = rememberAt is null ? new Dictionary<string, CheckedFile>() : LoadChecked(rememberAt);
        var decided = new List<(ProtectFile file, string hash)>();
        var toRead = new List<ProtectFile>();
        foreach (var f in beyond)
        {
            // A remembered hash is reused only when size, modified ticks and created ticks all
            // match exactly; any difference sends the file to be read.
            if (kept.TryGetValue(f.Path, out var k) && k.Size == f.Size && k.Modified == f.Modified && k.Created == f.Created)
            {
                decided.Add((f, k.Hash));
            }
            else
            {
                toRead.Add(f);
            }
        }
        // A new status object starts the reading phase, and TotalBytes covers only the files that
        // will actually be read.
        st = new ScanStatus
        {
            Listing = false,
            Total = beyond.Count,
            TotalBytes = toRead.Sum(f => f.Size),
            ReadingSince = Environment.TickCount64,
        };
        status?.Invoke(st);
        // Several threads, because the open and every read block on the disk: one at a
        // time spends most of its life waiting, and overlapping the waits is what pulls
        // the file back.
        var gate = new Lock();
        var pace = new Pace(0.25);
        var next = 0;
        var hashes = new Dictionary<string, CheckedFile>(StringComparer.Ordinal);
        var holding = new HashSet<int>();
        // Quarantine runs outside gate and is serialized by its own lock; only the result lists
        // are updated under gate. A file that can't be moved is listed, and its root index is
        // noted for HoldingNotMoved.
        void Quarantined(ProtectFile f, string h)
        {
            var held = Quarantine(f.Path, h, source, sourceName);
            using (gate.EnterScope())
            {
                if (held is not null)
                {
                    res.Found.Add(held);
                }
                else
                {
                    res.NotMoved.Add(f.Path);
                    holding.Add(f.Root);
                }
            }
        }
        // Files with remembered hashes are matched on the calling thread before any reads start.
        foreach (var (f, h) in decided)
        {
            if (Cancelled())
            {
                break;
            }
            res.Checked++;
            st.Files++;
            hashes[f.Path] = new CheckedFile(f.Size, f.Modified, f.Created, h);
            if (bad.ContainsKey(h) && !ok.Contains(h))
            {
                Quarantined(f, h);
            }
        }
        if (decided.Count > 0)
        {
            status?.Invoke(st);
        }
        // Several reads at once on a network share, where waiting dominates; one at a time on
        // a local disk.
        var parallelCount = Math.Min(toRead.Count,
            parallel ?? (roots.Any(PathX.IsNetwork) ? 4 : 1));
        // Each pass of the worker takes the next index under gate, hashes outside it and records
        // the outcome under gate. Because workers share next, each file is read once however many
        // workers run. There are as many workers as files to read, capped at the requested count
        // (default 4 when any root is a network path, else 1).
        void Thread(int _)
        {
            while (true)
            {
                ProtectFile f;
                lock (gate)
                {
                    if (next >= toRead.Count || Cancelled())
                    {
                        break;
                    }
                    f = toRead[next++];
                }
                // The progress callback adds each chunk's bytes to the shared status under gate
                // and lets pace decide when to report.
                var h = Sha256(f.Path, progress: n =>
                {
                    using (gate.EnterScope())
                    {
                        st.Bytes += n;
                        if (status is not null && pace.Due())
                        {
                            status(st);
                        }
                    }
                }, cancelled: cancelled);
                if (h is null && Cancelled())
                {
                    return; // a cancel while reading isn't an unreadable file
                }
                using (gate.EnterScope())
                {
                    st.Files++;
                    if (h is not null)
                    {
                        res.Checked++;
                        res.Read++;
                        hashes[f.Path] = new CheckedFile(f.Size, f.Modified, f.Created, h);
                    }
                    else
                    {
                        // A file that couldn't be read, without a cancel, counts as Unreadable and
                        // gets no remembered hash.
                        res.Unreadable++;
                    }
                    if (status is not null && pace.Due())
                    {
                        status(st);
                    }
                }
                if (h is not null)
                {
                    // A listed hash that was allowed earlier is read but never quarantined.
                    if (bad.ContainsKey(h))
                    {
                        if (!ok.Contains(h))
                        {
                            Quarantined(f, h);
                        }
                    }
                }
            }
        }
        // Parallel.For runs one worker loop per iteration. A count of 0, when nothing needs
        // reading, starts none.
        if (parallelCount > 1)
        {
            Parallel.For(0, parallelCount, new ParallelOptions { MaxDegreeOfParallelism = parallelCount }, Thread);
        }
        else if (parallelCount == 1)
        {
            Thread(0);
        }
        res.HoldingNotMoved = Enumerable.Range(0, roots.Count).Where(holding.Contains).Select(i => roots[i]).ToList();
        // Stopped is set only when a cancel left files undecided. Total 997 with 500 checked and 2
        // unreadable is Stopped; a cancel after all 997 are done isn't.
        res.Stopped = Cancelled() && res.Checked + res.Unreadable < res.Total;
        if (rememberAt is not null)
        {
            // The saved record keeps old entries for files still present under the size limit and
            // for paths under folders that couldn't be listed, then overlays this pass's hashes.
            // Files that vanished drop out.
            var here = beyond.Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
            var keep = kept.Where(k => here.Contains(k.Key) || (unread.Count > 0 && IsIn(k.Key, unread)))
                .ToDictionary(k => k.Key, k => k.Value, StringComparer.Ordinal);
            foreach (var (p, v) in hashes)
            {
                keep[p] = v;
            }
            SaveChecked(rememberAt, keep);
        }
        // Adds this pass's checked files, remembered ones included, to the running total in
        // list.json.
        Counted(res.Checked);
        status?.Invoke(st);
        return res;
    }

    // ----- remembered hashes -----

    public string CheckedFileFor(string root) => Path.Combine(Folder, "checked-" +
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(root)))[..16] + ".tsv");

    /// <summary>
    /// The record file is named after the first 16 hex characters of the SHA-256 of the root string
    /// exactly as given, so two spellings of one folder keep separate records.
    /// </summary>
    public Dictionary<string, CheckedFile> LoadChecked(string root)
    {
        var found = new Dictionary<string, CheckedFile>(StringComparer.Ordinal);
        foreach (var line in ReadText(CheckedFileFor(root)).Split('\n'))
        {
            // Each line is size, modified ticks, created ticks, hash and path. Splitting into at
            // most 5 fields lets the path itself contain tabs, and lines with a field that doesn't
            // parse are skipped.
            var i = line.TrimEnd('\r').Split('\t', 5);
            if (i.Length == 5 && long.TryParse(i[0], CultureInfo.InvariantCulture, out var s)
                && long.TryParse(i[1], CultureInfo.InvariantCulture, out var t)
                && long.TryParse(i[2], CultureInfo.InvariantCulture, out var t2)
                && IsHex64(i[3]))
            {
                found[i[4]] = new CheckedFile(s, t, t2, i[3]);
            }
        }
        return found;
    }

    public void SaveChecked(string root, Dictionary<string, CheckedFile> kept)
    {
        try
        {
            var sb = new StringBuilder();
            foreach (var (p, f) in kept)
            {
                // A path with a line break would split its line on reading, so it isn't remembered
                // and is read again on the next pass.
                if (p.Contains('\n') || p.Contains('\r'))
                {
                    continue;
                }
                sb.Append(f.Size.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(f.Modified.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(f.Created.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(f.Hash).Append('\t').Append(p).Append('\n');
            }
            WriteText(CheckedFileFor(root), sb.ToString());
            // Only the ten most recently written record files survive, whichever roots they belong
            // to; older ones are deleted.
            foreach (var old in new DirectoryInfo(Folder).EnumerateFiles("checked-*.tsv")
                         .OrderByDescending(f => f.LastWriteTimeUtc).Skip(10))
            {
                TryDelete(old.FullName);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // ----- the far end of a bastion route -----

    public string BastionFile(string id) => Path.Combine(Folder, "bastion-" + id + ".last");

    public void NoteBastion(string id, int files, int found)
    {
        try
        {
            // One line of the form '<seconds> <files> <found>', for example '<seconds> 120 2',
            // replaced whole on each note.
            WriteText(BastionFile(id), $"{Now().ToString(CultureInfo.InvariantCulture)} {files} {found}\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>When the bastion far end last made a pass, and over how much.</summary>
    public (DateTime At, int Files, int Found)? LastBastion(string id)
    {
        // Anything other than three space-separated fields with a valid time gives null; counts
        // that fail to parse become 0.
        var f = ReadText(BastionFile(id)).Trim().Split(' ');
        return f.Length == 3 && double.TryParse(f[0], CultureInfo.InvariantCulture, out var t)
            ? (DateTimeOffset.FromUnixTimeMilliseconds((long)(t * 1000)).UtcDateTime,
                int.TryParse(f[1], out var files) ? files : 0,
                int.TryParse(f[2], out var found) ? found : 0)
            : null;
    }

    /// <summary>The kind of hold File Protection has put the pair on, and its message, or null
    /// when nothing has. The first piece is empty when the state file predates kinds.</summary>
    public static (string Why, string Text)? Paused(PairFiles files, string id)
    {
        // The kind ends at the first '|', so the message may contain more of them. A line without
        // '|' gives an empty kind and the whole line as the message.
        var raw = files.Read(id, PauseFile);
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }
        var split = raw.IndexOf('|');
        return split < 0 ? ("", raw) : (raw[..split], raw[(split + 1)..]);
    }

    /// <summary>What kind of hold the pair is under, or null when there is none.</summary>
    public static PauseKind? PauseOf(PairFiles files, string id) =>
        Paused(files, id) is var (why, text) ? PauseKinds.Read(why, text) : null;

    /// <summary>Lifts the hold, recording the files it named, as they are now, as accepted.
    /// Returns false when the hold in force is no longer the one shown.</summary>
    public static bool Resume(PairFiles files, string id, ShownPause? shown = null)
    {
        // A shown hold that differs from the one in force refuses the resume. With no hold left at
        // all, resuming succeeds without further changes.
        if (shown is not null && !IsPause(files, id, shown))
        {
            return false;
        }
        if (Paused(files, id) is null)
        {
            return true;
        }
        // Only ransomware holds whose saved list still matches name any files. Other holds lift
        // without pins, and any old pins are removed.
        var names = ResumeFiles(files, id);
        if (names is not null)
        {
            // Each file as it is now, so the acceptance covers only that file as it was seen,
            // and nothing newer.
            var pins = new StringBuilder();
            foreach (var n in names)
            {
                // Files that no longer exist are left out, so only files that are present get
                // pinned.
                if (FileOf(n) is { } p)
                {
                    pins.Append(Pin(p)).Append('\n');
                }
            }
            files.Write(id, AcceptFile, pins.ToString().TrimEnd('\n'));
        }
        else
        {
            files.Remove(id, AcceptFile);
        }
        // The hold and its file list are removed after the pins are written, so a check that finds
        // no hold already finds the acceptance.
        files.Remove(id, PauseFile);
        files.Remove(id, EncryptedFile);
        return true;
    }

    /// <summary>Which files the pause means, for whoever resumes it; null when the hold isn't
    /// about encrypted files or the saved list doesn't belong to it.</summary>
    public static List<string>? ResumeFiles(PairFiles files, string id)
    {
        // No hold, or a hold whose kind PauseKinds.WithRansomware rejects, gives null.
        if (Paused(files, id) is not var (why, text) || !PauseKinds.WithRansomware(PauseKinds.Read(why, text)))
        {
            return null;
        }
        var lines = files.Lines(id, EncryptedFile);
        // The list must start with the exact hold line in force; a list with a different first
        // line belongs to an earlier hold and is ignored.
        return lines.Count > 0 && lines[0].Trim() == PauseLine(files, id)
            ? lines.Skip(1).Where(k => k.Length > 0).ToList()
            : null;
    }

    /// <summary>Whether the hold in force is still the one shown, which is how the window
    /// refuses to lift one it hasn't seen or a second machine's in the gap.</summary>
    public static bool IsPause(PairFiles files, string id, ShownPause shown)
    {
        // Both the line and the file list must match, the list in the same order, so a hold
        // renewed with other files counts as a different hold.
        var line = PauseLine(files, id);
        return line is not null && line == shown.Line
               && (ResumeFiles(files, id) ?? []).SequenceEqual(shown.Files, StringComparer.Ordinal);
    }

    /// <summary>The hold in force, as it is shown, or null when there is none.</summary>
    public static ShownPause? Now(PairFiles files, string id, bool pairOn, ProtectSettings o)
    {
        // The recheck mode comes from whether the pair is on and whether o.Ransom is set.
        var line = PauseLine(files, id);
        return line is null ? null : new ShownPause(line, ResumeFiles(files, id) ?? [],
            !pairOn ? Rechecks.PairOff : o.Ransom ? Rechecks.On : Rechecks.GuardOff);
    }

    /// <summary>Modified, size, created and path, tab-separated.</summary>
    private static string Pin(ProtectFile f) =>
        string.Join('\u0009', f.Modified.ToString(CultureInfo.InvariantCulture), f.Size.ToString(CultureInfo.InvariantCulture), f.Created.ToString(CultureInfo.InvariantCulture), f.Path);

    /// <summary>The files accepted when a hold was lifted, each with the stamps it had then.</summary>
    private static Dictionary<string, (long Modified, long Size, long Created)> Accepted(PairFiles files, string id)
    {
        // Each pin holds modified, size and created ticks, then the path, in the order Pin writes
        // them. The path comes last so it may contain tabs, and a path pinned twice keeps its last
        // stamps.
        var found = new Dictionary<string, (long, long, long)>(StringComparer.Ordinal);
        foreach (var line in files.Lines(id, AcceptFile))
        {
            var f = line.Split('\t', 4);
            if (f.Length == 4
                && long.TryParse(f[0], CultureInfo.InvariantCulture, out var modified)
                && long.TryParse(f[1], CultureInfo.InvariantCulture, out var size)
                && long.TryParse(f[2], CultureInfo.InvariantCulture, out var created))
            {
                found[f[3]] = (modified, size, created);
            }
        }
        return found;
    }

    /// <summary>
    /// Each key has a seen record and a recent record, plus a '.look' staging copy of each that
    /// CheckPair writes before swapping them in.
    /// </summary>
    private string SeenFile(string key) => Path.Combine(Folder, "seen-" + key + ".tsv");
    private string StagedSeenFile(string key) => Path.Combine(Folder, "seen-" + key + ".look.tsv");
    private string RecentFile(string key) => Path.Combine(Folder, "seen-" + key + ".recent.tsv");
    private string StagedRecentFile(string key) => Path.Combine(Folder, "seen-" + key + ".recent.look.tsv");

    /// <summary>
    /// Defaults to DateTime.UtcNow; CheckPair reads it once per call and compares its ticks with
    /// the ones stored in the recent records.
    /// </summary>
    internal Func<DateTime> Clock { get; set; }

    /// <summary>Paths noted as recently new, each with the clock ticks when they were noted.</summary>
    private static Dictionary<string, long> LoadRecent(string file)
    {
        // Each line is 'ticks<TAB>path'. A missing file gives an empty map, and lines that don't
        // parse are skipped.
        var map = new Dictionary<string, long>(StringComparer.Ordinal);
        if (!File.Exists(file))
        {
            return map;
        }
        foreach (var line in ReadText(file).Split('\n'))
        {
            var i = line.TrimEnd('\r').Split('\t', 2);
            if (i.Length == 2 && long.TryParse(i[0], CultureInfo.InvariantCulture, out var t))
            {
                map[i[1]] = t;
            }
        }
        return map;
    }

    /// <summary>
    /// One recorded file: its size, modified ticks and hash. The hash is empty when the file wasn't
    /// hashed.
    /// </summary>
    private readonly record struct Seen(long Size, long Modified, string Hash);

    /// <summary>Among new files that take the place of files seen before in the same folder
    /// (same size and time under another name or kind, or left over where old ones went), those
    /// that look encrypted. Returns an empty list when there are too few candidates to reach
    /// <c>needed</c>, and null when <c>stop</c> says to give up.</summary>
    private static List<string>? RenamedScrambled(
        List<(List<ProtectFile> Gone, Dictionary<string, Seen> Seen)> looks,
        IReadOnlySet<string> answered, int needed, Func<bool> stop)
    {
        // Extensions are compared ignoring case, so 'a.JPG' and 'b.jpg' are the same kind while
        // 'a.jpg' and 'a.jpg.locked' are not.
        static bool SameKind(string a, string of) => string.Equals(Path.GetExtension(a), Path.GetExtension(of), StringComparison.OrdinalIgnoreCase);
        // What each folder held before and no longer holds, by folder.
        var seen = new Dictionary<string, List<(string Path, Seen File)>>(StringComparer.OrdinalIgnoreCase);
        // The new files, by folder.
        var now = new Dictionary<string, List<ProtectFile>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (gone, forUs) in looks)
        {
            // Only files of a kind that can be judged, or files already answered for.
            foreach (var (p, f) in forUs)
            {
                // Disappeared files count only when their kind can be judged or they were answered
                // for. They are grouped by parent folder, and the candidates below are grouped the
                // same way.
                if (Judged(p) || answered.Contains(p))
                {
                    if (!seen.TryGetValue(Parent(p), out var list))
                    {
                        seen[Parent(p)] = list = [];
                    }
                    list.Add((p, f));
                }
            }
            foreach (var p in gone)
            {
                if (!now.TryGetValue(Parent(p.Path), out var list))
                {
                    now[Parent(p.Path)] = list = [];
                }
                list.Add(p);
            }
        }
        var renamed = new List<(ProtectFile File, HashSet<string> Gone)>();
        var loose = new List<(int Slots, List<ProtectFile> Now, HashSet<string> Gone)>();
        // Folders are handled in ordinal order; a folder with candidates but nothing gone is
        // skipped.
        foreach (var (under, now0) in now.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            if (!seen.TryGetValue(under, out var before) || before.Count == 0)
            {
                continue;
            }
            // Names of the disappeared files, used later to tell whether an archive is named after
            // one of them.
            var gone = new HashSet<string>(before.Select(x => Path.GetFileName(x.Path)), StringComparer.OrdinalIgnoreCase);
            var foundNow = new HashSet<string>(now0.Select(f => Path.GetFileName(f.Path)), StringComparer.OrdinalIgnoreCase);
            var loose0 = new List<ProtectFile>();
            foreach (var f in now0)
            {
                var name = Path.GetFileName(f.Path);
                // Example: with both 'a.pdf' and 'a.pdf.br' among the candidates, only 'a.pdf' is
                // tested.
                if (name.EndsWith(".br", StringComparison.OrdinalIgnoreCase) && foundNow.Contains(name[..^3]))
                {
                    continue; // brotli's sidecar; its document's own look decides
                }
                // A candidate pairs with the first unmatched gone file of equal size whose
                // modified time lies within SameDate, and the pairing uses that gone file up. Two
                // gone files of 500 bytes and one new file of 500 bytes leave one gone file
                // unmatched.
                var match = before.FindIndex(x => x.File.Size == f.Size && Math.Abs(x.File.Modified - f.Modified) < SameDate);
                if (match >= 0)
                {
                    var old = before[match].Path;
                    before.RemoveAt(match);
                    // A same-kind match that nobody answered for is dropped. A change of kind, or
                    // an original that was answered for, makes it a candidate.
                    if (answered.Contains(old) || !SameKind(old, f.Path))
                    {
                        renamed.Add((f, gone));
                    }
                }
                else
                {
                    loose0.Add(f);
                }
            }
            // Unmatched candidates can fill only as many places as that folder has gone files
            // still unmatched.
            if (before.Count > 0 && loose0.Count > 0)
            {
                loose.Add((before.Count, loose0, gone));
            }
        }
        // If every candidate being encrypted still couldn't reach needed, nothing is read.
        // Example: needed 10, 3 renamed and one folder with 5 slots and 8 loose files give 3 + 5 =
        // 8, so the result is empty.
        if (renamed.Count + loose.Sum(o => Math.Min(o.Slots, o.Now.Count)) < needed)
        {
            return [];
        }
        var inspected = new List<string>();
        // stop is asked every 200 files read.
        var read = 0;

        bool? Encrypted(ProtectFile on, HashSet<string> gone)
        {
            // Every 200th test asks stop, and a yes returns null for the whole search.
            if (++read % 200 == 0 && stop())
            {
                return null;
            }
            // An archive counts as named after a gone file when its name minus the last extension
            // equals that file's full name, e.g. 'report.docx.zip' after 'report.docx'.
            return LooksEncrypted(on.Path) || LockedArchive(on.Path, namedAfterGone: gone.Contains(Path.GetFileNameWithoutExtension(on.Path)));
        }
        foreach (var (file, gone) in renamed)
        {
            switch (Encrypted(file, gone))
            {
                case true: inspected.Add(file.Path); break;
                case false: continue;   // a real rename of a file nobody scrambled
                default: return null;
            }
        }
        foreach (var (slots, found, gone) in loose)
        {
            // Each folder counts at most slots loose files. Files that test clean don't use a
            // slot, so the search moves on to the next file.
            var left = slots;
            foreach (var f in found)
            {
                if (left == 0)
                {
                    break;
                }
                switch (Encrypted(f, gone))
                {
                    case true: break;
                    case false: continue;
                    default: return null;
                }
                left--;
                inspected.Add(f.Path);
            }
        }
        return inspected;
    }

    /// <summary>The saved pause line, or null when the pair isn't on hold.</summary>
    public static string? PauseLine(PairFiles files, string id) =>
        files.Read(id, PauseFile) is { Length: > 0 } text ? text : null;

    /// <summary>Clears the pair's hold when its protection is turned off, if there is none or it
    /// is still the one shown as <c>asked</c>. Returns whether a hold was lifted.</summary>
    public bool PairTurnedOff(PairFiles files, string id, ShownPause? asked = null)
    {
        // The hold is cleared only when none is recorded or the caller's shown hold is still the
        // one in force. In both cases the encrypted list and the folder records are dropped too.
        var released = false;
        var stale = PauseLine(files, id);
        if (stale is null || (asked is not null && IsPause(files, id, asked)))
        {
            if (stale is not null)
            {
                files.Remove(id, PauseFile);
                // When the pair's current state is the hold itself, PairFiles.Answered marks it
                // answered.
                if (files.State(id) == PauseFile)
                {
                    files.Answered(id);
                }
                released = true;
            }
            files.Remove(id, EncryptedFile);
            // With the seen records gone, the next check starts them afresh as a first look.
            Forget(id);
        }
        // A decision belonging to a hold that is gone decides nothing, whether or not this
        // machine was the one that saw it go.
        files.Remove(id, AcceptFile);
        return released;
    }

    /// <summary>Picks the held pair up again under the rules it now has. False when another
    /// machine got there while the window was open.</summary>
    public bool ResumeSync(PairFiles files, Pair p, ShownPause? shown = null)
    {
        if (!Resume(files, p.Id, shown))
        {
            return false;
        }
        // A pair whose protection is now off loses its folder records, so turning it on later
        // begins with new ones.
        if (!p.Protect)
        {
            Forget(p.Id);
        }
        return true;
    }

    /// <summary>Drops the pair's records of what its folders held.</summary>
    public void Forget(string id)
    {
        try
        {
            if (Directory.Exists(Folder))
            {
                // The pattern covers every root of the pair and its seen, recent and staged files,
                // e.g. 'seen-pair-7-0.tsv' and 'seen-pair-7-1.recent.look.tsv'.
                foreach (var f in Directory.EnumerateFiles(Folder, "seen-pair-" + id + "-*.tsv"))
                {
                    TryDelete(f);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private Dictionary<string, Seen>? LoadSeen(string key)
    {
        var file = SeenFile(key);
        // Null, rather than an empty map, marks a folder that has no record yet, and CheckPair
        // treats that as a first look.
        if (!File.Exists(file))
        {
            return null;
        }
        var dict = new Dictionary<string, Seen>(StringComparer.Ordinal);
        foreach (var line in ReadText(file).Split('\n'))
        {
            var fields = line.TrimEnd('\r').Split('\t', 4);
            if (fields.Length == 4)
            {
                // The line holds modified, size, hash and path, with the path last so tabs in it
                // survive. An unparseable size becomes -1 and an unparseable time becomes 0, so
                // the entry won't match the real file and the file is checked again.
                dict[fields[3]] = new Seen(
                    long.TryParse(fields[1], CultureInfo.InvariantCulture, out var s) ? s : -1,
                    long.TryParse(fields[0], CultureInfo.InvariantCulture, out var m) ? m : 0,
                    fields[2]);
            }
        }
        return dict;
    }

    private static void SaveSeen(string file, Dictionary<string, Seen> seen)
    {
        var sb = new StringBuilder();
        foreach (var (path, seen0) in seen)
        {
            // Paths with line breaks aren't recorded, so such a file counts as new at every look.
            if (path.Contains('\n') || path.Contains('\r'))
            {
                continue;
            }
            sb.Append(seen0.Modified.ToString(CultureInfo.InvariantCulture)).Append('\t')
              .Append(seen0.Size.ToString(CultureInfo.InvariantCulture)).Append('\t')
              .Append(seen0.Hash).Append('\t').Append(path).Append('\n');
        }
        WriteText(file, sb.ToString());
    }

    /// <summary>Whether the pair's next check will look at all of its files: it is on hold, or
    /// one of its folders has no record yet.</summary>
    public bool NeedsWholeLook(PairFiles files, Pair p, int roots, ProtectSettings o)
    {
        // Without hash checks (On and Sync) and without Ransom, no look happens at all.
        if ((!o.On || !o.Sync) && !o.Ransom)
        {
            return false;
        }
        // Unprotected pairs never need one. A protected pair needs one while on hold, or while any
        // root index lacks its seen file.
        return p.Protect && (Paused(files, p.Id) is not null || Enumerable.Range(0, roots).Any(i => !File.Exists(SeenFile($"pair-{p.Id}-{i}"))));
    }

    /// <summary>Called after each of a pair's folders has been looked at.</summary>
    internal Action<string, int>? FolderLooked { get; set; }

    /// <summary>Checks a pair's new or changed files: those whose hash is on the list are
    /// quarantined, and enough files that look encrypted put the pair on hold. Returns the
    /// reason for a hold, or null.</summary>
    public string? CheckPair(PairFiles files, Pair p, IReadOnlyList<string> roots, IgnoreSet ignores,
        ProtectSettings o, Action<string> log, CancellationToken ct = default,
        IReadOnlyList<string>? paths = null, IReadOnlyList<NasFlow>? flows = null)
    {
        // A pair on hold isn't looked at; its hold message is returned on every call until the
        // hold is lifted.
        if (Paused(files, p.Id) is var (_, held))
        {
            return held;
        }
        // protectionOn controls hashing against the list, and o.Ransom controls the search for
        // encrypted files; either one is enough to look.
        var protectionOn = o.On && o.Sync;
        if ((!protectionOn && !o.Ransom) || !p.Protect)
        {
            // With both off, or the pair unprotected, pins from an earlier hold are dropped so
            // they can't vouch for files later.
            files.Remove(p.Id, AcceptFile);
            return null;
        }
        var bad = List();
        var ok = Allowed();
        var accepted = Accepted(files, p.Id);
        // Each watched folder of this pair, so an answer given for a file under one folder
        // answers for the same file under the others.
        var tops = roots.Select(r => r.TrimEnd('\\') + "\\").ToList();

        // Returns the part of a path after root i's top, ignoring case: 'D:\A\x\y.doc' under
        // 'D:\A' gives 'x\y.doc'. A path elsewhere gives null.
        string? ChildOf(string key, int i) => key.StartsWith(tops[i], StringComparison.OrdinalIgnoreCase)
            ? key[tops[i].Length..] : null;

        // Pins are also keyed by their path relative to whichever root holds them, so the same
        // relative file under another root can be vouched for.
        var acceptedIn = new Dictionary<string, (long Modified, long Size)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, (modified, size, _)) in accepted)
        {
            for (var i = 0; i < roots.Count; i++)
            {
                if (ChildOf(path, i) is { } child)
                {
                    acceptedIn[child] = (modified, size);
                }
            }
        }

        // An exact pin needs all three stamps to be equal. The cross-root form needs equal size
        // and modified times within 20,000,000 ticks (2 seconds), and it ignores the created time.
        bool Vouched(ProtectFile f, int i)
        {
            // An answer to this exact file as it was seen.
            if (accepted.TryGetValue(f.Path, out var why))
            {
                return why.Size == f.Size && why.Modified == f.Modified && why.Created == f.Created;
            }
            // ... or an answer given to the same file under another of this pair's folders.
            var child = ChildOf(f.Path, i);
            return child is not null && acceptedIn.TryGetValue(child, out var vouched)
                && vouched.Size == f.Size && Math.Abs(vouched.Modified - f.Modified) < 20_000_000;
        }

        // What each folder now holds, or null where no record was written.
        var nows = new Dictionary<string, Seen>?[roots.Count];
        // Records written during this look go to staging files first. Persist swaps them in at the
        // end, and Discard deletes them when the look is abandoned, so a cancelled look leaves the
        // old records as they were.
        var staged = new List<(string Temp, string Real)>();
        var flagged = new List<(string File, string Hash)>();
        var renamed = new List<string>();
        var checkedFiles = 0;
        var looks = new List<(List<ProtectFile> Gone, Dictionary<string, Seen> Seen)>();

        /// <summary>Drops the records this look staged.</summary>
        void Discard()
        {
            foreach (var (t, _) in staged)
            {
                TryDelete(t);
            }
        }
        bool Cancelled() => ct.IsCancellationRequested;
        // One clock reading serves the whole call, so every recent test and every new note use the
        // same moment.
        var clock = Clock().Ticks;
        // A note made 59 minutes earlier is recent; one made 61 minutes earlier isn't.
        bool Recent(long t) => clock - t < RecentFor.Ticks;

        // A pin survives only while its file (by relative path and size) is in some of the roots'
        // new records but not all. Once it is in every root, or in none, the pin is dropped, so
        // with one root a pin never outlasts a completed look.
        bool Survives(KeyValuePair<string, (long Modified, long Size, long Created)> x)
        {
            var rel = Enumerable.Range(0, roots.Count).Select(i => ChildOf(x.Key, i)).FirstOrDefault(r => r is not null);
            if (rel is null)
            {
                return false;
            }
            // Roots without a new record (nows[i] null) never count as holding the file.
            var inside = Enumerable.Range(0, roots.Count).Count(i =>
                nows[i] is { } now && now.TryGetValue(tops[i] + rel, out var s) && s.Size == x.Value.Size);
            return inside > 0 && inside < roots.Count;
        }

        void Persist()
        {
            // The staged records replace the old ones only now the look is complete.
            foreach (var (t, real) in staged)
            {
                // A record that can't be swapped in is deleted and logged, and the others are
                // still replaced.
                try
                {
                    SharedFile.Replace(t, real);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    TryDelete(t);
                    log("[" + p.DisplayName + "] File Protection couldn't keep its record of the pair's files: " + ex.Message);
                }
            }
            // Pins are rewritten with only the survivors; if none survive, the accept file is
            // removed.
            var survived = accepted.Where(Survives).ToList();
            if (survived.Count == 0)
            {
                files.Remove(p.Id, AcceptFile);
                return;
            }
            files.Write(p.Id, AcceptFile, string.Join("\n", survived.Select(x =>
                string.Join('\u0009', x.Value.Modified.ToString(CultureInfo.InvariantCulture),
                    x.Value.Size.ToString(CultureInfo.InvariantCulture),
                    x.Value.Created.ToString(CultureInfo.InvariantCulture), x.Key))));
        }

        try
        {
            for (var rootIndex = 0; rootIndex < roots.Count; rootIndex++)
            {
                var key = $"pair-{p.Id}-{rootIndex}";
                var seen = LoadSeen(key);
                var now = new Dictionary<string, Seen>(StringComparer.Ordinal);
                var fresh = new List<ProtectFile>();
                var recentIn = LoadRecent(RecentFile(key));
                var recent = new Dictionary<string, long>(StringComparer.Ordinal);
                var back = new List<ProtectFile>();
                var found = new HashSet<string>(StringComparer.Ordinal);
                var matches = new List<(string File, string Hash)>();
                var unread = new List<string>();
                List<ProtectFile> listed;
                // With event paths, records outside them are carried over unchanged and only files
                // under those paths are listed. Without them, the whole root is listed.
                if (paths is not null)
                {
                    var names = PathSync.Keys(paths);
                    var top = roots[rootIndex].TrimEnd('\\') + "\\";
                    foreach (var (path, was) in seen ?? new Dictionary<string, Seen>())
                    {
                        // only the event's own paths are looked at again; the rest stand
                        // for what they were
                        if (!path.StartsWith(top, StringComparison.OrdinalIgnoreCase)
                            || !PathSync.Under(path[top.Length..], names))
                        {
                            now[path] = was;
                        }
                    }
                    listed = paths.SelectMany(rel => FilesUnder(roots[rootIndex], rel, ignores, Cancelled, 0, unread)).ToList();
                }
                else
                {
                    listed = Files(roots[rootIndex], ignores, null, Cancelled, 0, false, "", unread);
                }
                foreach (var pf in listed)
                {
                    if (Cancelled())
                    {
                        Discard();
                        return null;
                    }
                    found.Add(pf.Path);
                    // A file counts as unchanged when its size and modified ticks are equal; the
                    // created time isn't compared here.
                    if (seen is not null && seen.TryGetValue(pf.Path, out var same) && same.Size == pf.Size && same.Modified == pf.Modified)
                    {
                        now[pf.Path] = same;
                        // A file noted as new within the hour, and not vouched for, rejoins the
                        // candidates, so files that appeared across several looks can still add
                        // up.
                        if (recentIn.TryGetValue(pf.Path, out var noted) && Recent(noted) && !Vouched(pf, rootIndex))
                        {
                            recent[pf.Path] = noted;
                            back.Add(pf);
                        }
                        // An unchanged file is matched against the current list by its recorded
                        // hash, so a newly listed hash catches it without a read; an empty
                        // recorded hash never matches.
                        if (protectionOn && same.Hash.Length > 0 && bad.ContainsKey(same.Hash) && !ok.Contains(same.Hash))
                        {
                            matches.Add((pf.Path, same.Hash));
                        }
                    }
                    else if (seen is null)
                    {
                        // The first look only starts the record.
                        now[pf.Path] = new Seen(pf.Size, pf.Modified, "");
                    }
                    else
                    {
                        var hash = "";
                        // New or changed files are hashed only when hash checks are on and the
                        // file is at most 1 GiB; otherwise they are recorded with an empty hash.
                        if (protectionOn && pf.Size <= MaxHashBytes)
                        {
                            var h = Sha256(pf.Path, null, Cancelled, flows?[rootIndex], pf.Size, ct);
                            if (Cancelled())
                            {
                                Discard();
                                return null;
                            }
                            // An unreadable file keeps its old record, or none, so its stamps
                            // still differ at the next look and it is tried again.
                            if (h is null)
                            {
                                if (seen.TryGetValue(pf.Path, out var before))
                                {
                                    now[pf.Path] = before;
                                }
                                continue;
                            }
                            hash = h;
                            checkedFiles++;
                        }
                        now[pf.Path] = new Seen(pf.Size, pf.Modified, hash);
                        // A list match takes precedence, and only files that don't match are
                        // tested as possible ransomware.
                        if (hash.Length > 0 && bad.ContainsKey(hash) && !ok.Contains(hash))
                        {
                            matches.Add((pf.Path, hash));
                        }
                        else if (o.Ransom && seen.ContainsKey(pf.Path) && !Vouched(pf, rootIndex) && LooksScrambled(pf.Path))
                        {
                            // A file changed in place that no longer looks like its kind counts
                            // directly toward the hold.
                            renamed.Add(pf.Path);
                        }
                        else if (o.Ransom && !seen.ContainsKey(pf.Path) && !Vouched(pf, rootIndex))
                        {
                            // A new path that isn't vouched for becomes a candidate for
                            // RenamedScrambled and is noted as recent with this look's clock.
                            fresh.Add(pf);
                            recent[pf.Path] = clock;
                        }
                    }
                }
                // Recently new files this look didn't list, still there as recorded.
                foreach (var (path, noted) in recentIn)
                {
                    // Covers noted files that this look didn't list, as when only event paths were
                    // listed. They rejoin the candidates if they are still recent, still present
                    // and unchanged against the record.
                    if (Recent(noted) && !found.Contains(path) && FileOf(path, rootIndex) is { } still
                        && now.TryGetValue(path, out var kept) && kept.Size == still.Size && kept.Modified == still.Modified)
                    {
                        recent[path] = noted;
                        back.Add(still);
                    }
                }
                // New files come first, then returning ones, each in ordinal path order, so the
                // testing order can be repeated.
                var gone = fresh.OrderBy(f => f.Path, StringComparer.Ordinal)
                    .Concat(back.OrderBy(f => f.Path, StringComparer.Ordinal)).ToList();
                // The gone side is every previously recorded path missing from the new record;
                // with no previous record there is nothing to compare.
                if (seen is not null && gone.Count > 0)
                {
                    looks.Add((gone, seen.Where(x => !now.ContainsKey(x.Key))
                        .ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal)));
                }
                if (Cancelled())
                {
                    Discard();
                    return null;
                }
                // A flagged file is dropped from the record, so it is checked again next time.
                foreach (var (file, hash) in matches)
                {
                    if (now.TryGetValue(file, out var s) && s.Hash == hash)
                    {
                        now.Remove(file);
                    }
                }
                flagged.AddRange(matches);
                // What was recorded under folders that couldn't be listed is kept.
                if (seen is not null && unread.Count > 0)
                {
                    // Paths under folders that couldn't be listed keep their old records, and
                    // TryAdd leaves any entry this look has already written.
                    foreach (var (path, was) in seen)
                    {
                        if (IsIn(path, unread))
                        {
                            now.TryAdd(path, was);
                        }
                    }
                }
                // A first look that couldn't list everything writes no record, so the next look is
                // again a first look; every other look stages its record.
                if (seen is not null || unread.Count == 0)
                {
                    var save = StagedSeenFile(key);
                    SaveSeen(save, now);
                    staged.Add((save, SeenFile(key)));
                    // The recent file is staged whenever there is something to note or an old file
                    // to replace, so expired notes are dropped from disk.
                    if (recent.Count > 0 || recentIn.Count > 0)
                    {
                        var file = StagedRecentFile(key);
                        WriteText(file, string.Concat(recent.Select(x => x.Value.ToString(CultureInfo.InvariantCulture) + "\t" + x.Key + "\n")));
                        staged.Add((file, RecentFile(key)));
                    }
                    // nows gets only records that will be persisted, which Survives relies on.
                    nows[rootIndex] = now;
                }
                FolderLooked?.Invoke(p.Id, rootIndex);
            }
            if (o.Ransom)
            {
                // needed is RansomMin minus the files already found changed in place, and what the
                // search finds is added to them.
                var got = RenamedScrambled(looks, accepted.Keys.ToHashSet(StringComparer.Ordinal), o.RansomMin - renamed.Count, Cancelled);
                if (got is null)
                {
                    Discard();
                    return null;
                }
                renamed.AddRange(got);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file error ends the look early but discards nothing: the records staged so far are
            // still swapped in by Persist below.
            log("[" + p.DisplayName + "] File Protection couldn't keep its record of the pair's files: " + ex.Message);
        }
        // Only files actually hashed in this look are added to the running total and logged.
        Counted(checkedFiles);
        if (checkedFiles > 0)
        {
            log($"[{p.DisplayName}] File Protection checked {checkedFiles} new or changed file(s)");
        }
        string? verdict = null;
        if (flagged.Count > 0)
        {
            // Moved into quarantine before anything is said, so the notice names only what
            // actually moved.
            var moved = new List<string>();
            // Each flagged file is quarantined in turn; one that can't be moved is logged by path
            // and stays where it is.
            foreach (var (file, digest) in flagged)
            {
                if (Quarantine(file, digest, $"pair-{p.Id}", p.DisplayName) is not null)
                {
                    moved.Add(Path.GetFileName(file));
                }
                else
                {
                    log($"[{p.DisplayName}] File Protection: {file} matches a hash reported as malware but couldn't be moved to quarantine");
                }
            }
            log($"[{p.DisplayName}] File Protection: {flagged.Count} file(s) match hashes reported as malware: {string.Join(", ", moved)}");
            // The message names up to three files: those moved, or all flagged ones when none
            // moved. Example: 2 flagged with 1 moved gives '2 files matched a hash reported as
            // malware and was moved to quarantine: a.exe'.
            var shown = moved.Count == 0 ? flagged.Select(x => Path.GetFileName(x.File)).ToList() : moved;
            verdict = $"{flagged.Count} file{(flagged.Count == 1 ? "" : "s")} matched a hash reported as malware"
                      + (moved.Count == 0 ? "" : " and " + (moved.Count == 1 ? "was" : "were") + " moved to quarantine")
                      + ": " + string.Join(", ", shown.Take(3));
        }
        // Example: with RansomMin 5, six files found put the pair on hold, and four don't.
        var encrypted = renamed.Count >= o.RansomMin;
        if (encrypted)
        {
            log($"[{p.DisplayName}] File Protection: {renamed.Count} changed file(s) no longer look like their kind (encrypted?): {string.Join(", ", renamed.Take(10))}");
            var text = $"{renamed.Count} changed files no longer look like their kind, as if encrypted by ransomware "
                       + $"({string.Join(", ", renamed.Take(3).Select(Path.GetFileName))})";
            verdict = verdict is null ? text : verdict + ". Also " + text;
        }
        // No verdict, or a combination for which PauseKinds.Of gives no kind, means no hold: any
        // stale list is removed and the records are persisted.
        if (verdict is null || PauseKinds.Of(flagged.Count > 0, encrypted) is not { } why)
        {
            files.Remove(p.Id, EncryptedFile);
            Persist();
            return null;
        }
        // The saved line takes the form 'kind|verdict', which Paused splits at the first '|'.
        var line = PauseKinds.Saved(why) + "|" + verdict;
        if (encrypted)
        {
            // The file list is written before the hold and starts with the same line, so a reader
            // that sees the new hold also finds its list bound to it. Paths containing line breaks
            // are left out.
            files.Write(p.Id, EncryptedFile, line + "\n" + string.Join("\n", renamed.Where(s => !s.Contains('\n') && !s.Contains('\r'))));
        }
        else
        {
            files.Remove(p.Id, EncryptedFile);
        }
        files.Write(p.Id, PauseFile, line);
        Persist();
        return verdict;
    }

    // ----- found -----

    public string FoundStamp() => Stamp(FoundFile) + "|" + Stamp(FoundLog);

    /// <summary>
    /// Each cache holds the findings as of found.json's Stamp plus the log bytes applied since
    /// then. At maps each finding's Id to its position in List.
    /// </summary>
    private sealed class FoundCache
    {
        public long LogRead;
        public string Stamp = "";
        public List<Finding> List = new();
        public Dictionary<string, int> At = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Shared by all instances in the process, keyed by found.json's path and guarded by CacheLock.
    /// </summary>
    private static readonly Dictionary<string, FoundCache> FoundCaches = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Lock CacheLock = new();

    public List<Finding> Found()
    {
        using var scope = CacheLock.EnterScope();
        // Callers get a new list built from each finding's Copy(), not the cached list itself.
        return [.. Load().List.Select(x => x.Copy())];
    }

    public int HeldCount()
    {
        using var scope = CacheLock.EnterScope();
        return Load().List.Count(x => x.IsHeld);
    }

    /// <summary>
    /// Must be called under CacheLock, as Found and HeldCount do.
    /// </summary>
    private FoundCache Load()
    {
        var stamp = Stamp(FoundFile);
        long size;
        try
        {
            size = File.Exists(FoundLog) ? new FileInfo(FoundLog).Length : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            size = 0;
        }
        // Rebuilds from found.json when there is no cache, the JSON's stamp has changed, or the
        // log is shorter than what was already read.
        if (!FoundCaches.TryGetValue(FoundFile, out var cache) || cache.Stamp != stamp || size < cache.LogRead)
        {
            List<Finding> list;
            try
            {
                list = !File.Exists(FoundFile)
                    ? []
                    : JsonSerializer.Deserialize<List<Finding>>(SharedFile.ReadAllText(FoundFile), Json) ?? [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                list = [];
            }
            cache = new FoundCache { Stamp = stamp, List = list };
            for (var i = 0; i < list.Count; i++)
            {
                // When an Id repeats in the JSON, TryAdd keeps its first position.
                cache.At.TryAdd(list[i].Id, i);
            }
            FoundCaches[FoundFile] = cache;
        }
        // Only bytes past LogRead are read, so each call applies just what was appended since the
        // last one.
        if (size > cache.LogRead)
        {
            try
            {
                using var f = new FileStream(FoundLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                f.Seek(cache.LogRead, SeekOrigin.Begin);
                using var ms = new MemoryStream();
                f.CopyTo(ms);
                var data = ms.GetBuffer().AsSpan(0, (int)ms.Length);
                // Parsing stops at the last newline, so a line still being written waits for a
                // later call. Example: 300 new bytes whose last '\n' is at index 279 parse 280
                // bytes and move LogRead by 280.
                var end = data.LastIndexOf((byte)'\n');
                if (end >= 0)
                {
                    foreach (var line in Encoding.UTF8.GetString(data[..end]).Split('\n'))
                    {
                        if (line.Trim().Length == 0)
                        {
                            continue;
                        }
                        Finding? f0;
                        try
                        {
                            f0 = JsonSerializer.Deserialize<Finding>(line, Json);
                        }
                        catch (JsonException)
                        {
                            continue;
                        }
                        if (f0 is null)
                        {
                            continue;
                        }
                        // A logged finding replaces the earlier entry with the same Id, so a later
                        // status change wins; a new Id is appended at the end.
                        if (cache.At.TryGetValue(f0.Id, out var i))
                        {
                            cache.List[i] = f0;
                        }
                        else
                        {
                            cache.At[f0.Id] = cache.List.Count;
                            cache.List.Add(f0);
                        }
                    }
                    cache.LogRead += end + 1;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return cache;
    }

    /// <summary>Append one finding; compacts the log when it grows past 256 KB.</summary>
    public void Record(Finding f) => WithLock(() =>
    {
        try
        {
            // The leading newline ends any partial line left by an interrupted append, so that
            // line can't merge with this one; the blank lines this creates are skipped on reading.
            File.AppendAllText(FoundLog, "\n" + JsonSerializer.Serialize(f, Json) + "\n", new UTF8Encoding(false));
            // Past 262144 bytes (256 KiB) the log is folded into found.json and deleted, keeping
            // the part Load must re-read short.
            if (new FileInfo(FoundLog).Length > 262144L)
            {
                SaveFound(Found());
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    });

    /// <summary>Applies a change to the recorded findings, then rewrites.</summary>
    public void ChangeFound(Action<List<Finding>> change) => WithLock(() =>
    {
        // The change is applied to the list Found returns and then saved whole, all under the
        // folder lock.
        var found = Found();
        change(found);
        SaveFound(found);
    });

    private void SaveFound(List<Finding> list)
    {
        // Only findings no longer held are trimmed, oldest first, down to 500; held ones stay
        // while their files are in quarantine.
        var kept = list;
        // Example: with 520 findings no longer held, the first 20 of them in list order are
        // dropped; held findings are never dropped.
        var done = list.Where(x => !x.IsHeld).ToList();
        if (done.Count > 500)
        {
            var drop = done.Take(done.Count - 500).Select(x => x.Id).ToHashSet(StringComparer.Ordinal);
            kept = list.Where(x => !drop.Contains(x.Id)).ToList();
        }
        try
        {
            WriteText(FoundFile, JsonSerializer.Serialize(kept, Json));
            // The log is deleted only after found.json has been written with every logged change
            // folded in. If the write fails, both files stay.
            TryDelete(FoundLog);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // ----- quarantine -----

    private static readonly Lock QuarantineLock = new();

    /// <summary>The quarantine's key, created in the vault on first use; null when it can't be
    /// read or written.</summary>
    public byte[]? VaultKey()
    {
        byte[]? key = null;
        WithLock(() =>
        {
            try
            {
                // The vault folder is excluded from content indexing when it is created.
                if (!Directory.Exists(Vault))
                {
                    Directory.CreateDirectory(Vault).Attributes |= FileAttributes.NotContentIndexed;
                }
                var file = Path.Combine(Vault, ".key");
                // A key file of exactly 32 bytes is reused. A missing key file, or one of any
                // other length, gets a fresh random 32-byte key written over it.
                if (File.Exists(file))
                {
                    var bytes = File.ReadAllBytes(file);
                    if (bytes.Length == 32)
                    {
                        key = bytes;
                        return;
                    }
                }
                var made = RandomNumberGenerator.GetBytes(32);
                // The key is flushed to disk before it is used, and the file is then hidden and
                // excluded from indexing.
                using (var stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(made);
                    stream.Flush(flushToDisk: true);
                }
                File.SetAttributes(file, FileAttributes.Hidden | FileAttributes.NotContentIndexed);
                key = made;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                key = null;
            }
        });
        return key;
    }

    /// <summary>
    /// Sealed files start with these 4 bytes, followed by one record per chunk: a 4-byte big-endian
    /// length, a 12-byte nonce, the ciphertext and a 16-byte tag.
    /// </summary>
    private static readonly byte[] VaultMagic = "NSQ1"u8.ToArray();
    private const int TagSize = 16;
    private const int NonceSize = 12;

    /// <summary>Encrypts a file into the vault with AES-GCM, one chunk at a time, each with its
    /// own nonce and length prefix. Returns the SHA-256 of the plain bytes, or null when the
    /// source couldn't be read or the output couldn't be written.</summary>
    internal static string? Seal(string path, string output, byte[] key)
    {
        // Output goes to a '.partial' file that PartialFile.Finish moves into place only when
        // sealing is complete; any failure removes the partial file.
        var partial = output + ".partial";
        try
        {
            string digest;
            using (var aes = new AesGcm(key, TagSize))
            using (var from = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 0, FileOptions.SequentialScan))
            using (var into = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                into.Write(VaultMagic);
                // Buffers sized for one 1 MiB chunk and for its sealed form.
                var clear = new byte[Chunk];
                var boxed = new byte[Chunk + NonceSize + TagSize];
                Span<byte> length = stackalloc byte[4];
                int got;
                do
                {
                    // Each chunk gets a fresh random nonce, and its length field counts nonce,
                    // ciphertext and tag. A full chunk gives 12 + 1048576 + 16 = 1048604; a last
                    // chunk of 500 bytes gives 528.
                    got = ReadFull(from, clear);
                    if (got == 0)
                    {
                        break;
                    }
                    hash.AppendData(clear, 0, got);
                    var nonce = boxed.AsSpan(0, NonceSize);
                    RandomNumberGenerator.Fill(nonce);
                    aes.Encrypt(nonce, clear.AsSpan(0, got), boxed.AsSpan(NonceSize, got), boxed.AsSpan(NonceSize + got, TagSize));
                    BinaryPrimitives.WriteUInt32BigEndian(length, (uint)(NonceSize + got + TagSize));
                    into.Write(length);
                    into.Write(boxed, 0, NonceSize + got + TagSize);
                } while (got >= Chunk);
                into.Flush(flushToDisk: true);
                // The digest covers the plain bytes read, and Quarantine compares it with the hash
                // that flagged the file.
                digest = Convert.ToHexStringLower(hash.GetHashAndReset());
            }
            PartialFile.Finish(partial, output, committed: false);
            return digest;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            PartialFile.Remove(partial);
            return null;
        }
    }

    /// <summary>One line saying when and by whom a hash was reported, and its tags.</summary>
    private static string ReportWords(HashReport? r) => r is null ? "" : string.Join<string>(' ',
        new[] {
            "reported" + (r.When.Length == 0 ? "" : " " + r.When[..Math.Min(10, r.When.Length)]),
            r.Who.Length == 0 ? "" : "by @" + r.Who,
            r.Tags,
        }.Where(x => x.Length > 0));

    /// <summary>Seal a flagged file into quarantine, delete the original and record a finding.
    /// A file which can't be sealed as the same bytes or can't be removed stays where it is,
    /// and null is returned.</summary>
    public Finding? Quarantine(string path, string hash, string source, string sourceName)
    {
        // QuarantineLock serializes quarantines within this process, since Scan's worker threads
        // may call here at the same time.
        using var scope = QuarantineLock.EnterScope();
        if (VaultKey() is not { } key)
        {
            return null;
        }
        FileAttributes attrs;
        long size;
        try
        {
            var src = new FileInfo(path);
            attrs = src.Attributes;
            size = src.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        // Each held copy is named with a new upper-case GUID plus '.nsq' inside the vault.
        var id = Guid.NewGuid().ToString().ToUpperInvariant();
        var held = Path.Combine(Vault, id + ".nsq");
        // Seal's digest must equal the hash that flagged the file. A file that changed since it
        // was hashed, or can't be read, stays in place and its sealed copy is removed.
        if (Seal(path, held, key) != hash)
        {
            TryDelete(held);
            return null;
        }
        try
        {
            if ((attrs & FileAttributes.ReadOnly) != 0)
            {
                File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly); // so Delete doesn't fail
            }
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDelete(held);
            return null; // the flagged original wasn't removed after all
        }
        // The path is checked again after deleting; if the file is still there, the quarantine is
        // undone.
        if (File.Exists(path))
        {
            TryDelete(held); // it couldn't be removed after all; the sealed copy is no gain
            return null;
        }
        // Mode keeps the original attributes as an int, from which Restore puts back read-only and
        // hidden.
        var f = new Finding
        {
            Id = id,
            Name = Path.GetFileName(path),
            Path = path,
            Held = held,
            Sha256 = hash,
            Source = source,
            SourceName = sourceName,
            Report = ReportWords(List().GetValueOrDefault(hash)),
            Mode = (int)attrs,
            Size = size,
        };
        Record(f);
        return f;
    }

    public string? Restore(string id, string? folder = null, IEnumerable<string>? pairFolders = null)
    {
        // Only a finding that IsHeld can be put back.
        var f = Found().FirstOrDefault(x => x.Id == id);
        if (f is null || !f.IsHeld)
        {
            return "It isn't in quarantine.";
        }
        // Back where it came from, or into the chosen folder; a pair folder that is offline
        // is reported rather than recreated.
        var wanted = folder is null ? f.Path : Path.Combine(folder, f.Name);
        // Finds the shortest pair folder that contains the target path and doesn't exist right
        // now. Putting a file back in its original place is refused when one is found; a chosen
        // folder skips this test.
        var host = pairFolders?.Where(r => r.Length > 0).Select(r => r.TrimEnd('\\')).OrderBy(r => r.Length)
            .FirstOrDefault(r => TransferWorker.Inside(wanted, r) && !Directory.Exists(r));
        if (folder is null && host is not null)
        {
            return "The folder it was in isn't available right now (" + host + "). Choose Put Back To a Folder to pick another.";
        }
        var destFolder = Path.GetDirectoryName(wanted) ?? "";
        var stem = Path.GetFileNameWithoutExtension(wanted);
        var ext = Path.GetExtension(wanted);
        var dest = wanted;
        // A taken name gets a number before its extension: 'a.txt' becomes 'a 2.txt', then 'a
        // 3.txt', until the name is free.
        for (var n = 2; File.Exists(dest) || Directory.Exists(dest); n++)
        {
            dest = Path.Combine(destFolder, $"{stem} {n}{ext}");
        }
        try
        {
            // Missing folders are created only for the original place; a chosen folder must
            // already exist.
            if (folder is null)
            {
                Directory.CreateDirectory(destFolder);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
        if (!Directory.Exists(destFolder))
        {
            return "Its folder isn't there (" + destFolder + "). Choose Put Back To a Folder to pick another.";
        }
        var key = VaultKey();
        if (key is null)
        {
            return "The quarantine can't be opened.";
        }
        // The file is unsealed into a partial file in the destination folder, and its digest must
        // equal the recorded SHA-256 before it takes its name.
        var partial = Path.Combine(destFolder, ".nassync-partial-" + Guid.NewGuid().ToString("N"));
        var digest = Unseal(f.Held, partial, key);
        if (digest is null)
        {
            TryDelete(partial);
            return "It couldn't be written to " + destFolder + ".";
        }
        if (digest != f.Sha256)
        {
            TryDelete(partial);
            return "Its copy in quarantine is damaged, so it was left there.";
        }
        try
        {
            PartialFile.Finish(partial, dest, committed: false);
            // f.Mode & 3 keeps only the ReadOnly (1) and Hidden (2) attribute bits of the
            // original.
            var attrs = (FileAttributes)(f.Mode & 3);
            if (attrs != 0)
            {
                File.SetAttributes(dest, File.GetAttributes(dest) | attrs);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            PartialFile.Remove(partial);
            return "It couldn't be written to " + destFolder + ".";
        }
        // The held copy is deleted only once the restored file is in place, and the finding is
        // then logged as restored at its new path.
        TryDelete(f.Held);
        Allow(f.Sha256); // so the next check doesn't quarantine it again
        f.Status = "restored";
        f.Path = dest;
        f.Done = Now();
        Record(f);
        return null;
    }

    /// <summary>Deletes a held copy for good. Returns the problem, or null.</summary>
    public string? Delete(string id)
    {
        var f = Found().FirstOrDefault(x => x.Id == id);
        if (f is null || !f.IsHeld)
        {
            return "It isn't in quarantine.";
        }
        // A held copy that is already missing still lets the finding be marked deleted.
        if (File.Exists(f.Held))
        {
            try
            {
                // Clear read-only so it can be deleted.
                File.SetAttributes(f.Held, FileAttributes.Normal);
                File.Delete(f.Held);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return "It couldn't be deleted.";
            }
        }
        // The status change is appended to the log, and Load replaces the older entry with this
        // one by Id.
        f.Status = "deleted";
        f.Done = Now();
        Record(f);
        return null;
    }

}
