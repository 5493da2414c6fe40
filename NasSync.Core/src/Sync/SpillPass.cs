/*
 * What a pair's run does after its sync to take files off this PC. Spill keeps a cloud folder
 * under its limit: it measures the folder, and while it holds more than the plan less the room
 * kept free, its oldest files (a day old at least) are downloaded when they are only in the cloud,
 * found on the NAS byte for byte (copied there first when they aren't), noted as moved and removed
 * here; each one goes in the spill log, and the day, the run and what is left only in the cloud
 * are recorded for the window. Move removes this PC's copy of each file old enough for the pair's
 * Move age once the NAS holds the same bytes. Downloads fetches, before the sync, the files the
 * owner asked for. Every removal is announced in the run's own record first, so the safety check
 * doesn't take it for the owner's, and the moved list is written before the file goes, so a
 * two-way sync never hands the removal on to the NAS.
 */
using System.Diagnostics;
using System.Globalization;
using NasSync.Core.Status;
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>Fill &amp; Spill's run, Move's removals, and the downloads asked for, as a pair's run does them.</summary>
internal static class SpillPass
{
    /// <summary>How much of a copy goes at once.</summary>
    private const int Chunk = 1 << 20;

    /// <summary>
    /// The pair's spill, after its sync: the folder measured and, over the limit, its oldest files
    /// taken to the NAS. Returns what it did as a sentence for the run log, or null when nothing
    /// was to say.
    /// </summary>
    public static string? Spill(PairFiles files, Pair p, IgnoreSet skips, IReadOnlyList<Pair> all, SpillRun live, OwnChanges own,
        string runsFile, CancellationToken ct)
    {
        if (p.LimitPaused || p.LimitGB is not var (plan, free)) return null;
        string id = p.Id, local = p.Local.Trim(), nas = p.Nas.Trim();
        var started = DateTimeOffset.UtcNow;
        var clock = Stopwatch.StartNew();
        if (FillSpill.Look(local, skips, ct) is not { } found) return null;
        long used = found.Sum(f => f.Size);
        long came = FillSpill.Used(files, id) is { } before ? Math.Max(0, used - before) : 0;
        var cloud = found.Where(f => CloudFetch.CloudMarks(f.Marks)).ToList();
        string service = CloudDrives.Service(local, null, null) ?? "";
        long limit = (plan - free) * (1L << 30);
        // Another pair in the spill's way: only the measure is taken, and the card says why.
        var (take, _) = FillSpill.SpillClash(p, all) is null ? FillSpill.Pick(found, used, limit, FillSpill.Now) : ([], false);

        string app = service.Length > 0 ? service : "the cloud drive's app";
        live.Service = service;
        live.Need = take.Count > 0 ? Math.Max(0, used - limit) : 0;
        string? wait = null;
        var downloads = new CloudDownloads();
        double downloadSeconds = 0;
        var spilled = new List<SyncedFile>();
        foreach (var f in take)
        {
            if (ct.IsCancellationRequested) break;
            string here = PathX.Join(local, f.Rel), there = PathX.Join(nas, f.Rel);
            live.File = f.Rel;
            live.Size = f.Size;
            live.Done = 0;
            // A file changed since it was measured waits for the next run.
            var now = FileOps.Lstat(PathX.Extended(here));
            if (!now.Exists || now.Kind != Kind.File || now.Size != f.Size || now.Stamp.Sec != f.MTime) continue;
            if (CloudFetch.CloudMarks(f.Marks) && CloudFetch.IsCloudOnly(PathX.Extended(here)))
            {
                if (CloudFetch.AppRunning(service) == false)
                {
                    wait ??= $"{app} isn't running, so the files only in the cloud can't be downloaded to spill";
                    continue;
                }
                if (CloudFetch.FreeSpace(local) is { } room && room - f.Size < CloudFetch.KeepFree)
                {
                    wait ??= "this PC hasn't the room to download the files only in the cloud";
                    continue;
                }
                To(live, "download");
                var fetching = Stopwatch.StartNew();
                downloads.Start(PathX.Extended(here));
                var (outcome, error, why) = downloads.Wait(PathX.Extended(here), CloudFetch.DownloadLimit(f.Size), () => ct.IsCancellationRequested);
                downloadSeconds += fetching.Elapsed.TotalSeconds;
                if (outcome != CloudDownloads.Outcome.Done)
                {
                    if (error == CloudFetch.ProviderNotRunning) wait ??= $"{app} isn't running, so the files only in the cloud can't be downloaded to spill";
                    else if (outcome == CloudDownloads.Outcome.TimedOut) wait ??= $"{app} didn't download {PathX.FileName(f.Rel)} in time";
                    else if (outcome == CloudDownloads.Outcome.Failed) wait ??= $"{PathX.FileName(f.Rel)} couldn't be downloaded: {why}";
                    continue;
                }
                live.Downloaded += f.Size;
            }
            To(live, "copy");
            if (!OnNas(here, there, f, live, ct)) continue;
            live.ToNas += f.Size;
            To(live, "remove");
            if (!TakeOff(files, id, f.Rel, here, own)) continue;
            spilled.Add(f);
            live.Files++;
            live.Spilled += f.Size;
            PairRunner.Write(FillSpill.SpillLog, FillSpill.SpilledLine(DateTime.UtcNow, p.DisplayName, f.Size, f.Rel));
        }
        To(live, "");

        long gone = spilled.Sum(f => f.Size);
        var c = CultureInfo.InvariantCulture;
        files.Write(id, FillSpill.UsedFile, (used - gone).ToString(c));
        FillSpill.AddDay(files, id, DateOnly.FromDateTime(DateTime.Now), came, gone, spilled.Count, used - gone);
        var left = cloud.Where(f => !spilled.Contains(f)).ToList();
        files.Write(id, FillSpill.CloudOnlyFile, left.Count.ToString(c) + "|" + left.Sum(f => f.Size).ToString(c));
        if (wait is null) files.Remove(id, FillSpill.WaitFile);
        else files.Write(id, FillSpill.WaitFile, FillSpill.Now.ToString(c) + "|" + service + "|" + wait);
        if (spilled.Count == 0) return wait is null ? null : "Fill & Spill waits: " + wait;
        files.Write(id, FillSpill.LastMoveFile, FillSpill.Now.ToString(c) + "|" + spilled.Count.ToString(c) + "|" + gone.ToString(c));
        FillSpill.SaveRun(runsFile, new SpillRunStat(started, clock.Elapsed.TotalSeconds, spilled.Count, gone, live.Downloaded, downloadSeconds, id));
        return $"Fill & Spill moved {StatusRules.Count(spilled.Count, "file")} ({Words.Size(gone)}) to the NAS; "
            + $"{Words.Size(used - gone)} is on this PC now" + (wait is null ? "" : "; it waits: " + wait);
    }

