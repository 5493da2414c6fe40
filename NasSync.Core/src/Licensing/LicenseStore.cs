/*
 * Holds the live and test store records and exposes the one chosen as Current through static
 * properties, so every URL, API address and benefit lookup follows that single field. KindOf maps
 * a purchased key's benefit id to a KeyKind by searching Current's lists, while TestKindOf
 * recognises fixed test strings whatever the store. Fallbacks keep the links usable when a store
 * has no renewal or subscription product. Configured is false for the Sandbox record as written,
 * because its organization, licence list and buy link are all empty.
 */
namespace NasSync.Core.Licensing;

// ---------------------------------------------------------------------------
// The store a key is checked against, and what kind of key each of its
// products sells.
//
// The kind of a key is found from the benefit id of the product it was sold as.
//
// THE BENEFIT IDS BELONG TO YOUR STORE. Copy yours from its dashboard.
// ---------------------------------------------------------------------------

/// <summary>One store's address, and the benefit ids that store gave its keys.</summary>
public sealed record PolarStore(
    string Api,
    string Organization,
    string[] License,
    string[] Renewal,
    string[] Subscription,
    string[] Business,
    string Buy,
    string Renew,
    string Subscribe,
    string Portal);

/// <summary>
/// What a key means, and where those keys are sold. Today it holds the LIVE store.
/// </summary>
public static class LicenseStore
{
    public const string UnlimitedInstance = "unlimited";
    /// <summary>
    /// A fixed address that does not follow Current, unlike the other links in this class, so it
    /// stays the same whichever store is in use.
    /// </summary>
    public const string BusinessBuyUrl = "https://nassync.example/pricing.html#business";

    /// Where a buyer goes FIRST.
    public static string BuyUrl => Current.Buy;

    /// Where someone whose RENEWAL has ended goes. A store with no renewal product
    /// has no separate door, so this is the same as <see cref="BuyUrl"/>.
    public static string RenewUrl =>
        Current.Renew.Length > 0 ? Current.Renew : Current.Buy;

    /// Where someone on the MONTHLY price goes. Empty when that store has no
    /// subscription product at all.
    public static string SubscribeUrl =>
        Current.Subscription.Length == 0 ? "" : Current.Subscribe;

    /// Where someone with one of our licences can change a card, or cancel.
    public static string ManageUrl => Current.Portal;

    /// The address this build talks to.
    public static string Api => Current.Api + "/v1/customer-portal/license-keys";

    /// True when the store above has everything the app asks it for.
    public static bool Configured =>
        Current.Organization.Length > 0 && Current.License.Length > 0 && Current.Buy.Length > 0;

    /// <summary>
    /// What kind of key this is, by the benefit of the product it was sold as, or
    /// null when no product of this store has that benefit.
    /// </summary>
    public static KeyKind? KindOf(string benefit)
    {
        // Empty input is rejected before any search, so an empty entry in a list can never match.
        // The lists are then checked in this order and the first hit wins: an id listed under both
        // License and Business yields Full, never Business. Matching uses exact, case-sensitive
        // string equality, so an id that differs only in letter case falls through to null.
        if (benefit.Length == 0) return null;
        if (Current.License.Contains(benefit)) return KeyKind.Full;
        if (Current.Renewal.Contains(benefit)) return KeyKind.Renewal;
        if (Current.Subscription.Contains(benefit)) return KeyKind.Subscription;
        if (Current.Business.Contains(benefit)) return KeyKind.Business;
        // An id that none of the four lists holds ends here, and so do the test strings, since no
        // list contains them.
        return null;
    }

    /// The kind a TEST key stands for, or null when this is not one.
    public static KeyKind? TestKindOf(string benefit) => benefit switch
    {
        "test-pro"      => KeyKind.Full,
        "test-renewal"  => KeyKind.Renewal,
        "test-monthly"  => KeyKind.Subscription,
        "test-business" => KeyKind.Business,
        _               => null
    };

    /// <summary>
    /// The live store.
    /// </summary>
    public static readonly PolarStore Live = new(
        Api: "https://api.polar.sh",
        Organization: "YOUR_ORGANIZATION_ID",
        License: ["YOUR_LICENSE_BENEFIT_ID_1", "YOUR_LICENSE_BENEFIT_ID_2"],
        Renewal: ["YOUR_RENEWAL_BENEFIT_ID"],
        Subscription: ["YOUR_SUBSCRIPTION_BENEFIT_ID"],
        Business: ["YOUR_BUSINESS_BENEFIT_ID_1", "YOUR_BUSINESS_BENEFIT_ID_2", "YOUR_BUSINESS_BENEFIT_ID_3", "YOUR_BUSINESS_BENEFIT_ID_4", "YOUR_BUSINESS_BENEFIT_ID_5"],
        Buy: "https://buy.polar.sh/YOUR_BUY_CHECKOUT_LINK",
        Renew: "https://buy.polar.sh/YOUR_RENEW_CHECKOUT_LINK",
        Subscribe: "https://buy.polar.sh/YOUR_SUBSCRIBE_CHECKOUT_LINK",
        Portal: "https://polar.sh/example-store/portal"
    );

    /// The test store.
    public static readonly PolarStore Sandbox = new(
        Api: "https://sandbox-api.polar.sh",
        Organization: "",
        License: [],
        Renewal: [],
        Subscription: [],
        Business: [],
        Buy: "",
        Renew: "",
        Subscribe: "",
        Portal: ""
    );

    /// The store this build uses.
    public static readonly PolarStore Current = Live;
}
