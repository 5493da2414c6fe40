/*
 * Decides, for a pair of sync folders, which places inside them a sync must skip and which folder
 * picks to refuse or question. Most checks first clean a path with PairCheck.Clean, pass over
 * relative and network paths, and resolve the rest through a Machine (the running one unless
 * another is given), so comparisons use where folders really are. In is the shared test of whether
 * one path lies under another. LeftOut gathers protected places into entries, Tidy trims them, and
 * Skips merges their patterns with the user's excludes. Kind classifies a folder, and Offered,
 * PcProblem, OtherProblem and the quiet-area methods build on it and on the same place lists.
 */
using System.Text.RegularExpressions;
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>Works out which folders a pair leaves out of a sync, and which picks are refused: the
///   app's own, those Windows keeps, a drive's system entries, mounted drives and the notes vault.</summary>
public static class WholeFolders
{
  /// <summary>
  /// A brace pattern matching any one name, dotted or not; WindowsPlaces uses it as the level of
  /// any one profile under each profiles folder.
  /// </summary>
  internal const string AnyName = "{*,.*}";
  private const string OwnText =
    "is where NAS Sync keeps its own files, which change with every sync. Choose another folder.";
  /// <summary>
  /// Turns a pattern back into readable text: the any-name braces become a single star, and each
  /// one-character bracket such as [$] becomes that character alone.
  /// </summary>
  internal static string Plain(string path) =>
    Regex.Replace(path.Replace(AnyName, "*", StringComparison.Ordinal), @"\[(.)\]", "$1");

  /// <summary>The part of <paramref name="path"/> under <paramref name="root"/>, comparing folded
  ///   names; null where it is not under it.</summary>
  public static string? In(string root, string path)
  {
    // Both paths are split into names with either slash accepted and empty names dropped, so
    // trailing or doubled separators do not change the result.
    var folder = Parts(root);
    var name = Parts(path);
    // An empty root contains nothing. Otherwise every name of the root must equal, once folded,
    // the name at the same level of the path.
    if (folder.Length == 0 || name.Length < folder.Length ||
        Enumerable.Range(0, folder.Length).Any(i => Names.Fold(folder[i]) != Names.Fold(name[i]))) return null;
    // In(@"C:\Users", @"C:\Users\Ann\Docs") gives "Ann/Docs", and the root itself gives the empty
    // string; callers test == "" to mean the very same folder.
    return string.Join('/', name[folder.Length..]);
  }

  private static string[] Parts(string path) => PathX.Display(path.Trim().Replace('/', '\\'))
    .Split('\\', StringSplitOptions.RemoveEmptyEntries);

  /// <summary>The path as the machine resolves it where it is fully qualified; the cleaned path as
  ///   written otherwise.</summary>
  public static string Real(string path, Machine? machine = null)
  {
    // The resolved path goes through Clean again, so both branches return cleaned text; empty or
    // relative paths are returned without being resolved.
    var clean = PairCheck.Clean(path);
    return clean.Length != 0 && Path.IsPathFullyQualified(clean) ? PairCheck.Clean((machine ?? Machine.This).Real(clean)) : clean;
  }

  /// <summary>The protected places that are inside the local folder or the other one, each with why
  ///   it is left out: the app's own, the files Windows keeps, a drive's system entries, a mounted
  ///   drive, or the vault. Each folder is looked at where it really is.</summary>
  public static IReadOnlyList<LeftOut> LeftOut(string local, string other, string vault, Machine? machine = null)
  {
    var m = machine ?? Machine.This; var found = new List<LeftOut>();
    foreach (var clean in new[] { PairCheck.Clean(local), PairCheck.Clean(other) })
    {
      // A side that is empty, relative or on the network adds no entries.
      if (clean.Length == 0 || !Path.IsPathFullyQualified(clean) || m.IsNetwork(clean)) continue;
      string real = m.Real(clean);
      void Add(LeftOutWhy why, Place place)
      {
        if (place.Folder.Length == 0 || m.IsNetwork(place.Folder)) return;
        // Entries whose text holds a control character (below space, or DEL) are dropped. The flag
        // from InFolder is true where the text is a pattern built from names and false for a
        // literal folder path.
        if (InFolder(real, m.Real(place.Folder), place.Names) is { } got && !got.rest.Any(ch => ch < ' ' || ch == 127))
          found.Add(new LeftOut(why, got.rest, got.whole));
      }
      foreach (var own in m.Own()) Add(LeftOutWhy.Own, own);
      foreach (var place in WindowsPlaces(m)) Add(LeftOutWhy.System, place);
      // Under holds only where the synced folder is exactly a mount's root, not somewhere inside
      // it.
      var mounts = m.Mounts(); bool Under(string root) => In(root, real) == "";
      // At a drive's top, its system entries are left out by name: the longer OnWindowsDrive list
      // for the Windows drive's root, OnDrives for any other bare drive or mount root.
      if (IsDrive(real) || mounts.Any(Under))
        foreach (var keeps in In(m.WindowsDrive, real) == "" ? OnWindowsDrive : OnDrives)
          found.Add(new LeftOut(LeftOutWhy.System, keeps, false));
      // A mount inside the synced folder is left out whole; a mount equal to it adds nothing,
      // since InFolder gives null for the root itself.
      foreach (var drive in mounts) Add(LeftOutWhy.Mount, new Place(drive, []));
      if (vault.Trim().Length > 0) Add(LeftOutWhy.Notes, new Place(vault.Trim(), []));
    }
    return Tidy(found);
  }

