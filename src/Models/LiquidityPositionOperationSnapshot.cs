/*
 * Holds an init-only description of one proposed liquidity position operation: the target position
 * and tokens, requested amounts or percentages, cost and slippage estimates, quote source and
 * guardrail outcome. Every property is set once when the object is built and nothing is computed
 * here, so any consistency between fields depends on the code that fills it.
 */
namespace LPGuardians.Models;

public sealed class LiquidityPositionOperationSnapshot
{
    public LiquidityPositionOperationType OperationType { get; init; }
    public bool IsAvailable { get; init; }
    /// <summary>
    /// Text properties default to empty strings, so an unset value reads as empty rather than null.
    /// </summary>
    public string UnavailableReason { get; init; } = string.Empty;
    public string Protocol { get; init; } = string.Empty;
    public int ChainId { get; init; }
    public string PoolAddress { get; init; } = string.Empty;
    public string PositionId { get; init; } = string.Empty;
    public string PositionKey { get; init; } = string.Empty;
    public string Token0Symbol { get; init; } = string.Empty;
    public string Token1Symbol { get; init; } = string.Empty;
    public string Token0Address { get; init; } = string.Empty;
    public string Token1Address { get; init; } = string.Empty;
    /// <summary>
    /// Decimal counts and amounts are nullable, so an unknown value stays distinct from zero.
    /// </summary>
    public int? Token0Decimals { get; init; }
    public int? Token1Decimals { get; init; }
    public decimal? Token0Amount { get; init; }
    public decimal? Token1Amount { get; init; }
    public decimal? EstimatedValueUsd { get; init; }
    public decimal? EstimatedNetworkFeeUsd { get; init; }
    public decimal? EstimatedProtocolFeeUsd { get; init; }
    /// <summary>
    /// The Requested fields give separate ways to size the request (USD, per-token amounts,
    /// percentage); nothing here enforces which ones, or how many, are set.
    /// </summary>
    public decimal? RequestedAmountUsd { get; init; }
    public decimal? RequestedToken0Amount { get; init; }
    public decimal? RequestedToken1Amount { get; init; }
    public decimal? RequestedPercentage { get; init; }
    public decimal? TargetRangeWidthPercent { get; init; }
    public decimal? TargetToken0AllocationPercent { get; init; }
    public decimal? TargetToken1AllocationPercent { get; init; }
    /// <summary>
    /// The Max fields are limits, while the KnownMinimum and Estimated fields are computed figures;
    /// this type does not compare them.
    /// </summary>
    public decimal? MaxSlippagePercent { get; init; }
    public decimal? MaxEstimatedTransitionCostUsd { get; init; }
    public decimal? KnownMinimumTransitionCostUsd { get; init; }
    public decimal? EstimatedTotalTransitionCostUsd { get; init; }
    public decimal? EstimatedSlippagePercent { get; init; }
    public DateTimeOffset? QuoteTimestampUtc { get; init; }
    public string QuoteSourceName { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to Unresolved when no guardrail result is set.
    /// </summary>
    public LiquidityPositionOperationGuardrailStatus GuardrailStatus { get; init; } = LiquidityPositionOperationGuardrailStatus.Unresolved;
    public string GuardrailSummary { get; init; } = string.Empty;
    /// <summary>
    /// These three flags default to true, so a snapshot is simulation-only, needs external wallet
    /// confirmation and is marked non-custodial unless the builder sets otherwise.
    /// </summary>
    public bool SimulationOnly { get; init; } = true;
    public bool RequiresExternalWalletConfirmation { get; init; } = true;
    public bool IsNonCustodial { get; init; } = true;

    /// <summary>
    /// Unlike the flags above, defaults to false, so readiness has to be set explicitly.
    /// </summary>
    public bool IsReadyForExternalConfirmation { get; init; }

    public string Summary { get; init; } = string.Empty;
}
