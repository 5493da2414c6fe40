/*
 * Tracks open problems as one small file per event and key in the alert folder, and emails when a
 * problem starts, gets worse or clears. During quiet hours it holds mail in a queue file until
 * Flush sends one summary. Problem and Clear update the flag file under the lock, then hand off to
 * Send, which either appends to the queue or calls Deliver. Deliver uses the mail delegate, by
 * default AlertMail, which builds a MIME message and speaks SMTP through SmtpTalk. Flag files, the
 * queue and the weekly stamp are the only state shared between processes, so every reader treats a
 * vanished or half-written file as absent.
 */
using System.Globalization;
using System.Text;
using NasSync.Core.Status;
using NasSync.Core.Sync;

namespace NasSync.Core.Alerts;

/// <summary>
/// Deduplicates "something is wrong" moments and turns them into at most two emails each.
/// State lives in small files in the alert folder: <c>&lt;event&gt;.&lt;key&gt;</c>
/// holds the current condition, so headless commands see what the tray has open and emailing
/// can never fire twice for one incident.
/// </summary>
public sealed class AlertCenter
{
    private readonly IAlertPasswords _passwords;
    private readonly Func<AlertSettings> _settings;
    /// <summary>
    /// Checked by Deliver and WeeklyIfDue on every call, so email and the weekly summary stop at
    /// once when it turns false.
    /// </summary>
    private readonly Func<bool> _pro;
    private readonly Action<string, string>? _notify;
    /// <summary>
    /// Every quiet-hour and weekly decision reads the time through this, so a test can pin the
    /// clock.
    /// </summary>
    private readonly Func<DateTime> _now;
    /// <summary>
    /// Takes settings, password, subject and body, and returns error text or null on success;
    /// Deliver and SendTest log whichever comes back.
    /// </summary>
    private readonly Func<AlertSettings, string, string, string, string?> _mail;
    /// <summary>
    /// Serializes flag, queue and log file access within this process only; the files themselves
    /// are what other processes share.
    /// </summary>
    private readonly Lock _gate = new();

    public AlertCenter(string folder, string logFile, IAlertPasswords passwords, Func<AlertSettings> settings,
                       Func<bool> pro, Action<string, string>? notify = null, Func<DateTime>? now = null,
                       Func<AlertSettings, string, string, string, string?>? mail = null)
    {
        Folder = folder;
        LogFile = logFile;
        _passwords = passwords;
        _settings = settings;
        _pro = pro;
        _notify = notify;
        _now = now ?? (() => DateTime.Now);
        // The default sender stamps messages with this machine's name.
        _mail = mail ?? ((a, pw, subject, body) => AlertMail.Send(a, pw, subject, body, Environment.MachineName));
    }

    public static string DefaultFolder => Path.Combine(AppPaths.DataFolder, "Alerts");
    public static string DefaultLog => Path.Combine(AppPaths.LogsFolder, "alerts.log");

    /// <summary>An alert center over this PC's own alert folder, log and stored password.</summary>
    public static AlertCenter ForThisPc(Func<AlertSettings> settings, Func<bool> pro, Action<string, string>? notify = null)
        => new(DefaultFolder, DefaultLog, CredentialPasswords.Current, settings, pro, notify);

    public string Folder { get; }
    public string LogFile { get; }
    private string Queue => Path.Combine(Folder, "queue");
    private string WeeklyStamp => Path.Combine(Folder, "weekly_summary");

    /// <summary>Holds email back until the window ends (23 to 7 crosses midnight).</summary>
    public static bool QuietAt(AlertSettings a, DateTime local)
    {
        if (!a.QuietOn) return false;
        var hour = local.Hour;
        // When From is greater than To the window wraps midnight: with 23 to 7, hour 2 gives 2 >=
        // 23 false, 2 < 7 true, so quiet. With 9 to 17, hour 12 is quiet and hour 17 is not. Equal
        // From and To never match, so quiet hours then have no effect.
        return a.QuietFrom > a.QuietTo ? hour >= a.QuietFrom || hour < a.QuietTo
                                       : hour >= a.QuietFrom && hour < a.QuietTo;
    }

