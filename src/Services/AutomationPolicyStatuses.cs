/*
 * Two status enums with the same member names. The first numbers them explicitly and the second
 * implicitly, giving the same values 0 to 4.
 */
namespace LPGuardians.Services;

public enum AutoMarketRangeAdjustmentStatus
{
    Inactive = 0,
    Waiting = 1,
    Incomplete = 2,
    Blocked = 3,
    ReadyForSimulation = 4
}

public enum VacationModePolicyStatus
{
    Inactive,
    Waiting,
    Incomplete,
    Blocked,
    ReadyForSimulation
}
