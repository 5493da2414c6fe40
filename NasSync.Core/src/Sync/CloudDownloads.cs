/*
 * Tracks background fetches of cloud-only files, keyed by path without regard to case. Start
 * registers a Download under the lock and hands the fetch to its own background thread. That
 * thread writes the outcome back under the same lock. Wait polls the entry every 200 ms until it
 * has finished, the stop callback says so or the deadline passes. A settled entry is removed, so
 * fetching the same path again takes a fresh Start. A fetch can be supplied from outside, and its
 * reported success is then checked against the file's cloud-only markers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace NasSync.Core.Sync;

/// <summary>
/// Reads cloud-only files, each on its own thread, and reports when one is back.
///
/// The iteration cannot wait on a fetch directly. So the fetch runs alongside it, and its progress
/// is something the engine can see: absent, still going, or settled.
/// </summary>
public sealed class CloudDownloads
{
    /// <summary>
    /// The worker thread writes these fields and Wait reads them, always while holding _lock.
    /// </summary>
    private sealed class Download
    {
        public bool Finished;
        /// <summary>Negative when the outcome is not a Win32 error (the read gave up).</summary>
        public int Error;
        public string Why = "";
        /// <summary>
        /// Set when Start registers the path, so the time limit counts from the start of the fetch,
        /// not from the first Wait.
        /// </summary>
        public readonly DateTime Started = DateTime.UtcNow;
    }

    /// <summary>
    /// Stopped means the stop callback returned true before the fetch settled. TimedOut means the
    /// limit passed first.
    /// </summary>
    public enum Outcome { Done, Failed, Stopped, TimedOut }

    private readonly Lock _lock = new();
    /// <summary>
    /// Paths that differ only in case share one download.
    /// </summary>
    private readonly Dictionary<string, Download> _all = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<string, (int Error, string Why)> _fetch;
    private readonly bool _real;
    private readonly Func<string, bool> _cloudOnly;

    public CloudDownloads(Func<string, (int Error, string Why)>? fetch = null, Func<string, bool>? cloudOnly = null)
    {
        _fetch = fetch ?? ReadAll;
        // True only when the built-in ReadAll does the fetching.
        _real = fetch is null;
        _cloudOnly = cloudOnly ?? CloudFetch.IsCloudOnly;
    }

    public void Start(string path)
    {
        Download download;
        lock (_lock)
        {
            // A second Start for a path already present does nothing. That includes a finished
            // entry that Wait has not yet collected.
            if (_all.ContainsKey(path)) return;
            download = new Download();
            // Registered before the thread exists, so Started and Wait see the path at once.
            _all[path] = download;
        }

        // A background thread, so an unfinished read does not keep the process alive at exit.
        var thread = new Thread(() =>
        {
            (int error, string why) outcome;
            try
            {
                outcome = _fetch(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // -1 marks an outcome that is not a Win32 error code, as the Error field expects.
                outcome = (-1, CloudFetch.Words(ex.Message));
            }
            // All three fields change under one lock, so Wait never sees Finished alongside an old
            // Error or Why.
            lock (_lock)
            {
                download.Error = outcome.error;
                download.Why = outcome.why;
                download.Finished = true;
            }
        })
        { IsBackground = true, Name = "NAS Sync download" };
        thread.Start();
    }

    public bool Started(string path)
    {
        lock (_lock) return _all.ContainsKey(path);
    }

    /// <summary>
    /// If the fetch is still running, its thread still finishes into its own Download object, which
    /// is no longer listed. A later Start creates a new one.
    /// </summary>
    public void Forget(string path)
    {
        lock (_lock) _all.Remove(path);
    }

    /// <summary>
    /// Waits for the fetch to settle or the deadline to pass, checking <paramref name="stop"/> as it goes.
    /// </summary>
    public (Outcome Outcome, int Error, string Why) Wait(string path, TimeSpan limit, Func<bool> stop)
    {
        while (true)
        {
            bool finished;
            int error;
            string why;
            DateTime started;
            lock (_lock)
            {
                _all.TryGetValue(path, out var d);
                // A path that was never started, or was forgotten, counts as finished with no
                // error. With the built-in read, that returns Done at once. Otherwise it falls to
                // the marker check.
                finished = d?.Finished ?? true;
                error = d?.Error ?? 0;
                why = d?.Why ?? "";
                started = d?.Started ?? DateTime.UtcNow;
            }

            if (finished)
            {
                // Removed as soon as it settles, so a retry must call Start again.
                Forget(path);
                // The real read is trusted once it has read every byte; a fetch given from outside
                // that reports success is checked against the file's cloud-only markers first.
                if (error == 0 && (_real || !_cloudOnly(path)))
                    return (Outcome.Done, 0, "");
                // A supplied fetch that reports success while the markers remain is a failure with
                // error 0 and its own reason.
                return (Outcome.Failed, error, error == 0 ? "it's still only in the cloud" : why);
            }
            // Both checks apply only to an unfinished fetch. A result that arrives after the
            // deadline is still returned as settled.
            if (stop()) return (Outcome.Stopped, 0, "");
            if (DateTime.UtcNow - started > limit) return (Outcome.TimedOut, 0, "");

            // A stop or a timeout is noticed within about 200 ms.
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// Reads the whole file, which is what asks the provider for it: a stub open triggers the
    /// recall, and the bytes the provider then returns satisfy the read. Nothing is kept.
    ///
    /// Read to the end rather than to the first byte that arrives — a provider that recalls one
    /// block at a time would otherwise be treated as done when the file is still a fragment.
    /// Sequential access is closer to how a sync copy will read it afterwards.
    /// </summary>
    public static (int Error, string Why) ReadAll(string path)
    {
        try
        {
            // The sharing flags let other programs read, write or delete the file while it is
            // being read.
            using var source = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);

            // Each 1 MB chunk overwrites the last. The loop ends only when Read returns 0 at the
            // end of the file.
            var buffer = new byte[1024 * 1024];
            while (source.Read(buffer, 0, buffer.Length) > 0)
            {
            }
            return (0, "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The low 16 bits of an HRESULT that wraps a Win32 error are that error. 0x8007016A
            // gives 0x16A, which is 362, ProviderNotRunning.
            int code = ex.HResult & 0xFFFF;
            // A code of 0 would look like success, so it becomes -1.
            return (code == 0 ? -1 : code, CloudFetch.Words(ex.Message));
        }
    }
}
