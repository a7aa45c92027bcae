/*
 * Describes a pool found on a chain: protocol and factory identity, fee tier, TVL, price, both
 * tokens and statistics for 1 hour, 24 hours, 7 days and 30 days. Nested snapshots default to new
 * empty instances, so the computed pair symbol and volume ratio can read them without null checks
 * when they are left unset.
 */
namespace LPGuardians.Models;

public sealed class PoolDiscoverySnapshot
{
    public int ChainId { get; init; }

    public string ChainName { get; init; } = string.Empty;

    public string PoolAddress { get; init; } = string.Empty;

    public string ProtocolKey { get; init; } = string.Empty;

    public string ProtocolName { get; init; } = string.Empty;

    public string FactoryAddress { get; init; } = string.Empty;

    public int? ProtocolVersion { get; init; }

    public decimal? FeeTierRaw { get; init; }

    public decimal? TvlUsd { get; init; }

    public decimal? PoolPrice { get; init; }

    public int? TickSpacing { get; init; }

    public PoolTokenSnapshot Token0 { get; init; } = new();

    public PoolTokenSnapshot Token1 { get; init; } = new();

    public PoolPeriodStatsSnapshot Stats1h { get; init; } = new();

    public PoolPeriodStatsSnapshot Stats24h { get; init; } = new();

    public PoolPeriodStatsSnapshot Stats7d { get; init; } = new();

    public PoolPeriodStatsSnapshot Stats30d { get; init; } = new();

    /// <summary>
    /// Built when at least one symbol is non-blank, so a missing side leaves an empty slot, as in
    /// "ETH/"; empty only when both are blank.
    /// </summary>
    public string PairSymbol =>
        !string.IsNullOrWhiteSpace(Token0.Symbol) || !string.IsNullOrWhiteSpace(Token1.Symbol)
            ? $"{Token0.Symbol}/{Token1.Symbol}"
            : string.Empty;

    /// <summary>
    /// 24-hour volume divided by TVL, null when TVL is missing or not positive, which also avoids
    /// division by zero; for example 500000 volume on 2000000 TVL gives 0.25.
    /// </summary>
    public decimal? VolumeToTvl24hRatio =>
        TvlUsd is > 0m && Stats24h.VolumeUsd.HasValue
            ? Stats24h.VolumeUsd.Value / TvlUsd.Value
            : null;
}