    /// <summary>
    /// Move's removals, after its sync: this PC's copy of each file settled for the pair's Move
    /// age goes once the NAS holds the same bytes. Returns what it did for the run log, or null.
    /// </summary>
    public static string? Move(PairFiles files, Pair p, IgnoreSet skips, OwnChanges own, CancellationToken ct)
    {
        string id = p.Id, local = p.Local.Trim(), nas = p.Nas.Trim();
        long cutoff = FillSpill.Now - Math.Max(600L, PairModes.MoveDays(p.Mode) * 86400L);
        if (FillSpill.Look(local, skips, ct) is not { } found) return null;
        int count = 0;
        long bytes = 0;
        foreach (var f in found.Where(f => f.MTime <= cutoff && !CloudFetch.CloudMarks(f.Marks)))
        {
            if (ct.IsCancellationRequested) break;
            string here = PathX.Join(local, f.Rel), there = PathX.Join(nas, f.Rel);
            if (FillSpill.Compared(PathX.Extended(here), PathX.Extended(there), ct: ct) != true) continue;
            // It may have changed while it was compared.
            var now = FileOps.Lstat(PathX.Extended(here));
            if (now.Size != f.Size || now.Stamp.Sec != f.MTime || !TakeOff(files, id, f.Rel, here, own)) continue;
            count++;
            bytes += f.Size;
        }
        return count == 0 ? null : $"moved {StatusRules.Count(count, "file")} ({Words.Size(bytes)}) off this PC: the NAS holds them";
    }

