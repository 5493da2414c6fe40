/*
 * Holds the update policy as stateless static members: where the version feed is read from, how
 * two dotted versions compare, how the feed's JSON becomes an UpdateOffer, whether a license
 * covers an offered release, and how a downloaded installer is named and removed. Every location
 * property reads the environment variable again on each access, so setting or clearing it, or
 * removing the folder it names, changes the feed source without a restart. Newer is the one
 * ordering rule, and the release-notes code uses it too, so changing it shifts both which updates
 * are offered and which notes are shown.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NasSync.Core;

/// <summary>Version-checking policy: compares versions, parses the feed, and decides what to install.</summary>
public static class UpdateCheck
{
    /// <summary>The environment variable that points this channel at a local folder instead of the
    /// release site.</summary>
    public const string SiteVariable = "NASSYNC_UPDATE_SITE";

    /// <summary>The download page.</summary>
    public const string DownloadPage = "https://downloads.example/download";

    /// <summary>Where the core assembly sits inside a package.</summary>
    private const string PackagedCore = "lib/app/NasSync.Core.dll";

    /// <summary>The largest core assembly that is read.</summary>
    private const long MostCore = 64L * 1024 * 1024;

    /// <summary>The folder this channel reads instead of the release site, or <c>null</c> when the
    /// variable is unset or does not name an existing local folder.</summary>
    public static string? LocalSite => LocalFolder(Environment.GetEnvironmentVariable(SiteVariable));

    /// <summary>A directory that is a local site right now, or <c>null</c> when it is not one: unset,
    /// a UNC share, a relative path, or absent.</summary>
    internal static string? LocalFolder(string? d) => d is { Length: > 0 }
        && !d.StartsWith(@"\\", StringComparison.Ordinal) && !d.StartsWith("//", StringComparison.Ordinal)
        && Path.IsPathFullyQualified(d) && Directory.Exists(d) ? d : null;

    /// <summary>
    /// LocalSite is resolved on every read. With a local site, the feed file is the version.json
    /// inside that folder; otherwise it is the fixed remote address.
    /// </summary>
    public static string VersionUrl => LocalSite is { } d ? Path.Combine(d, "version.json") : "https://downloads.example/windows/version.json";

    /// <summary>The offer pages open to download from.</summary>
    public static string Feed => LocalSite ?? "https://downloads.example/download/windows";

    /// <summary>Dotted-number precedence: numeric components compared position by position.</summary>
    public static bool Newer(string a, string b)
    {
        var pa = Parts(a);
        var pb = Parts(b);
        // Walks to the length of the longer list and pads the shorter with zeros, so "1.2" and
        // "1.2.0" are equal and neither is newer.
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var x = i < pa.Length ? pa[i] : 0;
            var y = i < pb.Length ? pb[i] : 0;
            if (x != y)
            {
                // The first differing component decides: "1.10" against "1.9" compares 10 with 9
                // and returns true, where a plain string comparison would return false.
                return x > y;
            }
        }
        // Equal versions return false, so Newer is strict; callers write !Newer to mean "not newer
        // than".
        return false;
    }

    /// <summary>
    /// Each dot-separated piece is parsed with NumberStyles.None, which admits digits only, so
    /// signs, inner spaces, suffixes such as "2-beta", empty pieces and values beyond int range all
    /// read as 0; only the whole string is trimmed.
    /// </summary>
    private static int[] Parts(string v) => v.Trim().Split('.').Select(s => int.TryParse(s, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0).ToArray();

    /// <summary>Reads the version feed; <c>null</c> when it is not a JSON object with a version.</summary>
    public static UpdateOffer? Parse(string json)
    {
        try
        {
            // JsonNode.Parse throws JsonException on malformed text, which is caught below; valid
            // JSON that is not an object, including a literal null, fails the cast and yields
            // null.
            var v = JsonNode.Parse(json) as JsonObject;
            // The version must be a non-empty JSON string, so a numeric version such as 1.2
            // rejects the whole feed.
            if (v is null || Text(v, "version") is not { Length: > 0 } version)
            {
                return null;
            }
            // Released and notes are optional and become empty strings; an empty released date
            // later makes NeedsRenewal false, because it cannot be parsed as yyyy-MM-dd.
            return new UpdateOffer(version.Trim(), Text(v, "released")?.Trim() ?? "", Text(v, "notes")?.Trim() ?? "");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Reads one field of <c>version.json</c> as a string; absent, null, or of another
    /// type reads as none.</summary>
    private static string? Text(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var t) ? t : null;

    /// <summary>Whether an update needs a renewal: a licensed "license" plan whose updates ended before
    /// the offered version was released.</summary>
    public static bool NeedsRenewal(NasSync.Core.Licensing.LicenseKind state, string plan, double? until, string released) =>
        state == NasSync.Core.Licensing.LicenseKind.Licensed && plan == "license" && until is { } u
        && DateTime.TryParseExact(released, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var day)
        && new DateTimeOffset(day, TimeSpan.Zero).ToUnixTimeSeconds() > u;

    /// <summary>The feed's version when the offered one is not newer than it, <c>null</c> otherwise.</summary>
    public static string? ToInstall(string offered, string feed) =>
        !Newer(offered, feed) ? feed : null;

    /// <summary>What a user is told when the offered installer is not ready yet.</summary>
    public static string NotReady(string offered) =>
        "Couldn't install the update yet: NAS Sync " + offered + " isn't ready to install from downloads.example. Try again in a few minutes.";

    /// <summary>What a user is told when the update came out after their updates ended.</summary>
    public static string NotCovered(string version, string ended) =>
        $"Couldn't install the update: NAS Sync {version} came out after your updates ended"
        + (ended.Length > 0 ? " on " + ended : "")
        + ". Renew in Settings › License to install it.";

    /// <summary>Where a downloaded file is kept till the install: the given name cut to its file name,
    /// with characters not allowed in a file name replaced, inside the packages folder.</summary>
    public static string DownloadedPackage(string packagesDir, string fileName)
    {
        var bad = Path.GetInvalidFileNameChars();
        // GetFileName drops any directory part, so "sub/setup.exe" lands as "setup.exe" directly
        // in packagesDir; any invalid character left in the name becomes an underscore.
        return Path.Combine(packagesDir, new string(Path.GetFileName(fileName).Select(c => Array.IndexOf(bad, c) >= 0 ? '_' : c).ToArray()));
    }

    /// <summary>Removes a downloaded installer, and says whether the file is gone. Failures are
    /// logged.</summary>
    public static bool Forget(string package)
    {
        try
        {
            // An empty path or a file already absent counts as removed, so a second call for the
            // same file returns true as well.
            if (package.Length == 0 || !File.Exists(package))
            {
                return true;
            }
            File.Delete(package);
            // The result comes from a second existence check after the delete, not from the delete
            // call itself.
            return !File.Exists(package);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only these I/O, access and path exceptions are caught and logged; any other
            // exception reaches the caller.
            Log.Write("app", "Install Update: the download it didn't install couldn't be deleted: " + e.Message);
            return false;
        }
    }

    /// <summary>When the package's core assembly was built, in Unix seconds: its
    /// <c>AssemblyMetadata("BuildDate", …)</c> (ISO 8601 or Unix seconds) when it carries one,
    /// else the time the package gives the file. Null when the package, or a core of at most
    /// <see cref="MostCore"/> bytes in it, can't be read.</summary>
    public static double? PackageBuildDate(string package)
    {
        try
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(package);
            var entry = zip.GetEntry(PackagedCore);
            if (entry is null || entry.Length > MostCore)
            {
                return null;
            }
            using var bytes = new MemoryStream((int)entry.Length);
            using (var from = entry.Open())
            {
                from.CopyTo(bytes);
            }
            bytes.Position = 0;
            using var pe = new System.Reflection.PortableExecutable.PEReader(bytes);
            if (!pe.HasMetadata)
            {
                return null;
            }
            var md = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe);
            foreach (var handle in md.GetAssemblyDefinition().GetCustomAttributes())
            {
                var attribute = md.GetCustomAttribute(handle);
                if (!IsAssemblyMetadata(md, attribute.Constructor))
                {
                    continue;
                }
                // The blob is the prolog (0x0001) and the two string arguments, key then value.
                var blob = md.GetBlobReader(attribute.Value);
                if (blob.ReadUInt16() != 1 || blob.ReadSerializedString() != "BuildDate" || blob.ReadSerializedString() is not { } value)
                {
                    continue;
                }
                if (Stamp(value) is { } stamp)
                {
                    return stamp;
                }
            }
            return entry.LastWriteTime.ToUnixTimeSeconds();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or BadImageFormatException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>A <c>BuildDate</c> stamp (ISO 8601 or Unix seconds) in Unix seconds, or null when it reads as neither.</summary>
    internal static double? Stamp(string value)
    {
        if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var unix))
        {
            return unix;
        }
        if (DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var at))
        {
            return at.ToUnixTimeSeconds();
        }
        return null;
    }

    /// <summary>Whether an attribute constructor is that of
    /// <c>System.Reflection.AssemblyMetadataAttribute</c>, referenced through a member reference.</summary>
    private static bool IsAssemblyMetadata(System.Reflection.Metadata.MetadataReader md, System.Reflection.Metadata.EntityHandle constructor)
    {
        if (constructor.Kind != System.Reflection.Metadata.HandleKind.MemberReference)
        {
            return false;
        }
        var parent = md.GetMemberReference((System.Reflection.Metadata.MemberReferenceHandle)constructor).Parent;
        if (parent.Kind != System.Reflection.Metadata.HandleKind.TypeReference)
        {
            return false;
        }
        var t = md.GetTypeReference((System.Reflection.Metadata.TypeReferenceHandle)parent);
        return md.StringComparer.Equals(t.Namespace, "System.Reflection") && md.StringComparer.Equals(t.Name, "AssemblyMetadataAttribute");
    }
}
