/*
 * Immutable record for one sync pair, set only at creation through init-only properties.
 */
namespace NasSync.Core.Sync;

/// <summary>양방향 동기화 쌍 하나 — 이름·종류(기본 NAS)·새 쌍/첫 실행 여부·모드·이동 여부.</summary>
public sealed record TwoWayPair
{
    public string Name { get; init; } = "";
    public string Kind { get; init; } = "NAS";
    public bool New { get; init; }
    public bool First { get; init; }
    /// <summary>
    /// Left unset, the mode is an empty string rather than null.
    /// </summary>
    public string Mode { get; init; } = "";
    public bool Moved { get; init; }
}
