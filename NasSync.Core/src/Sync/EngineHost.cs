/*
 * The copying process's side of a pair's run: the agent started with --engine hands its
 * arguments, stdin and stdout here. Run takes off the flags that only the host reads (-own),
 * parses the rest with SyncOptions.Parse, runs SyncEngine and writes what it says to stdout, one
 * tagged record a line, ending with the run's SyncResult as JSON. Stdin carries the runner's
 * requests: "stop", and "busy <others> <copying>" for the NAS pacing; its end means the runner
 * is gone, which stops the run too. Wire holds both ends of the record format, so the reader
 * PairRunner uses is the writer's mirror.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>
/// Runs the engine for a runner in another process, over stdin and stdout.
/// </summary>
public static class EngineHost
{
    /// <summary>The exit code of a run that could not start: its arguments didn't parse, or the engine failed outright.</summary>
    public const int Fatal = 3;

    /// <summary>The host-only flag naming the file the engine's own changes are announced in.</summary>
    public const string OwnFlag = "-own";

    /// <summary>
    /// Runs one sync. Returns the engine's exit code: 0 clean, 1 skips or conflicts, 2 failures,
    /// 3 fatal or stopped. When the input is redirected, its lines are the runner's requests and
    /// its end stops the run.
    /// </summary>
    public static int Run(string[] args, TextReader input, TextWriter output, bool inputRedirected)
    {
        var wire = new Wire.Writer(output);
        using var cts = new CancellationTokenSource();
        var flow = new NasFlow { Moving = wire.Moving };
        try
        {
            SyncOptions o;
            string? own;
            try
            {
                o = Options(args, out own);
            }
            catch (ArgumentException e)
            {
                wire.Err("Fatal error: " + e.Message);
                wire.Result(new SyncResult { ExitCode = Fatal, Fatal = e.Message });
                return Fatal;
            }
            // The engine reads LowPriority nowhere: lowering the process is the host's part.
            if (o.LowPriority)
            {
                try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or PlatformNotSupportedException) { }
            }
            if (inputRedirected)
                new Thread(() => Listen(input, cts, flow)) { IsBackground = true, Name = "engine requests" }.Start();
            var engine = new SyncEngine(o, wire) { Flow = flow, Own = own is null ? null : new OwnChanges(own) };
            SyncResult result = engine.Run(cts.Token);
            wire.Result(result);
            return result.ExitCode;
        }
        catch (Exception e)
        {
            // Anything that isn't the engine's own FatalException still ends as a fatal run the
            // runner can read.
            wire.Err("Fatal error: " + e.Message);
            wire.Result(new SyncResult { ExitCode = Fatal, Fatal = e.Message, Stopped = cts.IsCancellationRequested });
            return Fatal;
        }
    }

    /// <summary>
    /// The engine's options from the arguments, and the file its own changes are announced in:
    /// the host's own flag comes off first, since Parse refuses every option it doesn't know.
    /// </summary>
    internal static SyncOptions Options(IReadOnlyList<string> args, out string? own)
    {
        var rest = new List<string>();
        own = null;
        for (int i = 0; i < args.Count; i++)
        {
            if (args[i] == OwnFlag && i + 1 < args.Count) own = args[++i];
            else rest.Add(args[i]);
        }
        return SyncOptions.Parse(rest);
    }

    /// <summary>
    /// Reads the runner's requests until its end: "stop" stops the run, "busy o c" says how
    /// many others use the NAS and how many of them copy. The end of the input stops the run,
    /// since nobody is left to read what it says.
    /// </summary>
    internal static void Listen(TextReader input, CancellationTokenSource cts, NasFlow flow)
    {
        try
        {
            while (input.ReadLine() is { } line)
            {
                if (line == Wire.Stop) break;
                if (Wire.Busy(line) is { } busy) flow.Busy = busy;
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        try { cts.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// The record format of the engine's stdout, both ways: one record a line, a tag, a space
    /// and what it carries. <c>o</c> and <c>e</c> are the engine's Out and Err lines, <c>p</c>
    /// progress as "done total item", <c>n</c> the items planned, <c>m</c> a piece on its way
    /// to or from the NAS, and <c>r</c> the run's result as JSON, last.
    /// </summary>
    public static class Wire
    {
        /// <summary>The request that stops a run.</summary>
        public const string Stop = "stop";

        /// <summary>Shortest time between two progress records of one unfinished item.</summary>
        private const long ProgressEveryMs = 250;

        /// <summary>Shortest time between two moving records.</summary>
        private const long MovingEveryMs = 500;

        /// <summary>
        /// Populate, because SyncResult's lists are get-only: without it they would come back
        /// empty.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate,
        };

        /// <summary>The request that tells the engine who else uses the NAS.</summary>
        public static string BusyLine(NasBusy busy) =>
            string.Create(CultureInfo.InvariantCulture, $"busy {busy.Others} {busy.Copying}");

        /// <summary>The counts a busy request carries, or null for any other line.</summary>
        public static NasBusy? Busy(string line)
        {
            var f = line.Split(' ');
            return f is ["busy", var o, var c]
                && int.TryParse(o, NumberStyles.Integer, CultureInfo.InvariantCulture, out int others)
                && int.TryParse(c, NumberStyles.Integer, CultureInfo.InvariantCulture, out int copying)
                ? new NasBusy(others, copying) : null;
        }

        /// <summary>
        /// Hands one record to <paramref name="to"/>: Out and Err lines, progress and the plan go
        /// where the engine would have sent them, and a moving record to <paramref name="moving"/>.
        /// Returns the result when the record is one; other lines, and a result that doesn't
        /// read, give null.
        /// </summary>
        public static SyncResult? Read(string line, IEngineOutput to, Action? moving = null)
        {
            if (line.Length == 0) return null;
            string rest = line.Length > 2 ? line[2..] : "";
            switch (line[0])
            {
                case 'o': to.Out(rest); break;
                case 'e': to.Err(rest); break;
                case 'n':
                    if (int.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out int items)) to.Planned(items);
                    break;
                case 'p':
                    // The item comes last, so a name with spaces stays whole.
                    var f = rest.Split(' ', 3);
                    if (f.Length == 3
                        && long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long done)
                        && long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long total))
                        to.Progress(f[2], done, total);
                    break;
                case 'm': moving?.Invoke(); break;
                case 'r':
                    try { return JsonSerializer.Deserialize<SyncResult>(rest, Json); }
                    catch (JsonException) { return null; }
            }
            return null;
        }

        /// <summary>
        /// The engine's listener that writes records. Thread-safe: the engine may speak from
        /// several threads, and each record goes out whole and flushed.
        /// </summary>
        public sealed class Writer(TextWriter output) : IEngineOutput
        {
            private readonly Lock _lock = new();
            private readonly Stopwatch _clock = Stopwatch.StartNew();
            private long _progressAt = -ProgressEveryMs, _movingAt = -MovingEveryMs;

            public void Out(string line) => Lines('o', line);

            public void Err(string line) => Lines('e', line);

            public void Planned(int items) => Write("n " + items.ToString(CultureInfo.InvariantCulture));

            /// <summary>
            /// At most four a second, but an item's last figure always goes, since that is
            /// where the reader counts it done.
            /// </summary>
            public void Progress(string show, long done, long total)
            {
                using (_lock.EnterScope())
                {
                    long now = _clock.ElapsedMilliseconds;
                    if (done < total && now - _progressAt < ProgressEveryMs) return;
                    _progressAt = now;
                }
                Write(string.Create(CultureInfo.InvariantCulture, $"p {done} {total} {OneLine(show)}"));
            }

            /// <summary>A piece moved: said at most twice a second.</summary>
            public void Moving()
            {
                using (_lock.EnterScope())
                {
                    long now = _clock.ElapsedMilliseconds;
                    if (now - _movingAt < MovingEveryMs) return;
                    _movingAt = now;
                }
                Write("m");
            }

            /// <summary>The run's result, the last record.</summary>
            public void Result(SyncResult result) => Write("r " + JsonSerializer.Serialize(result, Json));

            /// <summary>A text of several lines goes as one record a line.</summary>
            private void Lines(char tag, string text)
            {
                foreach (var line in text.Split('\n'))
                    Write(tag + " " + line.TrimEnd('\r'));
            }

            private void Write(string record)
            {
                using (_lock.EnterScope())
                {
                    try
                    {
                        output.Write(record);
                        output.Write('\n');
                        output.Flush();
                    }
                    catch (Exception e) when (e is IOException or ObjectDisposedException)
                    {
                        // The runner is gone; the stop its end brings ends the run.
                    }
                }
            }

            private static string OneLine(string s) => s.Replace('\n', ' ').Replace('\r', ' ');
        }
    }
}
