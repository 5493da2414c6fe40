/*
 * CloudDrives' view of this PC's volumes: the drives that are ready with their labels, and a
 * drive root's label read through the short-lived cache, since a label read can wait on a slow
 * or sleeping disk and the Storage picker and Service ask for the same roots over and over.
 */
namespace NasSync.Core;

public static partial class CloudDrives
{
	/// How long a volume label read stays good.
	static readonly TimeSpan LabelFor = TimeSpan.FromSeconds(30);

	/// The drives that are ready, each root ("G:\") with its label ("" when it has none).
	static IEnumerable<(string Path, string Label)> LocalDrives()
	{
		DriveInfo[] drives;
		try { drives = DriveInfo.GetDrives(); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { drives = []; }
		foreach (var d in drives)
		{
			bool ready;
			try { ready = d.IsReady; }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ready = false; }
			if (ready) yield return (d.Name, Label(d.Name) ?? "");
		}
	}

	/// A drive root's volume label, or null when the drive isn't there or can't be read.
	static string? Label(string root)
	{
		if (Labels.TryGetValue(root, out var known) && DateTime.UtcNow - known.At < LabelFor) return known.Value;
		string? label;
		try
		{
			var d = new DriveInfo(root);
			label = d.IsReady ? d.VolumeLabel : null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
		{
			label = null;
		}
		Labels[root] = (label, DateTime.UtcNow);
		return label;
	}
}
