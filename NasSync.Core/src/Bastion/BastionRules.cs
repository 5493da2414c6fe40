/*
 * Decisions made from signatures alone: pc and nas are each copy's current signature, and before
 * is the pair (PC, NAS) this PC recorded last time, or null. Prepare chooses what opening does and
 * Push what locking does, while Status and Overall turn state into a line of text and a Tone.
 */
namespace NasSync.Core.Bastion;

/// <summary>Deciding what opening and locking a Bastion should do.</summary>
public static class BastionRules
{
    /// <summary>Opening it: check which copy is newer, possibly make a new protected copy, bring this PC up to date, then mark it open.</summary>
    public static BastionPrepare Prepare(string? pc, string? nas, (string, string?)? before, bool pcIncomplete)
    {
        // An unfinished PC copy is never opened; it's pulled from the NAS when there is one.
        if (pcIncomplete) return nas == null ? BastionPrepare.Unfinished : BastionPrepare.Pull;
        if (pc == null && nas == null) return BastionPrepare.Missing;
        if (pc == null) return BastionPrepare.Pull;
        if (nas == null) return BastionPrepare.Open;     // nothing on the NAS to compare with
        // Both sides changed since the record and differ, so the user chooses; e.g. with before
        // (A, B): pc C and nas D give Choose, pc A and nas D give Pull, pc C and nas B give Open.
        // With no record, differing copies always ask.
        if (nas != before?.Item2 && pc != before?.Item1 && pc != nas)
            return BastionPrepare.Choose;
        return nas != before?.Item2 && pc == before?.Item1 ? BastionPrepare.Pull : BastionPrepare.Open;
    }

    /// <summary>Keeping: copy back to the NAS only what this PC changed since it was last here, and check first the NAS hasn't got something newer.</summary>
    public static (bool Brought, bool AtTheNasMoved) Push(string? pc, string? nas, (string, string?)? before, bool nasIncomplete)
    {
        // No record or an empty NAS signature in it never sets brought; e.g. before (A, B), nas D
        // and pc C sets it.
        var brought = nas != null && before is (_, var seen) && !string.IsNullOrEmpty(seen) && nas != seen && nas != pc;
        // Copying is needed when either side differs from the record, the NAS copy is marked
        // incomplete, or it is being kept aside.
        var atTheNasMoved = nas != before?.Item2 || before?.Item1 != pc || nasIncomplete || brought;
        return (brought, atTheNasMoved);
    }

    /// <summary>One line and a colour for where things stand; what the header and the window's top say.</summary>
    public static Light Status(string? busy, bool open, bool missing, bool pending, bool basic)
    {
        if (busy != null) return new(busy, Tone.Busy);
        if (!open) return missing ? new Light("Not found", Tone.Bad) :
            pending && !basic ? new Light("Locked · NAS copy waiting", Tone.Warn) : new Light("Locked", Tone.Good);
        return new("Unlocked", Tone.Busy);
    }

    /// <summary>One line and a colour for all the Bastions together: the only one, the first with a problem, or how many are unlocked, in the worst colour among them.</summary>
    public static Light Overall(IReadOnlyList<Light> all, int open)
    {
        if (all.Count == 0) return new("Not set up", Tone.Off);
        // Worst is the first tone present in the order Bad, Warn, Busy, Good.
        var worst = new[] { Tone.Bad, Tone.Warn, Tone.Busy, Tone.Good }.FirstOrDefault(t => all.Any(a => a.Tone == t), Tone.Good);
        if (all.Count == 1) return all[0];
        if (all.Any(a => a.Tone is Tone.Warn or Tone.Bad)) return new(all.First(a => a.Tone is Tone.Warn or Tone.Bad).Words, worst);
        return new(open == 0 ? $"All {all.Count} locked" : $"{open} of {all.Count} unlocked", worst);
    }
}
