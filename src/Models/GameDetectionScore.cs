/*
 * Records how one process scored as a game candidate, with the rules that matched and the reasons
 * it was excluded.
 */
using System.Collections.Generic;

namespace PelsaTo.App.Models;

public sealed class GameDetectionScore
{
    public int ProcessId { get; init; }
    public string? ProcessName { get; init; }
    public string? ExecutablePath { get; init; }
    public string? WindowTitle { get; init; }
    public int Score { get; set; }
    public bool AutoShow { get; set; }
    public List<string> MatchedRules { get; } = new();
    public List<string> ExclusionReasons { get; } = new();
    /// <summary>
    /// Derived from AutoShow, so it is "AutoShow" when true and "Reject" when false.
    /// </summary>
    public string Decision => AutoShow ? "AutoShow" : "Reject";
    /// <summary>
    /// Joins both lists with commas inside brackets. With nothing matched or excluded it prints
    /// "matched=[] exclusions=[]".
    /// </summary>
    public override string ToString() =>
        $"{ProcessName} (pid {ProcessId}) score={Score} decision={Decision} matched=[{string.Join(",", MatchedRules)}] exclusions=[{string.Join(",", ExclusionReasons)}]";
}
