/*
 * Estimates the cost of a first position entry. Its cost parts are nullable, so an unknown cost
 * stays distinct from a zero cost.
 */
namespace LPGuardians.Models;

public sealed class FirstPositionEntryCostEstimateSnapshot
{
    public decimal? PoolFeePercent { get; init; }
    /// <summary>
    /// A known value must be non-negative; a negative value counts as unknown, the same as null.
    /// </summary>
    public bool HasKnownPoolFee => PoolFeePercent.HasValue && PoolFeePercent.Value >= 0m;
    public decimal? SwapNotionalUsd { get; init; }
    public decimal? EstimatedSwapFeeUsd { get; init; }
    public bool HasKnownSwapNotional => SwapNotionalUsd.HasValue && SwapNotionalUsd.Value >= 0m;
    public bool HasKnownSwapFeeUsd => EstimatedSwapFeeUsd.HasValue && EstimatedSwapFeeUsd.Value >= 0m;
    public decimal? GasUsd { get; init; }
    public decimal? SlippageUsd { get; init; }
    public decimal? PriceImpactUsd { get; init; }
    /// <summary>
    /// The swap fee must be known and non-negative, while gas, slippage and price impact need only
    /// be present, so a negative gas value still counts as complete.
    /// </summary>
    public bool HasCompleteExecutionCost =>
        HasKnownSwapFeeUsd &&
        GasUsd.HasValue &&
        SlippageUsd.HasValue &&
        PriceImpactUsd.HasValue;
    /// <summary>
    /// This default status text stands until an initializer sets another.
    /// </summary>
    public string Status { get; init; } = "COUT TOTAL INCONNU";
    public string Summary { get; init; } = string.Empty;
    public string Explanation { get; init; } = string.Empty;
}
