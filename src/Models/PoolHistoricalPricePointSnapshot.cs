/*
 * One timestamped observation of a pool's price, daily volume, daily fees and TVL, each null when
 * not recorded.
 */
namespace LPGuardians.Models;

public sealed class PoolHistoricalPricePointSnapshot
{
    public DateTimeOffset TimestampUtc { get; init; }

    public decimal? PoolPrice { get; init; }

    public decimal? Volume24hUsd { get; init; }

    public decimal? Fee24hUsd { get; init; }

    public decimal? TvlUsd { get; init; }
}
