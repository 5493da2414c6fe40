/*
 * Keeps each section's folded state as a key-to-bool map, loaded lazily from a JSON file on first
 * use and rewritten after every change. A lookup first checks the key's own entry, then the value
 * last set for every section at once, then the caller's fallback. Toggle is the entry point for
 * clicks: with Alt held it sets every section, otherwise only the clicked one. Each save raises
 * Changed so open panels can redraw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NasSync.Core;

namespace NasSync.App.Pages;

/// <summary>
/// The Overview sections that can be folded away. Every section is on by default, so all of this starts out
/// empty; what a person folds away is remembered across sessions. Alt-clicking a chevron turns every section
/// on or off at once.
/// </summary>
internal static class Folds
{
    /// <summary>
    /// Marks the every-section value inside the saved file; it is never kept in _closed.
    /// </summary>
    private const string AllKey = "*";
    private static Dictionary<string, bool>? _closed;
    /// <summary>
    /// Null until SetAll runs or a saved file supplies one.
    /// </summary>
    private static bool? _all;

    public static event Action? Changed;

    public static long AltClickedAt { get; set; }

    private static string FilePath => Path.Combine(AppPaths.DataFolder, "folds.json");

    /// <summary>
    /// Reading this runs Load, which can also set _all.
    /// </summary>
    private static Dictionary<string, bool> Closed => _closed ??= Load();

    public static bool IsClosed(string key) => IsClosed(key, false);
    /// <summary>
    /// Closed is read before _all, so Load has already restored _all; an entry stored for the key
    /// overrides the all-sections value.
    /// </summary>
    public static bool IsClosed(string key, bool fallback) => Closed.TryGetValue(key, out var closed) ? closed : _all ?? fallback;

    public static void Set(IEnumerable<string> keys, bool closed)
    {
        foreach (var key in keys) Closed[key] = closed;
        Save();
    }

    public static void SetAll(bool closed)
    {
        // Dropping every stored entry lets _all decide for all keys, including ones never seen.
        Closed.Clear();
        _all = closed;
        Save();
    }

    public static void Toggle(string key, bool closedNow)
    {
        if (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Menu).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down))
        {
            // Records when an Alt-click changed every section, as Environment.TickCount64
            // milliseconds.
            AltClickedAt = Environment.TickCount64;
            // closedNow is the state before the click, so a folded section opens everything and an
            // open one folds everything.
            SetAll(!closedNow);
            return;
        }
        Set([key], !closedNow);
    }

    public static string Tip(bool closed) => closed
        ? "Show this section (Alt-click to show every section)"
        : "Fold this section up (Alt-click to fold every section)";

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataFolder);
            // Works on a copy so AllKey never enters the live map.
            var data = new Dictionary<string, bool>(Closed);
            if (_all is { } all) data[AllKey] = all;
            File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(data));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // Raised even when writing failed, so panels still show the in-memory state.
        Changed?.Invoke();
    }

    private static Dictionary<string, bool> Load()
    {
        try
        {
            var data = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(FilePath)) ?? [];
            // Takes the every-section value out so it is not treated as a section key.
            if (data.Remove(AllKey, out var all)) _all = all;
            return data;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // A missing, unreadable or malformed file starts with every section open.
            return [];
        }
    }
}
