/*
 * Kinds of guardian history entries and three severity levels, all explicitly numbered.
 */
namespace LPGuardians.Models;

public enum GuardianHistoryEventType
{
    Decision = 0,
    Simulation = 1,
    RangeAlert = 2,
    RangeRecovery = 3,
    Analysis = 4,
    Rebalance = 5
}

public enum GuardianHistorySeverity
{
    Normal = 0,
    Positive = 1,
    Warning = 2
}
