/*
 * Holds the two string constants naming the alert transport's security modes.
 */
namespace NasSync.Core;

public static class AlertSecurity
{
    public const string Ssl = "ssl";
    public const string StartTls = "starttls";
}
