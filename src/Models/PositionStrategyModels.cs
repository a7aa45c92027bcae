/*
 * Strategy goals for a position, and how a strategy aligns, with Unknown as zero.
 */
namespace LPGuardians.Models;

public enum PositionStrategyGoal
{
    MaximizeFees = 0,
    AccumulateToken = 1,
    BalancedExposure = 2
}

public enum PositionStrategyAlignment
{
    Unknown = 0,
    Neutral = 1,
    Aligned = 2,
    Conflict = 3
}
