/*
 * Bundles the app's at-a-glance state: a light for file sync, mounting, protection and overall,
 * the items needing attention, and whether the agent runs.
 */
namespace NasSync.Core.Status;

/// <summary>
/// The app's state at a glance: a light for each area, what needs attention, and whether the agent is running.
/// </summary>
public sealed record Overview(
    Light FileSync, Light Mount, Light Protect, Light Overall,
    IReadOnlyList<string> Attention, bool AgentRunning)
{
    /// <summary>
    /// The extra lights default to Tone.Off with a placeholder caption, so an overview built
    /// without them shows those areas as off.
    /// </summary>
    public Light Notes { get; init; } = new("Not set up", Tone.Off);
    public Light FillSpill { get; init; } = new("No cloud drives", Tone.Off);
    public int Conflicts { get; init; }
    public Light Drives { get; init; } = new("No drives yet", Tone.Off);
    public IReadOnlyList<(string, Light)> Sections { get; set; } = Array.Empty<(string, Light)>();
}
