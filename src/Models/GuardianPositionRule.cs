namespace LPGuardians.Models;

/// <summary>
/// Rule of one position kept in the global settings; vacation mode checks its cost and slippage
/// limits.
/// </summary>
public sealed class GuardianPositionRule
{
    public bool EnableRangeGuardian { get; set; }
    public bool AllowSimulatedRangeAdjustments { get; set; }
    public double MaximumTransitionCostUsd { get; set; }
    public double MaximumSlippagePercent { get; set; }
}
