/*
 * Summarizes one liquidity position's figures: value, fees, profit and loss, APR, range bounds
 * against the pool price, token allocation and an LP-versus-hold comparison, alongside the
 * position itself.
 */
namespace LPGuardians.Models;

public sealed class PortfolioSnapshot
{
    /// <summary>
    /// Each Has...Data flag defaults to true and sits beside a non-nullable value, so the flag, not
    /// the value, tells whether a zero means missing data.
    /// </summary>
    public bool HasPortfolioValueData { get; init; } = true;

    public decimal PortfolioValue { get; init; }

    public bool HasUnclaimedFeesData { get; init; } = true;

    public decimal UnclaimedFees { get; init; }

    public bool HasTotalFeesGeneratedData { get; init; } = true;

    public decimal TotalFeesGenerated { get; init; }

    public bool HasLpPnlData { get; init; } = true;

    public decimal LpPnl { get; init; }

    /// <summary>
    /// Nullable values carry their own absence, unlike the flagged figures above.
    /// </summary>
    public decimal? AprPercent { get; init; }

    public bool HasLpPerformanceData { get; init; } = true;

    public decimal LpPerformancePercent { get; init; }

    public bool HasRangeStateData { get; init; } = true;

    public decimal? MinPrice { get; init; }

    public decimal? MaxPrice { get; init; }

    public decimal? PoolPrice { get; init; }

    public decimal? Earning24h { get; init; }

    public bool HasCurrentAllocationData { get; init; } = true;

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

    /// <summary>
    /// The hold figures are non-nullable and default to zero; HasHodlComparison, which defaults to
    /// false, says whether they hold a real comparison.
    /// </summary>
    public decimal HodlPerformancePercent { get; init; }

    public decimal HodlEstimatedValue { get; init; }

    public decimal LpVsHodlPerformanceValueGap { get; init; }

    public bool HasHodlComparison { get; init; }

    /// <summary>
    /// Defaults to a new empty position rather than null.
    /// </summary>
    public LiquidityPosition Position { get; init; } = new();
}
