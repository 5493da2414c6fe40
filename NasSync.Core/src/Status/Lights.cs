/*
 * Turns settings, pair files and the agent's last report into the dashboard's lights. Compute
 * builds each section's live light together with the reading it concludes with. From those it
 * derives the overall tone, the attention list and the section list, calling FillSpillLight,
 * ProtectLight and DrivesLight along the way. ConflictCount stands apart, and Compute receives
 * conflict counts only through its conflicts delegate. A stale or absent agent report is handled
 * as the agent not running, which turns most sections to their not-running readings.
 */
using NasSync.Core.Licensing;
using NasSync.Core.Nas;
using NasSync.Core.Protect;
using NasSync.Core.Sync;

namespace NasSync.Core.Status;

public static partial class Lights
{
    /// Conflict copies already in a folder, for Overview. Capped so a huge folder can't freeze the
    /// dashboard; an unreadable folder counts as none.
    public static int? ConflictCount(string folder, int limit = 1000)
    {
        // Matches are counted as they stream. The loop stops at the cap or after about three
        // seconds and returns what it has, so the result never exceeds limit.
        var n = 0;
        try
        {
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true, IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint
            };
            // Enumeration is lazy, so the cap has to break out, not just be asked for.
            // A volume that has gone slow must not hold this up: whatever is counted by the
            // deadline stands.
            var deadline = Environment.TickCount64 + 3000;
            // The pattern matches any file whose name contains "(conflict", in this folder and
            // every folder below it. Reparse points are skipped, so linked folders are not walked.
            foreach (var f in Directory.EnumerateFiles(folder, "*(conflict*", options))
                if (++n >= limit || Environment.TickCount64 > deadline) break;
            // A missing folder gives null rather than zero, so it stays distinct from a folder
            // that holds no conflict copies.
            return Directory.Exists(folder) ? n : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A path that can't be read or parsed, such as a denied or malformed one, also gives
            // null.
            return null;
        }
    }

    /// The Fill & Spill light, computed live from the pair files rather than from agent flags: the same
    /// facts Spill reads, so the light and the engine can't disagree.
    public static Light FillSpillLight(AppSettings s, PairFiles files)
    {
        var all = s.FileSync.Pairs;
        // Only pairs whose local folder is in a recognised cloud drive take part. Each later list
        // narrows the one before it: capped pairs have LimitGB set, and active pairs are capped
        // pairs that aren't paused.
        var onCloud = all.Where(p => CloudDrives.Service(p.Local) is not null).ToList();
        var capped = onCloud.Where(p => p.LimitGB.HasValue).ToList();
        var active = capped.Where(p => !p.LimitPaused).ToList();
        // A pair waits when its spill clashes with another pair, or when FillSpill.Wait has a
        // record for it.
        var waiting = active.Where(p => FillSpill.SpillClash(p, all).HasValue
                                     || FillSpill.Wait(files, p.Id) is not null).ToList();
        // A pair is over when it is active, not waiting, and uses more than (g − r) ×
        // 1.073741824e9. For example, LimitGB (10, 2) sets the line at about 8.59e9. A pair with
        // no Used figure never counts as over.
        int over = active.Count(p => !waiting.Contains(p)
                                  && p.LimitGB is (var g, var r) && FillSpill.Used(files, p.Id) is { } u
                                  && u > (g - r) * 1.073741824e9);
        return StatusRules.FillSpill(onCloud.Count, capped.Count, active.Count, waiting.Count, over);
    }

    /// The File Protection light, from the settings and what Protect last reported.
    public static Light ProtectLight(AppSettings s, PairFiles files, ProtectFacts? facts)
    {
        // With no report from Protect yet, ProtectFacts.Unknown is used, so the light can still be
        // computed.
        var known = facts ?? ProtectFacts.Unknown;
        int covered = s.FileSync.Pairs.Count(p => IsProtected(p, files));
        // Adds one for each of Protect, Ransom and Safety that is switched off, so off ranges from
        // 0 to 3.
        int off = (!s.Protect.On ? 1 : 0) + (!s.Protect.Ransom ? 1 : 0) + (!s.Safety.Enabled ? 1 : 0);
        return StatusRules.Protect(covered, known.Held, off, s.Protect.On, known.Updating, known.Hashes,
                                   Protection.Now() - known.Updated);
    }

    /// The main light: green until something needs an eye, red the moment something fails.
    public static Overview Compute(AppSettings s, PairFiles files, AgentStatus? agent,
                                   Func<Pair, int>? conflicts = null, ProtectFacts? protect = null,
                                   Light? browser = null, bool basic = false,
                                   SafetyCheck? safety = null, Light? browserAtRest = null,
                                   Light? bastion = null)
    {
        // Only a fresh agent report counts as running; a stale report is read exactly like no
        // agent at all.
        var running = agent is { Fresh: true };
        var working = running && agent!.RunningPairs.Count > 0;
        // Ending is true only when every running pair is also listed as stopping; a single pair
        // still going keeps it false.
        var ending = working && agent!.RunningPairs.All(agent.Stopping.Contains);
        // The free trial syncs one pair only.
        string? free = basic ? Licenses.FreePairId(s) : null;
        // Each pair as the light reads it: on or off, its state word (a hold first), its warnings,
        // whether it runs (on the basic plan only the free pair does), whether it was cleared, and
        // whether File Protection holds it.
        var pairs = s.FileSync.Pairs
            .Select(p => (p, facts: PairFacts.Of(p, files, safety)))
            .Select(x => new StatusRules.PairLight(
                x.p.Enabled, x.facts.Counts, x.facts.Warnings.Count,
                Active: !basic || x.p.Id == free, Cleared: x.facts.Cleared,
                ProtectCounted: IsProtected(x.p, files))).ToList();
        // Conflicts are counted over the same pairs the light covers, so the count and the light never disagree.
        int conflictTotal = conflicts is null ? 0 : s.FileSync.Pairs
            .Where(p => p.Enabled && p.Mode == "both" && (!basic || p.Id == free)).Sum(conflicts);
        // The conflict total above covers only enabled two-way pairs, and in basic mode only the
        // free pair. It is zero when there is no conflicts delegate. Each section calls this
        // helper twice, with the live run flag and with false for its at-rest reading. The
        // Overview's own file light passes protectElsewhere false, while the File Sync section
        // passes true.
        Light FilesLight(bool run, bool protectElsewhere = false)
            => StatusRules.Files(run, s.FileSync.Enabled, pairs, conflictTotal, basic, ending, protectElsewhere);
        var filesLight = FilesLight(working);
        // Notes has its own cell; its conflicts are counted here from the same scan the pairs use.
        var notesRunning = running && agent!.NotesRunning;
        var notesEnding = notesRunning && agent!.NotesStopping;
        // Notes facts and conflicts come from NotesSync.PairFor only when Notes is configured;
        // otherwise they are zero and empty facts.
        int notesConflicts = s.Notes.Configured && conflicts != null ? conflicts(NotesSync.PairFor(s)) : 0;
        PairFacts notes = s.Notes.Configured ? PairFacts.Of(NotesSync.PairFor(s), files, safety) : new();
        Light NotesLight(bool run) => StatusRules.Notes(s.Notes.Configured, basic, run, s.Notes.Enabled,
            notes.State, notesConflicts, notes.Warnings.Count, notes.Skipped, notes.Cleared, notesEnding);
        var notesLight = NotesLight(notesRunning);
        var fillSpill = FillSpillLight(s, files);
        var sharePairs = s.Nas.Shares.Where(x => x.Enabled).ToList();
        // A setup counts as configured when at least one share resolves to a host.
        // nasWithoutShares flags a host that was entered with no shares at all.
        bool configured = s.Nas.Shares.Any(x => s.Nas.HostOf(x).Length > 0);
        bool nasWithoutShares = s.Nas.Host.Trim().Length > 0 && s.Nas.Shares.Count == 0;
        Light mount, mountAtRest;
        if (!running)
        {
            // With no agent, a configured mount shows Not checked. An unconfigured one still goes
            // through Mount, with zero counts, so its wording is decided there.
            var off = configured ? new Light("Not checked", Tone.Off) : StatusRules.Mount(false, s.Nas.AutoConnect, false, 0, 0, 0, false, nasWithoutShares);
            mountAtRest = mount = off;
        }
        else
        {
            // Shares the agent reports as Off are left out of the state counts. The total adds
            // those that ShareWords.OffButConnected returns, so 3 enabled shares plus 1 such share
            // give 4.
            var shares = agent!.Shares.Where(x => x.State != ShareState.Off).ToList();
            int total = sharePairs.Count + ShareWords.OffButConnected(s.Nas, agent.Shares);
            int connected = shares.Count(x => x.State == ShareState.Connected);
            int unreachable = shares.Count(x => x.State == ShareState.Unreachable);
            // Plain is true when a connected share reports no encryption while its host is set to
            // require it.
            bool plain = shares.Any(x => x.State == ShareState.Connected && x.Encryption == ""
                && SharePaths.Split(x.Unc) is (var host, _) && s.Nas.RequiresEncryption(host));
            mount = StatusRules.Mount(configured, s.Nas.AutoConnect, agent.MountChecking,
                                      total, connected, unreachable, plain, nasWithoutShares);
            // The at-rest reading is the same call with the checking flag cleared, so a check in
            // progress never becomes the concluded reading.
            mountAtRest = StatusRules.Mount(configured, s.Nas.AutoConnect, false,
                                            total, connected, unreachable, plain, nasWithoutShares);
        }
        // Drive states are read only from a running agent.
        var drives = DrivesLight(s, running ? agent : null);
        var protectLight = ProtectLight(s, files, protect);
        // Each section carries its live light and the reading it concludes with for the attention list.
        var sections = new List<(string Name, Light Light, Light Conclude)> { ("NAS Mount", mount, mountAtRest) };
        if (s.DriveMount.Drives.Count > 0) sections.Add(("Drive Mount", drives, drives));
        sections.Add(("File Sync", FilesLight(working, true), FilesLight(false, true)));
        sections.Add(("Fill & Spill", fillSpill, fillSpill));
        sections.Add(("Notes Sync", notesLight, NotesLight(false)));
        sections.Add(("File Protection", protectLight, protectLight));
        // File Browser concludes with its at-rest reading (no view open) when there is one.
        if (bastion is { } ba) sections.Insert(sections.FindIndex(x => x.Name == "File Protection"), ("Bastion", ba, ba));
        if (browser is { } br) sections.Add(("File Browser", br, browserAtRest ?? br));
        // A missing agent heads the list as a failed section.
        if (!running) sections.Insert(0, ("NAS Sync Agent", new Light("Not running", Tone.Bad), new Light("Not running", Tone.Bad)));
        // Overall counts every section.
        var overall = StatusRules.Overall(sections.Select(x => x.Light.Tone),
            working && !ending || notesRunning && !notesEnding);
        // The overall light reads every section's live tone, plus whether Files or Notes is
        // syncing without ending. The attention list uses the concluded readings instead.
        var attention = StatusRules.Attention(sections.Select(x => (x.Name, x.Conclude)));
        // The conflict count shown adds the Notes conflicts to the pairs' total.
        var overview = new Overview(filesLight, mount, protectLight, overall, attention, running)
        {
            Notes = notesLight, FillSpill = fillSpill, Conflicts = conflictTotal + notesConflicts, Drives = drives
        };
        // The sections, for the error banner to name.
        overview.Sections = new ZList<(string Name, Light Conclude)>(sections.Select(x => (x.Name, x.Conclude)).ToList());
        return overview;
    }

    public static Light DrivesLight(AppSettings s, AgentStatus? agent, bool checking = false)
    {
        var chosen = s.DriveMount.Drives;
        // Chosen drives with no agent report are Not checked. With no drives chosen, a null agent
        // reaches Drives with all counts at zero.
        if (chosen.Count > 0 && agent is null) return new Light("Not checked", Tone.Off);
        // Count only the drives still chosen in settings.
        var mine = agent?.Drives.Where(x => chosen.Any(c => c.Id == x.Id)).ToList() ?? new();
        // Passes the chosen count, then the counts of present (not absent), connected, held,
        // unreadable and failing drives.
        return StatusRules.Drives(s.DriveMount.On, checking, chosen.Count,
            mine.Count(x => x.State != "absent"), mine.Count(x => x.State == "connected"),
            mine.Count(x => x.State is "held"), mine.Count(x => x.State == "unreadable"),
            mine.Count(x => x.Failing));
    }
}