  /// <summary>The registry files Windows keeps open: each profile's hives and the system's own
  ///   config folder.</summary>
  private static IEnumerable<Place> WindowsPlaces(Machine m)
  {
    // Each profiles folder, plus ServiceProfiles under Windows where Windows is known; the empty
    // entry used otherwise is skipped by Add's empty-folder check.
    foreach (var users in Enumerable.Append(m.Profiles, m.Windows.Length > 0 ? m.Windows + @"\ServiceProfiles" : ""))
    {
      yield return new(users, [AnyName, "NTUSER.DAT*"]);
      yield return new(users, [AnyName, "AppData", "Local", "Microsoft", "Windows", "UsrClass.dat*"]);
    }
    // The current profile's hives are also listed by its own path, which covers a profile that
    // sits outside every Profiles folder.
    if (m.Profile.Length > 0) { yield return new(m.Profile, ["NTUSER.DAT*"]); yield return new(m.Profile, ["AppData", "Local", "Microsoft", "Windows", "UsrClass.dat*"]); }
    // No names, so the registry config folder is left out as one whole folder.
    if (m.Windows.Length > 0) yield return new(m.Windows + @"\System32\config", []);
  }

  /// <summary>
  /// Relates the synced root to a protected place in two directions. If the place's folder is
  /// inside the root, the result is the path from root to it; if the root is inside the place's
  /// folder, the root's levels must match the leading names and the result is the names still left.
  /// </summary>
  private static (string rest, bool whole)? InFolder(string root, string folder, string[] names)
  {
    var got = In(root, folder);
    // With no names, a folder strictly inside the root is left out literally and the root itself
    // gives null. With names, the levels go through DefaultIgnores.Literal and the names follow:
    // root C:\, folder C:\Users, names [AnyName, "NTUSER.DAT*"] give Users/{*,.*}/NTUSER.DAT*,
    // with Users passed through Literal.
    if (got is not null) return names.Length == 0 ? got.Length > 0 ? (got, false) : null
          : (string.Join('/', (got.Length == 0 ? [] : got.Split('/')).Select(DefaultIgnores.Literal).Concat(names)), true);
    // A nameless place that contains the root adds nothing here.
    if (names.Length == 0) return null;
    var rest = In(folder, root);
    if (rest is null) return null;
    var had = rest.Split('/');
    // Each level between the place's folder and the root must match the name at that level, braces
    // expanded and both sides folded; a root deeper than the names reach matches nothing.
    for (int i = 0; i < had.Length; i++)
      if (i >= names.Length || !Glob.ExpandBraces(Names.Fold(names[i])).Any(g => new Glob(g).Matches(Names.Fold(had[i])))) return null;
    // A root that is the matched item itself gives null. Otherwise the unmatched names remain:
    // root C:\Users\Ann under C:\Users with [AnyName, "NTUSER.DAT*"] leaves NTUSER.DAT* as a
    // pattern.
    return had.Length == names.Length ? null : (string.Join('/', names[had.Length..]), true);
  }

