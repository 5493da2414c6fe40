/*
 * Three licence enums whose defaults are Full, NotEnforced and Basic.
 */
namespace NasSync.Core.Licensing;

public enum KeyKind { Full, Renewal, Subscription, Business }
public enum LicenseKind { NotEnforced, Licensed, UpdatesEnded, SubscriptionEnded, Trial, Expired }
public enum Tier { Basic, Pro, Business }
