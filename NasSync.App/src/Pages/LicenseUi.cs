/*
 * Turns the current license state into UI and actions: a compact status bar for the title area, a
 * dialog and an inline note for a blocked Pro feature, and buttons that open purchase links or key
 * entry. Activation, deactivation and rechecks run the license call off the UI thread, refresh the
 * app's license info, then publish the outcome through Message, MessageIsGood and Busy, raising
 * Changed once. Busy is the shared state here: each of those calls returns early while it is set,
 * so a second press during a request is ignored. The status bar tags its parts so Shorten can
 * collapse extra buttons and then the words as width runs out, and WordsWidth can measure what
 * still shows.
 */
using Windows.System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NasSync.Core.Licensing;

namespace NasSync.App.Pages;

/// <summary>
/// The license status, and what the user can do about it.
/// </summary>
internal static class LicenseUi
{
    //  The words and their dot rest on their own tags so the caption can spend width on them.
    private const string WordsTag = "LicenseWords";
    private const string DotTag = "LicenseDot";
    /// <summary>
    /// Marks every bar button but the last, so Shorten collapses these before the words and keeps
    /// the final action visible.
    /// </summary>
    private const string ExtraTag = "LicenseExtra";

    /// <summary>Raised whenever <see cref="Message"/>, <see cref="MessageIsGood"/> or <see cref="Busy"/> changes.</summary>
    public static event Action? Changed;

    /// <summary>What the last license action answered.</summary>
    public static string Message { get; private set; } = "";
    /// <summary>True when <see cref="Message"/> reports success.</summary>
    public static bool MessageIsGood { get; private set; }
    /// <summary>True while the license server is being asked.</summary>
    public static bool Busy { get; private set; }

    /// <summary>
    /// Read afresh on every use, so reads after RefreshLicense see whatever license info it leaves
    /// on AppState.
    /// </summary>
    private static LicenseInfo L => AppState.Current.License;

    private static void Open(string url)
    {
        // An empty link opens nothing, so an action whose link the license info leaves blank does
        // nothing when pressed.
        if (url.Length > 0) Launcher.LaunchUriAsync(new Uri(url));
    }

    /// <summary>
    /// Each purchase action opens the matching link from the license info as it is at the moment of
    /// the press.
    /// </summary>
    public static void BuyLicense() => Open(L.BuyUrl);
    public static void Subscribe() => Open(L.SubscribeUrl);
    public static void RenewUpdates() => Open(L.RenewUrl);
    public static void BuyBusiness() => Open(L.BusinessBuyUrl);
    public static void Manage() => Open(L.ManageUrl);
    public static void EnterKey() => SettingsWindow.Open("license");

    public static void GetPro()
    {
        // Business is tested before Expired, so an expired Business plan goes to the Business
        // purchase rather than the renewal link.
        if (L.Plan == "business") BuyBusiness();
        else if (L.State == LicenseKind.UpdatesEnded) RenewUpdates();
        else BuyLicense();
    }

    /// <summary>
    /// All three values are set before Changed fires once, so a listener never sees a new message
    /// paired with an old Busy flag.
    /// </summary>
    private static void Say(string message, bool good, bool busy = false)
    {
        Message = message;
        MessageIsGood = good;
        Busy = busy;
        Changed?.Invoke();
    }

    /// <summary>Checks a key with NAS Sync's server and reports how it went.</summary>
    public static async Task<bool> ActivateAsync(string key)
    {
        // An empty key returns false without touching Message or Busy, so no answer is shown for
        // it.
        if (Busy || key.Length == 0) return false;
        // Clears the last answer and sets Busy before the await, which also blocks Deactivate and
        // Recheck until this finishes.
        Say("", false, true);
        // Task.Run keeps the server call off the UI thread; a null result means success, any
        // string is the error to show.
        var error = await Task.Run(() => Licenses.Current.Activate(key));
        // Refreshed before checking the error, so the status reflects whatever the server left
        // even when activation fails.
        AppState.Current.RefreshLicense();
        if (error != null) { Say(error, false); return false; }
        // The name is preferred and the email is the fallback; with both empty the " to ..." part
        // is left out.
        var who = L.Name.Length > 0 ? L.Name : L.Email;
        // With who "X" and UntilText "Y" this reads "Thank you! NAS Sync is licensed to X, with
        // updates until Y. Syncing and mounting run as usual."; an empty UntilText ends the first
        // sentence at "licensed to X.".
        Say(
            $"Thank you! NAS Sync is licensed" +
            (who.Length > 0 ? $" to {who}" : "") +
            (L.UntilText.Length == 0 ? "." : $", with updates until {L.UntilText}.") +
            " Syncing and mounting run as usual.",
            true);
        // Sent only on success, because failure has already returned false above.
        await AppState.SendAsync("reload");
        return true;
    }