  /// <summary>The list sorted, without what a whole folder in it already covers and without
  ///   repeats.</summary>
  private static List<LeftOut> Tidy(List<LeftOut> list)
  {
    // Keys of the literal whole-folder entries, which cover everything below them.
    var whole = list.Where(l => !l.Patterns).Select(l => PathSync.Key(l.Path)).ToHashSet(StringComparer.Ordinal);
    var seen = new HashSet<string>(StringComparer.Ordinal);
    // Walking each key's parents from the nearest upward, an entry under a whole folder in the
    // list is dropped, so AppData/Local goes where AppData is whole, while an entry equal to it
    // stays. Repeats are matched by kind and key, so a pattern and a folder with the same text
    // both stay.
    return [.. list.OrderBy(l => PathSync.Key(l.Path), StringComparer.Ordinal)
      .Where(l => { var key = PathSync.Key(l.Path); for (int i = key.LastIndexOf('/'); i > 0; i = key.LastIndexOf('/', i - 1)) if (whole.Contains(key[..i])) return false; return seen.Add((l.Patterns ? "p" : "x") + key); })];
  }

  /// <summary>The ignore rules a sync skips for this pair: what the user excluded, and the
  ///   protected places.</summary>
  public static IgnoreSet Skips(Pair p, string vault, Machine? machine = null) =>
    Skips(p.Local, p.Nas, p.Excludes, vault, machine);

  /// <summary>The same, given the two paths instead of a pair.</summary>
  public static IgnoreSet Skips(string local, string other, IEnumerable<string> excludes, string vault, Machine? machine = null) =>
    Skips(excludes, LeftOut(local, other, vault, machine));

  /// <summary>The same, given what is already worked out.</summary>
  public static IgnoreSet Skips(IEnumerable<string> excludes, IEnumerable<LeftOut> leftOut)
  {
    // The user's excludes form a fresh set first, then each left-out entry's pattern is added.
    var skips = DefaultIgnores.Set(excludes);
    foreach (var l in leftOut) skips.Add(l.Pattern);
    return skips;
  }

  /// <summary>Whether the path is a bare drive, such as C: or C:\.</summary>
  internal static bool IsDrive(string path) => path is { Length: 2 or 3 } && path[1] == ':';

  /// <summary>Which protected place a folder is, holds or is in, as the machine resolves it.</summary>
  public static FolderKind Kind(string path, Machine? machine = null)
  {
    var m = machine ?? Machine.This; var clean = PairCheck.Clean(path);
    // Empty, relative and network paths are always Usual.
    if (clean.Length == 0 || !Path.IsPathFullyQualified(clean) || m.IsNetwork(clean)) return FolderKind.Usual;
    string real = m.Real(clean);
    string home = m.Profile.Length > 0 ? m.Real(m.Profile) : "";
    // The checks run in order and the first that holds wins: the Windows drive's root is Startup
    // though it also holds the home, C:\Users with home C:\Users\Ann is HoldsHome, and another
    // drive's root is Drive.
    if (m.WindowsDrive.Length > 0 && In(m.WindowsDrive, real) == "") return FolderKind.Startup;
    if (home.Length > 0 && In(home, real) == "") return FolderKind.Home;
    // Reached only when the folder is not the home, so this means a folder above it.
    if (home.Length > 0 && In(real, home) is not null) return FolderKind.HoldsHome;
    if (IsDrive(real) || m.Mounts().Any(x => In(x, real) == "")) return FolderKind.Drive;
    // A folder inside the home is never System, even where the home lies under a system root.
    if ((home.Length == 0 || In(home, real) is null) && SystemRoots(m).Any(r => In(m.Real(r), real) is not null)) return FolderKind.System;
    return FolderKind.Usual;
  }

