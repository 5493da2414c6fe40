/*
 * Resolves one pair into the real folders it runs between on a given machine. Each path and the
 * skip set is computed lazily and then kept. Callers can plan with a mode, limit or exclusions
 * other than the pair's saved ones, and Ways lists the source and destination for each direction
 * the mode allows.
 */
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>
/// One pair turned into the folders it's running between, on this PC.
///
/// Each part (path normalisation, share lookup, skips) is worked out only when something asks
/// for it, and then kept.
/// </summary>
public sealed class PairPlan
{
    private readonly Lazy<IgnoreSet> _skips;
    private readonly Lazy<string> _pc, _share, _other;

    public PairPlan(Pair p, string vault = "", Machine? machine = null, string? mode = null, string? limit = null, IReadOnlyList<string>? excludes = null)
    {
        // The full name is needed because the Machine property hides the type of the same name
        // inside this class.
        Machine = machine ?? NasSync.Core.Sync.Machine.This;
        Pair = p;
        Mode = mode ?? p.Mode;
        Limit = limit ?? p.Limit;
        IReadOnlyList<string> skip = excludes ?? p.Excludes;
        _skips = new(() => WholeFolders.Skips(p.Local, p.Nas, skip, vault, Machine));
        _pc = new(() => WholeFolders.Real(p.Local, Machine));
        // The NAS path as the machine's shares name it, or null when it isn't one.
        _share = new(() => Machine.Shared(PairCheck.Clean(p.Nas)));
        _other = new(() =>
        {
            string? share = _share.Value;
            // A shared name wins; otherwise a local far folder is resolved to its real path, and a
            // network one is only cleaned.
            return share is not null ? share : !OtherOnNetwork ? WholeFolders.Real(p.Nas, Machine) : PairCheck.Clean(p.Nas);
        });
    }
    public Pair Pair { get; }
    public Machine Machine { get; }
    public string Id => Pair.Id;
    public string Name => Pair.DisplayName;
    public string Mode { get; }
    public string Limit { get; }
    public IgnoreSet Skips => _skips.Value;
    public string Pc => _pc.Value;
    public string Other => _other.Value;
    /// <summary>Whether the far folder is on the network - the thing the alerts have always meant by "NAS".</summary>
    public bool OtherOnNetwork => _share.Value is not null || Machine.IsNetwork(PairCheck.Clean(Pair.Nas));

    /// <summary>No mode that rewrites the PC side and no limit, so nothing here can need the lock.</summary>
    public bool OnlyReads => !WholeFolders.ChangesPc(Mode) && Limit.Length == 0;

    /// <summary>One entry per direction the pair runs: whether the source is on the network, its path, then the same for the destination.</summary>
    internal IEnumerable<(bool, string, bool, string)> Ways()
    {
        // The PC-to-far entry is left out when ToPcSide holds for the mode, and the far-to-PC
        // entry when ToNasSide does; a mode with neither yields both, PC-to-far first, and the PC
        // side is always flagged as not on the network.
        if (!PairModes.ToPcSide(Mode))
            yield return new(false, Pc, OtherOnNetwork, Other);
        if (!PairModes.ToNasSide(Mode))
            yield return new(OtherOnNetwork, Other, false, Pc);
    }
}
