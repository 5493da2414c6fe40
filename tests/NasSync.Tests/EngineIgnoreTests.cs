/*
 * Tests of what the engine leaves out and leaves alone: the ignore patterns (IgnoreSet), the shell
 * patterns under them (Glob) and the never-synced places (-leave, LeftAlone).
 */
using NasSync.Engine;

namespace NasSync.Tests;

/// <summary>Ignore patterns, globs and never-synced places.</summary>
public class EngineIgnoreTests
{
    /// <summary>Each kind of ignore pattern, tested with a folded name and its folded '/' path.</summary>
    [Theory]
    [InlineData("Name *.TMP", "a.tmp", "x/a.tmp", true)]
    [InlineData("Name *.tmp", ".tmp", ".tmp", false)]          // a star never matches a leading dot
    [InlineData("Name {~$*,*.bak}", "~$doc", "~$doc", true)]
    [InlineData("Name a\\*b", "a*b", "a*b", true)]             // an escaped star is a plain one
    [InlineData("Name a\\*b", "axb", "axb", false)]
    [InlineData("Path Docs/*/old", "old", "docs/2024/old", true)]
    [InlineData("Path Docs/*/old", "old", "docs/2024/x/old", false)]
    [InlineData("BelowPath Docs", "a", "docs/a", true)]
    [InlineData("BelowPath Docs", "docsx", "docsx", false)]
    [InlineData("Regex Photos/Raw[.]cr2", "raw.cr2", "photos/raw.cr2", true)]
    [InlineData("Regex a|b", "b", "b", true)]
    [InlineData("Regex a|b", "ab", "ab", false)]             // every alternative is anchored
    [InlineData("Name [!a]x", "bx", "bx", true)]
    [InlineData("Name [!a]x", "ax", "ax", false)]
    [InlineData("Name [!a]x", ".x", ".x", false)]             // a negated set never matches a leading dot either
    public void PatternsMatchTheirKind(string spec, string key, string relKey, bool matches)
    {
        var set = new IgnoreSet();
        set.Add(spec);

        Assert.Equal(matches, set.Matches(key, relKey));
    }

    [Theory]
    [InlineData("name *.tmp")]
    [InlineData("Regex a(")]
    public void ABadIgnorePatternIsRefused(string spec)
    {
        Assert.Throws<ArgumentException>(() => new IgnoreSet().Add(spec));
    }

    [Fact]
    public void BracesExpandNestedAndStayLiteralWhenEscaped()
    {
        Assert.Equal(["abf", "acdf", "acef"], Glob.ExpandBraces("a{b,c{d,e}}f"));
        Assert.Equal([@"a\{b,c}"], Glob.ExpandBraces(@"a\{b,c}"));
        Assert.Equal(["a{b"], Glob.ExpandBraces("a{b"));
    }

    /// <summary>Only a place can be left alone: a path pattern or one literal path, not a name or a real regex.</summary>
    [Theory]
    [InlineData("Path Users/*/NTUSER.DAT*", true)]
    [InlineData("Regex Users/Ann/App[.]dat", true)]
    [InlineData("Name NTUSER.DAT", false)]
    [InlineData("Regex Users/.*", false)]
    [InlineData("Path a//b", false)]
    [InlineData("Path a/../b", false)]
    public void OnlyPlacesCanBeLeftAlone(string spec, bool place)
    {
        Assert.Equal(place, SyncOptions.CanLeave(spec));
        if (!place) Assert.Throws<ArgumentException>(() => SyncOptions.Parse([@"C:\a", @"\\nas\b", "-leave", spec]));
    }

    /// <summary>A place lies below each folder on its way, matched by folded names, and not below itself or elsewhere.</summary>
    [Fact]
    public void PlacesLieBelowTheFoldersOnTheirWay()
    {
        var hive = Assert.Single(LeftAlone.Parse("Path Users/*/NTUSER.DAT*"));
        var both = LeftAlone.Parse("Path {Users,Profiles}/Ann/Data").ToList();

        Assert.True(hive.Below(["users"]));
        Assert.True(hive.Below(["users", "ann"]));
        Assert.False(hive.Below(["users", "ann", "ntuser.dat"]));
        Assert.False(hive.Below(["docs"]));
        Assert.Equal(2, both.Count);
        Assert.True(both[1].Below(["profiles", "ann"]));
    }
}