    /// <summary>Frees the activation so this PC can hand the key to another one.</summary>
    public static async Task DeactivateAsync()
    {
        if (Busy) return;
        Say("", false, true);
        var error = await Task.Run(() => Licenses.Current.Deactivate());
        AppState.Current.RefreshLicense();
        // A null error gives the success sentence marked good; any error text is shown as a
        // failure, and reload is sent in both cases.
        Say(error ?? "This PC is deactivated. You can now enter the key on another PC.", error == null);
        await AppState.SendAsync("reload");
    }

    /// <summary>Checks with the server right now, and lets the press say whether NAS Sync is back on.</summary>
    public static async Task RecheckAsync()
    {
        if (Busy) return;
        Say("", false, true);
        // force: true asks the server now instead of relying on an earlier answer.
        var error = await Task.Run(() => Licenses.Current.Check(force: true));
        AppState.Current.RefreshLicense();
        // Success is judged by the refreshed state, not by the error, so an Active state counts
        // even if the check returned an error.
        if (L.State == LicenseKind.Licensed)
        {
            Say("Thank you! Your subscription is active and NAS Sync is back on.", true);
            await AppState.SendAsync("reload");
        }
        else
        {
            // Only the exact error "offline" gets the connection advice; any other error, or none,
            // means the server still reports the plan as ended.
            Say(error == "offline"
                    ? "Couldn't reach the license server. Check your internet connection and try again."
                    : "The subscription still shows as ended. If you just subscribed again, enter the key from that purchase.",
                false);
        }
    }

    /// <summary>
    /// Picks the verb for "{feature} is/are part of NAS Sync Pro": "Notes Sync and Version History"
    /// or "Sync hours" give "are", while "Version History" gives "is".
    /// </summary>
    private static string Is(string feature) =>
        feature.Contains(" and ") || feature.StartsWith("Two ", StringComparison.Ordinal)
        || feature.StartsWith("Sync hours", StringComparison.Ordinal) || feature.StartsWith("Sync days", StringComparison.Ordinal)
        || feature.StartsWith("NAS Sync actions", StringComparison.Ordinal)
            ? "are" : "is";

