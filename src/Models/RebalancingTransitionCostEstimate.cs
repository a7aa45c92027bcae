/*
 * Holds the estimated swap cost of a rebalance: the two tokens, the notional in USD, the pool fee
 * rate and the resulting fee.
 */
namespace LPGuardians.Models;

public sealed class RebalancingTransitionCostEstimate
{
    public string FromTokenSymbol { get; init; } = string.Empty;

    public string ToTokenSymbol { get; init; } = string.Empty;

    public decimal SwapNotionalUsd { get; init; }

    public decimal PoolSwapFeePercent { get; init; }

    public decimal EstimatedSwapFeeUsd { get; init; }

    /// <summary>
    /// True whenever all three amounts are non-negative, so the zero defaults already count.
    /// </summary>
    public bool HasSwapFeeEstimate =>
        SwapNotionalUsd >= 0m &&
        PoolSwapFeePercent >= 0m &&
        EstimatedSwapFeeUsd >= 0m;

    /// <summary>
    /// Always false: only the swap fee is carried here.
    /// </summary>
    public bool HasCompleteTransitionCost => false;
}
