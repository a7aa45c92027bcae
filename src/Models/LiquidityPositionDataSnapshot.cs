/*
 * Carries the read data of one LP position: value, fees, PnL, range, allocation, per-token amounts
 * and prices, and figures comparing the position with simply holding the tokens.
 */
namespace LPGuardians.Models;

/// <summary>
/// Snapshot immuable des données de lecture d'une position LP.
/// </summary>
public sealed class LiquidityPositionDataSnapshot
{
    /// <summary>
    /// Position defaults to a new instance, so it is not null unless null is set explicitly.
    /// </summary>
    public LiquidityPosition Position { get; init; } = new();

    public decimal PortfolioValue { get; init; }

    /// <summary>
    /// Each Has…Data flag defaults to true, so a snapshot built without setting it reports the
    /// matching figure as present; non-nullable values such as PortfolioValue read 0 when unset,
    /// and only these flags tell that 0 apart from missing data.
    /// </summary>
    public bool HasPortfolioValueData { get; init; } = true;

    public decimal UnclaimedFees { get; init; }

    public decimal TotalFeesGenerated { get; init; }

    public bool HasUnclaimedFeesData { get; init; } = true;

    public bool HasTotalFeesGeneratedData { get; init; } = true;

    public decimal LpPnl { get; init; }

    public bool HasLpPnlData { get; init; } = true;

    /// <summary>
    /// Nullable figures such as this one need no flag, because null itself marks them as missing.
    /// </summary>
    public decimal? AprPercent { get; init; }

    public decimal LpPerformancePercent { get; init; }

    public bool HasLpPerformanceData { get; init; } = true;

    public decimal? MinPrice { get; init; }

    public decimal? MaxPrice { get; init; }

    public bool HasRangeStateData { get; init; } = true;

    public bool HasCurrentAllocationData { get; init; } = true;

    public decimal? PoolPrice { get; init; }

    public decimal? Earning24h { get; init; }

    public decimal? Token0ValueUsd { get; init; }

    public decimal? Token1ValueUsd { get; init; }

    public decimal? Token0Amount { get; init; }

    public decimal? Token1Amount { get; init; }

    public decimal? Token0PriceUsd { get; init; }

    public decimal? Token1PriceUsd { get; init; }

    public int? Token0Decimals { get; init; }

    public int? Token1Decimals { get; init; }

    public decimal? PoolSwapFeePercent { get; init; }

    public decimal? ImpermanentLoss { get; init; }

    public decimal? HodlEstimatedValue { get; init; }

    public decimal? HodlPerformancePercent { get; init; }

    public decimal? LpVsHodlPerformanceValueGap { get; init; }

    public DateTimeOffset? LastUpdatedUtc { get; init; }
}
