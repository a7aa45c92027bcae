/*
 * Volume, fees and observed APR for one period, each null when unknown.
 */
namespace LPGuardians.Models;

public sealed class PoolPeriodStatsSnapshot
{
    public decimal? VolumeUsd { get; init; }

    public decimal? FeesUsd { get; init; }

    public decimal? ObservedApr { get; init; }
}
