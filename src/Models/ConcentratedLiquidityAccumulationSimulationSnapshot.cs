/*
 * Holds the result of simulating a concentrated-liquidity entry that swaps one token into another
 * toward a target token: proposed token amounts, their USD values and allocation shares, the swap
 * notional, and two optional groups comparing the target amount now, at entry and after a price
 * move to a named boundary.
 */
namespace LPGuardians.Models;

public sealed class ConcentratedLiquidityAccumulationSimulationSnapshot
{
    public bool IsAvailable { get; init; }
    public string UnavailableReason { get; init; } = string.Empty;
    public string SwapFromTokenSymbol { get; init; } = string.Empty;
    public string SwapToTokenSymbol { get; init; } = string.Empty;
    public string TargetTokenSymbol { get; init; } = string.Empty;
    public decimal ProposedToken0Amount { get; init; }
    public decimal ProposedToken1Amount { get; init; }
    public decimal ProposedToken0ValueUsd { get; init; }
    public decimal ProposedToken1ValueUsd { get; init; }
    public decimal ProposedToken0AllocationPercent { get; init; }
    public decimal ProposedToken1AllocationPercent { get; init; }
    public decimal SwapNotionalUsd { get; init; }
    /// <summary>
    /// Nullable, unlike SwapNotionalUsd, so an unknown fee stays distinct from a zero fee.
    /// </summary>
    public decimal? EstimatedSwapFeeUsd { get; init; }
    public string Summary { get; init; } = string.Empty;
    public string Explanation { get; init; } = string.Empty;
    /// <summary>
    /// Flag for the nullable target amounts that follow; nothing here ties the flag to those values
    /// being set, so readers should check both.
    /// </summary>
    public bool HasAccumulationTarget { get; init; }
    public decimal? CurrentTargetAmount { get; init; }
    public decimal? ProposedEntryTargetAmount { get; init; }
    public decimal? ProposedEntryTargetDelta { get; init; }
    public bool HasDirectionalScenario { get; init; }
    public decimal? DirectionalPoolPrice { get; init; }
    public string DirectionalBoundaryName { get; init; } = string.Empty;
    public decimal? DirectionalTargetAmount { get; init; }
    public decimal? DirectionalTargetDeltaFromCurrent { get; init; }
    /// <summary>
    /// Three states: null leaves the direction's effect on the target unstated, apart from true or
    /// false.
    /// </summary>
    public bool? DirectionalFavorsTargetAccumulation { get; init; }
}