  /// <summary>The cache folders under the home to offer leaving out when the local folder is or
  ///   holds the home, with the AppData folder they sit in; nothing otherwise.</summary>
  public static (IReadOnlyList<string>, IReadOnlyList<string>) Offered(string local, Machine? machine = null)
  {
    var m = machine ?? Machine.This;
    // The Windows drive's root qualifies too, but where the home is on another drive the In check
    // below finds nothing and both lists come back empty.
    if (m.Profile.Length == 0 || Kind(local, m) is not FolderKind.Home and not FolderKind.HoldsHome and not FolderKind.Startup) return ([], []);
    string real = m.Real(PairCheck.Clean(local));
    string? rest = In(real, m.Real(m.Profile));
    if (rest is null) return ([], []);
    // best is the home's path from the local folder with a trailing slash, and wild the same with
    // each name passed through Literal; both are empty when the local folder is the home. With
    // local C:\ and home C:\Users\Ann, best is Users/Ann/.
    string best = rest.Length > 0 ? rest + "/" : "";
    string wild = string.Concat(rest.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(n => DefaultIgnores.Literal(n) + "/"));
    var many = new List<string>();
    // The fixed cache folders are anchored with ./, giving ./Users/Ann/AppData/Local/Temp in that
    // example.
    many.AddRange(new[] { "AppData/Local/Temp", "AppData/Local/Microsoft/Windows/INetCache", "AppData/Local/CrashDumps" }.Select(p => $"./{best}{p}"));
    // These hold wildcard levels, so they are patterns and take the home's path in its escaped
    // form.
    many.AddRange(new[] { "AppData/Local/Packages/*/LocalCache", "AppData/Local/Packages/*/TempState", "AppData/Local/Packages/*/AC/INetCache", "AppData/Local/Packages/*/AC/Temp", "AppData/Local/Google/Chrome/User Data/*/{Cache,Code Cache,GPUCache}", "AppData/Local/Microsoft/Edge/User Data/*/{Cache,Code Cache,GPUCache}", "AppData/Local/BraveSoftware/Brave-Browser/User Data/*/{Cache,Code Cache,GPUCache}", "AppData/Local/Mozilla/Firefox/Profiles/*/cache2" }.Select(p => wild + p));
    var offer = many;
    // The system Temp folder sits at the Windows folder's path from the drive root, with Windows
    // as the fallback name where that cannot be worked out.
    if (Kind(local, m) == FolderKind.Startup) offer.Add("./" + (In(m.WindowsDrive, m.Windows) ?? "Windows") + "/Temp");
    // A cloud folder strictly inside the local folder is offered as the line DefaultIgnores.Exact
    // gives, where it gives one.
    foreach (var cloud in m.CloudFolders()) if (!m.IsNetwork(cloud) && In(real, m.Real(cloud)) is { Length: > 0 } name && DefaultIgnores.Exact(name) is { } line) offer.Add(line);
    // Lines NewProblem objects to are dropped and repeats removed ignoring case. The second list
    // is the AppData folder holding them, ./Users/Ann/AppData in the example.
    return ([.. offer.Where(e => DefaultIgnores.NewProblem(e) is null).Distinct(StringComparer.OrdinalIgnoreCase)], [$"./{best}AppData"]);
  }

  /// <summary>
  /// Names Windows puts at the top of its own drive, and the shorter set for any drive; both lists
  /// feed leaving out and refusing picks under them.
  /// </summary>
  private static readonly string[] OnWindowsDrive = ["pagefile.sys", "hiberfil.sys", "swapfile.sys", "DumpStack.log", "DumpStack.log.tmp", "System Volume Information", "$RECYCLE.BIN", "$WinREAgent", "Config.Msi", "Recovery"];
  private static readonly string[] OnDrives = ["pagefile.sys", "System Volume Information", "$RECYCLE.BIN", "Config.Msi"];

  /// <summary>Whether a sync in this mode changes the PC side; the modes that only copy to the NAS
  ///   leave it as it is.</summary>
  public static bool ChangesPc(string mode) => mode is not ("to-nas" or "to-nas-keep");

  /// <summary>
  /// Asks only when the sync can change the PC and the local folder is the Windows drive's root or
  /// another drive or mount root.
  /// </summary>
  public static bool AsksAboutSystem(string local, string mode, Machine? machine = null) =>
    ChangesPc(mode) && Kind(local, machine) is FolderKind.Startup or FolderKind.Drive;

  /// <summary>
  /// Gives the message for the first rule the local folder breaks, or null: inside the app's own
  /// places, inside what Windows makes, then in or equal to a vault that is not on the network.
  /// </summary>
  public static string? PcProblem(string local, string vault, Machine? machine = null)
  {
    var m = machine ?? Machine.This; string real = m.Real(PairCheck.Clean(local));
    if (m.Own().Any(p => Holds(p, real, m))) return "The PC folder " + OwnText;
    if (WindowsMakes(real, m)) return "Windows makes what's in the PC folder by itself, so there's nothing in it to sync. Choose another folder.";
    if (vault.Trim().Length > 0 && !m.IsNetwork(vault.Trim()) && In(m.Real(vault.Trim()), real) is not null)
      return "The PC folder is inside your Obsidian vault, which is left to Notes Sync.";
    return null;
  }