    /// <summary>
    /// Explains that a feature needs NAS Sync Pro, why, and offers what to do.
    /// </summary>
    public static async Task NeedsProAsync(string feature, string detail = "")
    {
        // One snapshot drives both the wording and the button handling after the awaited dialog,
        // so they agree even if the license changes while it is open.
        var l = L;
        var renew = l.State == LicenseKind.UpdatesEnded;
        // UpdatesEnded speaks of updates, SubscriptionEnded of the ended Business license or subscription, and
        // every other state of the ended trial.
        var why = renew ? "Your year of updates has ended for this version."
            : l.State == LicenseKind.SubscriptionEnded
                ? (l.Plan == "business" ? "Your Business license has ended." : "Your subscription has ended.")
                : "Your free trial has ended.";
        var choice = await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE735",
            Tint = Ui.Orange,
            Title = $"{feature} {Is(feature)} part of NAS Sync Pro",
            Subtitle = $"You're running NAS Sync Basic. {why}",
            Facts =
            [
                ("Basic keeps", "NAS Mount for every share, and one File Sync pair"),
                ("Also in Basic", "Schedules, File Change Sync, the safety check and notifications"),
            ],
            PointsTitle = "Pro adds",
            Points =
            [
                "Every pair at once, Move, Never Delete and Fill & Spill",
                "Notes Sync, Version History, and two panes and NAS Sync's actions in the File Browser",
                "Email alerts and weekly summaries",
                "Days and sync hours, Low Priority and settings backup",
            ],
            Callout = detail.Length == 0
                ? "Nothing was deleted. Everything you set up picks up where it left off when Pro is back."
                : detail,
            Primary = renew ? "Renew Updates" : "Get Pro",
            Secondary = "Enter Key",
            Close = "Not Now",
        });
        // Renewal wins over Business here, matching the Primary label chosen from renew; Close or
        // any other result does nothing.
        if (choice == ContentDialogResult.Primary)
        {
            if (renew) RenewUpdates();
            else if (l.Plan == "business") BuyBusiness();
            else BuyLicense();
        }
        else if (choice == ContentDialogResult.Secondary) EnterKey();
    }

    /// <summary>
    /// The note a feature's own page wears when it isn't part of NAS Sync Pro: the sign, why,
    /// and Get Pro right there.
    /// </summary>
    public static Border ProNote(string feature, string detail = "")
    {
        // The headline, the reason and the two buttons stack in one column beside the sign.
        var words = new StackPanel { Spacing = 4 };
        words.Children.Add(Mac.Text($"{feature} {Is(feature)} part of NAS Sync Pro", "MacHeadline", bold: true));
        words.Children.Add(Mac.Secondary(
            "You're running NAS Sync Basic. " +
            (detail.Length == 0
                ? "Your settings are kept and work again when Pro is back."
                : detail),
            "MacCallout", wrap: true));
        var actions = Mac.Line(
            Mac.Button("Get Pro", GetPro, "MacProminentButton"),
            Mac.Button("Enter Key", EnterKey));
        actions.Margin = new Thickness(0, 4, 0, 0);
        words.Children.Add(actions);
        // The sign's column sizes to the icon and the words take the rest, so the reason wraps
        // within the remaining width.
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var sign = Mac.Icon("\uE735", 22, new SolidColorBrush(Ui.Orange));
        // Top-aligned so the sign stays beside the headline when the reason wraps over several
        // lines.
        sign.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(sign);
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        var note = new Border
        {
            Background = Mac.Tint(Ui.Orange, 0.08),
            BorderBrush = Mac.Tint(Ui.Orange, 0.30),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Child = row,
        };
        // Gives UI automation a fixed id to find the note by.
        AutomationProperties.SetAutomationId(note, "ProNote");
        return note;
    }

    /// <summary>
    /// A key that changes whenever the shown status would.
    /// </summary>
    public static string StatusKey(LicenseInfo l) =>
        string.Join("|", l.State, l.Tier, l.DaysLeft, l.Plan, l.Name, l.Email, l.UntilText);

    public static Grid TitleStatus()
    {
        var l = L;
        var who = l.Name.Length > 0 ? l.Name : l.Email;
        var business = l.Plan == "business";
        var accent = Mac.C("MacAccent");
        // Each state gets its own glyph, tint, words and buttons; any other state falls to a plain
        // green "NAS Sync Pro" with no words, tooltip or buttons.
        return l.State switch
        {
            LicenseKind.Licensed => Bar("\uEC61", Ui.Green, l.TierName,
                (who.Length == 0 ? "Licensed" : $"Licensed to {who}") +
                (l.Plan == "subscription" ? " · subscription" : ""), "",
                Small("License", EnterKey, link: true)),

            LicenseKind.Trial => Bar("\uE823", l.DaysLeft <= 3 ? Ui.Orange : accent, "NAS Sync Pro",
                $"Free trial: {l.DaysLeft} day{(l.DaysLeft == 1 ? "" : "s")} left",
                "After the trial NAS Sync becomes Basic: NAS Mount and one File Sync pair. Buy a license to keep everything.",
                Small("Enter Key", EnterKey),
                Small("Buy License", BuyLicense, prominent: true)),

            LicenseKind.Expired => Bar("\uE734", Ui.Orange, "NAS Sync Basic", "Your free trial has ended.",
                "NAS Mount and one File Sync pair keep running. Nothing was deleted; get Pro to turn everything else back on.",
                Small("Enter Key", EnterKey),
                Small("Buy License", BuyLicense, prominent: true)),

            LicenseKind.UpdatesEnded => Bar("\uE734", Ui.Orange, "NAS Sync Basic",
                "This version came out after your updates ended on " + l.UntilText + ".",
                "NAS Mount and one File Sync pair keep running. Nothing was deleted; get Pro to turn everything else back on.",
                Small("Enter Key", EnterKey),
                Small("Buy Renewal Updates Key", RenewUpdates, prominent: true)),

            LicenseKind.SubscriptionEnded => business
                ? Bar("\uE734", Ui.Orange, "NAS Sync Basic", "Your Business license has ended.",
                    "NAS Mount and one File Sync pair keep running. Nothing was deleted; get Pro to turn everything else back on.",
                    Small("Enter Key", EnterKey),
                    Small("Renew Business", BuyBusiness, prominent: true))
                : Bar("\uE734", Ui.Orange, "NAS Sync Basic", "Your subscription has ended.",
                    "NAS Mount and one File Sync pair keep running. Nothing was deleted; get Pro to turn everything else back on.",
                    Small("Enter Key", EnterKey), Small("Buy License", BuyLicense),
                    Small("Subscribe Again", Subscribe, prominent: true)),

            _ => Bar("\uEC61", Ui.Green, "NAS Sync Pro", "", ""),
        };
    }

    /// <summary>
    /// Link style wins over prominent when both are asked for.
    /// </summary>
    private static Button Small(string text, Action click, bool prominent = false, bool link = false)
    {
        var b = new Button
        {
            Content = text,
            Style = Ui.StyleOf(link ? "MacLinkButton" : prominent ? "MacProminentButton" : "MacButton"),
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Link buttons keep their style's own spacing; the others get a tighter padding, height
        // and corners to fit the bar.
        if (!link)
        {
            b.Padding = new Thickness(9, 1, 9, 2);
            b.MinHeight = 20;
            b.CornerRadius = new CornerRadius(5);
        }
        b.Click += (_, _) => click();
        // Only letters of the label are kept, so "Buy Renewal Updates Key" gives the id
        // "License-BuyRenewalUpdatesKey".
        AutomationProperties.SetAutomationId(b, "License-" +
            new string(text.Where(char.IsLetter).ToArray()));
        return b;
    }

    /// <summary>
    /// A notch down in width: level 1 hides all but the last button, level 2 also hides
    /// the words and their dot.
    /// </summary>
    public static void Shorten(FrameworkElement status, int level)
    {
        // Level 0 shows everything, level 1 collapses tagged buttons, and level 2 also collapses
        // the words and dot; the untagged last button is never yielded, so it always stays.
        foreach (var part in Parts(status))
            part.Visibility = (part.Tag is ExtraTag ? level >= 1 : level >= 2)
                ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>The width of the words, as much as is now showing.</summary>
    public static double WordsWidth(FrameworkElement status) =>
        Parts(status).Where(e => e.Tag is WordsTag && e.Visibility == Visibility.Visible)
            .Sum(e => e.DesiredSize.Width);

    /// <summary>
    /// Anything but a Grid yields nothing, so Shorten leaves it alone and WordsWidth returns zero.
    /// </summary>
    private static IEnumerable<FrameworkElement> Parts(FrameworkElement status)
    {
        if (status is not Grid g) yield break;
        foreach (var child in g.Children.OfType<FrameworkElement>())
        {
            // Words and dot are direct children of the bar, while tagged buttons sit one level
            // down inside the button panel.
            if (child.Tag is WordsTag or DotTag) yield return child;
            else if (child is Panel p)
                foreach (var part in p.Children.OfType<FrameworkElement>().Where(b => b.Tag is ExtraTag))
                    yield return part;
        }
    }

    /// <summary>
    /// Columns are appended left to right: icon, version, then the dot and words if there is text,
    /// then the buttons if any.
    /// </summary>
    private static Grid Bar(string glyph, Windows.UI.Color tint, string version, string text, string detail,
        params Button[]? buttons)
    {
        var row = new Grid { ColumnSpacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // Each element gets a new column at the end, and its column index is the count minus one
        // after adding it.
        void Add(FrameworkElement e, GridLength width)
        {
            e.VerticalAlignment = VerticalAlignment.Center;
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
            Grid.SetColumn(e, row.ColumnDefinitions.Count - 1);
            row.Children.Add(e);
        }
        Add(Mac.Icon(glyph, 15, new SolidColorBrush(tint)), GridLength.Auto);
        Add(Mac.Text(version, "MacCallout", null, false, FontWeights.SemiBold), GridLength.Auto);
        // With empty text neither dot nor words exist, so level 2 of Shorten has nothing extra to
        // hide.
        if (text.Length > 0)
        {
            var dot = (FrameworkElement)Mac.Text("·", "MacCallout", Mac.Wash(0.35));
            dot.Tag = DotTag;
            Add(dot, GridLength.Auto);
            var words = Mac.Secondary(text, "MacCallout");
            words.TextTrimming = TextTrimming.CharacterEllipsis;
            // The words take the star column but stop at 300 wide, trimming with an ellipsis past
            // that.
            words.MaxWidth = 300;
            words.Tag = WordsTag;
            Add(words, new GridLength(1, GridUnitType.Star));
        }
        if (buttons is { Length: > 0 })
        {
            // All but the last are tagged: for Enter Key and Buy License only Enter Key is tagged,
            // and a single button gets no tag at all.
            foreach (var b in buttons[..^1]) b.Tag = ExtraTag;
            var extra = Mac.Line(buttons);
            extra.Spacing = 6;
            extra.Margin = new Thickness(4, 0, 0, 0);
            Add(extra, GridLength.Auto);
        }
        // The longer explanation is a tooltip only, and only when one is given.
        if (detail.Length > 0) ToolTipService.SetToolTip(row, detail);
        AutomationProperties.SetAutomationId(row, "LicenseStatus");
        // The accessible name joins the version and the text with the same dot the bar shows, or
        // is just the version without text.
        AutomationProperties.SetName(row, text.Length > 0 ? $"{version} · {text}" : version);
        return row;
    }
}
