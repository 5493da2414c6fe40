/*
 * Persists the user's update choices as one JSON object; Load reads it into a fresh instance and
 * Save writes the whole object back. Load never throws for a missing, unreadable or malformed
 * file; it falls back to defaults, field by field where only some fields are wrong. Callers change
 * the properties and then call Save, since nothing saves on its own. A failed save is only logged,
 * so those choices then last only as long as the in-memory object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NasSync.Core;

/// <summary>The version check's own bookkeeping: a JSON file in the app's data folder.
/// <c>skipped</c> — the version the user skipped; <c>laterUntil</c> — "later" was chosen, so checks
/// stay quiet until this time, in Unix seconds; <c>updatingTo</c> — the version being installed;
/// <c>lastCheck</c> — when the feed was last asked, in Unix seconds; <c>whatsNewShown</c> — the
/// release whose notes were last shown. Unreadable or absent reads as empty.</summary>
public sealed class UpdateNotes
{
    /// <summary>
    /// Computed from AppPaths.DataFolder on each access, so Load and Save always use the same
    /// location.
    /// </summary>
    private static string FilePath => Path.Combine(AppPaths.DataFolder, "updates.json");

    /// <summary>The current time in Unix seconds.</summary>
    public static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;

    public static UpdateNotes Load()
    {
        try
        {
            // An absent file, or JSON that is not an object (an array or a literal null), gives an
            // instance with all defaults.
            var v = File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject : null;
            if (v is null) return new UpdateNotes();
            // Each field is read on its own: a wrong type, such as laterUntil stored as a string,
            // resets only that field to "" or 0.
            return new UpdateNotes
            {
                Skipped = v["skipped"] is JsonValue s && s.TryGetValue<string>(out var sk) ? sk : "",
                LaterUntil = v["laterUntil"] is JsonValue l && l.TryGetValue<double>(out var lu) ? lu : 0,
                UpdatingTo = v["updatingTo"] is JsonValue u && u.TryGetValue<string>(out var ut) ? ut : "",
                LastCheck = v["lastCheck"] is JsonValue c && c.TryGetValue<double>(out var lc) ? lc : 0,
                WhatsNewShown = v["whatsNewShown"] is JsonValue w && w.TryGetValue<string>(out var ws) ? ws : "",
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new UpdateNotes(); }
    }

    public void Save()
    {
        try
        {
            // Creates the data folder first, so the first save in a new profile does not fail on a
            // missing directory.
            Directory.CreateDirectory(AppPaths.DataFolder);
            var v = new JsonObject
            {
                ["skipped"] = Skipped, ["laterUntil"] = LaterUntil, ["updatingTo"] = UpdatingTo,
                ["lastCheck"] = LastCheck, ["whatsNewShown"] = WhatsNewShown,
            };
            // Writes to a sibling temporary file and then moves it over the real one with
            // overwrite, so a crash mid-write leaves the previous file rather than a truncated one
            // that Load would read as empty.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, v.ToJsonString());
            File.Move(tmp, FilePath, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Log.Write("app", "the update choices couldn't be saved: " + e.Message); }
    }

    public string Skipped { get; set; } = "";
    /// <summary>
    /// Unix seconds, fractional because Now divides milliseconds by 1000; the default 0 lies in the
    /// past.
    /// </summary>
    public double LaterUntil { get; set; }
    public string UpdatingTo { get; set; } = "";
    public double LastCheck { get; set; }
    /// <summary>The release whose notes the user has already been shown; "" when none is recorded.</summary>
    public string WhatsNewShown { get; set; } = "";
}
