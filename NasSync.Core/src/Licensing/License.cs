/*
 * Two types make up the licensing data: LicenseInfo, an immutable record the engine consults and
 * the UI renders, and LicenseOptions, the licence client's configuration. Both take most defaults
 * from LicenseStore, so a bare instance carries the store's URLs, API, organization and its choice
 * of whether licensing is configured. LicenseInfo derives its convenience values from Tier, Plan
 * and State: Tier Business or Plan "business" each make IsBusiness true, and any State that
 * StateWord's switch does not list reads as "expired". LicenseOptions requires only Folder. Its
 * server, key classifier, machine identity and UTC clock are init-only hooks that tests or tools
 * can replace.
 */
using System.Text.Json;

namespace NasSync.Core.Licensing;

/// The running engine's view of the license: what to say and what to allow.
/// Computed elsewhere (<see cref="LicenseStore"/>); a value object the UI
/// renders and the engine consults.
public sealed record LicenseInfo
{
    /// What state the license is in.
    public LicenseKind State { get; init; }

    /// The product tier; Pro unless set.
    public Tier Tier { get; init; } = Tier.Pro;

    /// Length of the trial in days: 7.
    public int TrialDays { get; init; } = 7;

    /// Days left of the trial.
    public int DaysLeft { get; init; }

    /// The plan label.
    public string Plan { get; init; } = "";

    /// The licensee's name and email; empty when the key carries none.
    public string Name { get; init; } = "";
    /// <summary>
    /// Defaults to an empty string, not null, like Name. Being init-only, it changes only through
    /// an object initializer or through a with-expression that produces a new record.
    /// </summary>
    public string Email { get; init; } = "";

    /// The licensed key, or empty.
    public string Key { get; init; } = "";

    /// When the license ends, in Unix seconds; unset when there is none.
    public double? Until { get; init; }

    /// That last, as text.
    public string UntilText { get; init; } = "";

    /// The page where people buy a key.
    public string BuyUrl { get; init; } = LicenseStore.BuyUrl;

    /// The renewal page for a key already bought.
    public string RenewUrl { get; init; } = LicenseStore.RenewUrl;

    /// The subscription checkout.
    public string SubscribeUrl { get; init; } = LicenseStore.SubscribeUrl;

    /// The buyer's billing portal.
    public string ManageUrl { get; init; } = LicenseStore.ManageUrl;

    /// NAS Sync Business pricing page.
    public string BusinessBuyUrl { get; init; } = "https://vendor.example/pricing.html#business";

    /// True for NAS Sync Basic.
    public bool Basic => Tier == Tier.Basic;

    /// True for NAS Sync Business, keys with the old plan label included.
    public bool IsBusiness => Tier == Tier.Business || Plan == "business";

    /// Long product name for banners that describe the current tier.
    public string TierName => Tier == Tier.Business ? "NAS Sync Business" : (Basic ? "NAS Sync Basic" : "NAS Sync Pro");

    /// Short state word for compact UI.
    public string StateWord => State switch
    {
        LicenseKind.NotEnforced => "free",
        LicenseKind.Licensed => "licensed",
        LicenseKind.UpdatesEnded => "updates-ended",
        LicenseKind.SubscriptionEnded => "subscription-ended",
        LicenseKind.Trial => "trial",
        _ => "expired",
    };
}

/// Where and how the client reads its configuration. In the app this comes
/// from the build; tests can point it anywhere.
public sealed class LicenseOptions
{
    /// Whether licensing is enforced; follows the store configuration by default.
    public bool Enabled { get; init; } = LicenseStore.Configured;
    /// Folder holding the license file.
    public required string Folder { get; init; }
    /// The license backend.
    public ILicenseServer Server { get; init; } = new Polar(LicenseStore.Api);
    /// <summary>
    /// Classifies a key string into a KeyKind, and its nullable result lets it return no kind at
    /// all. It defaults to LicenseStore.KindOf and, like Server and UtcNow, can be replaced when
    /// the options are built.
    /// </summary>
    public Func<string, KeyKind?> KindOf { get; init; } = LicenseStore.KindOf;
    /// Optional trial text; null when unset.
    public string? TrialCopy { get; init; }
    /// The organization key stored with new local keys. Official builds use
    /// the store organization; tests and tools may override it.
    public string Organization { get; init; } = LicenseStore.Current.Organization;
    /// The machine's name.
    public string ComputerName { get; init; } = Environment.MachineName;
    /// The machine identity a seat key binds; override it in tests.
    public string MachineId { get; init; } = "pc";
    /// Whether the credential vault is used; off by default.
    public bool UseVault { get; init; } = false;
    /// Clock source (UTC), injectable for tests and tools.
    public Func<DateTime> UtcNow { get; init; } = () => DateTime.UtcNow;
    /// The build's date as Unix seconds.
    public double BuildDate { get; init; }
}
