/*
 * Tests of the engine process's protocol: what EngineHost writes on stdout, read back by
 * PairRunner's reader, gives the engine's lines, progress, plan and result as the engine gave
 * them; a run whose arguments don't parse still ends with a result; and the runner's requests on
 * stdin (busy counts, stop, and its end) reach the engine.
 */
using NasSync.Core.Sync;
using NasSync.Engine;

namespace NasSync.Tests;

/// <summary>EngineHost's protocol both ways.</summary>
public class EngineHostTests
{
    /// <summary>Everything the engine says, in the order it said it.</summary>
    private sealed class Heard : IEngineOutput
    {
        public List<string> Said { get; } = [];
        public void Out(string line) => Said.Add("out " + line);
        public void Err(string line) => Said.Add("err " + line);
        public void Progress(string show, long done, long total) => Said.Add($"progress {done}/{total} {show}");
        public void Planned(int items) => Said.Add($"planned {items}");
    }

    /// <summary>What a run says on the wire comes back the same from the runner's reader, its result whole.</summary>
    [Fact]
    public void WhatTheEngineSaysComesBackTheSame()
    {
        var wire = new StringWriter();
        var host = new EngineHost.Wire.Writer(wire);
        var result = new SyncResult { ExitCode = 2, Transferred = 1, BytesCopied = 100 };
        result.Failed.Add(new PathIssue("a/b c.txt", "it's in use") { Deleting = true });
        result.Copied.Add(new ConflictCopy(1, "x (conflict_on_2026-01-02).txt"));
        host.Planned(2);
        host.Err("[BGN] Copying a/b c.txt from A to B");
        host.Progress("a/b c.txt", 40, 100);
        host.Progress("a/b c.txt", 100, 100);
        host.Err("[END] Copying a/b c.txt");
        host.Out("Failed [a/b c.txt]: it's in use\n  and more");
        int moved = 0;
        host.Moving();
        host.Result(result);

        var heard = new Heard();
        var back = PairRunner.Read(new StringReader(wire.ToString()), heard, () => moved++);

        Assert.Equal([
            "planned 2", "err [BGN] Copying a/b c.txt from A to B", "progress 40/100 a/b c.txt", "progress 100/100 a/b c.txt",
            "err [END] Copying a/b c.txt", "out Failed [a/b c.txt]: it's in use", "out   and more"], heard.Said);
        Assert.Equal(1, moved);
        Assert.NotNull(back);
        Assert.Equal((2, 1, 100L), (back.ExitCode, back.Transferred, back.BytesCopied));
        Assert.Equal(result.Failed, back.Failed);
        Assert.True(back.Failed[0].Deleting);
        Assert.Equal(result.Copied, back.Copied);
    }

    /// <summary>Arguments the engine refuses end the run as fatal, with the reason said and in the result.</summary>
    [Fact]
    public void ARefusedArgumentEndsTheRunAsFatal()
    {
        var wire = new StringWriter();

        int exit = EngineHost.Run(["-bogus", "A", "B"], TextReader.Null, wire, false);

        var heard = new Heard();
        var back = PairRunner.Read(new StringReader(wire.ToString()), heard);
        Assert.Equal(EngineHost.Fatal, exit);
        Assert.Equal(EngineHost.Fatal, back?.ExitCode);
        Assert.Equal("unknown option -bogus", back?.Fatal);
        Assert.Equal(["err Fatal error: unknown option -bogus"], heard.Said);
    }

    /// <summary>The runner's busy counts pace the engine, and stop, or the end of its requests, stops it.</summary>
    [Theory]
    [InlineData("busy 2 1\nstop\nbusy 5 5\n", 2, 1)]
    [InlineData("busy 3 0\n", 3, 0)]
    public void TheRunnersRequestsReachTheEngine(string requests, int others, int copying)
    {
        using var cts = new CancellationTokenSource();
        var flow = new NasFlow();

        EngineHost.Listen(new StringReader(requests), cts, flow);

        Assert.Equal(new NasBusy(others, copying), flow.Busy);
        Assert.True(cts.IsCancellationRequested);
    }
}
