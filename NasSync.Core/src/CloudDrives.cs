/*
 * Collects cloud-storage folder roots from several sources, then uses them to list existing
 * folders for a picker and to tell which service owns a path. Roots reads environment variables,
 * Dropbox's info.json and default profile folders, and SyncRoots reads registry registrations. The
 * lazy Here joins both lists once per process and is the default root list for Folders and
 * Service. Folders also adds business/team profile folders and Google Drive volumes, removes
 * duplicates and sorts by Services. OnlineOnly and Streams inspect a chosen folder, and
 * OfflineSteps gives matching instructions; most methods accept delegates in place of the file
 * system or volume labels.
 */
using System.Collections.Concurrent;
using Microsoft.Win32;
using System.Text;
using System.Text.Json;

namespace NasSync.Core;

/// Cloud storage services NasSync knows, found by where their folders live. Each carries
/// the install locations of the vendor's own client and its download page.
public static partial class CloudDrives
{
	const string SyncRootKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\SyncRootManager";
	public const string ICloudPackage = "AppleInc.iCloud_nzyj5cx40ttqa";

	public sealed record Root(string Service, string Path);

	public sealed record ServiceInfo(string Name, string App, string[] Apps, string Download);

	public sealed record Folder(string Service, string Path, string Label);

	// Default install locations of each vendor's client.
	public static readonly ServiceInfo[] Services =
	{
		new("Google Drive", "Google Drive", ["%ProgramFiles%\\Google\\Drive File Stream\\launch.bat"],
			"https://www.google.com/drive/download/"),
		new("OneDrive", "OneDrive",
			["%LOCALAPPDATA%\\Microsoft\\OneDrive\\OneDrive.exe", "%ProgramFiles%\\Microsoft OneDrive\\OneDrive.exe"],
			"https://www.microsoft.com/microsoft-365/onedrive/download"),
		new("Dropbox", "Dropbox",
			["%ProgramFiles(x86)%\\Dropbox\\Client\\Dropbox.exe", "%ProgramFiles%\\Dropbox\\Client\\Dropbox.exe",
				"%APPDATA%\\Dropbox\\bin\\Dropbox.exe"],
			"https://www.dropbox.com/install"),
		new("Box", "Box", ["%ProgramFiles%\\Box\\Box\\Box.exe", "%LOCALAPPDATA%\\Programs\\Box\\Box\\Box.exe"],
			"https://www.box.com/resources/downloads"),
		// iCloud installs from the Microsoft Store as a package.
		new("iCloud Drive", "iCloud", ["%LOCALAPPDATA%\\Packages\\AppleInc.iCloud_nzyj5cx40ttqa"],
			"ms-windows-store://pdp/?ProductId=9PKTQ5699M62"),
	};

	/// The Storage picker's groups, in its own order, deduplicated by actual folder.
	public static List<Folder> Folders(IReadOnlyList<Root>? roots = null, string? profile = null,
		Func<string, bool>? exists = null, IEnumerable<(string Path, string Label)>? drives = null,
		Func<string, IEnumerable<string>>? subfolders = null)
	{
		// Each null argument falls back to the real machine, so callers can pass delegates that
		// stand in for the disk.
		exists ??= Directory.Exists;
		profile ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		// An unreadable profile yields no subfolders instead of failing the whole list.
		subfolders ??= dir =>
		{
			try
			{
				return Directory.EnumerateDirectories(dir).ToList();
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				return [];
			}
		};
		var list = new List<Folder>();
		// Only paths that exist are added, and the first add wins: a path repeated with other
		// casing or a trailing slash is skipped. So earlier sources, such as environment
		// variables, decide the service and label.
		void add(string service, string path, string? named = null)
		{
			var p = path.TrimEnd('\\', '/');
			if (p.Length == 0 || !exists(p) || list.Any(f => string.Equals(f.Path, p, StringComparison.OrdinalIgnoreCase))) return;
			// `iCloudDrive` is the real subfolder under %userprofile%, shown under its display name.
			var basename = Path.GetFileName(p);
			// The caption is the given name, else the basename, else the path plus a backslash for
			// a bare drive root, so "G:" is shown as "G:\".
			list.Add(new Folder(service, p,
				named
				?? (basename.Equals("iCloudDrive", StringComparison.OrdinalIgnoreCase) ? "iCloud Drive"
				: basename.Length > 0 ? basename
				: p + "\\")));
		}

		// Roots are not checked for existence until add runs, so defaults that are missing on this
		// machine drop out here.
		foreach (var (service, path) in roots ?? Here.Value) add(service, path);

		// Business OneDrive and team Dropbox accounts get `OneDrive - <name>` / `Dropbox (<name>)` folders under %userprofile%.
		foreach (var child in subfolders(profile))
		{
			var name = Path.GetFileName(child);
			if (name.StartsWith("OneDrive - ", StringComparison.OrdinalIgnoreCase)) add("OneDrive", child);
			else if (name.StartsWith("Dropbox (", StringComparison.OrdinalIgnoreCase)) add("Dropbox", child);
		}

		// Google Drive mounts as a drive labelled "Google Drive"; its "My Drive" folder is shown when present.
		foreach (var (path, label) in drives ?? LocalDrives())
			if (label.Equals("Google Drive", StringComparison.OrdinalIgnoreCase))
			{
				// For a label path of "G:\", drive is "G:" and mine is "G:\My Drive".
				var drive = path.TrimEnd('\\', '/'); // `G:`
				var mine = Path.Combine(path, "My Drive");
				var mounted = exists(mine);
				// Captions: "My Drive" / "Google Drive", then the drive letter.
				add("Google Drive", mounted ? mine : path, mounted ? $"My Drive ({drive})" : $"Google Drive ({drive})");
			}

		// Groups folders by service in Services order while keeping insertion order within each
		// group. A folder whose service is not in Services, such as "Cloud Drive" from
		// SyncRootService, is dropped.
		return Services.SelectMany(s => list.Where(f => f.Service == s.Name)).ToList();
	}

