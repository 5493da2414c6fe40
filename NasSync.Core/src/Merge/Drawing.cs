/*
 * Takes a drawing file, either bare scene JSON or a markdown note carrying the scene in a json or
 * compressed-json fenced block, and splits it into head, text entries, link entries, embedded
 * files, scene and closing text, so that writing the parts back in order rebuilds the file. The
 * scene is read twice over the same UTF-8 bytes. JsonDocument checks it and supplies each
 * element's fields, while a byte scanner records where each element and file entry begins and
 * ends, so untouched elements keep their exact text. Join reads both files, ranks each shared
 * element by version and nonce, applies the erase choices and raises versions where a choice
 * overrides the ranking. It then orders elements by index, and BuildJoin assembles the result from
 * the current file and proves it by reading it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NasSync.Core.Merge;

/// <summary>
/// Excalidraw drawing merger: scene reading and writing.
/// </summary>
public static class Drawing
{
	/// <summary>
	/// Shared by reading and writing, so byte offsets found by the scanner map back to the same
	/// characters.
	/// </summary>
	private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
	/// <summary>
	/// One character that is not a line break of any kind (newline, carriage return, vertical tab,
	/// form feed, next-line, line or paragraph separator), so an id can never run across a break.
	/// </summary>
	private const string Dot = "[^\\n\\r\\x0B\\x0C\\u0085\u2028\u2029]";
	/// <summary>
	/// A `# Drawing` or `## Drawing` line after a newline, then anything without a backtick, then
	/// the opening fence of a json or compressed-json block; the match's end is where the encoded
	/// scene begins.
	/// </summary>
	private static readonly Regex Start = new Regex(
    "(?:\\n##? Drawing\\n[^`]*```compressed-json\\n|\\n##? Drawing\\n[^`]*```json\\n)",
    RegexOptions.CultureInvariant);
	/// <summary>
	/// The data heading followed, after at most one blank line, by the text elements heading,
	/// optionally preceded by a %% line and any newlines.
	/// </summary>
	private static readonly Regex DataHeading = new Regex(
    "^(%%\\n*)?# Excalidraw Data\\n\\n?## Text Elements(?:\\n|$)", RegexOptions.Multiline | RegexOptions.CultureInvariant);
	/// <summary>
	/// Fallback heading: a lone `# Text Elements` or `## Text Elements` line, again optionally
	/// after %%.
	/// </summary>
	private static readonly Regex TextsHeading = new Regex(
    "^(%%\\n*)?##? Text Elements(?:\\n|$)", RegexOptions.Multiline | RegexOptions.CultureInvariant);
	/// <summary>
	/// Ends one text entry: whitespace, a caret, eight non-break characters captured as the id,
	/// then one or more newlines, so the blank lines after an entry belong to it.
	/// </summary>
	private static readonly Regex TextEntry = new Regex(
    "\\s\\^(" + Dot + "{8})\\n+", RegexOptions.CultureInvariant);
	/// <summary>
	/// A link entry: a line opening with an eight-character id and a colon, the rest of the line,
	/// and the newlines after it.
	/// </summary>
	private static readonly Regex LinkEntry = new Regex(
    "^(" + Dot + "{8}):[^\\n]*\\n+", RegexOptions.Multiline | RegexOptions.CultureInvariant);
	/// <summary>
	/// A whole-line marker comment naming a markdown image id.
	/// </summary>
	private static readonly Regex MarkdownImage = new Regex(
    "^<!-- excalidraw-markdown-image:([\\w-]+) -->$", RegexOptions.Multiline | RegexOptions.CultureInvariant);

	/// <summary>Is this file a drawing by its name or its first lines.</summary>
	public static bool IsDrawing(string name, IReadOnlyList<string> lines)
	{
		// Lowercased so the extension test ignores case, e.g. `Plan.Excalidraw.MD` counts.
		var lower = name.ToLowerInvariant();
		if (lower.EndsWith(".excalidraw.md", StringComparison.Ordinal)
        || lower.EndsWith(".excalidraw", StringComparison.Ordinal))
		{
			return true;
		}

		// Otherwise only front matter can tell: the first line must be exactly ---, and a line
		// starting with the plugin key must come before the closing ---; with no closing line
		// every remaining line is searched.
		if (lines.Count == 0 || lines[0] != "---")
		{
			return false;
		}

		return lines.Skip(1).TakeWhile(l => l != "---").Any(l => l.StartsWith("excalidraw-plugin:", StringComparison.Ordinal));
	}

	// Where the value starting at a byte ends - the scanner only touches brackets, quotes and commas,
	// all of which are single bytes that never turn up inside another character's encoding.
	private static int ValueEnd(byte[] b, int start)
	{
		var i = start;
		var depth = 0;
		var quoted = false;
		// Examples: starting on the quote of `"ab",` gives the index just past the closing quote;
		// on `12}` it gives the index of `}`; on `{"a":[1]}` it gives one past the last brace.
		// Unterminated input gives b.Length.
		for (; i < b.Length; i++)
		{
			var c = b[i];
			if (quoted)
			{
				// A backslash skips the following byte, so an escaped quote never ends the string.
				if (c == '\\')
				{
					i++;
				}
				else if (c == '"')
				{
					quoted = false;
					// A string that is itself the value ends at its closing quote; inside brackets
					// the scan continues.
					if (depth == 0)
					{
						return i + 1;
					}
				}

				continue;
			}

			switch (c)
			{
				case (byte)'"':
					quoted = true;
					break;
				case (byte)'{':
				case (byte)'[':
					depth++;
					break;
				case (byte)'}':
				case (byte)']':
					// A closer at depth zero belongs to the enclosing container, so a scalar ends
					// just before it.
					if (depth == 0)
					{
						return i;
					}

					depth--;
					if (depth == 0)
					{
						return i + 1;
					}

					break;
				// Separators and whitespace end a scalar only at depth zero; inside brackets they
				// are content.
				case (byte)',' or (byte)' ' or (byte)'\t' or (byte)'\n' or (byte)'\r':
					if (depth == 0)
					{
						return i;
					}

					break;
			}
		}

		return i;
	}

	private static void SkipSpace(byte[] b, ref int i)
	{
		// JSON whitespace only: space, tab, newline and carriage return.
		while (i < b.Length && b[i] is (byte)' ' or (byte)'\t' or (byte)'\n' or (byte)'\r')
		{
			i++;
		}
	}

	// The members of an object - each one's key (unquoted), where its value starts and where it ends.
	// Takes the start of `{` - or of `[`, which is the same shape as far as this goes.
	private static List<(string Key, int KeyAt, int ValueAt, int End)> Members(byte[] b, int open)
	{
		var result = new List<(string, int, int, int)>();
		var i = open + 1;
		while (true)
		{
			SkipSpace(b, ref i);
			// Stops at the first thing that is not a quoted key, such as the closing brace of an
			// empty or finished object.
			if (i >= b.Length || b[i] != (byte)'"')
			{
				break;
			}

			var start = i;
			// ValueEnd on the key's opening quote gives one past its closing quote, so the key is
			// the bytes between the quotes, escape sequences left as written; Math.Max guards a
			// key cut off by the end of input.
			var valueStart = ValueEnd(b, i);
			var key = Utf8.GetString(b, start + 1, Math.Max(0, valueStart - 1 - (start + 1)));
			i = valueStart;
			SkipSpace(b, ref i);
			// A key with no colon ends the list rather than throwing; the callers' own checks
			// catch the damage.
			if (i >= b.Length || b[i] != (byte)':')
			{
				break;
			}

			i++;
			SkipSpace(b, ref i);
			var at = i;
			i = ValueEnd(b, i);
			// KeyAt is the key's opening quote; ValueAt and End bound the value's bytes, End
			// exclusive.
			result.Add((key, start, at, i));
			SkipSpace(b, ref i);
			if (i >= b.Length || b[i] != (byte)',')
			{
				break;
			}

			i++;
		}

		return result;
	}

	// The top-level items of an array - each one's start and where its text ends.
	private static List<(int From, int End)> Items(byte[] b, int open)
	{
		var result = new List<(int, int)>();
		var i = open + 1;
		while (true)
		{
			SkipSpace(b, ref i);
			// An empty array or the closing bracket ends the list; each From and End pair bounds
			// one item's exact text.
			if (i >= b.Length || b[i] == (byte)']')
			{
				break;
			}

			var from = i;
			i = ValueEnd(b, i);
			result.Add((from, i));
			SkipSpace(b, ref i);
			if (i >= b.Length || b[i] != (byte)',')
			{
				break;
			}

			i++;
		}

		return result;
	}

	/// <summary>
	/// Offsets are byte indices into the same UTF-8 array, End exclusive, so the slice decodes to
	/// the original characters.
	/// </summary>
	private static string Text(byte[] b, int from, int to) => Utf8.GetString(b, from, to - from);

	/// <summary>A drawing's scene - from its JSON text, untouched apart from what the merge replaces.</summary>
	public static DrawingScene ReadScene(string json)
	{
		// The parser and the byte scanner both work on this one array, so their views line up.
		var b = Utf8.GetBytes(json);
		try
		{
			// Raises JsonDocument's nesting limit from its default of 64 so deeply nested elements
			// still parse.
			using var doc = JsonDocument.Parse(b, new JsonDocumentOptions { MaxDepth = 512 });
			var root = doc.RootElement;
			// The root must be an object whose elements member is an array holding only objects;
			// anything else is reported as damage.
			if (root.ValueKind != JsonValueKind.Object
        || !root.TryGetProperty("elements", out var array)
        || array.ValueKind != JsonValueKind.Array
        || array.EnumerateArray().Any(e => e.ValueKind != JsonValueKind.Object))
			{
				throw new DrawingError("damaged");
			}

			var objects = new List<JsonElement>();
			foreach (var element in array.EnumerateArray())
			{
				objects.Add(element);
			}

			// The scanner starts at the root's opening brace, after any leading whitespace.
			var offset = 0;
			SkipSpace(b, ref offset);
			var members = Members(b, offset);
			// The scanner and JsonDocument must agree on which member holds the elements, so
			// exactly one elements member and at most one files member are allowed.
			if (members.Count(m => m.Key == "elements") != 1 || members.Count(m => m.Key == "files") > 1)
			{
				throw new DrawingError("damaged");
			}

			var elements = members.First(m => m.Key == "elements");
			var texts = Items(b, elements.ValueAt);
			// Equal counts tie scanned slice i to parsed object i.
			if (texts.Count != objects.Count)
			{
				throw new DrawingError("damaged");
			}

			var pieces = new List<DrawingPiece>(objects.Count);
			var seen = new HashSet<string>(StringComparer.Ordinal);
			for (var i = 0; i < objects.Count; i++)
			{
				var e = objects[i];
				// Merging keys on the id, so each element needs a non-empty string id, unique
				// under ordinal comparison.
				var id = Str(e, "id");
				if (id == null || id.Length == 0)
				{
					throw new DrawingError("damaged");
				}

				if (!seen.Add(id))
				{
					throw new DrawingError("repeated IDs");
				}

				// A missing or non-numeric version, versionNonce or updated becomes 0 through Num;
				// Text keeps the element's exact JSON.
				pieces.Add(new DrawingPiece(
            Id: id,
            Version: Num(e, "version"),
            Nonce: Num(e, "versionNonce"),
            Deleted: Bool(e, "isDeleted"),
            Index: Str(e, "index"),
            Kind: Str(e, "type") ?? "",
            FileId: Str(e, "fileId"),
            Updated: Num(e, "updated"),
            Text: Text(b, texts[i].From, texts[i].End)));
			}

			// Everything up to the elements array's opening bracket, written back verbatim ahead
			// of the new array.
			var before = Text(b, 0, elements.ValueAt);
			var files = members.FirstOrDefault(m => m.Key == "files");
			// With no files member, or one placed before elements, everything after the array
			// stays as one verbatim End; only a files member after the array is split into
			// entries.
			if (files.Key == null || files.ValueAt <= elements.End)
			{
				return new DrawingScene
				{
					BeforeElements = before, Pieces = pieces, End = Text(b, elements.End, b.Length),
				};
			}

			return new DrawingScene
			{
				BeforeElements = before,
				Pieces = pieces,
				BetweenElementsAndFiles = Text(b, elements.End, files.ValueAt),
				FileEntries = Members(b, files.ValueAt).Select(m => (m.Key, Text(b, m.ValueAt, m.End))).ToList(),
				HasFiles = true,
				End = Text(b, files.End, b.Length),
			};
		}
		catch (JsonException)
		{
			// Parser errors become the same damage error as the structural checks.
			throw new DrawingError("damaged");
		}
	}

	private static string? Str(JsonElement e, string key)
	{
		// Only a JSON string counts; any other kind gives null.
		return e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
	}

	private static double Num(JsonElement e, string key)
	{
		// A number gives its double value, true gives 1, anything else or absent gives 0.
		return !e.TryGetProperty(key, out var v) ? 0
        : v.ValueKind == JsonValueKind.Number ? v.GetDouble()
        : v.ValueKind == JsonValueKind.True ? 1 : 0;
	}

	private static bool Bool(JsonElement e, string key)
	{
		// true or the number 1 means erased; anything else, including absent, means not.
		return e.TryGetProperty(key, out var v)
        && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() == 1));
	}

	/// <summary>A scene back to its text. Reading it and writing it gives the same text.</summary>
	public static string WriteScene(DrawingScene s)
	{
		// Only the two lists are laid out anew: items joined by a comma, newline and two tabs, the
		// closer on its own line after one tab, an empty list as []; the slices around them are
		// written verbatim.
		var result = new StringBuilder(s.BeforeElements);
		result.Append(s.Pieces.Count == 0
        ? "[]"
        : "[\n\t\t" + string.Join(",\n\t\t", s.Pieces.Select(p => p.Text)) + "\n\t]");
		if (!s.HasFiles)
		{
			return result.Append(s.End).ToString();
		}

		result.Append(s.BetweenElementsAndFiles);
		// File entries are rebuilt from key and value text in the same layout, the key wrapped in
		// quotes as read.
		result.Append(s.FileEntries.Count == 0
        ? "{}"
        : "{\n\t\t" + string.Join(",\n\t\t", s.FileEntries.Select(e => "\"" + e.Key + "\": " + e.Text)) + "\n\t}");
		return result.Append(s.End).ToString();
	}

	/// <summary>A drawing file, read apart into its parts.</summary>
	public static DrawingFile ReadDrawing(string text)
	{
		// Text whose first non-whitespace character is an opening brace is taken as a bare scene
		// with no markdown around it.
		if (text.TrimStart().StartsWith('{'))
		{
			return new DrawingFile { Form = DrawingForm.Plain, Scene = ReadScene(text) };
		}

		var starts = Start.Matches(text);
		// Zero or several scene blocks both reject the file, so which block is the scene is never
		// in doubt.
		if (starts.Count != 1)
		{
			throw new DrawingError("not a drawing");
		}

		var start = starts[0];
		var compressed = start.Value.EndsWith("```compressed-json\n", StringComparison.Ordinal);
		var scene = start.Index + start.Length;
		// The scene runs to the first fence followed by a newline; without one the file counts as
		// damaged.
		var sceneEnds = text.IndexOf("```\n", scene, StringComparison.Ordinal);
		if (sceneEnds < 0)
		{
			throw new DrawingError("damaged");
		}

		var coded = text.Substring(scene, sceneEnds - scene);
		// Closing keeps that fence and everything after it verbatim.
		var closing = text.Substring(sceneEnds);
		// A null result from decompression counts as damage.
		var json = compressed ? LzString.Decompress(coded, 134217728) ?? throw new DrawingError("damaged") : coded;
		var found = new DrawingFile
		{
			Form = compressed ? DrawingForm.Compressed : DrawingForm.Json,
			Scene = ReadScene(json),
			Closing = closing,
		};

		// The head's note, and the three data sections after it.
		var notes = text.Substring(0, start.Index);
		// The data-heading form is tried first, since the lone-heading pattern would also match
		// its inner text elements line and leave the data heading outside Head.
		var heading = DataHeading.Match(notes);
		if (!heading.Success)
		{
			heading = TextsHeading.Match(notes);
		}

		if (!heading.Success)
		{
			throw new DrawingError("not a drawing");
		}

		var afterHeading = heading.Index + heading.Length;

		// Looks for a marker from the end of the heading on, null when absent.
		int? Find(string c)
		{
			var at = notes.IndexOf(c, afterHeading, StringComparison.Ordinal);
			return at < 0 ? null : at;
		}

		found.Head = notes.Substring(0, afterHeading);
		// A leading newline lets the check see a top-level links or embedded-files heading even at
		// the very start; such a layout is refused rather than split wrongly.
		var found1 = "\n" + notes.Substring(afterHeading);
		if (found1.Contains("\n# Element Links\n", StringComparison.Ordinal)
        || found1.Contains("\n# Embedded files\n", StringComparison.Ordinal))
		{
			throw new DrawingError("not a drawing");
		}

		var rest = notes.Substring(afterHeading);
		// A heading found after a newline starts one past it; one at the very start of the section
		// starts at afterHeading.
		var linkHeading = Find("\n## Element Links\n") is int at2 ? at2 + 1
        : rest.StartsWith("## Element Links\n", StringComparison.Ordinal) ? afterHeading
        : (int?)null;
		var embeddedHeading = Find("\n## Embedded Files\n") is int at3 ? at3 + 1
        : rest.StartsWith("## Embedded Files\n", StringComparison.Ordinal) ? afterHeading
        : (int?)null;
		// When the section ends in a newline and %%, the newline stays with the sections and %%
		// moves to Opening; a section that is only %% gives it all to Opening. Either way end is
		// where %% begins.
		var tail = rest.EndsWith("\n%%", StringComparison.Ordinal) ? 3
        : rest == "%%" ? 2 : 0;
		var end = notes.Length - tail + (tail == 3 ? 1 : 0);
		// The text section ends at the first later section, or at end when there is none.
		var linksAt = linkHeading ?? embeddedHeading ?? end;
		if (linksAt < afterHeading)
		{
			throw new DrawingError("damaged");
		}

		// Embedded files before links is refused because WriteDrawing always writes links first
		// and could not reproduce it.
		if (linkHeading is int from && embeddedHeading is int from1 && from1 < from)
		{
			throw new DrawingError("not a drawing");
		}

		(found.Texts, found.TextsEnd) = TextEntries(notes.Substring(afterHeading, linksAt - afterHeading));
		if (linkHeading is int lh)
		{
			// Links run to the embedded section or to end; the heading is left out of the entries
			// because WriteDrawing writes it back whenever HasLinks is set.
			var linkEnd = embeddedHeading ?? end;
			if (linkEnd < lh + "## Element Links\n".Length)
			{
				throw new DrawingError("damaged");
			}

			found.HasLinks = true;
			found.Links = LinkEntries(notes.Substring(lh + "## Element Links\n".Length, linkEnd - (lh + "## Element Links\n".Length)));
		}

		// Embedded keeps its heading and entries verbatim up to end.
		if (embeddedHeading is int eh && eh < end)
		{
			found.Embedded = notes.Substring(eh, end - eh);
		}

		// Opening holds the %% tail, if any, plus the matched heading and fence, so the written
		// file reopens the scene block exactly.
		found.Opening = notes.Substring(end) + start.Value;
		return found;
	}

	// The markdown's ## Text Elements entries, each ' ^' then eight letters then some line breaks.
	// Also gives what follows the last entry.
	private static (List<DrawingEntry>, string) TextEntries(string section)
	{
		var entries = new List<DrawingEntry>();
		var from = 0;
		// Each entry runs from the end of the previous one through its own marker and newlines.
		// Example: `Hello ^abcdefgh\n\nBye ^ijklmnop\n` gives `Hello ^abcdefgh\n\n` and `Bye
		// ^ijklmnop\n`, with an empty remainder.
		foreach (Match m in TextEntry.Matches(section))
		{
			var to = m.Index + m.Length;
			entries.Add(new DrawingEntry(m.Groups[1].Value, section.Substring(from, to - from)));
			from = to;
		}

		// Whatever follows the last marker becomes TextsEnd and is written back after the entries.
		return (entries, section.Substring(from));
	}

	private static List<DrawingEntry> LinkEntries(string section)
	{
		// Each match is one entry keyed by its id, its text being the whole line plus its trailing
		// newlines.
		return LinkEntry.Matches(section).Select(m => new DrawingEntry(m.Groups[1].Value, m.Value)).ToList();
	}

	// One embedded file's entry - its first line running to where the next begins, both ends kept.
	private static string? EmbeddedEntry(string id, string section)
	{
		// The id is escaped to match literally; the value is either a $$-delimited block, which
		// may span lines, with whitespace through the next newline, or the rest of the line with
		// its newlines. Null when the id has no entry.
		var entry = Regex.Match(section,
        "^" + Regex.Escape(id) + ":\\s*(?:\\$\\$[\\s\\S]*?\\$\\$\\s*\\n|[^\\n]*\\n+)",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);
		return entry.Success ? entry.Value : null;
	}

	private static HashSet<string> MarkdownImages(string head)
	{
		// The distinct image ids whose markers appear in a head.
		var ids = new HashSet<string>();
		foreach (var id in MarkdownImage.Matches(head).Select(m => m.Groups[1].Value))
		{
			ids.Add(id);
		}

		return ids;
	}

	/// <summary>A drawing file back to its text.</summary>
	public static string WriteDrawing(DrawingFile f)
	{
		var json = WriteScene(f.Scene);
		// A bare scene has no markdown parts, so its JSON is the whole file.
		if (f.Form == DrawingForm.Plain)
		{
			return json;
		}

		// Parts go out in the order ReadDrawing split them: head, text entries, text remainder,
		// links with their heading, embedded files, then the opening that ends with the scene
		// fence.
		var result = new StringBuilder(f.Head);
		foreach (var entry in f.Texts)
		{
			result.Append(entry.Text);
		}

		result.Append(f.TextsEnd);
		if (f.HasLinks)
		{
			result.Append("## Element Links\n");
			foreach (var entry in f.Links)
			{
				result.Append(entry.Text);
			}
		}

		result.Append(f.Embedded);
		result.Append(f.Opening);
		if (f.Form == DrawingForm.Compressed)
		{
			var coded = LzString.Compress(json);
			var lines = new List<string>();
			// The compressed text is cut into 256-character lines separated by blank lines, with a
			// final newline before the closing fence. Example: 600 characters give lines of 256,
			// 256 and 88.
			for (var at = 0; at < coded.Length; at += 256)
			{
				lines.Add(coded.Substring(at, Math.Min(256, coded.Length - at)));
			}

			result.Append(string.Join("\n\n", lines)).Append('\n');
		}
		else
		{
			result.Append(json);
		}

		return result.Append(f.Closing).ToString();
	}

	/// <summary>Which one a copy beats when two have changed an element - the same rule the plugin uses.</summary>
	public static bool CopyWins(DrawingPiece here, DrawingPiece copy)
	{
		// A higher version wins; on equal versions the lower nonce wins, and full equality keeps
		// here. Example: here version 5 nonce 900, copy version 5 nonce 300: the copy wins.
		return here.Version == copy.Version ? copy.Nonce < here.Nonce : copy.Version > here.Version;
	}

	// The range a set of moments covers, in this machine's time - the times this records being
	// the plugin's own, in milliseconds, which no one can interpret as an offset.
	private static (DateTime First, DateTime Last)? Span(List<double> milliseconds)
	{
		// Zero times, which Num gives for a missing updated field, are ignored; with none left the
		// result is null.
		var shown = milliseconds.Where(m => m > 0).ToList();
		return shown.Count == 0 ? null
        : (DateTimeOffset.UnixEpoch.AddMilliseconds(shown.Min()).LocalDateTime,
        DateTimeOffset.UnixEpoch.AddMilliseconds(shown.Max()).LocalDateTime);
	}

	// The same text with its version raised one past the given one, a fresh nonce and, where it has
	// one, the given stamp as its update time - each written back as plain decimal text, the rest
	// left as it was. A text without a version and a nonce cannot be raised.
	private static DrawingPiece Outranking(DrawingPiece p, double version, long stamp)
	{
		// A fresh scan of the element's own text, whose opening brace sits at index 0.
		var b = Utf8.GetBytes(p.Text);
		var found = Members(b, 0);
		(int At, int End)? Find(string key)
		{
			foreach (var m in found)
			{
				if (m.Key == key)
				{
					return (m.ValueAt, m.End);
				}
			}

			return null;
		}

		// Both version and versionNonce must exist as members to be rewritten; otherwise the
		// chosen side cannot be made to win and the merge stops.
		if (Find("version") is not (int va, int ve) || Find("versionNonce") is not (int na, int ne))
		{
			throw new DrawingProblem(DrawingProblemKind.Unreadable);
		}

		// Example: here at version 7 and copy at 9 arrive as 9, giving 10, which CopyWins ranks
		// above both. The version is written as a whole number.
		var newVersion = version + 1;
		// Upper bound exclusive, so the nonce lies from 1 to 2147483647; it only decides ties in
		// CopyWins.
		var newNonce = Random.Shared.NextInt64(1, 2147483648L);
		var edits = new List<((int At, int End) Where, string Value)>
		{
			((va, ve), ((long)newVersion).ToString(CultureInfo.InvariantCulture)),
			((na, ne), newNonce.ToString(CultureInfo.InvariantCulture)),
		};

		// updated is replaced only when present, never added.
		if (Find("updated") is (int ua, int ue))
		{
			edits.Add(((ua, ue), stamp.ToString(CultureInfo.InvariantCulture)));
		}

		var bytes = new List<byte>(b);
		// Edits run from the furthest offset back, so removing and inserting bytes never shifts
		// the offsets of edits still to come.
		foreach (var edit in edits.OrderByDescending(e => e.Where.At))
		{
			bytes.RemoveRange(edit.Where.At, edit.Where.End - edit.Where.At);
			bytes.InsertRange(edit.Where.At, Utf8.GetBytes(edit.Value));
		}

		// The record's numbers are kept in step with the rewritten text.
		return p with { Version = newVersion, Nonce = newNonce, Updated = stamp, Text = Utf8.GetString(bytes.ToArray()) };
	}

	/// <summary>
	/// What to do with a drawing and its conflict copy: which parts of the copy can be brought in
	/// without touching a question. Nothing is written.
	/// </summary>
	public static DrawingJoin Join(string current, string copy, DrawingChoices? choices = null)
	{
		var chosen = choices ?? new DrawingChoices();
		DrawingFile here, there;
		try
		{
			// Each side is read on its own so the error says which one failed; the second argument
			// true marks the copy. OutOfMemoryException passes through unchanged.
			here = ReadDrawing(current);
		}
		catch(Exception ex) when (ex is not System.OutOfMemoryException)
		{
			throw new DrawingProblem(DrawingProblemKind.Unreadable);
		}

		try
		{
			there = ReadDrawing(copy);
		}
		catch(Exception ex) when (ex is not System.OutOfMemoryException)
		{
			throw new DrawingProblem(DrawingProblemKind.Unreadable, true);
		}

		var joined = new DrawingJoin
		{
			Choices = chosen,
			NotesDiffer = here.Form != DrawingForm.Plain && there.Form != DrawingForm.Plain && here.Head != there.Head,
		};

		// ReadScene forbids repeated ids, so neither dictionary can meet a duplicate key.
		var hereKeyed = here.Scene.Pieces.ToDictionary(p => p.Id, StringComparer.Ordinal);
		var thereKeyed = there.Scene.Pieces.ToDictionary(p => p.Id, StringComparer.Ordinal);
		// fromCopy names ids whose copy version goes into the result; mustOutrank names ids whose
		// chosen version must be raised above both sides.
		var fromCopy = new HashSet<string>(StringComparer.Ordinal);
		var mustOutrank = new HashSet<string>(StringComparer.Ordinal);
		var hereWhen = new List<double>();
		var thereWhen = new List<double>();
		foreach (var t in there.Scene.Pieces)
		{
			// An element only in the copy is always taken, but counted as new only when not
			// erased.
			if (!hereKeyed.TryGetValue(t.Id, out var h))
			{
				fromCopy.Add(t.Id);
				if (!t.Deleted)
				{
					joined.FromCopyNew++;
				}

				continue;
			}

			var wins = CopyWins(h, t);
			// Restoring is a choice; when it disagrees with the ranking the pick is raised.
			// Example: here erased at version 6, copy alive at 4, bring back chosen: the copy is
			// taken and outranked to version 7.
			if (h.Deleted && !t.Deleted)
			{
				joined.ErasedHere++;
				hereWhen.Add(h.Updated);
				if (chosen.BringBackErasedHere)
				{
					fromCopy.Add(t.Id);
				}

				if (chosen.BringBackErasedHere != wins)
				{
					mustOutrank.Add(t.Id);
				}
			}
			else if (!h.Deleted && t.Deleted)
			{
				// With KeepErasedInCopy set the live element here stays; otherwise the copy's
				// erasure is taken. A pick that CopyWins would not make is outranked.
				joined.ErasedInCopy++;
				thereWhen.Add(t.Updated);
				if (!chosen.KeepErasedInCopy)
				{
					fromCopy.Add(t.Id);
				}

				if (chosen.KeepErasedInCopy == wins)
				{
					mustOutrank.Add(t.Id);
				}
			}
			else if (h.Deleted)
			{
				if (wins)
				{
					fromCopy.Add(t.Id);
				}
			}
			else if (wins)
			{
				fromCopy.Add(t.Id);
				if (h.Text != t.Text)
				{
					joined.FromCopyChanged++;
				}
			}
			else if (h.Version != t.Version || h.Nonce != t.Nonce)
			{
				joined.KeptNewerHere++;
			}
			else
			{
				joined.Same++;
			}
		}

		// Live elements found only here are kept as they are.
		joined.KeptOnlyHere = here.Scene.Pieces.Count(p => !thereKeyed.ContainsKey(p.Id) && !p.Deleted);
		joined.ErasedHereWhen = Span(hereWhen);
		joined.ErasedInCopyWhen = Span(thereWhen);
		// News means the copy adds or changes live elements, a choice takes an erase decision from
		// the copy side, or an element must be outranked.
		joined.HasNews = joined.FromCopyNew + joined.FromCopyChanged > 0
        || (chosen.BringBackErasedHere && joined.ErasedHere > 0)
        || (!chosen.KeepErasedInCopy && joined.ErasedInCopy > 0)
        || mustOutrank.Count > 0;
		// One timestamp is shared by every element outranked in this join.
		var stamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		// here's elements come first in their own order; copy-only ones are appended after them.
		var joinedPieces = here.Scene.Pieces.Select(h => {
            if (!thereKeyed.TryGetValue(h.Id, out var t))
            {
                return h;
            }

            var chosenFrom = fromCopy.Contains(h.Id) ? t : h;
            return mustOutrank.Contains(h.Id) ? Outranking(chosenFrom, Math.Max(h.Version, t.Version), stamp) : chosenFrom;
        }).ToList();
		joinedPieces.AddRange(there.Scene.Pieces.Where(p => !hereKeyed.ContainsKey(p.Id)));
		// Sorting happens only when every element has an index: by the index's UTF-8 bytes
		// compared ordinally, then by id bytes on a tie, e.g. a1 before a1V before b0. Otherwise
		// the gathered order stands.
		if (joinedPieces.All(p => !string.IsNullOrEmpty(p.Index)))
		{
			var keys = joinedPieces.ToDictionary(
            p => p.Id,
            p => (Encoding: Utf8.GetBytes(p.Index!), Id: Utf8.GetBytes(p.Id)),
            StringComparer.Ordinal);
			joinedPieces.Sort((x, y) => {
                var (byX, idX) = keys[x.Id];
                var (byY, idY) = keys[y.Id];
                return byX.AsSpan().SequenceCompareTo(byY) is var o and not 0 ? o : idX.AsSpan().SequenceCompareTo(idY);
            });
		}

		// Total counts live elements in the merged scene and is reported even when nothing is
		// written.
		joined.Total = joinedPieces.Where(p => !p.Deleted).Count();
		// With no news nothing is built.
		if (!joined.HasNews)
		{
			return joined;
		}

		// Refused when a live merged element uses a file whose image marker is only in the copy's
		// head, since BuildJoin keeps here's head and would drop that marker.
		if (joinedPieces
        .Where(p => !p.Deleted && p.FileId != null)
        .Select(p => p.FileId!)
        .ToHashSet(StringComparer.Ordinal)
        .Overlaps(MarkdownImages(there.Head).Except(MarkdownImages(here.Head))))
		{
			throw new DrawingProblem(DrawingProblemKind.MarkdownImages);
		}

		joined.Joined = BuildJoin(here, there, joinedPieces, fromCopy);
		return joined;
	}

	/// <summary>The join text - the copy brought in, the here's head and opening kept, the elements what the merge chose.</summary>
	public static string? BuildJoin(DrawingFile a, DrawingFile b, List<DrawingPiece> pieces, IReadOnlySet<string> fromCopy)
	{
		// Starts from a.Copy(), keeping a's head, opening and form, then puts the merged list in
		// place of the scene's elements.
		var f = a.Copy();
		f.Scene.Pieces = pieces.ToList();
		// Copy file entries are added only under keys the current file lacks; if it has no files
		// member at all, one is created after the elements array holding the copy's entries.
		if (b.Scene.HasFiles)
		{
			var known = a.Scene.FileEntries.Select(e => e.Key).ToHashSet(StringComparer.Ordinal);
			if (!a.Scene.HasFiles)
			{
				f.Scene.HasFiles = true;
				f.Scene.BetweenElementsAndFiles = ",\n\t\"files\": ";
				f.Scene.FileEntries = new List<(string, string)>(b.Scene.FileEntries);
				f.Scene.End = a.Scene.End;
			}
			else
			{
				f.Scene.FileEntries.AddRange(b.Scene.FileEntries.Where(e => !known.Contains(e.Key)));
			}
		}

		if (f.Form != DrawingForm.Plain)
		{
			// Only live elements get text and link entries; erased ones lose theirs.
			var shown = pieces.Where(p => !p.Deleted).Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
			// FirstOf keeps the first entry per id, so a repeated id uses its earliest entry.
			var hereTexts = FirstOf(a.Texts);
			var thereTexts = FirstOf(b.Texts);
			var placed = new HashSet<string>(StringComparer.Ordinal);
			var gathered = new List<DrawingEntry>();
			// Ids are visited in here's order then the copy's, each placed once, with its entry
			// from the side the element came from. Example: an id in both, taken from the copy,
			// sits at here's position with the copy's text.
			foreach (var id in a.Texts.Select(e => e.Id).Concat(b.Texts.Select(e => e.Id)))
			{
				if (!shown.Contains(id) || !placed.Add(id))
				{
					continue;
				}

				if (((fromCopy.Contains(id) ? thereTexts : hereTexts).GetValueOrDefault(id)) is DrawingEntry e)
				{
					gathered.Add(OneBlankLine(e));
				}
			}

			f.Texts = gathered;
			var hereLinks = FirstOf(a.Links);
			var thereLinks = FirstOf(b.Links);
			var placedLinks = new HashSet<string>(StringComparer.Ordinal);
			var gatheredLinks = new List<DrawingEntry>();
			foreach (var id in a.Links.Select(e => e.Id).Concat(b.Links.Select(e => e.Id)))
			{
				if (!shown.Contains(id) || !placedLinks.Add(id))
				{
					continue;
				}

				// Link entries follow the same rule but keep their original spacing.
				if (((fromCopy.Contains(id) ? thereLinks : hereLinks).GetValueOrDefault(id)) is DrawingEntry e)
				{
					gatheredLinks.Add(e);
				}
			}

			f.Links = gatheredLinks;
			// The links heading is written only while an entry remains.
			f.HasLinks = gatheredLinks.Count > 0;
			var addition = "";
			// Only live elements taken from the copy bring a file id; ids already in the current
			// section or already added are skipped.
			foreach (var id in pieces.Where(p => !p.Deleted && fromCopy.Contains(p.Id) && p.FileId != null).Select(p => p.FileId!))
			{
				if (EmbeddedEntry(id, a.Embedded) is not null || EmbeddedEntry(id, addition) is not null)
				{
					continue;
				}

				if (EmbeddedEntry(id, b.Embedded) is string from)
				{
					addition += from;
				}
			}

			if (addition.Length > 0)
			{
				// With no embedded section in the current file, one is started under its heading.
				f.Embedded = f.Embedded.Length == 0 ? "## Embedded Files\n" + addition : f.Embedded + addition;
			}
		}

		DrawingEntry OneBlankLine(DrawingEntry e)
		{
			// Trailing newlines become exactly two, so entries from both files are spaced alike.
			// Example: `Hi ^abcdefgh\n` and `Hi ^abcdefgh\n\n\n` both become `Hi ^abcdefgh\n\n`.
			return e with { Text = e.Text.TrimEnd('\n') + "\n\n" };
		}

		var joined = WriteDrawing(f);
		DrawingFile result;
		try
		{
			// The built text is read back and checked against what was meant: element ids,
			// versions, erase flags and exact texts in order, the head, the text entry ids and the
			// file entry count. Any difference or read failure stops the merge rather than
			// returning a file that reads differently.
			result = ReadDrawing(joined);
		}
		catch(Exception ex) when (ex is not System.OutOfMemoryException)
		{
			throw new DrawingProblem(DrawingProblemKind.Unreadable);
		}

		if (result.Scene.Pieces.Count != pieces.Count || result.Head != a.Head
        || !result.Scene.Pieces.Zip(pieces).All(x =>
            x.First.Id == x.Second.Id && x.First.Version == x.Second.Version
            && x.First.Deleted == x.Second.Deleted && x.First.Text == x.Second.Text)
        || !result.Texts.Select(e => e.Id).SequenceEqual(f.Texts.Select(e => e.Id))
        || result.Scene.FileEntries.Count != f.Scene.FileEntries.Count)
		{
			throw new DrawingProblem(DrawingProblemKind.Unreadable);
		}

		return joined;
	}

	private static Dictionary<string, DrawingEntry> FirstOf(List<DrawingEntry> entries)
	{
		var keyed = new Dictionary<string, DrawingEntry>(StringComparer.Ordinal);
		foreach (var entry in entries)
		{
			// TryAdd leaves the first entry for an id in place and ignores later ones.
			keyed.TryAdd(entry.Id, entry);
		}

		return keyed;
	}

	/// <summary>
	/// Raised for reading failures; Join and BuildJoin turn any failure during reading into a
	/// DrawingProblem.
	/// </summary>
	private sealed class DrawingError : Exception
	{
		public DrawingError(string why): base(why)
		{
		}
	}
}