  /// <summary>Whether to stop a pick for the other side before it is saved: the folder the app
  ///   keeps its own data in, or one Windows doesn't let programs change.</summary>
  public static string? OtherProblem(string other, Machine? machine = null)
  {
    var m = machine ?? Machine.This; string real = m.Real(PairCheck.Clean(other));
    if (m.Own().Any(p => Holds(p, real, m))) return "The folder on the NAS or drive " + OwnText;
    // Refused as the Windows drive's root, in or equal to the Windows folder or a programs folder,
    // or made by Windows; ProgramData is not among these roots.
    if (Kind(other, m) != FolderKind.Startup && !new[] { m.Windows }.Concat(m.Programs).Any(r => r.Length > 0 && In(m.Real(r), real) is not null) && !WindowsMakes(real, m)) return null;
    return "Windows doesn't let programs change that folder. Choose it as the PC folder instead.";
  }

  /// <summary>Whether a path is in a place: under its folder, with the place's names matched level
  ///   by level.</summary>
  private static bool Holds(Place p, string real, Machine m)
  {
    // A place with no folder or a network one holds nothing; the path must be in or equal to the
    // folder.
    if (p.Folder.Length == 0 || m.IsNetwork(p.Folder) || In(m.Real(p.Folder), real) is not { } rest) return false;
    var had = rest.Length == 0 ? [] : rest.Split('/');
    // Paths deeper than the names count too, and with no names any path in the folder does.
    // C:\Users with [AnyName, "NTUSER.DAT*"] holds C:\Users\Ann\NTUSER.DAT but not C:\Users\Ann.
    return had.Length >= p.Names.Length && Enumerable.Range(0, p.Names.Length).All(i => Glob.ExpandBraces(Names.Fold(p.Names[i])).Any(g => new Glob(g).Matches(Names.Fold(had[i]))));
  }

  /// <summary>Where Windows makes everything in a folder by itself: what the system puts in a
  ///   drive's top folder, and the folder of the system's registry files.</summary>
  private static bool WindowsMakes(string real, Machine m)
  {
    var parts = Parts(real);
    // A path whose second name is a drive-top entry counts, as does everything below it, so
    // C:\$RECYCLE.BIN\x does; the list depends on whether the drive is the Windows drive.
    if (parts.Length >= 2 && IsDrive(parts[0]) && (In(m.WindowsDrive, parts[0]) == "" ? OnWindowsDrive : OnDrives).Any(n => Names.Fold(n) == Names.Fold(parts[1]))) return true;
    return m.Windows.Length > 0 && In(m.Real(m.Windows) + @"\System32\config", real) is not null;
  }

  /// <summary>
  /// The system roots and AppData strictly inside the resolved local folder, as keys without
  /// repeats.
  /// </summary>
  public static IReadOnlyList<string> QuietAreas(string local, Machine? machine = null) =>
    [.. Quiet(local, machine).Select(PathSync.Key).Distinct(StringComparer.Ordinal)];

  /// <summary>The quiet areas as the path is written, less those the user's excludes already
  ///   cover.</summary>
  public static IReadOnlyList<string> QuietSynced(string local, IReadOnlyList<string> excludes, Machine? machine = null)
  {
    // The excludes become a set only once there is an area to test.
    var skips = new Lazy<IgnoreSet>(() => DefaultIgnores.Set(excludes));
    return [.. Quiet(local, machine, asWritten: true).DistinctBy(PathSync.Key)
      .Where(a => !DefaultIgnores.Covers(skips.Value, a))];
  }

  private static IEnumerable<string> Quiet(string local, Machine? machine, bool asWritten = false)
  {
    var m = machine ?? Machine.This; var clean = PairCheck.Clean(local);
    if (clean.Length == 0 || !Path.IsPathFullyQualified(clean) || m.IsNetwork(clean)) return [];
    // asWritten compares the paths as given, without resolving them through the machine.
    string real = asWritten ? clean : m.Real(clean);
    string? Under(string r) => In(real, asWritten ? r : m.Real(r));
    // Roots outside the local folder give null and the folder itself gives the empty string; both
    // are dropped. With local C:\ and Windows at C:\Windows, the area is Windows.
    return SystemRoots(m).Append(m.Profile.Length > 0 ? m.Profile + @"\AppData" : "").Where(r => r.Length > 0).Select(Under).OfType<string>().Where(r => r.Length > 0);
  }

  /// <summary>The roots Windows and installed programs keep their own files in; those not known are
  ///   left out.</summary>
  private static IEnumerable<string> SystemRoots(Machine m) =>
    new[] { m.Windows, m.ProgramData }.Concat(m.Programs).Where(r => r.Length > 0);
}
