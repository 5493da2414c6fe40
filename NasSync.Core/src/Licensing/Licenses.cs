/*
 * The live licence: Licenses reads and keeps this PC's licence file (the key, its activation and
 * what the store last said of it, and the trial's start) in LicenseOptions.Folder, and asks the key
 * service through LicenseOptions.Server to activate, check and deactivate a key. Info works out
 * the LicenseInfo everything else reads: a new install is in its seven-day trial, after which NAS
 * Sync is Basic until a key is activated. Under Basic only the free pair syncs (FreePairId), and a
 * pair that uses Move, Never Delete or Fill & Spill can't be that pair (CantBeFree). Gate tells of
 * each change of state once, and BasicSkip logs each list of waiting pairs once.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace NasSync.Core.Licensing;

/// <summary>
/// The licence of this PC: its state, the trial, and the key's activation with the store.
/// </summary>
public sealed class Licenses
{
    /// <summary>The licence file's name inside <see cref="LicenseOptions.Folder"/>.</summary>
    private const string FileName = "license.json";

    /// <summary>How long an answer from the store stands before a check without force asks again.</summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromDays(1);

    /// <summary>From this many days left, the trial's end is told of.</summary>
    private const int TrialWarnDays = 2;

    private static readonly Lazy<Licenses> current = new(() => new Licenses(new LicenseOptions
    {
        Folder = AppPaths.DataFolder,
        TrialCopy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ".nassync-trial"),
        MachineId = ThisMachine(),
        BuildDate = BuiltAt(),
    }));

    private readonly LicenseOptions _o;
    private readonly Lock _lock = new();
    /// <summary>What BasicSkip last logged, by what it was about.</summary>
    private readonly Dictionary<string, string> _skipped = new(StringComparer.Ordinal);
    /// <summary>The file as last read, and the write time and length it was read at.</summary>
    private (DateTime Written, long Length, JsonObject File)? _read;

    /// <summary>A licence kept by these options; tests and tools hand in their own server and folder.</summary>
    public Licenses(LicenseOptions options) => _o = options;

    /// <summary>The licence of this PC, in the data folder, checked with the store this build uses.</summary>
    public static Licenses Current => current.Value;

    /// <summary>True while every feature is on: the trial, a valid key, or a build that enforces no licence.</summary>
    public bool IsPro => Info().Tier != Tier.Basic;

    /// <summary>A key as typed or pasted, without the spaces and line breaks copying adds.</summary>
    public static string CleanKey(string key) =>
        new(key.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c) && c != '\u200B' && c != '\uFEFF').ToArray());

    /// <summary>
    /// Why a pair can't be the one Basic syncs, or null when it can: Move, Never Delete and
    /// Fill &amp; Spill are Pro.
    /// </summary>
    public static string? CantBeFree(Pair p)
    {
        string? uses = PairModes.IsMoveMode(p.Mode) ? "Move"
            : PairModes.KeepsDestination(p.Mode) ? "Never Delete"
            : p.LimitGB != null && !p.LimitPaused ? "Fill & Spill"
            : null;
        return uses == null ? null
            : $"{p.DisplayName} uses {uses}, which is part of NAS Sync Pro. The pair NAS Sync Basic syncs can't use Move, Never Delete or Fill & Spill.";
    }

    /// <summary>
    /// The one pair Basic syncs: the pair chosen as free while it can be, otherwise the first
    /// enabled pair that can be; null when there is none.
    /// </summary>
    public static string? FreePairId(AppSettings s)
    {
        List<Pair> pairs = s.FileSync.Pairs;
        Pair? chosen = pairs.FirstOrDefault(p => p.Id == s.FileSync.FreePair && CantBeFree(p) == null);
        return (chosen ?? pairs.FirstOrDefault(p => p.Enabled && CantBeFree(p) == null))?.Id;
    }

    /// <summary>What the licence is now, worked out from the licence file and the clock.</summary>
    public LicenseInfo Info()
    {
        if (!_o.Enabled)
        {
            return new LicenseInfo { State = LicenseKind.NotEnforced };
        }
        JsonObject f = Read();
        double now = Unix(_o.UtcNow());
        if (KeyOf(f) is { } k)
        {
            LicenseInfo keyed = new()
            {
                Tier = k.Kind == KeyKind.Business ? Tier.Business : Tier.Pro,
                Plan = k.Kind switch { KeyKind.Business => "business", KeyKind.Subscription => "subscription", _ => "license" },
                Name = Text(f, "name"),
                Email = Text(f, "email"),
                Key = k.Key,
                Until = Number(f, "until"),
                UntilText = Number(f, "until") is { } u ? DateTimeOffset.FromUnixTimeSeconds((long)u).LocalDateTime.ToString("D", CultureInfo.CurrentCulture) : "",
            };
            // A perpetual key keeps working; it only stops covering builds made after its updates ended.
            bool perpetual = k.Kind is KeyKind.Full or KeyKind.Renewal;
            bool revoked = Text(f, "status") is "revoked" or "disabled";
            bool ended = !perpetual && keyed.Until is { } until && now > until;
            if (revoked || ended)
            {
                // A subscription or Business licence has ended; a perpetual key taken back is no licence at all.
                return keyed with { State = perpetual ? LicenseKind.Expired : LicenseKind.SubscriptionEnded, Tier = Tier.Basic };
            }
            if (perpetual && keyed.Until is { } end && _o.BuildDate > end)
            {
                return keyed with { State = LicenseKind.UpdatesEnded, Tier = Tier.Basic };
            }
            return keyed with { State = LicenseKind.Licensed };
        }
        // Until the trial is started, a new install reads as a whole trial.
        double start = TrialStart(f) ?? now;
        int left = (int)Math.Ceiling(new LicenseInfo().TrialDays - (now - start) / 86400);
        LicenseInfo trial = new() { State = LicenseKind.Trial };
        return left > 0 ? trial with { DaysLeft = Math.Min(left, trial.TrialDays) }
            : trial with { State = LicenseKind.Expired, Tier = Tier.Basic };
    }

    /// <summary>Whether the licence covers a build made at this time (Unix seconds): every build but one made after a perpetual key's updates ended.</summary>
    public bool Covers(double made) =>
        Info() is not { Plan: "license", State: LicenseKind.Licensed or LicenseKind.UpdatesEnded, Until: { } until } || made <= until;

    /// <summary>
    /// Writes the trial's start the first time it is needed, and puts back either copy of it that
    /// went missing; the earlier start always wins. A PC with a key needs no trial.
    /// </summary>
    public void StartTrialIfNeeded()
    {
        if (!_o.Enabled)
        {
            return;
        }
        lock (_lock)
        {
            JsonObject f = Read();
            if (KeyOf(f) != null)
            {
                return;
            }
            double start = TrialStart(f) ?? Math.Floor(Unix(_o.UtcNow()));
            if (Number(f, "trial") != start)
            {
                f["trial"] = start;
                Write(f);
            }
            if (_o.TrialCopy is { } copy && CopyStart(copy) != start)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                    File.WriteAllText(copy, start.ToString(CultureInfo.InvariantCulture), new UTF8Encoding(false));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Tells of a change of state once: the trial's last days, its end, an ended subscription or
    /// Business licence, and a build newer than a key's updates.
    /// </summary>
    public void Gate(Action<string, string> notice)
    {
        LicenseInfo l = Info();
        (string Said, string Title, string Message)? now = l.State switch
        {
            LicenseKind.Trial when l.DaysLeft <= TrialWarnDays =>
                ("trial-" + l.DaysLeft, $"NAS Sync trial: {l.DaysLeft} day{(l.DaysLeft == 1 ? "" : "s")} left",
                    "After the trial NAS Sync becomes Basic: NAS Mount and one File Sync pair. Buy a license to keep everything."),
            LicenseKind.Expired when l.Key.Length == 0 =>
                ("trial-ended", "NAS Sync's free trial has ended",
                    "NAS Sync is now Basic: shares stay mounted and one File Sync pair keeps syncing. Nothing was deleted."),
            LicenseKind.Expired =>
                ("ended", "Your NAS Sync license has ended",
                    "NAS Sync is now Basic: shares stay mounted and one File Sync pair keeps syncing. Nothing was deleted."),
            LicenseKind.SubscriptionEnded when l.Plan == "business" =>
                ("ended", "Your NAS Sync Business license has ended",
                    "This PC is running NAS Sync Basic: shares stay mounted and one File Sync pair keeps syncing. Nothing was deleted."),
            LicenseKind.SubscriptionEnded =>
                ("ended", "Your NAS Sync subscription has ended",
                    "NAS Sync is now Basic: shares stay mounted and one File Sync pair keeps syncing. Nothing was deleted."),
            LicenseKind.UpdatesEnded =>
                ("updates-ended", "This version of NAS Sync needs an updates renewal",
                    "It came out after your updates ended on " + l.UntilText + ", so it runs as NAS Sync Basic. Nothing was deleted."),
            _ => null,
        };
        string said = now?.Said ?? "";
        lock (_lock)
        {
            JsonObject f = Read();
            if (Text(f, "said") == said)
            {
                return;
            }
            f["said"] = said;
            Write(f);
        }
        if (now is { } n)
        {
            notice(n.Title, n.Message);
        }
    }

    /// <summary>
    /// Asks the store whether the key still stands, unless it answered within the last day and
    /// force is off. Returns null when all is well or there is nothing to check, "revoked" or
    /// "ended" when the licence no longer stands, "offline" when the store couldn't be reached,
    /// and otherwise the store's reason.
    /// </summary>
    public string? Check(bool force)
    {
        if (!_o.Enabled || KeyOf(Read()) is not { } k)
        {
            return null;
        }
        double now = Unix(_o.UtcNow());
        if (!force && Number(Read(), "checked") is { } at && now - at < CheckEvery.TotalSeconds)
        {
            return null;
        }
        LicenseReply? reply = _o.Server.Post("validate", Fields(k.Key, ("activation_id", k.Activation)));
        if (reply == null)
        {
            return "offline";
        }
        lock (_lock)
        {
            JsonObject f = Read();
            if (reply.NotFound)
            {
                f["status"] = "revoked";
                f["checked"] = now;
                Write(f);
                return "revoked";
            }
            if (!reply.Ok)
            {
                return Refused(reply);
            }
            Take(f, reply.Body);
            f["checked"] = now;
            Write(f);
        }
        LicenseInfo l = Info();
        return l.State switch
        {
            LicenseKind.SubscriptionEnded or LicenseKind.Expired when Text(Read(), "status") is "revoked" or "disabled" => "revoked",
            LicenseKind.SubscriptionEnded or LicenseKind.Expired => "ended",
            _ => null,
        };
    }

    /// <summary>
    /// Logs why Basic left something waiting, once for each change of the words: the same list of
    /// waiting pairs on every pass is logged the first time only.
    /// </summary>
    public void BasicSkip(string area, string what, string message)
    {
        lock (_lock)
        {
            if (_skipped.TryGetValue(what, out string? was) && was == message)
            {
                return;
            }
            _skipped[what] = message;
        }
        Log.Write(area, message);
    }

    /// <summary>
    /// Activates a key on this PC with the store and keeps it. Returns null when it was
    /// activated, otherwise what to tell the user. A renewal key adds its year of updates to the
    /// key already kept.
    /// </summary>
    public string? Activate(string key)
    {
        key = CleanKey(key);
        if (key.Length == 0)
        {
            return "Enter a license key.";
        }
        if (!_o.Enabled)
        {
            return "This version of NAS Sync runs without a license.";
        }
        LicenseReply? reply = _o.Server.Post("activate", Fields(key, ("label", _o.ComputerName)));
        if (reply == null)
        {
            return "Couldn't reach the license server. Check your internet connection and try again.";
        }
        if (reply.NotFound)
        {
            return "That key wasn't found. Check that it was copied whole, and try again.";
        }
        if (!reply.Ok)
        {
            return Refused(reply);
        }
        JsonObject body = reply.Body;
        JsonObject held = body["license_key"] as JsonObject ?? [];
        if (_o.KindOf(Text(held, "benefit_id")) is not { } kind)
        {
            return "That key isn't a NAS Sync key.";
        }
        if (Text(held, "status") is { Length: > 0 } status && status != "granted")
        {
            return "That key has been " + status + ". Check your receipt email, or write to us.";
        }
        lock (_lock)
        {
            JsonObject f = Read();
            // A renewal on top of a perpetual key keeps the later end of updates.
            double? before = KeyOf(f) is { Kind: KeyKind.Full or KeyKind.Renewal } ? Number(f, "until") : null;
            JsonObject kept = new()
            {
                ["machine"] = _o.MachineId,
                ["key"] = key,
                ["activation"] = Text(body, "id"),
                ["kind"] = (kind == KeyKind.Renewal && before == null ? KeyKind.Full : kind).ToString(),
                ["trial"] = TrialStart(f),
                ["checked"] = Unix(_o.UtcNow()),
            };
            Take(kept, held);
            if (kind == KeyKind.Renewal && before is { } b && (Number(kept, "until") is not { } u || u < b))
            {
                kept["until"] = b;
            }
            Write(kept);
        }
        return null;
    }

    /// <summary>
    /// Frees this PC's activation with the store and forgets the key, so it can be entered on
    /// another PC. Returns null when done, otherwise what to tell the user.
    /// </summary>
    public string? Deactivate()
    {
        if (KeyOf(Read()) is not { } k)
        {
            return null;
        }
        LicenseReply? reply = _o.Server.Post("deactivate", Fields(k.Key, ("activation_id", k.Activation)));
        if (reply == null)
        {
            return "Couldn't reach the license server. Check your internet connection and try again.";
        }
        // An activation the store no longer has is as good as freed.
        if (!reply.Ok && !reply.NotFound)
        {
            return Refused(reply);
        }
        lock (_lock)
        {
            JsonObject f = Read();
            Write(new JsonObject { ["trial"] = TrialStart(f), ["said"] = Text(f, "said") });
        }
        return null;
    }

    /// <summary>The key this PC holds, with its kind and activation; null when there is none, or the file was made on another machine.</summary>
    private (string Key, KeyKind Kind, string Activation)? KeyOf(JsonObject f) =>
        Text(f, "key") is { Length: > 0 } key && Text(f, "machine") == _o.MachineId
        && Enum.TryParse(Text(f, "kind"), out KeyKind kind)
            ? (key, kind, Text(f, "activation"))
            : null;

    /// <summary>The form every request carries: the key and the store's organization, then the rest.</summary>
    private Dictionary<string, string> Fields(string key, (string Name, string Value) more) => new()
    {
        ["key"] = key,
        ["organization_id"] = _o.Organization,
        [more.Name] = more.Value,
    };

    /// <summary>What the licence file keeps of the store's record of a key: its owner, end and status.</summary>
    private static void Take(JsonObject f, JsonObject held)
    {
        JsonObject customer = held["customer"] as JsonObject ?? [];
        f["name"] = Text(customer, "name");
        f["email"] = Text(customer, "email");
        f["status"] = Text(held, "status");
        f["until"] = DateTimeOffset.TryParse(Text(held, "expires_at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset end)
            ? (double)end.ToUnixTimeSeconds() : null;
    }

    /// <summary>The store's reason for a refusal, or its status when it gave none.</summary>
    private static string Refused(LicenseReply reply) =>
        reply.Detail.Length > 0 ? reply.Detail : $"The license server refused the request (status {reply.Status}).";

    /// <summary>The trial's start, the earlier of the licence file's and the copy's; null before it is started.</summary>
    private double? TrialStart(JsonObject f)
    {
        double? kept = Number(f, "trial");
        double? copy = _o.TrialCopy is { } path ? CopyStart(path) : null;
        return kept is { } a && copy is { } b ? Math.Min(a, b) : kept ?? copy;
    }

    /// <summary>The start kept in the trial's copy, or null when it isn't there or can't be read.</summary>
    private static double? CopyStart(string path)
    {
        try
        {
            return File.Exists(path) && double.TryParse(SharedFile.ReadAllText(path).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double start)
                ? start : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The licence file, read again only when it changed; empty when it is missing or can't be read.</summary>
    private JsonObject Read()
    {
        string path = Path.Combine(_o.Folder, FileName);
        lock (_lock)
        {
            try
            {
                FileInfo info = new(path);
                if (!info.Exists)
                {
                    _read = null;
                    return [];
                }
                if (_read is not { } r || r.Written != info.LastWriteTimeUtc || r.Length != info.Length)
                {
                    JsonObject file = JsonNode.Parse(SharedFile.ReadAllText(path)) as JsonObject ?? [];
                    r = (info.LastWriteTimeUtc, info.Length, file);
                    _read = r;
                }
                return (JsonObject)r.File.DeepClone();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                return [];
            }
        }
    }

    /// <summary>Puts the licence file in place whole, through a ".new" file beside it.</summary>
    private void Write(JsonObject f)
    {
        string path = Path.Combine(_o.Folder, FileName);
        try
        {
            Directory.CreateDirectory(_o.Folder);
            SharedFile.Write(path, f.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            _read = null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Write("license", "the license file couldn't be written: " + e.Message);
        }
    }

    private static string Text(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    private static double? Number(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue(out double d) ? d : null;

    private static double Unix(DateTime utc) => (utc.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>This Windows installation's own id, which a copied licence file doesn't carry to another PC.</summary>
    private static string ThisMachine()
    {
        try
        {
            using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or PlatformNotSupportedException)
        {
            return Environment.MachineName;
        }
    }

    /// <summary>When this build was made, as Unix seconds: the BuildDate its core library was stamped with, read as
    /// a package's is (<see cref="UpdateCheck.PackageBuildDate"/>), else the time the library was written; 0 when
    /// neither can be read.</summary>
    private static double BuiltAt()
    {
        if (typeof(Licenses).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "BuildDate")?.Value is { } value
            && UpdateCheck.Stamp(value) is { } stamp)
        {
            return stamp;
        }
        string file = typeof(Licenses).Assembly.Location;
        return file.Length > 0 && File.Exists(file) ? Unix(File.GetLastWriteTimeUtc(file)) : 0;
    }
}
