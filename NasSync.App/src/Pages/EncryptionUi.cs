/*
 * Shows and changes whether this PC's SMB connections to each NAS are encrypted: padlock badges, a
 * colour key, menu items and the dialogs behind them. Status comes from the agent's latest
 * snapshot through Shares and the Encryption helpers, so a stale snapshot makes every host look as
 * if it has no mounted shares. A setting change runs in a fixed order: an optional Windows build
 * check, a Dialog, then SaveAsync, which records the before and after state and tells the agent.
 * ReconnectAsync follows only when the chosen primary button's text ends in AndReconnect.
 * ReconnectAsync sends the request, polls the snapshot for a result stamped after it began, and
 * turns that result into a sentence with Said. The static _asking flag is shared by all of these,
 * and it keeps a second reconnect from starting while one is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using NasSync.Core;
using NasSync.Core.Agent;
using NasSync.Core.Nas;
using NasSync.Core.Status;

namespace NasSync.App.Pages;

// Encrypting a NAS's connection, in one place:
//  - the green/orange/gray padlock (NAS rows, pairs);
//  - the dialogs that turn Encrypt Connection on and off, and Require Encryption on, with what's
//    going to happen explained in place, including which NAS to set when it's off, because the
//    commonest reason the connection itself won't encrypt is the NAS with encryption switched off;
//  - Reconnect, which is how either setting takes effect.
internal static class EncryptionUi
{
    // Ask one question at a time. Clicking Turn On Encryption, then clicking elsewhere, then
    // right-clicking and choosing Reconnect Now used to stack a second dialog on top of the first.
    private static bool _asking;

    /// <summary>
    /// Suffix that marks a primary button as the one that also reconnects. Both setter methods
    /// compare Primary against it ordinally, so a button worded differently would save the setting
    /// without reconnecting.
    /// </summary>
    private const string AndReconnect = " and Reconnect";

    // Every share this PC has mounted, whatever its state. The shares page's menu only knows the ones
    // it's showing (which hides a share whose connection is gone); reconnecting uses the agent's full
    // list, which rebuilds every last one of them, so the dialog has to offer the same.
    private static IReadOnlyList<ShareStatus> Shares =>
        AppState.Current.Agent is { Fresh: true } a ? a.Shares : [];

    /// <summary>
    /// Callers read the result three ways, as Facts shows: null means no mounted share, empty means
    /// unencrypted, and anything else is the version text.
    /// </summary>
    public static string? HostEncryption(string host) => Encryption.HostEncryption(Shares, host);

    /// <summary>
    /// Only a mounted share reports its encryption. Any other state, or a null share, gives null,
    /// and Badge turns null into no badge at all.
    /// </summary>
    public static string? ShareEncryption(ShareStatus? look) =>
        look is { State: ShareState.Connected } ? look.Encryption : null;

    /// <summary>
    /// Asks Encryption whether a change recorded for this host under DefaultFolder is still
    /// pending; SaveAsync records such changes through NoteChange.
    /// </summary>
    public static bool Pending(string host) => Encryption.IsPending(Encryption.DefaultFolder, host);

    // Everything Reconnect affects (shares, syncs to the NAS) is stopped, so the connection settings
    // read only as on/off, never as "on for the next connection".
    public static bool OffersReconnect(NasSettings nas, string host) =>
        host.Length > 0 && Encryption.OffersReconnect(nas.AsksEncryption(host), Pending(host), HostEncryption(host));

    // Lock amber and Require Encryption on: the NAS's syncs are waiting for an encrypted connection.
    public static bool ReconnectWaits(NasSettings nas, string host) =>
        Pending(host) && OffersReconnect(nas, host);

    /// <summary>
    /// Resolves the pair's share root with the shared WindowsNet instance. Returns null when no
    /// root is found or SharePaths.Split can't split it, otherwise the first part of the split.
    /// </summary>
    public static string? PairHost(Pair p)
    {
        var root = Encryption.ShareRoot(p.Nas, Net);
        return root != null && SharePaths.Split(root) is { } parts ? parts.Item1 : null;
    }

    // A refresh must not give the buttons back while a reconnect is still underway.
    public static bool Reconnecting =>
        _asking || AppState.Current.Agent is { Fresh: true, Reconnecting: not null };

    /// <summary>
    /// Both setter methods check this before showing a turn-on dialog. Below build 26100 they show
    /// CantAsync instead and save nothing.
    /// </summary>
    public static bool WindowsCanEncrypt => Environment.OSVersion.Version.Build >= 26100;

    // Phrasing for an unencrypted connection depends on whether the NAS's syncs are waiting for one,
    // so the two aren't described alike when they behave differently.
    public static string Tip(string encryption, bool required, string host) => encryption switch
    {
        { Length: > 0 } => $"The connection to {host} is encrypted ({encryption}).",
        _ when !required => $"The connection to {host} isn't encrypted. Choose Encrypt Connection from the menu to turn it on.",
        _ => $"The connection to {host} isn't encrypted, and Require Encryption is on: syncs to it wait. Click a share › Reconnect Now.",
    };

    // Orange only when syncs are waiting; gray for "Encrypt Connection is off".
    private static Brush LockBrush(string encryption, bool required) =>
        encryption.Length > 0 ? Mac.ToneBrush(Tone.Good)
        : required ? Mac.ToneBrush(Tone.Warn)
        : Mac.B("MacSecondaryText");

    // The badge alone (for cards that already show their own padlock, like share tiles, where the
    // badge only appears when there's news: an orange one, i.e. syncs are waiting, or a green one
    // the first time a NAS's connection turns out to be encrypted).
    public static Microsoft.UI.Xaml.Controls.Border? Badge(string? encryption, bool required, string host,
        double size = 9)
    {
        // Null means no mounted share, so there is no badge. An empty string still gets a badge,
        // drawn as an open lock.
        if (encryption == null) return null;
        var tip = Tip(encryption, required, host);
        // The ring is the lock size plus padding on each side of 30 percent of that size, rounded
        // and never less than 2. At the default size 9 the padding is round(2.7) = 3, so the ring
        // is 9 + 6 = 15.
        var ring = size + 2 * Math.Max(2, Math.Round(size * 0.3));

        // The lock is centred in its ring.
        var padlock = Shapes.Padlock(size, LockBrush(encryption, required), encryption.Length == 0);
        padlock.HorizontalAlignment = HorizontalAlignment.Center;
        padlock.VerticalAlignment = VerticalAlignment.Center;
        // Corner radius at half the side makes the border a circle around the lock.
        var badge = new Border
        {
            Width = ring,
            Height = ring,
            CornerRadius = new CornerRadius(ring / 2),
            Background = Mac.B("MacCard"),

            // Cards shift their shade with every hover, and the overlay's fills only cover the card,
            // so a matching ring would swallow the edge of a hovered tile and leave this lock behind.
            // macOS draws the same dark rim around its badges for the same reason.
            BorderBrush = Mac.Tint(Mac.C("MacText"), 0.12),
            BorderThickness = new Thickness(0.5),
            Child = padlock,
        };
        // The tooltip and the automation name carry the same sentence, so a screen reader hears
        // what the pointer shows.
        ToolTipService.SetToolTip(badge, tip);
        AutomationProperties.SetName(badge, tip);
        return badge;
    }

    // Overlaid on a share's own icon, the way macOS stamps a padlock on a shared folder.
    public static FrameworkElement WithLock(FrameworkElement icon, string? encryption, bool required,
        string host, double size = 9, double dx = 3, double dy = 4)
    {
        var badge = Badge(encryption, required, host, size);
        // With no encryption info the icon itself is returned unwrapped, so the caller's layout is
        // unchanged.
        if (badge == null) return icon;

        // Right and bottom alignment pin the badge to the icon's lower-right corner; the translate
        // below then nudges it outward by dx and dy.
        badge.HorizontalAlignment = HorizontalAlignment.Right;
        badge.VerticalAlignment = VerticalAlignment.Bottom;

        // ViewBox scales RenderTransform but not Margin, so an inset that looked right at 16 px was
        // dragged off the card at 24. TranslateTransform scales with the icon and leaves it exactly
        // where it would sit on macOS: just past the folder's lower-right corner, clearing the pill.
        badge.RenderTransform = new TranslateTransform { X = dx, Y = dy };
        // The Grid copies the icon's alignment so the wrapper sits where the icon would have. The
        // badge is added after the icon, so it draws on top.
        return new Grid
        {
            VerticalAlignment = icon.VerticalAlignment,
            HorizontalAlignment = icon.HorizontalAlignment,
            Children = { icon, badge },
        };
    }

    /// <summary>
    /// Builds the colour key that every dialog shows as its Accessory: a header row, then a divider
    /// and a row for each colour, then a note.
    /// </summary>
    public static StackPanel Legend()
    {
        // Two columns: a fixed 130-pixel one for the lock and its label, and the rest for the
        // definition. The first element stays in column 0 by default.
        static Grid Row(FrameworkElement i, FrameworkElement l)
        {
            var g = new Grid { ColumnSpacing = 12 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.Children.Add(i);
            Grid.SetColumn(l, 1);
            g.Children.Add(l);
            return g;
        }
        // Each tuple is (open, brush, label, meaning). The brushes match what LockBrush picks and
        // the open flags match what Badge passes, so the key agrees with the badges.
        var rows = new (bool, Brush, string, string)[]
        {
            (false, Mac.ToneBrush(Tone.Good), "Green, closed",
                "The connection is encrypted. Rest the pointer on it for the SMB version, such as SMB 3.1.1."),
            (true, Mac.ToneBrush(Tone.Warn), "Orange, open",
                "Not encrypted, and Require Encryption is on, so syncs to that NAS are waiting."),
            (true, Mac.B("MacSecondaryText"), "Gray, open", "Not encrypted, and not required."),
        };
        var s = new StackPanel();
        var header = Row(
            Mac.Text("Lock", "MacCallout", weight: Microsoft.UI.Text.FontWeights.SemiBold),
            Mac.Text("Definition", "MacCallout", weight: Microsoft.UI.Text.FontWeights.SemiBold));
        header.Margin = new Thickness(0, 0, 0, 6);
        s.Children.Add(header);
        // A divider goes before every row, including the first, so the header is set apart too.
        foreach (var (open, brush, label, meaning) in rows)
        {
            s.Children.Add(Mac.Divider());
            var what = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

            // 16 px wide, matching the table's lock column so the first lock sits above the rest.
            var glyph16 = Shapes.Padlock(13, brush, open);
            glyph16.VerticalAlignment = VerticalAlignment.Center;
            // The 13-pixel lock sits in a fixed 16-pixel Border, so every label starts at the same
            // x whatever the glyph's drawn width.
            what.Children.Add(new Border { Width = 16, Child = glyph16 });
            what.Children.Add(Mac.Text(label, "MacBody", weight: Microsoft.UI.Text.FontWeights.Medium));
            var line = Row(what, Mac.Text(meaning, "MacBody", secondary: true));
            line.Margin = new Thickness(0, 6, 0, 6);
            s.Children.Add(line);
        }

        // macOS: the lock is an indication afforded the responses the menu offers, and turning on
        // Encrypt Connection may not change the lock at all (it changes at the next reconnect), so
        // saying when a lock changes is worth more than restating the menu.
        var note = Mac.Secondary(
            "The lock shows the connection as it is right now. It changes after a reconnect, not when you "
            + "tick a setting.", "MacCaption", true);
        note.Margin = new Thickness(0, 4, 0, 0);
        s.Children.Add(note);
        AutomationProperties.SetName(s, "What each lock means");
        return s;
    }

    /// <summary>
    /// Label and value pairs shown in every dialog. The value follows HostEncryption's three cases:
    /// null gives "No shares mounted", "" gives "Not encrypted", and "SMB 3.1.1" gives "Encrypted
    /// (SMB 3.1.1)".
    /// </summary>
    private static (string, string)[] Facts(string host)
    {
        var enc = HostEncryption(host);
        return [("NAS", host),
                ("Right now", enc == null ? "No shares mounted" : enc.Length == 0 ? "Not encrypted" : $"Encrypted ({enc})")];
    }

    private static Dialog EncryptDialog(string host)
    {
        // Only a non-empty version counts as encrypted; null (no mounted share) and empty both
        // count as not. When it's already encrypted, Primary is plain "Turn On", which lacks the
        // suffix, so no reconnect follows.
        var already = !string.IsNullOrEmpty(HostEncryption(host));
        return new()
        {
            Badge = "\uE72E", // Lock
            Tint = Mac.C("MacTeal"),
            Title = $"Encrypt the connection to {host}?",
            Subtitle = $"This PC will ask {host} to encrypt everything it sends and receives, so nobody else "
                     + "on the network can read your files on the way.",
            Facts = Facts(host),
            StepsTitle = "What happens",
            Steps = already
                ? ["The connection is already encrypted, because the NAS asks for it. "
                   + "Turning this on keeps it encrypted even if the NAS stops asking."]
                : ["Click Turn On and Reconnect. NAS Sync waits for any sync to finish, then remounts "
                   + "this NAS's shares, because encryption starts with a new connection.",
                   "The lock on each share and pair turns green when the connection is encrypted. "
                   + "Shares you connected yourself, outside NAS Sync (a drive letter of your own), keep "
                   + "the old connection: disconnect them first."],
            PointsTitle =
                "If it doesn't connect, the NAS has SMB encryption turned off. Set it to allow it:",
            Points = Encryption.NasPoints,
            Accessory = Legend(),
            Callout =
                "Nothing needs to change on the NAS if it leaves encryption to the computer, as most do, so "
                + "older devices that can't encrypt still connect. Syncs carry on either way; to make them "
                + "wait for an encrypted connection, also turn on Require Encryption.",
            Primary = already ? "Turn On" : "Turn On and Reconnect",
            Secondary = already ? null : "Turn On",
        };
    }

    /// <summary>
    /// If the connection isn't encrypted now, a gray dialog offers a single Turn Off, since the
    /// current connection doesn't change. If it is encrypted, an orange dialog offers Turn Off and
    /// Reconnect as primary and Turn Off as secondary.
    /// </summary>
    private static Dialog StopDialog(NasSettings nas, string host)
    {
        // Plain faces: no red button, no erasing-a-drive sentence.
        var already = !string.IsNullOrEmpty(HostEncryption(host));
        // The extra sentence appears only when Require Encryption is on for this host; otherwise
        // the subtitle ends after its first sentence.
        var ask = nas.RequiresEncryption(host)
            ? " Require Encryption turns off too, so syncs to it no longer wait for an encrypted connection."
            : "";
        if (!already)
        {
            // macOS never leaves the user guessing what is going to happen: it says what changes, in
            // plain terms, right under the question, and only escalates when the change is unsafe.
            return new()
            {
                Badge = "\uE785", // Unlock
                Tint = Ui.Gray,
                Title = $"Stop encrypting the connection to {host}?",
                Subtitle =
                    $"This PC stops asking {host} to encrypt its connection.{ask}",
                Facts = Facts(host),
                Callout = "It's set for the whole NAS, so this covers all of its shares and pairs. "
                        + "You can turn it on again at any time.",
                Primary = "Turn Off",
            };
        }

        return new()
        {
            Badge = "\uE785",
            Tint = Mac.C("MacOrange"),
            Title = $"Stop encrypting the connection to {host}?",
            Subtitle =
                $"This PC stops asking {host} to encrypt its connection.{ask}",
            Facts = Facts(host),
            StepsTitle = "What happens",
            Steps =
            [
                "Turn Off: the connection stays encrypted until NAS Sync connects this NAS's shares "
                + "again: choose Reconnect Now from a share's menu when it suits you, or it happens by "
                + "itself when you restart this PC or sign out. The green lock stays until then.",
                "Turn Off and Reconnect: NAS Sync waits for any sync to finish, then remounts this NAS's "
                + "shares (unmounts them and mounts them again), so the new connection isn't encrypted "
                + "and the lock opens.",
            ],
            Accessory = Legend(),
            Callout =
                "If the NAS itself requires encryption (Synology: Transport encryption mode: Force), the "
                + "connection stays encrypted either way.",
            Primary = "Turn Off and Reconnect",
            Secondary = "Turn Off",
        };
    }

    /// <summary>
    /// Tint, steps, points and buttons all depend on whether the connection is already encrypted.
    /// If it is, there are no steps and no reconnect button. The subtitle mentions Encrypt
    /// Connection turning on only when it's currently off.
    /// </summary>
    private static Dialog RequireDialog(NasSettings nas, string host)
    {
        var already = !string.IsNullOrEmpty(HostEncryption(host));
        return new()
        {
            Badge = "\uE72E",
            Tint = already ? Mac.C("MacGreen") : Mac.C("MacTeal"),
            Title = $"Require encryption for {host}?",
            Subtitle = $"File Sync pairs and Notes Sync on {host} will wait, copying nothing, "
                     + "whenever its connection isn't encrypted, so your files are never sent over the network unencrypted."
                     + (nas.AsksEncryption(host) ? "" : " Encrypt Connection turns on too, so this PC asks the NAS to encrypt."),
            Facts = Facts(host),
            StepsTitle = already ? "" : "What happens",
            Steps = already
                ? []
                : ["Click Turn On and Reconnect. NAS Sync waits for any sync to finish, then remounts "
                     + "this NAS's shares, so the new connection is encrypted.",
                   "Until it is, the lock is orange and syncs to this NAS wait. They carry on by themselves "
                     + "once the connection is encrypted."],
            PointsTitle = already
                ? ""
                : "If it doesn't connect, the NAS has SMB encryption turned off. Set it to allow it:",
            Points = already ? [] : Encryption.NasPoints,
            Accessory = Legend(),
            Callout =
                "It's set for the whole NAS, so this covers all of its shares and pairs. "
                + "Turning it off later takes effect straight away.",
            Primary = already ? "Turn On" : "Turn On and Reconnect",
            Secondary = already ? null : "Turn On",
        };
    }

    /// <summary>
    /// Shown instead of a turn-on dialog. Close is set empty and OK is the primary. Callers await
    /// it and then return, so its result is ignored and nothing is saved.
    /// </summary>
    private static Task<ContentDialogResult> CantAsync(string host) => Ui.ShowAsync(new Dialog
    {
        Badge = "\uE72E",
        Tint = Mac.C("MacOrange"),
        Title = $"This PC can't encrypt the connection to {host}",
        Subtitle = $"Asking a NAS to encrypt the connection needs Windows 11 version 24H2 or later, the first that can require encryption for a share. This PC runs an earlier version.",
        Facts = Facts(host),

        // Both the fixes, by number, and at the same weight as the other dialogs' steps.
        Points =
        [
            "Update Windows (Settings › Windows Update), then turn this on.",
            "Or turn on SMB encryption on the NAS itself (Synology: Transport encryption mode: Force): every connection to it is encrypted then, and the lock shows it.",
        ],
        Primary = "OK",        // macOS's alert states what happened and offers "OK", nothing else
        Close = "",
    });

    public static async Task SetEncryptConnectionAsync(string host, bool on)
    {
        // Only turning on is gated by the Windows build; turning off always goes to StopDialog.
        if (on && !WindowsCanEncrypt)
        {
            await CantAsync(host);
            return;
        }

        var d = on ? EncryptDialog(host) : StopDialog(AppState.Current.Settings.Nas, host);
        var r = await Ui.ShowAsync(d);
        // None is returned when the dialog is dismissed without choosing. Primary and Secondary
        // both save. Example with an unencrypted connection: "Turn On and Reconnect" saves and
        // then reconnects, while "Turn On" only saves.
        if (r == ContentDialogResult.None) return;
        // The save is awaited first, so the reconnect request goes out after the settings change
        // and after the agent has been told.
        await SaveAsync(host, s => s.Nas.SetEncryptConnection(host, on),
            on ? "Encrypt Connection turned on" : "Encrypt Connection turned off");
        if (r == ContentDialogResult.Primary && d.Primary.EndsWith(AndReconnect, StringComparison.Ordinal))
            await ReconnectAsync(host);
    }

    public static async Task SetRequireEncryptionAsync(string host, bool on)
    {
        // Turning it off can't make anything unsafe, so don't ask.
        if (!on)
        {
            // Saved with no dialog and no Windows check; SaveAsync still records the change and
            // notifies the agent.
            await SaveAsync(host, s => s.Nas.SetRequireEncryption(host, false), "Require Encryption turned off");
            return;
        }

        if (!WindowsCanEncrypt)
        {
            await CantAsync(host);
            return;
        }

        // Built before SaveAsync changes anything, because RequireDialog reads the current Encrypt
        // setting to word its subtitle.
        var d = RequireDialog(AppState.Current.Settings.Nas, host);
        var r = await Ui.ShowAsync(d);
        if (r == ContentDialogResult.None) return;
        await SaveAsync(host, s => s.Nas.SetRequireEncryption(host, true), "Require Encryption turned on");
        if (r == ContentDialogResult.Primary && d.Primary.EndsWith(AndReconnect, StringComparison.Ordinal))
            await ReconnectAsync(host);
    }

    // `asked` is what's configured now, captured before the change, so the agent can tell which
    // direction it went in: turning it on for a NAS must unmount that NAS's shares, or the next
    // reconnect comes back unencrypted (see Encryption.Connect).
    private static async Task SaveAsync(string host, Action<AppSettings> change, string what)
    {
        // Read before the change and compared with the value read after, which is how NoteChange
        // learns the direction: false then true means it was turned on. When only Require changes,
        // the two reads can be equal.
        var asked = AppState.Current.Settings.Nas.AsksEncryption(host);
        // The second AsksEncryption read below depends on this change having finished, hence the
        // await.
        await AppState.Current.ChangeAsync(change);
        Encryption.NoteChange(Encryption.DefaultFolder, host, asked, AppState.Current.Settings.Nas.AsksEncryption(host));
        Log.Write("app", $"{host}: {what}");
        // The agent is told with the host as the argument. Refresh then redraws with the new
        // settings.
        await AppState.SendAsync("encryption-changed", host);
        AppState.Current.Refresh();
    }

    public static async Task ReconnectAsync(string host)
    {
        // _asking doubles as the reconnect-in-progress flag. A second call while it's set returns
        // at once, and Reconnecting stays true, which keeps Reconnect Now disabled.
        if (_asking) return;
        _asking = true;
        try
        {
            // Stamped before sending, so only a result recorded at or after this moment counts. An
            // older Reconnected result for the same host is ignored.
            var started = DateTime.UtcNow;
            SharesPage.Tell($"Reconnecting to {host}… (waiting for any sync to finish first)");
            var reply = await AppState.SendAsync("reconnect", host);
            // A null reply is treated as no agent answering. A reply that isn't Ok shows its own
            // message, or a generic one when it has none.
            if (reply == null)
            {
                SharesPage.Tell("NAS Sync Agent isn't running, so nothing was reconnected. Start it from the Overview, then try again.");
                return;
            }
            if (!reply.Ok) { SharesPage.Tell(reply.Message ?? $"{host} wasn't reconnected."); return; }

            // The agent waits for syncs (it can't reconnect one still reading from that NAS) and
            // remounts the shares itself, once. The report comes through the snapshot, so this
            // relays the result instead of second-guessing it.
            var deadline = DateTime.UtcNow + TimeSpan.FromMinutes(3);
            // Polls once a second for up to three minutes, about 180 checks, reading the snapshot
            // rather than the reply. If nothing arrives, it gives up with the "taking a while"
            // message.
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(1000);
                var result = AppState.Current.Agent?.Reconnected;
                if (result is { } && NasSettings.SameHost(result.Host, host) && result.AtUtc >= started)
                {
                    // The wording depends on the setting as it stands now, because Said reads an
                    // unencrypted result differently when encryption was asked for.
                    SharesPage.Tell(Said(host, result.Lines, AppState.Current.Settings.Nas.AsksEncryption(host)));
                    AppState.Current.Refresh();
                    return;
                }
            }
            SharesPage.Tell($"{host} is taking a while to reconnect. The locks show its connection once it has.");
        }
        finally
        {
            // Cleared in finally, so an early return or an exception still frees the flag. The
            // Refresh after it re-enables the buttons.
            _asking = false;
            AppState.Current.Refresh();  // the buttons wait until the answer is given
        }
    }

    // --- What the reconnect's lines say happened -------------------------------------------

    // A drop is refused while a connection is in use, so the share can't vanish from under someone's
    // copy: the NAS is then as reachable as it was, and saying so is better than claiming a reconnect.
    public static string Said(string host, IReadOnlyList<string> lines, bool asks)
    {
        // Returns the text after "key=" on the first matching line, or null when no line has it.
        // For example, key "encrypted" with the line "encrypted=SMB 3.1.1" gives "SMB 3.1.1".
        string? Value(string key) =>
            lines.FirstOrDefault(l => l.StartsWith(key + "=", StringComparison.Ordinal))?[(key.Length + 1)..];

        // Shares connected outside NAS Sync arrive joined by '|' and are shown comma-separated, so
        // "a|b" becomes "a, b". A missing or empty value gives an empty string.
        var outside = Value("outside") is { Length: > 0 } s
            ? string.Join(", ", s.Split('|'))
            : "";

        // Order matters. A running sync, a share in use and an agent error each mean nothing about
        // the new connection can be reported, so they are checked first and return at once.
        if (lines.Contains("busy"))
            return $"A sync kept running, so {host} wasn't reconnected. Try again in a few minutes.";
        if (lines.Contains("kept"))
            return $"A share from {host} was in use, so it stayed mounted and kept the connection as it was. "
                 + "Close files and File Explorer windows on it, then choose Reconnect Now again.";
        if (Value("error") is { } err)
            return $"{host} wasn't reconnected: {err}";

        // The advice depends on whether outside shares were reported. If they were, the step is to
        // disconnect those; if not, it's to close windows and files, then sign out as a last
        // resort.
        if (lines.Contains("conflict"))
        {
            var what = $"Couldn't connect to {host}{(asks ? " with encryption" : "")}: "
                     + "Windows already has a connection to it under another account, so it refused.";
            return outside.Length > 0
                ? $"{what} {outside} is connected outside NAS Sync: disconnect it (in File Explorer, "
                + $"right-click it › Disconnect), then choose Reconnect Now again."
                : $"{what} Close File Explorer windows and files open on {host}, then choose Reconnect Now "
                + "again. If it's still refused, sign out of Windows and back in, which ends every "
                + "connection.";
        }

        // An encrypted result when this PC didn't ask for encryption is explained by an outside
        // share holding the old connection if one was reported, and otherwise by the NAS requiring
        // it.
        if (Value("encrypted") is { } version)
            return $"Reconnected to {host}: the connection is encrypted ({version})."
                 + (asks ? ""
                    : outside.Length > 0
                        ? $" {outside} is connected outside NAS Sync and keeps the old connection open: disconnect it, then reconnect again."
                        : " The NAS requires encryption itself, so it stays encrypted.");

        // An unencrypted result is expected when encryption isn't asked for, so it's reported
        // plainly. The next branch handles the same line when it was asked for.
        if (lines.Contains("plain") && !asks)
            return $"Reconnected to {host}: the connection isn't encrypted."
                 + (outside.Length > 0 ? $" {outside} is connected outside NAS Sync and keeps the old connection open." : "");

        if (lines.Contains("plain"))
            return $"Reconnected to {host}, but the connection still isn't encrypted. "
                 + "Check that SMB encryption isn't turned off on the NAS (Synology: Transport encryption mode, Client defined or Force)."
                 + (outside.Length > 0 ? $" {outside} is connected outside NAS Sync and keeps the old connection open: disconnect it, then reconnect again." : "");

        // A failed mount gets its own message only when encryption was asked for. If the "why"
        // text mentions the Windows version, it's shown alone, without the NAS advice.
        if (lines.Contains("not-mounted") && asks)
        {
            var why = Value("why") ?? "";
            return why.Contains("version of Windows", StringComparison.Ordinal)
                ? $"Couldn't connect to {host} with encryption: {why}."
                : $"Couldn't connect to {host} with encryption. SMB encryption is probably turned off on the NAS: "
                + "set it to Client defined or Force (Synology: Control Panel › File Services › SMB › Advanced "
                + "Settings › Transport encryption mode), then click Mount Now."
                + (why.Length > 0 ? $" Windows said: {why}." : "");
        }

        // Anything else, including not-mounted when encryption wasn't asked for, or no recognised
        // line at all, ends here as a bare success.
        return $"Reconnected to {host}.";
    }

    /// <summary>
    /// One shared WindowsNet instance, used in this class only by PairHost.
    /// </summary>
    private static readonly WindowsNet Net = new();

    // What the share's context menu offers: the same two settings as the tray, already worded as
    // things it will do ("Encrypt Connection to NAS"), with the menu showing the state. `forPair`
    // swaps the sentence for the one the page is about (a pair's).
    public static IEnumerable<MenuFlyoutItemBase> MenuItems(NasSettings nas, string host,
        bool forPair = false, bool reconnect = true)
    {
        // This is an iterator, so both settings are read when the caller enumerates the items.
        // Each click toggles from the state the menu showed: clicking a ticked Encrypt item passes
        // false.
        var ask = nas.AsksEncryption(host);
        var need = nas.RequiresEncryption(host);

        // A pair has no other way to reach these settings on the page (the card's connection badge
        // replaces its context menu), so its Encrypt item says why a pair offers it, not just what
        // it does: the setting is per NAS, not per pair.
        yield return Mac.Check($"Encrypt Connection to {host}", ask, () => SetEncryptConnectionAsync(host, !ask),
            forPair
                ? $"This PC asks {host} to encrypt everything it sends and receives. "
                + "It's set for the whole NAS, so it covers all of its shares and pairs."
                : $"This PC asks {host} to encrypt everything it sends and receives. "
                + "It's set for the whole NAS, so it covers all of its shares.");
        yield return Mac.Check($"Require Encryption for {host}", need, () => SetRequireEncryptionAsync(host, !need),
            forPair
                ? $"This pair (and every other pair and share on {host}) waits, copying nothing, whenever the "
                + "connection to the NAS isn't encrypted. It's set for the whole NAS. Turns on Encrypt Connection too."
                : $"File Sync pairs and Notes Sync on {host} wait, copying nothing, whenever its connection "
                + "isn't encrypted, so files are never sent unencrypted. Turns on Encrypt Connection too.");
        // Reconnect Now is added only when the caller allows it and OffersReconnect agrees, and
        // it's disabled while Reconnecting is true.
        if (reconnect && OffersReconnect(nas, host))
            yield return Mac.Item("Reconnect Now", () => ReconnectAsync(host), !Reconnecting,
                "Disconnects this NAS's shares and mounts them again, once no sync is running, so the new connection "
                + (ask ? "is encrypted." : "isn't encrypted, unless the NAS itself requires encryption."));
    }
}
