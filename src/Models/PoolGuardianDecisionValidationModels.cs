/*
 * Pool verdict levels and price orientation, where Unknown is the zero default.
 */
namespace LPGuardians.Models;

public enum PoolGuardianVerdict
{
    Observe = 0,
    Study = 1,
    StrongCandidate = 2
}

public enum MarketPriceOrientation
{
    Unknown = 0,
    Direct = 1,
    Inverse = 2
}
