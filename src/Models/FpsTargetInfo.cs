/*
 * An immutable record describing which process FPS is measured for, or why there is none, with
 * shared factories for the disabled and no-target cases.
 */
namespace PelsaTo.App.Models;

public sealed record FpsTargetInfo(int? Pid, string? ProcessName, string? WindowTitle, string Status, string? Reason)
{
    /// <summary>
    /// The pattern is false for both null and 0, so only a positive process id counts as a target.
    /// </summary>
    public bool HasTarget => Pid is > 0;
    public static readonly FpsTargetInfo Disabled = new(null, null, null, "Disabled", "FPS disabled");
    /// <summary>
    /// Builds a "NoTarget" instance with all target fields null and the given reason.
    /// </summary>
    public static FpsTargetInfo None(string reason) => new(null, null, null, "NoTarget", reason);
}
