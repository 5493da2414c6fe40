/*
 * Tests of the name and path rules the engine and the jobs rest on: the folded key names are
 * matched by (Names.Fold), the names Windows refuses (Names.WindowsProblem), the Windows path forms
 * (PathX) and the layout of the Win32 structures the scanner reads.
 */
using System.Runtime.InteropServices;
using NasSync.Engine;

namespace NasSync.Tests;

/// <summary>Names, paths and the Win32 structures.</summary>
public class EngineNamesTests
{
    /// <summary>Names differing in case or in how accents are stored fold alike; slashes and pattern characters stay.</summary>
    [Theory]
    [InlineData("Report.DOCX", "report.docx")]
    [InlineData("Cafe\u0301/ÉTÉ", "café/été")]
    [InlineData("A*B?[c]{d,e}\\!^", "a*b?[c]{d,e}\\!^")]
    [InlineData("bad\ud800", "bad\ud800")]
    public void FoldGivesOneKeyPerName(string name, string key)
    {
        Assert.Equal(key, Names.Fold(name));
        Assert.Equal(key, Names.Fold(key));
    }

    [Theory]
    [InlineData("report.docx", false)]
    [InlineData("nul.txt", true)]
    [InlineData("com¹.log", true)]
    [InlineData("console", false)]
    [InlineData("a:b", true)]
    [InlineData("tab\there", true)]
    [InlineData("ends. ", true)]
    [InlineData("ends.", true)]
    [InlineData("", true)]
    public void WindowsProblemNamesWhatWindowsRefuses(string name, bool refused)
    {
        var problem = Names.WindowsProblem(name);

        Assert.Equal(refused, problem is not null);
        if (problem is not null) Assert.False(problem.EndsWith('.') || char.IsUpper(problem[0]));
        Assert.NotNull(Names.WindowsProblem(new string('a', 256)));
    }

    /// <summary>The extended form is full, resolved, and ends in a separator only at a drive's or share's root.</summary>
    [Theory]
    [InlineData(@"C:\a\b", @"\\?\C:\a\b")]
    [InlineData("C:/a/./x/../b/", @"\\?\C:\a\b")]
    [InlineData(@"C:\", @"\\?\C:\")]
    [InlineData(@"C:\..", @"\\?\C:\")]
    [InlineData(@"\\srv\sh\x", @"\\?\UNC\srv\sh\x")]
    [InlineData("//srv/sh", @"\\?\UNC\srv\sh\")]
    [InlineData(@"\\?\C:\already", @"\\?\C:\already")]
    public void ExtendedIsTheFullLongForm(string path, string extended)
    {
        Assert.Equal(extended, PathX.Extended(path));
    }

    [Fact]
    public void PathsJoinSplitAndShowInTheirOwnForms()
    {
        Assert.Equal(@"C:\a", PathX.Display(@"\\?\C:\a"));
        Assert.Equal(@"\\srv\sh\a", PathX.Display(@"\\?\UNC\srv\sh\a"));
        Assert.Equal(@"\\?\C:\r\a\b.txt", PathX.Join(@"\\?\C:\r", "a/b.txt"));
        Assert.Equal(@"\\?\C:\*", PathX.Join(@"\\?\C:\", "*"));
        Assert.Equal("a/b", PathX.JoinRel("a", "b"));
        Assert.Equal("b", PathX.JoinKey("", "b"));
        Assert.Equal(@"\\?\C:\a", PathX.Parent(@"\\?\C:\a\b"));
        Assert.Equal(@"\\?\C:\", PathX.Parent(@"\\?\C:\a"));
        Assert.Equal(@"\\?\C:\", PathX.Parent(@"\\?\C:\"));
        Assert.Equal(@"\\?\UNC\srv\sh\", PathX.Parent(@"\\?\UNC\srv\sh\x"));
        Assert.Equal("b.txt", PathX.FileName("a/b.txt"));
        Assert.Equal("b.txt", PathX.FileName(@"C:\a\b.txt"));
        Assert.Throws<ArgumentException>(() => PathX.Extended(@"\\srv"));
    }

    [Theory]
    [InlineData(@"\\srv\sh", true)]
    [InlineData("//srv/sh", true)]
    [InlineData(@"\\?\UNC\srv\sh\x", true)]
    [InlineData(@"\\.\pipe\x", false)]
    public void UncPathsAreNetworkPaths(string path, bool network)
    {
        Assert.Equal(network, PathX.IsNetwork(path));
    }

    /// <summary>The structures handed to kernel32 keep Windows's sizes and offsets.</summary>
    [Fact]
    public void Win32StructuresHaveWindowsLayouts()
    {
        Assert.Equal(36, Marshal.SizeOf<Native.WIN32_FILE_ATTRIBUTE_DATA>());
        Assert.Equal(592, Marshal.SizeOf<Native.WIN32_FIND_DATAW>());
        Assert.Equal(44, (int)Marshal.OffsetOf<Native.WIN32_FIND_DATAW>(nameof(Native.WIN32_FIND_DATAW.FileName)));
        Assert.Equal(40, Marshal.SizeOf<Native.FILE_BASIC_INFO>());
        Assert.Equal(600, Marshal.SizeOf<Native.WIN32_FIND_STREAM_DATA>());
    }
}
