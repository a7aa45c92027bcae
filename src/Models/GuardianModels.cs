/*
 * Risk levels and recommendations, numbered implicitly, so reordering members changes their
 * values.
 */
namespace LPGuardians.Models;

public enum GuardianRiskLevel
{
    Low,
    Medium,
    High
}

public enum GuardianRecommendation
{
    Hold,
    Rebalance,
    Observe
}