    /// <summary>Record a problem; flags it and emails only on the first (or the worse of a repeat).</summary>
    public void Problem(string ev, string key, string subject, string body, int level = 1)
    {
        using (_gate.EnterScope())
        {
            var prev = Read(FileFor(ev, key));
            var prevLevel = prev?.Level ?? 0;
            // Only a strictly higher level passes: an open level 1 followed by level 2 rewrites
            // the flag and emails, while a second level 1 or a level 0 returns with no file change
            // and no email.
            if (level <= prevLevel) return;
            Directory.CreateDirectory(Folder);
            // Writes "level unixtime<TAB>subject", the layout Read parses; newlines become spaces
            // so the subject stays on the one line Read expects.
            File.WriteAllText(FileFor(ev, key), $"{level} {Unix(DateTime.UtcNow)}\t{subject.Replace('\n', ' ')}\n");
        }
        // Sent outside the lock so a slow SMTP exchange never blocks other flag updates.
        Send(ev, subject, body);
    }

    /// <summary>A problem resolved (the flag clears silently unless All clear emails are on).</summary>
    public void Clear(string ev, string key, string subject, string body)
    {
        using (_gate.EnterScope())
        {
            var file = FileFor(ev, key);
            // With no flag there is nothing to announce, so clearing twice, or clearing what was
            // never raised, stays silent.
            if (!File.Exists(file)) return;
            File.Delete(file);
        }
        if (_settings().AllClear) Send(ev, subject, body);
    }

    /// <summary>Clear open problems that no longer apply (job fixed, job deleted) without an email.</summary>
    public void Drop(Func<OpenAlert, bool> which)
    {
        // Open is enumerated in full before any deletion, and deleting a flag sends nothing.
        lock (_gate)
            foreach (var stale in Open().Where(which))
                File.Delete(FileFor(stale.Event, stale.Key));
    }

    /// <summary>True while this exact problem is flagged (no email is sent by asking).</summary>
    public bool IsOpen(string ev, string key) => File.Exists(FileFor(ev, key));

    /// <summary>Clear one flag without emailing, for restart reconciliation where there is no transition to announce.</summary>
    public void Forget(string ev, string key)
    {
        using (_gate.EnterScope())
            File.Delete(FileFor(ev, key));
    }