	/// Wraps buttons of the given widths into lines no wider than `width`, `spacing` apart; each line lists its button indexes.
	public static List<List<int>> ButtonLines(IReadOnlyList<double> widths, double width, double spacing)
	{
		var lines = new List<List<int>>();
		// Because used starts at infinity, the first button always opens a line, as does any
		// button wider than width.
		var used = double.PositiveInfinity;
		for (var i = 0; i < widths.Count; i++)
		{
			// Example: widths 40, 50, 30, width 100, spacing 10. 40+10+50=100 fits within 100.5,
			// giving line [0,1]. 100+10+30=140 does not fit, so button 2 starts line [2]. The 0.5
			// allows for rounding of measured widths.
			if (lines.Count == 0 || used + spacing + widths[i] > width + 0.5)
			{
				lines.Add([i]);
				used = widths[i];
			}
			else
			{
				lines[^1].Add(i);
				used += spacing + widths[i];
			}
		}
		return lines;
	}

	/// <summary>
	/// Computed on first use and then reused for the rest of the process, so roots created later
	/// are not seen through this default.
	/// </summary>
	static readonly Lazy<IReadOnlyList<Root>> Here = new(() =>
	{
		var folders = Roots(e => Environment.GetEnvironmentVariable(e),
			Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
		var roots = SyncRoots();
		// Environment and profile roots come before sync roots, so Folders' first-wins rule and
		// Service's first match prefer them.
		var merged = new Root[folders.Count + roots.Count];
		var count = 0;
		foreach (var root in folders) merged[count++] = root;
		foreach (var root in roots) merged[count++] = root;
		return merged;
	});

	// Every account root the services themselves publish: OneDrive's environment variables, Dropbox's info.json, and each service's default folder under the profile.
	public static IReadOnlyList<Root> Roots(Func<string, string?> env, string profile, string localAppData, string appData)
	{
		// Nothing here checks that a path exists; callers filter or prefix-match.
		var found = new List<Root>();
		// OneDrive's environment variables, as the client sets them.
		foreach (var variable in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
		{
			var value = env(variable);
			// Unset or empty variables are skipped; a set variable is added even if it repeats
			// another.
			if (value is { Length: > 0 }) found.Add(new("OneDrive", value));
		}

		found.Add(new("OneDrive", Path.Combine(profile, "OneDrive")));

		// Google Drive's default folder names under the profile.
		found.Add(new("Google Drive", Path.Combine(profile, "My Drive")));
		found.Add(new("Google Drive", Path.Combine(profile, "Google Drive")));

		// Dropbox's info.json, under local or roaming app data, lists each account's path.
		foreach (var info in new[] { Path.Combine(localAppData, "Dropbox", "info.json"), Path.Combine(appData, "Dropbox", "info.json") })
			try
			{
				// Only a top-level object is read. Each property whose value is an object with a
				// non-empty "path" string adds one Dropbox root. A missing, unreadable or
				// malformed file adds nothing.
				if (!File.Exists(info)) continue;
				using var document = JsonDocument.Parse(File.ReadAllText(info));
				if (document.RootElement is { ValueKind: JsonValueKind.Object } json)
					foreach (var account in json.EnumerateObject())
						if (account.Value is { ValueKind: JsonValueKind.Object } &&
							account.Value.TryGetProperty("path", out var path) &&
							path.GetString() is { Length: > 0 } value)
							found.Add(new("Dropbox", value));
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
			{
			}

		// Dropbox's default folder — last resort, since info.json is authoritative when present.
		found.Add(new("Dropbox", Path.Combine(profile, "Dropbox")));

		// Box's default folder: %USERPROFILE%\Box.
		found.Add(new("Box", Path.Combine(profile, "Box")));

		found.Add(new("iCloud Drive", Path.Combine(profile, "iCloudDrive")));
		return found;
	}

	// Sync-engine registrations: HKLM\...\SyncRootManager holds one key per client registration, and each value under its `UserSyncRoots` subkey is a folder root.
	public static IReadOnlyList<Root> SyncRoots()
	{
		var found = new List<Root>();
		try
		{
			// A missing key gives null, which the ?? [] turns into no iterations.
			using var manager = Registry.LocalMachine.OpenSubKey(SyncRootKey);
			foreach (var key in manager?.GetSubKeyNames() ?? [])
			{
				// One value per account under `UserSyncRoots`.
				using var roots = manager!.OpenSubKey($"{key}\\UserSyncRoots");
				// Only string values longer than three characters count, so a value like "C:\"
				// (three characters) is dropped.
				foreach (var name in roots?.GetValueNames() ?? [])
					if (roots!.GetValue(name) is string value && value.Length > 3)
						found.Add(new(SyncRootService(key), value));
			}
		}
		catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
		{
			// No access to the registry: the folder-based detection still works.
		}
		return found;
	}

	// The service a sync-root key belongs to. Keys are named by the client that wrote them (`OneDrive!…`, `GoogleDrive!…`); the part before the first `!` decides the service.
	public static string SyncRootService(string key)
	{
		// Only the text before the first '!' is used. For example "OneDrive!S-1-5!Personal" gives
		// "OneDrive", which returns "OneDrive".
		var client = key.Split('!')[0].Trim();
		// Every OneDrive client prefix, including `OneDrive - <name>` for business accounts.
		if (client.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase)) return "OneDrive";
		// Client-specific identifiers only. Do not broaden these to publisher names;
		// one publisher owns many unrelated cloud products.
		if (client.StartsWith("GoogleDrive", StringComparison.OrdinalIgnoreCase)) return "Google Drive";
		if (client.StartsWith("Dropbox", StringComparison.OrdinalIgnoreCase)) return "Dropbox";
		// iCloud's client and package names, and Box's exact `Box` and `BoxDrive` forms.
		if (client.StartsWith("iCloud", StringComparison.OrdinalIgnoreCase)) return "iCloud Drive";
		// An exact match only: "Boxer" is not Box, but "BoxDrive2" is.
		if (client.Equals("Box", StringComparison.OrdinalIgnoreCase) || client.StartsWith("BoxDrive", StringComparison.OrdinalIgnoreCase)) return "Box";
		// A client name that isn't a plain word gets the generic "Cloud Drive" fallback.
		if (client.Length is 0 || !char.IsLetter(client[0]) || !client.All(c => char.IsLetterOrDigit(c) || c is ' ' or '.' or '_')) return "Cloud Drive";
		// Builds a display name from an unknown client: '_' becomes a space, and a space goes
		// before an uppercase letter that follows a lowercase one. "fooBar_baz" becomes "foo Bar
		// baz". Position 1 never gets a break, so "eDrive" stays whole.
		var name = new StringBuilder();
		for (var i = 0; i < client.Length; i++)
		{
			if (i > 1 && char.IsUpper(client[i]) && char.IsLower(name[^1])) name.Append(' '); // an acronym is one word — break at its end, not between its capitals
			name.Append(client[i] == '_' ? ' ' : client[i]);
		}
		return name.ToString();
	}

	// The service a path belongs to: by known roots, by the profile's `OneDrive - …` / `Dropbox (…)` folders, then by Google Drive's volume label.
	public static string? Service(string path, IReadOnlyList<Root>? roots = null,
		string? profile = null, Func<string, string?>? volumeLabel = null)
	{
		// Null, empty or blank paths belong to no service.
		if (string.IsNullOrWhiteSpace(path)) return null;
		// A trailing backslash is added to both sides so roots match on whole folder names.
		// "C:\Users\a\OneDrive2" becomes "C:\Users\a\OneDrive2\", which does not start with
		// "C:\Users\a\OneDrive\". The first matching root in list order wins.
		var full = path.Trim().TrimEnd('\\', '/') + "\\";
		foreach (var (service, root) in roots ?? Here.Value)
			if (full.StartsWith(root.TrimEnd('\\', '/') + "\\", StringComparison.OrdinalIgnoreCase))
				return service;

		// `%USERPROFILE%\OneDrive - <name>\…` and `%USERPROFILE%\Dropbox (<name>)\…`
		var own = (profile ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).TrimEnd('\\') + "\\";
		if (full.StartsWith(own, StringComparison.OrdinalIgnoreCase))
		{
			// Only the first folder below the profile is tested, so files deep inside "OneDrive -
			// X" still match.
			var name = full[own.Length..].Split('\\')[0];
			if (name.StartsWith("OneDrive - ", StringComparison.OrdinalIgnoreCase)) return "OneDrive";
			if (name.StartsWith("Dropbox (", StringComparison.OrdinalIgnoreCase)) return "Dropbox";
		}

		// Google Drive mounts as a drive labelled "Google Drive".
		return full.Length >= 3 && full[1] == ':' && (volumeLabel ?? Label)(full[..3]) is { } label &&
			label.Equals("Google Drive", StringComparison.OrdinalIgnoreCase) ? "Google Drive" : null;
	}

	// The client NasSync can open for a service, per the first path that exists.
	public static string? InstalledApp(ServiceInfo service, Func<string, bool>? exists = null)
	{
		// Directories count too, because the iCloud entry is a package folder, not an executable.
		exists ??= p => File.Exists(p) || Directory.Exists(p);
		// Variables are expanded before the check; an unset variable stays literal and so fails
		// the test.
		return service.Apps.Select(Environment.ExpandEnvironmentVariables).FirstOrDefault(exists);
	}

	// Volume labels, cached briefly per drive root.
	static readonly ConcurrentDictionary<string, (string? Value, DateTime At)> Labels = new(StringComparer.OrdinalIgnoreCase);

	/// Counts the files under a folder whose data lives only in the cloud. Hidden, system, dot and `~$` entries are skipped; linked folders are not followed.
	public static int OnlineOnly(string folder, CancellationToken cancel = default)
	{
		// FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS and FILE_ATTRIBUTE_RECALL_ON_OPEN.
		const FileAttributes recallOnDataAccess = (FileAttributes)0x00400000, recallOnOpen = (FileAttributes)0x00040000;
		// Hidden and system entries are enumerated and then filtered by hand below. The walk
		// itself stays one level deep, and the stack drives the depth.
		var walk = new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
		var count = 0;
		var stack = new Stack<string>();
		stack.Push(folder);
		while (stack.Count > 0)
		{
			// Cancellation is checked once per directory popped, not per file.
			cancel.ThrowIfCancellationRequested();
			List<FileSystemInfo> children;
			try
			{
				children = new DirectoryInfo(stack.Pop()).EnumerateFileSystemInfos("*", walk).ToList();
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				// A directory that can't be listed is skipped, and its siblings are still counted.
				continue;
			}
			foreach (var info in children)
			{
				if (info.Name.StartsWith('.') || info.Name.StartsWith("~$", StringComparison.Ordinal) ||
					(info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
				if (info is DirectoryInfo directory)
				{
					// A plain directory, or a reparse point with no link target (a cloud
					// placeholder), is walked. Symbolic links and junctions are not, so the walk
					// cannot loop through them.
					if ((directory.Attributes & FileAttributes.ReparsePoint) == 0 || !IsLink(directory)) stack.Push(directory.FullName);
				}
				else if ((info.Attributes & (recallOnDataAccess | recallOnOpen)) != 0) count++;
			}
		}
		return count;
	}

	/// True when a reparse point is a link; a cloud placeholder has no link target. A target that can't be read counts as a link.
	static bool IsLink(FileSystemInfo info)
	{
		try
		{
			// Reading LinkTarget can throw on a damaged or inaccessible reparse point; the catch
			// treats that as a link so it is not walked.
			return info.LinkTarget is not null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return true;
		}
	}

	/// True for a folder on a drive labelled "Google Drive".
	public static bool Streams(string folder, Func<string, string?>? volumeLabel = null) =>
		folder.Length >= 3 && folder[1] == ':' && (volumeLabel ?? Label)(folder[..3]) is { } label &&
		label.Equals("Google Drive", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Any service not listed, including derived sync-root names, gets the generic Explorer
	/// instruction.
	/// </summary>
	public static string OfflineSteps(string service) => service switch
	{
		"Google Drive" => "In File Explorer, right-click the folder → Offline access → Available offline (or set Google Drive to Mirror files).",
		"OneDrive" => "In File Explorer, right-click the folder → Always keep on this device.",
		"iCloud Drive" => "In File Explorer, right-click the folder → Always keep on this device.",
		_ => "In File Explorer, right-click the folder → Make available offline.",
	};
}
