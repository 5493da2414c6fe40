/*
 * Saves and loads string-keyed folder records as a JSON object written one entry per line. Write
 * fills a .part file beside the target and moves it over the target only when complete; Read
 * accepts only that layout and gives null otherwise, so a truncated file reads as missing rather
 * than half-loaded.
 */
using System.Text.Json;

namespace NasSync.Core.Storage;

/// <summary>Reads and writes the folder records as a JSON object, one entry per line.</summary>
public static class FolderList
{
  /// <summary>
  /// Web defaults do not indent and strings escape line breaks, so each key and record stays on one
  /// line, which Read depends on.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

  /// <summary>Atomically writes through a temporary file moved over the old one once finished;
  ///   throws the ordinary file errors.</summary>
  public static void Write(IReadOnlyDictionary<string, FolderRecord> records, string path)
  {
    string tmp = path + ".part";
    try
    {
      using (var writer = new StreamWriter(tmp, false, new System.Text.UTF8Encoding(false), 1 << 16))
      {
        writer.Write("{\n"); bool first = true;
        foreach (var (local, record) in records)
        {
          if (!first) writer.Write(",\n"); first = false;
          writer.Write(JsonSerializer.Serialize(local, Json));
          writer.Write(':');
          writer.Write(JsonSerializer.Serialize(record, Json));
        }
        writer.Write("\n}");
      }
      File.Move(tmp, path, overwrite: true);
    }
    catch
    {
      // The .part file is removed on any failure; a failure to remove it is ignored so the
      // original error is rethrown.
      try { File.Delete(tmp); } catch (Exception partError) when (partError is IOException or UnauthorizedAccessException) { }
      throw;
    }
  }

  /// <summary>null where the file cannot be read or is not in the expected form.</summary>
  public static Dictionary<string, FolderRecord>? Read(string path)
  {
    try
    {
      using var reader = new StreamReader(path, System.Text.Encoding.UTF8);
      // The opening brace must be alone on the first line.
      if (reader.ReadLine() != "{") return null;
      var records = new Dictionary<string, FolderRecord>(StringComparer.Ordinal);
      for (string? first = reader.ReadLine(); first is not null; first = reader.ReadLine())
      {
        // The closing brace must be the last line; reaching the end of the file before it also
        // gives null.
        if (first == "}") return reader.Peek() < 0 ? records : null;
        string pair = first.EndsWith(',') ? first[..^1] : first;
        // The blank line Write leaves for an empty set is skipped.
        if (pair.Length == 0) continue;
        var one = JsonSerializer.Deserialize<Dictionary<string, FolderRecord>>("{" + pair + "}", Json);
        if (one is null) return null;
        foreach (var (local, record) in one) records[local] = record;
      }
      return null;
    }
    catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
  }
}
