/*
 * SafetyCheck's other half: the fixed values the checks share (the walk's options, the ransomware
 * names, the looks and pause files, the verdict of a stopped check, the notes' key), Begins, which
 * every check calls first to carry over what an unfinished run let through, and StartRestore, the
 * open file that tells Allow a restore is going on.
 */
using System.Buffers;
using NasSync.Engine;

namespace NasSync.Core.Sync;

public sealed partial class SafetyCheck
{
    static SafetyCheck()
    {
        // Hidden and system files count as much as any other: nothing is skipped by attribute.
        OneFolder = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = false,
            AttributesToSkip = 0,
            ReturnSpecialDirectories = false,
        };
        RansomExtensions =
        [
            "locky", "zepto", "odin", "thor", "aesir", "osiris", "cerber", "cerber2", "cerber3",
            "wcry", "wncry", "wnry", "wncryt", "crypt", "crypz", "cryp1", "cryptolocker", "crypted",
            "encrypted", "enc1", "locked", "lockbit", "ryk", "ryuk", "conti", "phobos",
            "makop", "sodinokibi", "revil", "petya", "globeimposter", "dharma", "onion",
            "vvv", "ezz", "exx", "crinf", "r5a", "xrnt", "xtbl", "bleep", "locklock", "ha3",
        ];
        // Notes the attackers leave in every folder; matched anywhere in a path, without regard to case.
        RansomNotes = SearchValues.Create(
        [
            "how_to_decrypt", "how to decrypt", "how_to_recover", "decrypt_instruction", "decrypt-instruction",
            "help_decrypt", "help_restore", "help_your_files", "readme_for_decrypt", "restore_my_files",
            "how_to_back_files", "!!!_read_me", "@please_read_me@", "#decrypt_my_files#", "recovery_key.txt",
        ], StringComparison.OrdinalIgnoreCase);
        Looks = ["current", Before, "after", "look"];
        OfPause = ["tripped", "changes", "held", "allow", Where, "about", PcSide + Shown, NasSide + Shown];
        Ended = new SafetyVerdict(SafetyVerdictKind.Unreadable, "the check was stopped");
        NotesKey = PairRunner.SafetyKey(NotesSync.Id);
    }

    /// <summary>
    /// A check is starting. What a run that passed but never saved let through becomes what the
    /// next one goes by, and the looks of that run go; with the guard off, nothing judged is kept,
    /// since nothing is judged against it.
    /// </summary>
    private void Begins(string key, IReadOnlyList<string> sides, IgnoreSet? ignores, bool enabled)
    {
        if (!enabled)
        {
            JudgedGo(key);
            LooksGo(key);
            return;
        }
        if (!Has(key, Passed))
        {
            LooksGo(key);
            return;
        }
        try
        {
            Carry(key, ignores);
        }
        catch (DamagedException)
        {
            JudgedGo(key);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A note that can't be carried is dropped, so a stale one never vouches for later lists.
            RemoveFile(key, Passed);
        }
        LooksGo(key);
    }

    /// <summary>
    /// Holds the pair's restore file open until disposed, so Allow refuses while the restore
    /// goes on. Throws when another restore holds it already.
    /// </summary>
    public IDisposable StartRestore(string key)
    {
        Directory.CreateDirectory(Folder);
        var file = FileFor(key, Restores);
        var held = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        Restoring?.Invoke(key);
        return held;
    }
}
