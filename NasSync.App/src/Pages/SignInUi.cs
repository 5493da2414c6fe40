/*
 * Shows a confirmation dialog and, only if the person picks the primary button, removes the
 * credential stored for the host, logs it, and turns the outcome into a message plus a failure
 * flag for the caller to display. Shared app state is refreshed afterwards whether the removal
 * worked or threw.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml.Controls;
using NasSync.Core;
using NasSync.Core.Nas;

namespace NasSync.App.Pages;

/// <summary>
/// What the app says to someone about the sign-in saved for a NAS.
/// </summary>
internal static class SignInUi
{
    /// <summary>
    /// Asks first, then has Windows forget the password saved for this NAS. Shares that are
    /// mounted stay mounted. Returns null when the person declines, otherwise the message to
    /// show and whether it reports a failure.
    /// </summary>
    public static async Task<(string Message, bool Bad)?>
        ForgetAsync(
            string host
        )
    {
        var consent = await Ui.ShowAsync(
            new Dialog
            {
                Badge = "\ue8d7",
                Tint = Ui.Orange,
                Icon = "NASMount",
                Title = "Forget the saved sign-in?",
                Subtitle = $"Windows forgets the password saved for {host}.",
                Points = new[]
                {
                    "Shares that are mounted stay mounted until you sign out of Windows.",
                    "After that they need a new sign-in.",
                },
                Primary = "Forget",
            }
        );

        // Any answer but the primary button, including closing the dialog, counts as declining,
        // and null tells the caller there is nothing to report.
        if (consent != ContentDialogResult.Primary)
        {
            return null;
        }

        try
        {
            Credentials.Delete(host);
            Log.Write(
                "app",
                $"the saved sign-in for {host} was removed"
            );
            return ($"The saved sign-in for {host} was removed.", false);
        }
        catch (Win32Exception e)
        {
            // Only a Win32Exception becomes a message; any other exception passes through to the
            // caller, though the finally block still runs first.
            return ($"Windows couldn't remove it: {e.Message}", true);
        }
        finally
        {
            // Runs after success and after a caught or uncaught failure alike.
            AppState.Current.Refresh();
        }
    }
}