    /// <summary>A reconciliation sink that clears a flag in any alert folder, including the service's.</summary>
    public static Action<string, string> ForgetIn(string folder)
        => (ev, key) =>
        {
            // IO and access errors are swallowed so one locked or protected flag does not stop a
            // reconciliation pass.
            try { SharedFile.Delete(FileFor(folder, ev, key)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        };

    public AlertSettings Settings => _settings();
    public bool QuietNow() => QuietAt(_settings(), _now());

    /// <summary>Mails one message now, or holds it in the queue during quiet hours.</summary>
    public void Send(string ev, string subject, string body)
    {
        var a = _settings();
        // Only gates on EmailOn and the per-event choice; the Pro check happens later in Deliver,
        // so a held message is still dropped at flush if Pro has lapsed.
        if (!a.EmailOn || !a.EmailFor(ev)) return;
        // Only the "guard" event can bypass quiet hours, and only when QuietUrgent is set.
        if (QuietAt(a, _now()) && !(ev == "guard" && a.QuietUrgent))
        {
            using (_gate.EnterScope())
            {
                Directory.CreateDirectory(Folder);
                // One line per message, "event<TAB>subject<TAB>body"; Flat strips tabs and line
                // breaks so Flush can split each line back into exactly these fields.
                File.AppendAllText(Queue, $"{ev}\t{Flat(subject)}\t{Flat(body)}\n");
            }
            WriteLog("held for quiet hours: " + subject);
            return;
        }
        Deliver(subject, body, a);
    }

    /// <summary>Called on each tray tick: summarizes the held queue in one email once the quiet window ends.</summary>
    public void Flush()
    {
        var a = _settings();
        string claimed;
        List<string[]> messages;
        using (_gate.EnterScope())
        {
            // Nothing is claimed while still quiet, so the queue keeps growing until the window
            // ends and then goes out as one email.
            if (!File.Exists(Queue) || new FileInfo(Queue).Length == 0 || QuietAt(a, _now())) return;
            claimed = Queue + ".sending";
            File.Move(Queue, claimed, overwrite: true);   // new messages go to a fresh queue file
        }
        // Read outside the lock because the file was renamed and no other Send writes to it; lines
        // with fewer than three fields are skipped.
        messages = File.ReadAllLines(claimed).Select(l => l.Split('\t')).Where(f => f.Length >= 3).ToList();
        if (messages.Count > 0)
            Deliver(StatusRules.Count(messages.Count, "alert") + " during quiet hours",
                    string.Join("\n", messages.Select(f => "• " + f[1] + ": " + f[2])), a);
        // Deleted after Deliver returns, so an exception while mailing leaves the claimed file
        // behind.
        File.Delete(claimed);
    }

    /// <summary>Sends a test message now (the Test button); returns the error text, or null on success.</summary>
    public string? SendTest()
    {
        var a = _settings();
        // Calls the mail delegate directly, skipping Deliver's Pro and EmailOn checks and quiet
        // hours, so the button works before alerts are switched on; the subject is not given the
        // Deliver prefix.
        var err = _mail(a, _passwords.Read(a.SmtpUser), "NAS Sync: test email",
            "This is a test from NAS Sync. Email alerts are working: you'll get one message when a problem starts and one when it's fixed.");
        WriteLog(err == null ? "test email sent" : "test email FAILED (" + err + ")");
        return err;
    }

    /// <summary>The weekly summary, at most once a week, between 9:00 and 20:00 and outside quiet hours.</summary>
    public void WeeklyIfDue(Func<(string Subject, string Body)> summary)
    {
        var a = _settings();
        // Weekly must be "notify" or "email" and Pro must be on; any other setting turns the
        // summary off.
        if ((a.Weekly != "notify" && a.Weekly != "email") || !_pro()) return;
        Directory.CreateDirectory(Folder);
        if (!File.Exists(WeeklyStamp))                       // first launch after enabling: start the clock, stay quiet
        {
            // The stamp's last-write time is the clock; its content is never read.
            File.WriteAllText(WeeklyStamp, "");
            return;
        }
        var now = _now();
        var last = File.GetLastWriteTimeUtc(WeeklyStamp);
        // The hour of slack keeps a fixed weekly slot from sliding: stamped at 10:00 UTC, the next
        // check at 09:30 UTC seven days later is 6 days 23.5 hours on, so it still counts as due.
        if (now.ToUniversalTime() - last < TimeSpan.FromDays(7) - TimeSpan.FromHours(1)) return;
        if (now.Hour < 9 || now.Hour >= 20 || QuietAt(a, now)) return;   // a reasonable minute to land on
        // The stamp moves before the summary is built, so a failure inside summary or Deliver
        // costs this week's summary rather than repeating it on every tick.
        File.SetLastWriteTimeUtc(WeeklyStamp, now.ToUniversalTime());
        var (subject, body) = summary();
        // Always surface on screen: the weekly line is the reassuring part.
        _notify?.Invoke("NAS Sync " + Spoken.MidSentence(subject), body);
        // Deliver still needs Pro and EmailOn, so "email" with email off only shows the on-screen
        // notice.
        if (a.Weekly == "email")
            Deliver(subject, body, a);
        WriteLog("weekly summary sent");
    }

    /// <summary>The weekly line: the last 7 days of runs, what needs attention now, and any extra lines.</summary>
    public static (string Subject, string Body) WeeklySummary(IEnumerable<RunRecord> runs, IReadOnlyList<OpenAlert> open,
                                                              DateTime nowUtc, IReadOnlyList<string>? fills = null)
    {
        // Runs count when they started in the 7 days before nowUtc, whatever their outcome.
        var recent = runs.Where(r => r.StartUtc >= nowUtc.AddDays(-7)).ToList();
        var files = recent.Sum(r => r.Files);
        var deletes = recent.Sum(r => r.Deletes);
        // Exit codes 2 and above count as failures; 0 and 1 do not.
        var failed = recent.Count(r => r.Exit >= 2);
        var bytes = recent.Sum(r => r.Bytes);
        static string N(int v) => v.ToString("N0", CultureInfo.CurrentCulture);   // 14,302 files reads; 14302 doesn't
        var sentence = recent.Count == 0 ? "No syncs ran this week."
            : $"This week NAS Sync synced {N(files)} file{(files == 1 ? "" : "s")} ({Words.Size(bytes)}) in {N(recent.Count)} run{(recent.Count == 1 ? "" : "s")}"
              + (deletes > 0 ? ", and carried over " + N(deletes) + " deletion" + (deletes == 1 ? "" : "s") : "") + ".";
        if (failed > 0) sentence += $" {N(failed)} run{(failed == 1 ? "" : "s")} failed; View Log in NAS Sync has the details.";
        // Open alerts with an empty subject are left out, so they neither appear nor spoil the
        // "all good" subject.
        var needs = open.Select(o => o.Subject).Where(s => s.Length > 0).ToList();
        sentence += needs.Count == 0 ? " No problems need your attention." : " Needs attention: " + string.Join("; ", needs) + ".";
        if (fills is { Count: > 0 }) sentence += " " + string.Join(" ", fills);
        // The subject is "all good" only when nothing needs attention and no run failed; extra
        // fill lines never change it.
        return (needs.Count == 0 && failed == 0 ? "Weekly summary: all good" : "Weekly summary: something to check", sentence);
    }

    /// <summary>
    /// The open alert flags, oldest first. Tolerant anywhere: the tray and a headless command both write these
    /// files, and a half-written or vanished one must read as absent rather than throw.
    /// </summary>
    public List<OpenAlert> Open()
    {
        var list = new List<OpenAlert>();
        if (!Directory.Exists(Folder)) return list;
        foreach (var f in Directory.EnumerateFiles(Folder))
        {
            var name = Path.GetFileName(f);
            var dot = name.IndexOf('.', StringComparison.Ordinal);
            // Skips the queue, its ".sending" copy and the weekly stamp, plus names with no dot or
            // a leading dot. The split is at the first dot, so a dotted event name would be
            // misread, while a dotted key survives.
            if (name.StartsWith("queue", StringComparison.Ordinal) || name == "weekly_summary" || dot <= 0) continue;
            if (Read(f) is not { } entry) continue;   // unreadable, half-written, or gone: not an alert
            list.Add(new OpenAlert(name[..dot], name[(dot + 1)..], entry.Level, entry.Since, entry.Subject));
        }
        // Sorted by when each problem began, taken from the file or, failing that, its write time.
        return list.OrderBy(o => o.SinceUtc).ToList();
    }

    /// <summary>Recent log lines (newest first) for View Log.</summary>
    public List<string> Recent(int n)
    {
        try
        {
            return File.Exists(LogFile) ? File.ReadLines(LogFile).TakeLast(n).Reverse().ToList() : [];
        }
        catch (IOException)
        {
            return [];   // held open somewhere; next call retries
        }
    }

    public void WriteLog(string line)
    {
        try
        {
            // Holding the gate keeps lines from concurrent writers in this process from
            // interleaving.
            using var _ = _gate.EnterScope();
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
            File.AppendAllText(LogFile, _now().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                                        + " " + line + Environment.NewLine, Encoding.UTF8);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }   // logging never fails a run
    }

    private void Deliver(string subject, string body, AlertSettings a)
    {
        // Every real alert email passes this check; only SendTest bypasses it.
        if (!_pro() || !a.EmailOn) return;
        var err = _mail(a, _passwords.Read(a.SmtpUser), "NAS Sync: " + subject, body);
        WriteLog(err == null ? "email sent: " + subject : "email FAILED (" + err + "): " + subject);
    }

    private string FileFor(string ev, string key) => FileFor(Folder, ev, key);
    private static string FileFor(string folder, string ev, string key)
        => Path.Combine(folder, ev + "." + new string(key.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray()));

    // First word of the file is the severity, second the Unix time the problem began; the severity keeps
    // escalation working when the files are the only shared state between tray and service.
    private static (int Level, DateTime Since, string Subject)? Read(string f)
    {
        try
        {
            if (!File.Exists(f)) return null;
            // A file holding "3 1000<TAB>Disk full" gives level 3, a start 1000 seconds after the
            // Unix epoch, and subject "Disk full".
            var text = File.ReadAllText(f).TrimEnd('\n');
            var tab = text.IndexOf('\t');
            var head = (tab >= 0 ? text[..tab] : text).Split(' ');
            // An unparsable or missing level counts as 1, so a bare or damaged file still reads as
            // an open problem.
            var level = int.TryParse(head[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : 1;
            long unix;
            var since = head.Length > 1 && long.TryParse(head[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out unix)
                ? DateTime.UnixEpoch.AddSeconds(unix) : File.GetLastWriteTimeUtc(f);
            return (level, since, tab >= 0 ? text[(tab + 1)..] : "");
        }
        catch (IOException) { return null; }   // the tray holds these open, so a tolerant read is expected
    }
    /// <summary>
    /// The cast drops fractional seconds, matching the whole seconds Read parses back.
    /// </summary>
    private static long Unix(DateTime utc) => (long)(utc - DateTime.UnixEpoch).TotalSeconds;
    /// <summary>
    /// Turns "a&lt;TAB&gt;b\r\nc" into "a b c", keeping each queued message on one line with its
    /// fields intact.
    /// </summary>
    private static string Flat(string s) => s.Replace('\t', ' ').Replace("\r", "", StringComparison.Ordinal).Replace('\n', ' ');
}

/// <summary>The receiving server answered with a failure.</summary>
public sealed partial class SmtpReplyException : Exception
{
    public int Code { get; }
    public string Text { get; }
}

/// <summary>
/// Plain-text alert email over SMTP with AUTH PLAIN/LOGIN and no mail library.
/// The nested class speaks the protocol over any stream.
/// </summary>
public static partial class AlertMail
{
    /// <summary>The message exactly as it goes over the wire: CRLF line ends, base64 body (the body holds file paths).</summary>
    public static string Message(string from, string to, string subject, string body, string pcName, DateTimeOffset now)
    {
        // The "-- " line with its trailing space is the usual signature separator; stray CRs are
        // dropped first so the later LF to CRLF step never doubles them.
        var text = body.Replace("\r", "", StringComparison.Ordinal) + "\n\n-- \nSent by NAS Sync on " + pcName + ". Change alerts in NAS Sync › Settings › Alerts.";
        // The body is base64 of UTF-8 text with CRLF line ends, so non-ASCII text and long path
        // lines pass any mail server unchanged.
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(text.Replace("\n", "\r\n", StringComparison.Ordinal)));
        var sb = new System.Text.StringBuilder();
        void Line(string l) => sb.Append(l).Append("\r\n");
        Line("From: NAS Sync <" + from + ">");
        Line("To: <" + to + ">");
        // An RFC 2047 encoded word, so a non-ASCII subject survives header transport.
        Line("Subject: =?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(subject)) + "?=");
        // zzz gives an offset such as +02:00, and removing the colon gives the +0200 form mail
        // dates use.
        Line("Date: " + now.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture) + now.ToString("zzz", CultureInfo.InvariantCulture).Replace(":", "", StringComparison.Ordinal));
        Line($"Message-ID: <{now.ToUnixTimeSeconds()}.{Random.Shared.Next(1000, 999999999)}@nassync.local>");
        Line("MIME-Version: 1.0");
        Line("Content-Type: text/plain; charset=UTF-8");
        Line("Content-Transfer-Encoding: base64");
        Line("");
        // Base64 is cut into lines of at most 76 characters; 200 characters become lines of 76, 76
        // and 48.
        for (int i = 0; i < b64.Length; i += 76) Line(b64.Substring(i, Math.Min(76, b64.Length - i)));
        return sb.ToString();
    }

    private static string CantConnect(string host, int port)
        => $"Can't connect to {host}:{port}.{(host is "127.0.0.1" or "localhost" or "::1" ? " Is Proton Mail Bridge running?" : "")}";

    private static System.Net.Security.SslStream Secure(Stream inner, string host, bool insecure)
    {
        var ssl = new System.Net.Security.SslStream(inner, false,
            insecure ? new System.Net.Security.RemoteCertificateValidationCallback((_, _, _, _) => true) : null);   // Bridge's loopback cert is self-signed; AlertSettings.InsecureTls opts in
        // TargetHost sets the name sent to the server and checked against its certificate.
        ssl.AuthenticateAsClient(new System.Net.Security.SslClientAuthenticationOptions { TargetHost = host });
        return ssl;
    }

    /// <summary>One SMTP dialogue: lines out, (code, lines) back. Stateless beyond the stream.</summary>
    private sealed class SmtpTalk(Stream stream)
    {
        public void Expect(params int[] codes)
        {
            var (code, lines) = Reply();
            // The accepted codes are checked against the final reply line's code; anything else
            // throws with the server's text joined into one line.
            if (!((ReadOnlySpan<int>)codes).Contains(code)) throw new SmtpReplyException(code, string.Join(" ", lines));
        }

        public void Command(string line, params int[] codes)
        {
            Send(line);
            Expect(codes);
        }

        /// <summary>EHLO and returns the capability keywords (250 continuation lines), minus the greeting.</summary>
        public List<string> Ehlo(string name)
        {
            Send("EHLO " + name);
            var (code, lines) = Reply();
            if (code != 250) throw new SmtpReplyException(code, string.Join(" ", lines));
            // The first line of a 250 reply is the server's greeting, so only the capability lines
            // are kept.
            return lines.Skip(1).ToList();
        }

        /// <summary>Signs in with PLAIN when the server offers it, else LOGIN; anything else is an error.</summary>
        public void Login(List<string> caps, string user, string password)
        {
            var auth = caps.FirstOrDefault(c => c.StartsWith("AUTH", StringComparison.OrdinalIgnoreCase));
            // Splitting on space and '=' reads both "AUTH PLAIN LOGIN" and "AUTH=LOGIN"; "AUTH
            // LOGIN PLAIN" yields {LOGIN, PLAIN}, and PLAIN is chosen.
            var offered = auth == null ? null : auth.Split([' ', '='], StringSplitOptions.RemoveEmptyEntries).Skip(1)
                .Select(x => x.ToUpperInvariant()).ToHashSet();
            offered ??= [];

            static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
            if (offered.Contains("PLAIN"))
            {
                // PLAIN sends an empty authorization identity, then user and password,
                // NUL-separated, in one base64 string.
                Command("AUTH PLAIN " + B64("\0" + user + "\0" + password), 235);
            }
            else if (offered.Contains("LOGIN"))
            {
                // LOGIN is three steps: each 334 prompt must arrive before the next base64 value
                // goes out, and 235 confirms sign-in.
                Command("AUTH LOGIN", 334);
                Command(B64(user), 334);
                Command(B64(password), 235);
            }
            else throw new SmtpReplyException(504, "The email server didn't offer a way to sign in that NAS Sync knows.");
        }

        /// <summary>Writes the message with dot-stuffing and the closing dot line.</summary>
        public void Data(string message)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var line in message.Split("\r\n"))
                sb.Append(line.StartsWith('.') ? "." + line : line).Append("\r\n");
            var body = sb.ToString();
            // A message ending in CRLF splits with a trailing empty entry that adds one more CRLF;
            // for "A\r\nB\r\n" this gives "A\r\nB\r\n\r\n", trimmed to "A\r\nB\r\n" before the
            // ".\r\n" terminator.
            if (body.EndsWith("\r\n\r\n", StringComparison.Ordinal)) body = body[..^2];
            var bytes = Encoding.UTF8.GetBytes(body + ".\r\n");
            stream.Write(bytes);
            // Only writes; reading the server's verdict is left to a separate Expect call.
            stream.Flush();
        }

        private void Send(string line)
        {
            stream.Write(Encoding.UTF8.GetBytes(line + "\r\n"));
            stream.Flush();
        }

        // Reply: zero or more "code-text" continuation lines, then one "code sp/hyphen text" final line.
        private (int Code, List<string> Lines) Reply()
        {
            var lines = new List<string>();
            string line;
            int code;
            do
            {
                line = ReadLine();
                if (line.Length < 3 || !int.TryParse(line.AsSpan(0, 3), NumberStyles.None, CultureInfo.InvariantCulture, out code))
                    throw new IOException("Not an SMTP reply: " + line);
                // "250-AUTH PLAIN" stores "AUTH PLAIN"; a bare "250" stores an empty string.
                lines.Add(line.Length > 4 ? line[4..] : "");
            } while (line.Length != 3 && line[3] == '-');
            return (code, lines);
        }

        private string ReadLine()
        {
            var bytes = new List<byte>();
            for (;;)
            {
                // Reading a byte at a time consumes nothing past the line end, so no reply bytes
                // are buffered and lost between calls.
                int b = stream.ReadByte();
                if (b < 0) throw new IOException("The email server closed the connection.");
                if (b == '\n') break;
                // CR bytes are dropped, so lines ending in CRLF or in bare LF both parse.
                if (b != '\r') bytes.Add((byte)b);
                // A reply line longer than 4096 bytes throws instead of growing without limit.
                if (bytes.Count > 4096) throw new IOException("The email server's reply was too long.");
            }
            return Encoding.UTF8.GetString([.. bytes]);
        }
    }
}
