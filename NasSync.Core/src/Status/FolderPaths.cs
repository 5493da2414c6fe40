/*
 * Builds, for a filesystem path or a " › " trail, an ordered list of ways to show it, each
 * dropping more leading parts. It then picks the first way that a caller-supplied measuring
 * function says fits a width. FolderLine wraps those ways in fixed text, and Fit, FitLines and
 * OwnLine try its Lines in order, then multi-line wraps, then hand the bare name to NameCut with
 * the marker as prefix. NameAndFolder and TwoFolders split one line's room between two pieces,
 * asking Fit how wide each piece really comes out at a given offer. Everything is immutable, and
 * the measuring function is called again on every candidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NasSync.Core.Status;

/// <summary>
/// The ways to show a folder: progressively less path, down to the name alone,
/// never the drive. Walking the shortest way is a pure string function,
/// so the host only measures the lines it is offered.
/// </summary>
public sealed record FolderPathWays( IReadOnlyList<string> Ways, string Marker, string Name )
{
  /// <summary>
  ///   The last way the renderer keeps whole, or an empty string when there is none.
  /// </summary>
  public string LastKept => KeptWays.Count > 0 ? KeptWays[ ^1 ] : "";

  /// <summary>
  ///   The ways the renderer keeps whole but not in one line: all of them, except when
  ///   the last would cut the folder down to its name — that case has its own place,
  ///   named alone with the gentlest cut.
  /// </summary>
  public IReadOnlyList<string> KeptWays => Ways.Count > 1 && Ways[ ^1 ] == "…" + Name ?
    Ways.Take( Ways.Count - 1 ).ToList() : Ways;

  /// <summary>
  /// Records compare list members by reference, so this compares Ways item by item; two separately
  /// built lists for the same path are equal.
  /// </summary>
  public bool Equals( FolderPathWays? other ) =>
    other is not null && Ways.SequenceEqual( other.Ways ) && Marker == other.Marker && Name == other.Name;

  /// <summary>
  /// Hashes the joined ways so that lists equal under Equals above also hash alike.
  /// </summary>
  public override int GetHashCode() => HashCode.Combine( string.Join( '\n', Ways ), Marker, Name );
}

/// <summary>
///   A folder's ways with text around them: what comes before every way, the parent
///   arm after it, and a tail that ends every line.
/// </summary>
public sealed record FolderLine( FolderPathWays Ways, string Before = "", string After = "", string Tail = "" )
{
  /// <summary>
  ///   The first way with everything around it.
  /// </summary>
  public string Whole => Before + Ways.Ways[ 0 ] + After + Tail;

  /// <summary>
  ///    Each way again — through the parent arm when the folder has one, then the way
  ///    again without it.
  /// </summary>
  public IEnumerable<string> Lines
  {
    get
    {
      // Ways come widest first, so a caller stopping at the first fit gets the most path that
      // fits; all ways with the arm come before any way without it.
      foreach ( string way in Ways.Ways )
        yield return Before + way + After + Tail;
      if ( After.Length > 0 )
        foreach ( string way in Ways.Ways )
          yield return Before + way + Tail;
    }
  }
}

/// <summary>
///   Two paths on one line: "First, between, Second", or each folder its own line when
///   they cannot share one.
/// </summary>
public sealed record TwoFoldersShown( IReadOnlyList<string> First, IReadOnlyList<string> Second, bool OneLine )
{
  /// <summary>
  /// Each list item becomes its own line of one string.
  /// </summary>
  public string FirstText => string.Join( "\n", First );
  public string SecondText => string.Join( "\n", Second );
}

/// <summary>
///   The folder arrangements with no toolkit machinery: the host measures each line
///   once, the rule is the same string function everywhere a path is on screen.
/// </summary>
public static class FolderPaths
{
  /// <summary>
  ///   The separator the names of a trail are joined with.
  /// </summary>
  public const string TrailSeparator = " › ";

  /// <summary>
  ///   How far a line may overflow the width it was offered — a hair of font rounding
  ///   and layout slack is invisible as an overlap, and not measuring it drops a way
  ///   or a two-line wrap the line in fact fits.
  /// </summary>
  public const double Slack = 0.5;

  /// <summary>
  /// Splits the path into segments after its root and builds the ways; for "C:\a\b\c" this gives
  /// "C:\a\b\c", "…\b\c", "…\c", "…c", with marker "…\" and name "c".
  /// </summary>
  public static FolderPathWays Ways( string path )
  {
    int rootLength = Start( path );
    List<(int Start, int End)> segments = [];
    for ( int index = rootLength; index < path.Length; )
    {
      // Runs of separators, including doubled or trailing ones, are skipped, so no segment is
      // empty.
      if ( Separator( path[ index ] ) )
      {
        index++;
        continue;
      }

      int end = index;
      while ( end < path.Length && !Separator( path[ end ] ) )
        end++;
      segments.Add( (index, end) );
      index = end;
    }

    // A bare root such as "C:\" or an empty string has no name to keep, so the path is its only
    // way and its own name.
    if ( segments.Count == 0 )
      return new FolderPathWays( [ path ], "", path );

    (int First, int Last) = segments[ ^1 ];
    string name = path[ First..Last ];
    // Holds the path up to the end of the name, so trailing separators never appear in a shortened
    // way.
    string parent = path[ ..Last ];
    // Every shorter arm: less path each time, then the name alone. "…" marks what was cut.
    List<string> offered = [ path ];
    // having counts how many trailing segments stay; it never reaches the first segment, so
    // path[from - 1] is always the separator just before a kept segment.
    for ( int having = segments.Count - 1; having >= 1; having-- )
    {
      int from = segments[ ^having ].Start;
      offered.Add( "…" + path[ from - 1 ] + parent[ from.. ] );
    }

    // A one-segment path such as "C:\a" gets no "…a" way, because nothing would be cut; its marker
    // is then the root "C:\".
    if ( segments.Count > 1 )
      offered.Add( "…" + name );

    return new FolderPathWays( offered, segments.Count > 1 ? "…" + path[ First - 1 ] : path[ ..rootLength ], name );
  }

  /// <summary>
  ///   A trail walked the same way: the whole, then each name whole with as much of
  ///   what is before it as fits, then the carried name nearly bare.
  /// </summary>
  public static FolderPathWays TrailWays( IReadOnlyList<string> names, string separator = TrailSeparator )
  {
    // A trail of one name, or none, has a single way and is its own name.
    string whole = string.Join( separator, names );
    if ( names.Count < 2 )
      return new FolderPathWays( [ whole ], "", whole );

    List<string> offered = [ whole ];
    // For "A › B › C" this adds "… › B › C" and then "… › C"; the loop never reaches the first
    // name.
    for ( int having = names.Count - 1; having >= 1; having-- )
      offered.Add( "…" + separator + string.Join( separator, names.Skip( names.Count - having ) ) );

    // The final way drops the separator, and KeptWays recognises it by this exact "…" + name form.
    offered.Add( "…" + names[ ^1 ] );
    return new FolderPathWays( offered, "…" + separator, names[ ^1 ] );
  }

  /// <summary>
  ///   A place, which is a filesystem path or a trail: one that holds no trail
  ///   separator is the path shown as it is, the rest are the trail.
  /// </summary>
  public static FolderPathWays PlaceWays( string place )
  {
    // A string with no " › " splits into one part and is treated as a filesystem path, even if it
    // contains other arrows.
    string[] names = place.Split( TrailSeparator );
    return names.Length > 1 ? TrailWays( names, TrailSeparator ) : Ways( place );
  }

  /// <summary>
  ///   A line in one line, else its last way cut before its name, each cut a way
  ///   longer — a name cut alone is its own choice, never a cut of the path.
  /// </summary>
  public static string Fit( FolderLine line, double width, Func<string, double> wide )
  {
    // Slack lets a way that overflows by under half a unit still count as fitting.
    foreach ( string way in line.Lines )
      if ( wide( way ) <= width + Slack )
        return way;

    // Reached only when even "…name" with Before, After and Tail does not fit; NameCut gets the
    // name alone with Before plus the marker as prefix, so After and Tail are dropped.
    return NameCut.Fit( line.Ways.Name, width, wide, line.Before + line.Ways.Marker );
  }

  /// <summary>
  ///   A line at most this many lines: every way, through the parent arm when the
  ///   folder has one, then the way again without it; when one line is asked for and
  ///   the line has a tail, two lines; else the name cut until its wrap fits.
  /// </summary>
  public static IReadOnlyList<string> FitLines( FolderLine line, int lines, double width, Func<string, double> wide )
  {
    // A request for zero or fewer lines is treated as one.
    lines = Math.Max( 1, lines );
    foreach ( string way in line.Lines )
      if ( Wrap( way, width, wide ) is { } way2 && way2.Count <= lines )
        return way2;

    // With a tail, one line is retried as two before the name is cut; the recursive call has lines
    // of 2, so it never comes back here.
    if ( lines == 1 && line.Tail.Length > 0 )
      return FitLines( line, 2, width, wide );

    string before = line.Before + line.Ways.Marker;
    // The predicate measures each candidate with the tail attached, so the cut name is chosen by
    // how its wrap fits, not by its one-line width.
    string cutName = NameCut.FitBy( line.Ways.Name, s => Wrap( s + line.Tail, width, wide ) is { } way && way.Count <= lines,
                                    before );
    // If even the chosen cut cannot wrap because one token is too wide, the text is returned
    // unwrapped as a single line.
    return Wrap( cutName + line.Tail, width, wide ) ?? [ cutName + line.Tail ];
  }

  /// <summary>
  ///   The text wrapped to lines of at most <paramref name="width" />: never inside
  ///   a word, the space left at a line's end travelling to the next line's start
  ///   (so neither line ends ragged and no space starts a line), and null when a
  ///   single token is too long to fit a line by itself.
  /// </summary>
  public static IReadOnlyList<string>? Wrap( string text, double width, Func<string, double> wide )
  {
    List<string> tokens = [];
    int start = 0;
    for ( int index = 0; index < text.Length; index++ )
    {
      // A break falls after a slash that is not followed by a space, or after the last space of a
      // run; "C:\My Files\x" becomes "C:\", "My ", "Files\", "x".
      if ( Separator( text[ index ] )
             ? index + 1 < text.Length && text[ index + 1 ] != ' '
             : text[ index ] == ' ' && ( index + 1 == text.Length || text[ index + 1 ] != ' ' ) )
      {
        tokens.Add( text[ start..( index + 1 ) ] );
        start = index + 1;
      }
    }

    // Keeps the trailing piece, and gives empty text one empty token so the result is a single
    // empty line rather than no lines.
    if ( start < text.Length || tokens.Count == 0 )
      tokens.Add( text[ start.. ] );

    List<string> lines = [];
    string current = "";
    foreach ( string token in tokens )
    {
      // Trailing spaces are trimmed before measuring, so a token's own space never makes a line
      // overflow.
      if ( current.Length > 0 && wide( ( current + token ).TrimEnd() ) <= width + Slack )
      {
        current += token;
        continue;
      }

      if ( current.Length > 0 )
        lines.Add( current.TrimEnd() );

      // Any token wider than the width alone makes the whole wrap fail with null; callers read
      // null as "try a shorter way".
      if ( wide( token.TrimEnd() ) > width + Slack )
        return null;

      current = token;
    }

    lines.Add( current.TrimEnd() );
    return lines;
  }

  /// <summary>
  ///   Two crowded lines sharing one: room for each, then the most of the name that
  ///   can still show whole, then the name's kept way, then its narrowest whole way,
  ///   and whole glyphs until one line fits — reached, since the name alone cannot
  ///   pass the least this always takes. Overlap is never an answer: the two lines
  ///   would stop saying which folder is which.
  /// </summary>
  public static (double Name, double Folder) NameAndFolderWidths( double room, double name, double folder, double kept,
                                                                  double narrowest,
                                                                  Func<double, double> taking )
  {
    // A negative room is treated as zero, so every later width stays non-negative.
    room = Math.Max( 0d, room );
    if ( name + folder <= room )
      return ( name, room - name );

    // The folder is offered at least half the room, even when the name alone would leave it less.
    double offer = Math.Max( room - name, room / 2d );
    // taking reports what the folder really uses at that offer, which is often less than the
    // offer, so the name can take what is left.
    double eaten = taking( offer );
    // When the name cannot show whole, the offer is raised to Least, at most once; for room 100,
    // name 70 and kept 60, Least gives 60 because 40 is exactly four tenths of 100.
    if ( room - eaten < name && Least( room, kept, narrowest ) is { } least && offer < least )
    {
      offer = least;
      eaten = taking( offer );
    }

    // The name gets what the folder's actual width leaves, never more than its own width; the
    // folder keeps the offer, not what it used.
    return ( Math.Max( 0d, Math.Min( name, room - eaten ) ), offer );
  }

  /// <summary>
  ///   The name with its most descriptive parent arm, on one line where it fits: whole,
  ///   then the arm's ends with the middle cut, then keeping fewer whole ways from the
  ///   end, then the same cuts with the name cut too, and whole glyphs until one line
  ///   fits. Overlap is never an answer: the two lines would stop saying which folder
  ///   each arm belongs to.
  /// </summary>
  public static (string Name, string Folder) NameAndFolder( string name, FolderLine folder, double room,
                                                           Func<string, double> nameWide,
                                                           Func<string, double> folderWide )
  {
    room = Math.Max( 0d, room );
    double nameWidth = nameWide( name );
    // Only Whole is measured here, which is the first way with Before, After and Tail.
    double folderWidth = folderWide( folder.Whole );
    if ( nameWidth + folderWidth <= room )
      return ( name, folder.Whole );

    // Both bounds are measured with Before but without After or Tail, and are capped at the whole
    // width.
    double kept = Math.Min( folderWidth, folderWide( folder.Before + folder.Ways.LastKept ) );
    double narrowest = Math.Min( folderWidth, folderWide( folder.Before + folder.Ways.Ways[ ^1 ] ) );
    (double nameOffer, double folderOffer) =
      NameAndFolderWidths( room, nameWidth, folderWidth, kept, narrowest,
                           offer => folderWide( Fit( folder, offer, folderWide ) ) );
    // A name offer of one unit or less shows only "…", so NameCut is never asked for a near-zero
    // width.
    return ( nameOffer > 1d ? NameCut.Fit( name, nameOffer, nameWide, "" ) : "…",
             Fit( folder, folderOffer, folderWide ) );
  }

  /// <summary>
  ///   The widths two folders take sharing one room: both whole when they fit, else
  ///   of every width the first can take, the one that leaves the second the widest
  ///   width it can take, the whole pair using the most room; null when no pair fits.
  /// </summary>
  public static (double First, double Second)? TwoFoldersWidths( double room, IReadOnlyList<double> first,
                                                                 IReadOnlyList<double> second )
  {
    room = Math.Max( 0d, room );
    if ( first.Count == 0 || second.Count == 0 )
      return null;

    // This relies on both lists starting with their whole width; the second then takes all the
    // remaining room.
    if ( second[ 0 ] <= room - first[ 0 ] + Slack )
      return ( first[ 0 ], room - first[ 0 ] );

    (double First, double Total)? best = null;
    foreach ( double firstWidth in first )
    {
      int index = 0;
      // Steps only ever decrease, so the first entry that fits is the widest way of the second
      // that fits beside this width.
      while ( index < second.Count && second[ index ] > room - firstWidth + Slack )
        index++;

      // Keeps the pair with the largest strict total, so ties go to the earlier, wider first; for
      // room 100, first [80, 50] and second [70, 45, 10], 80 pairs with 10 for 90, and 50 pairs
      // with 45 for 95, which wins.
      if ( index < second.Count && firstWidth + second[ index ] > ( best?.Total ?? -1d ) )
        best = ( firstWidth, firstWidth + second[ index ] );
    }

    // The second is handed all the room the first leaves, not just its matched step.
    return best is { } found ? ( found.First, room - found.First ) : null;
  }

  /// <summary>
  ///   "First, between, Second" on one line where it fits: both whole, else the widest
  ///   pair of ways that share the line; else each folder on its own line.
  /// </summary>
  public static TwoFoldersShown TwoFolders( FolderLine first, string between, FolderLine second, double width,
                                            Func<string, double> wide )
  {
    // The text between the folders is measured once and its width is taken off the room before any
    // split.
    double room = Math.Max( 0d, width - wide( between ) );
    double firstWidth = wide( first.Whole );
    if ( wide( second.Whole ) <= room - firstWidth + Slack )
      return new TwoFoldersShown( [ first.Whole ], [ second.Whole ], true );

    if ( TwoFoldersWidths( room, Steps( first, wide ), Steps( second, wide ) ) is { } widths )
      return new TwoFoldersShown( [ Fit( first, widths.First, wide ) ], [ Fit( second, widths.Second, wide ) ], true );

    // On separate lines the first gets the full width, but the second gets only the room left
    // after the between text.
    return new TwoFoldersShown( OwnLine( first, width, wide ), OwnLine( second, room, wide ), false );
  }

  /// <summary>
  /// Returns one line when some way fits whole; otherwise it returns the wrap of a kept way that
  /// uses as few lines as the last kept way does.
  /// </summary>
  public static IReadOnlyList<string> OwnLine( FolderLine line, double width, Func<string, double> wide )
  {
    foreach ( string way in line.Lines )
      if ( wide( way ) <= width + Slack )
        return [ way ];

    IReadOnlyList<string>? whole = Wrap( line.Before + line.Ways.LastKept + line.Tail, width, wide );
    // If even the last kept way has a token too wide to wrap, the line falls back to FitLines on a
    // single line, which may cut the name.
    if ( whole == null )
      return FitLines( line, 1, width, wide );

    // Only kept ways are tried, so a wrapped line never shows the bare "…name" way.
    IEnumerable<string> ways = line.Ways.KeptWays.Select( way => line.Before + way + line.After + line.Tail );
    if ( line.After.Length > 0 )
      ways = ways.Concat( line.Ways.KeptWays.Select( way => line.Before + way + line.Tail ) );

    // The first candidate that wraps in no more lines than the last kept way wins, which gives the
    // most path for that line count.
    foreach ( string way in ways )
      if ( Wrap( way, width, wide ) is { } result && result.Count <= whole.Count )
        return result;

    return whole;
  }

  /// <summary>
  ///   The widths a line can take while only more path is added: every way, through
  ///   the parent arm when the folder has one, then without it. Losing Slack is less
  ///   than any one rung is worth, so a wider way's path does not count as path added:
  ///   <see cref="Fit" /> takes each line the answer it has at that width, then the
  ///   next way.
  /// </summary>
  public static double[] Steps( FolderLine line, Func<string, double> wide )
  {
    List<double> steps = [];
    foreach ( string way in line.Lines )
    {
      double width = wide( way );
      // A width is recorded only when it is narrower than the last one recorded; the ways without
      // the arm begin wider and are skipped until they pass below it.
      if ( steps.Count == 0 || width < steps[ ^1 ] )
        steps.Add( width );
    }

    return steps.ToArray();
  }

  /// <summary>
  ///   The kept way, else the narrowest whole way, when it leaves the name at least
  ///   four tenths of the room.
  /// </summary>
  private static double? Least( double room, double kept, double narrowest )
  {
    // For room 100 the name must keep at least 40: kept 60 qualifies, kept 70 falls through to
    // narrowest.
    if ( room - kept >= room * 0.4 )
      return kept;
    return room - narrowest >= room * 0.4 ? narrowest : null;
  }

  private static bool Separator( char c ) => c == '/' || c == '\\';

  /// <summary>
  ///   Where a path's own characters start: a UNC's two slashes, a drive's colon
  ///   and slash, a root's one slash — so every cut in one is root and path.
  /// </summary>
  private static int Start( string path )
  {
    // Two leading separators, as in a UNC path, count as the root, so the server becomes the first
    // segment.
    if ( path.Length >= 2 && Separator( path[ 0 ] ) && Separator( path[ 1 ] ) )
      return 2;
    // "C:\x" has a three-character root; "C:x" has only the two-character drive as root.
    if ( path.Length >= 2 && char.IsAsciiLetter( path[ 0 ] ) && path[ 1 ] == ':' )
      return path.Length > 2 && Separator( path[ 2 ] ) ? 3 : 2;
    return path.Length > 0 && Separator( path[ 0 ] ) ? 1 : 0;
  }
}
