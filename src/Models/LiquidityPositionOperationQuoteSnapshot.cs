namespace LPGuardians.Models;

/// <summary>
/// Snapshot immuable d'un quote préparé pour une transition simulée LP.
/// Ne contient aucune clé privée, aucune seed phrase et aucune notion de signature.
/// </summary>
public sealed class LiquidityPositionOperationQuoteSnapshot
{
    public LiquidityPositionOperationType OperationType { get; init; }

    public bool IsAvailable { get; init; }

    public string UnavailableReason { get; init; } = string.Empty;

    public DateTimeOffset? QuotedAtUtc { get; init; }

    public string SourceName { get; init; } = string.Empty;

    public decimal? EstimatedTotalTransitionCostUsd { get; init; }

    public decimal? EstimatedSlippagePercent { get; init; }

    public decimal? EstimatedNetworkFeeUsd { get; init; }

    public decimal? EstimatedProtocolFeeUsd { get; init; }

    /// <summary>
    /// True only when the quote is available and both total cost and slippage are known. Network
    /// and protocol fees are not required. Example: available, cost 2.5, slippage null gives false.
    /// </summary>
    public bool HasCompleteGuardrailInputs =>
        IsAvailable
        && EstimatedTotalTransitionCostUsd.HasValue
        && EstimatedSlippagePercent.HasValue;
}