    /// <summary>
    /// Downloads the files the owner asked for that are only in the cloud, so the sync that
    /// follows copies them, keeping <see cref="CloudFetch.KeepFree"/> free on this PC. The ask is
    /// spent. Returns what it did for the run log, or null when nothing was asked.
    /// </summary>
    public static string? Downloads(PairFiles files, Pair p, CancellationToken ct)
    {
        var asked = files.Lines(p.Id, FillSpill.AskedFile).Where(l => l.Length > 0).ToList();
        if (asked.Count == 0) return null;
        files.Remove(p.Id, FillSpill.AskedFile);
        string local = p.Local.Trim();
        var downloads = new CloudDownloads();
        int done = 0, failed = 0;
        string? why = null;
        for (int i = 0; i < asked.Count; i++)
        {
            if (ct.IsCancellationRequested) break;
            var path = PathX.Extended(PathX.Join(local, asked[i]));
            if (!CloudFetch.IsCloudOnly(path)) continue;
            var size = FileOps.Lstat(path).Size;
            if (CloudFetch.FreeSpace(local) is { } room && room - size < CloudFetch.KeepFree)
            {
                why = "this PC hasn't the room to download them";
                failed += asked.Count - i;
                break;
            }
            downloads.Start(path);
            var (outcome, _, words) = downloads.Wait(path, CloudFetch.DownloadLimit(size), () => ct.IsCancellationRequested);
            if (outcome == CloudDownloads.Outcome.Done) done++;
            else if (outcome != CloudDownloads.Outcome.Stopped)
            {
                failed++;
                why ??= outcome == CloudDownloads.Outcome.TimedOut ? "the download took too long" : words;
            }
        }
        return $"downloaded {StatusRules.Count(done, "file")} asked for from the cloud"
            + (failed > 0 ? $"; {StatusRules.Count(failed, "file")} couldn't be downloaded" + (why is null ? "" : ": " + why) : "");
    }

    /// <summary>
    /// Whether the NAS holds the file's bytes: compared with the copy there, or copied there first
    /// when there is none. A different file by that name is the sync's to settle, and stays.
    /// </summary>
    private static bool OnNas(string here, string there, SyncedFile f, SpillRun live, CancellationToken ct)
    {
        var on = FileOps.Lstat(PathX.Extended(there));
        if (on.Exists) return on.Kind == Kind.File && FillSpill.Compared(PathX.Extended(here), PathX.Extended(there), () => live.Done = Math.Min(f.Size, live.Done + NasFlow.Piece), ct) == true;
        if (!FileOps.IsNotFound(on.Error)) return false;
        string temp = there + ".nassync-spill";
        try
        {
            Directory.CreateDirectory(PathX.Extended(Path.GetDirectoryName(there)!));
            using (var from = new FileStream(PathX.Extended(here), FileMode.Open, FileAccess.Read, FileShare.Read, Chunk))
            using (var to = new FileStream(PathX.Extended(temp), FileMode.Create, FileAccess.Write, FileShare.None, Chunk))
            {
                var buffer = new byte[Chunk];
                for (int n; (n = from.Read(buffer)) > 0;)
                {
                    ct.ThrowIfCancellationRequested();
                    to.Write(buffer, 0, n);
                    live.Done += n;
                }
            }
            File.SetLastWriteTimeUtc(PathX.Extended(temp), DateTimeOffset.FromUnixTimeSeconds(f.MTime).UtcDateTime);
            File.Move(PathX.Extended(temp), PathX.Extended(there), false);
            return FillSpill.Compared(PathX.Extended(here), PathX.Extended(there), ct: ct) == true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            try { File.Delete(PathX.Extended(temp)); }
            catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }

    /// <summary>
    /// Takes a file off this PC: noted as moved, announced, and removed; noted no more when it
    /// can't be removed. False when it stays.
    /// </summary>
    private static bool TakeOff(PairFiles files, string id, string rel, string here, OwnChanges own)
    {
        if (!FillSpill.NoteMoved(files, id, rel)) return false;
        own.Go(0, rel);
        try
        {
            var path = PathX.Extended(here);
            var marks = File.GetAttributes(path);
            if ((marks & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, marks & ~FileAttributes.ReadOnly);
            File.Delete(path);
            own.Done();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            own.NotDone(0, rel);
            try
            {
                var list = FillSpill.MovedList(files, id);
                if (list.Remove(rel)) FillSpill.PutMoved(files, id, list);
            }
            catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }

    /// <summary>The spill's step now, and since when.</summary>
    private static void To(SpillRun live, string step)
    {
        live.Step = step;
        live.StepSinceUtc = DateTime.UtcNow;
    }
}
