/*
 * Which of Sign In and Forget Sign-in the window offers for a NAS, from the user Windows
 * Credential Manager keeps for the host and whether the agent says the host wants a sign-in.
 */
namespace NasSync.Core;

/// <summary>The sign-in actions a NAS gets.</summary>
public static class SignInOffer
{
    /// <summary>Sign In while no password is kept for the host, or while the agent says signing
    /// in is needed (<c>needed</c> holds why); Forget Sign-in while a password is kept.</summary>
    public static (bool SignIn, bool Forget) For(string? savedUser, string? needed) =>
        (string.IsNullOrEmpty(savedUser) || needed is not null, !string.IsNullOrEmpty(savedUser));
}
