/*
 * Composes the contact addresses and the text a person sends: a one-line description of the
 * running build and system, and mail links whose bodies are prefilled templates. ChangeRequest and
 * ProblemReport both end their bodies with a caller-supplied details block, and both go through
 * MailTo for escaping. Shown masks the per-user root in any path put into those bodies. Each
 * parameterless method reads the environment and hands off to an overload that takes its inputs
 * explicitly, so the composed text can be produced from chosen values.
 */
using System.Runtime.InteropServices;

namespace NasSync.Core;

/// <summary>
/// Who made this copy, and where to write them.
/// </summary>
public static class Contact
{
    public const string AuthorName = "Jonas Fairley";

    /// <summary>Both names, for the list of authors.</summary>
    public const string Authors = "Jonas Fairley and Petra Lind Fairley";
    public const string Support = "support@nas-sync.example";
    public const string Ideas = "info@nas-sync.example";
    public const string Sales = "sales@nas-sync.example";
    public const string Website = "https://nas-sync.example";

    /// <summary>What this copy of NAS Sync is and what it's running on, for About, the
    /// diagnostics package, and a written report. Held apart from its inputs (the version and
    /// both architectures, which are fixed for a process's lifetime) so what it composes can be
    /// checked beyond this machine.</summary>
    public static string SystemDetails() => SystemDetails(
        AppInfo.Version, Environment.OSVersion.Version,
        RuntimeInformation.OSArchitecture, RuntimeInformation.ProcessArchitecture);

    /// <summary>
    /// Picks the Windows label from the version, then appends the build and architecture. For
    /// example, version 10.0.22631 on x64 for an x64 process gives "Windows 11 (build 22631) on
    /// x64". Version 6.1 gives "Windows 6.1".
    /// </summary>
    public static string SystemDetails(
        string version, Version os, Architecture machine, Architecture app)
    {
        // Windows 11 still reports major version 10; builds from 22000 on are Windows 11.
        var windows = os.Major == 10 && os.Build >= 22000 ? "Windows 11"
            : os.Major == 10 ? "Windows 10"
            : $"Windows {os.Major}.{os.Minor}";
        var text = $"NAS Sync {version} · {windows} (build {os.Build}) on {Name(machine)}";
        // The app suffix appears only when the process architecture differs from the machine's,
        // e.g. an x86 process on an x64 machine ends with ", as an x86 app".
        return app != machine ? text + ", as an " + Name(app) + " app" : text;
    }

    /// <summary>
    /// Architectures without their own case fall back to the enum's own name.
    /// </summary>
    static string Name(Architecture a) => a switch
    {
        Architecture.Arm64 => "Arm64", Architecture.X64 => "x64",
        Architecture.X86 => "x86", _ => a.ToString()
    };

    /// <summary>
    /// A link that opens a message already addressed, in whatever mail app the person uses.
    /// A space is escaped as %20 rather than a +, which mail apps don't read as a space; the
    /// body's line breaks go in as %0D%0A.
    /// </summary>
    public static string MailTo(string address, string subject, string body) =>
        $"mailto:{address}?subject={Uri.EscapeDataString(subject)}" +
        $"&body={Uri.EscapeDataString(body.Replace("\r\n", "\n").Replace("\n", "\r\n"))}";

    /// <summary>
    /// The blank lines under each heading leave room for the person to write. The caller's details
    /// follow a --- separator.
    /// </summary>
    public static string ChangeRequest(string details) => MailTo(Ideas,
        "NAS Sync: change request",
        "Hi " + FirstName + ",\n\nI'd like this change to NAS Sync:\n\n"
        + "What I'd like:\n\n\nWhy it would help:\n\n\n---\n" + details);

    /// <summary>
    /// The status lines are joined with \n after the details. An empty status still leaves the
    /// details followed by a trailing newline.
    /// </summary>
    public static string ProblemReport(string details, IEnumerable<string> status, string logsFolder) => MailTo(Support,
        "NAS Sync: problem report",
        $"Hi {FirstName},\n\nWhat happened:\n\n\nWhat I expected:\n\n\n"
        + $"(Logs are in {Shown(logsFolder)}; attach them if you can.)\n\n---\n{details}\n"
        + string.Join("\n", status));

    /// <summary>
    /// Takes the text before the first space of AuthorName as the greeting. A name with no space is
    /// used whole.
    /// </summary>
    static string FirstName => AuthorName.Split(' ')[0];

    /// <summary>The folder with the per-user root written as %LOCALAPPDATA%, so a path in a mail
    /// doesn't carry the username.</summary>
    public static string Shown(string folder) => Shown(folder,
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    public static string Shown(string folder, string localAppData)
    {
        // Trimming lets a root given with or without a trailing backslash match the same way.
        // Requiring root plus a backslash keeps a sibling such as ...\LocalLow from being
        // rewritten. An empty root leaves the folder unchanged, and matching ignores case.
        var root = localAppData.TrimEnd('\\');
        return root.Length > 0 && folder.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)
            ? "%LOCALAPPDATA%" + folder[root.Length..]
            : folder;
    }

    /// <summary>
    /// Label and address pairs in a fixed display order, built once for the process.
    /// </summary>
    public static IReadOnlyList<(string Label, string Address)> Rows { get; } =
    [
        ("Support", Support),
        ("Ideas",   Ideas),
        ("Sales",   Sales),
    ];
}
