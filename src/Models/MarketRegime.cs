/*
 * Market regimes; Unknown is zero, so an unset value reads as Unknown.
 */
namespace LPGuardians.Models;

public enum MarketRegime
{
    Unknown = 0,
    Bear = 1,
    Range = 2,
    Bull = 3
}
