/*
 * Checks the text detail that compares a rebalance swap's known fee with the configured
 * transition-cost cap when the strategy accumulates a token. The detail is null without an
 * accumulation target. Otherwise its status reports below the cap, above it, unresolved when the
 * fee is unknown, or unavailable.
 */
namespace LPGuardians.Tests;

public class MissingViabilityTests
{
    [Fact]
    public void MinimumTransitionCostDetailComparesTheKnownFeeWithTheCap()
    {
        // The baseline accumulates cbBTC from a USDC / cbBTC pair under a $2 cap. Each case below
        // changes only the swap's notional and fee.
        var settings = new PositionStrategySettingsSnapshot
        {
            Token0Symbol = "USDC", Token1Symbol = "cbBTC",
            StrategyGoal = PositionStrategyGoal.AccumulateToken, AccumulationTokenSymbol = "cbBTC",
            RangeAlertThresholdPercent = 5m, MaxEstimatedTransitionCostUsd = 2m
        };
        // The local factory builds an available USDC-to-cbBTC swap, so a case that calls it
        // differs only in notional and known fee.
        ConcentratedLiquidityAccumulationSimulationSnapshot Swap(decimal notional, decimal? fee) => new()
        {
            IsAvailable = true, SwapNotionalUsd = notional, EstimatedSwapFeeUsd = fee,
            SwapFromTokenSymbol = "USDC", SwapToTokenSymbol = "cbBTC"
        };

        // No accumulation target: the cap does not apply.
        Assert.Null(AccumulationRangeViabilityEvaluator.BuildMinimumTransitionCostDetail(
            Swap(500m, 1m), new PositionStrategySettingsSnapshot { MaxEstimatedTransitionCostUsd = 2m }, 1m));

        // The third argument is 0.5 here and 1 elsewhere; only this case checks the margin line it
        // produces.
        var within = AccumulationRangeViabilityEvaluator.BuildMinimumTransitionCostDetail(Swap(500m, 1.5m), settings, 0.5m)!;
        Assert.Contains("SOUS LE PLAFOND", within.Status);
        // Margin 5.5 % on the narrower (lower) side, ratio 0.5: -5.5 % / +11 % = 16.5 %.
        Assert.Contains(within.Lines, line => line.Contains("-5.5 % / +11 % = 16.5 %"));

        // A $2.50 fee is above the $2 cap.
        Assert.Contains("DÉPASSE", AccumulationRangeViabilityEvaluator.BuildMinimumTransitionCostDetail(Swap(500m, 2.5m), settings, 1m)!.Status);
        // An unknown fee on a $500 swap is reported as unresolved and is not counted as zero.
        Assert.Contains("NON RÉSOLU", AccumulationRangeViabilityEvaluator.BuildMinimumTransitionCostDetail(Swap(500m, null), settings, 1m)!.Status);
        // A negligible swap costs nothing known, even without a pool fee.
        Assert.Contains("SOUS LE PLAFOND", AccumulationRangeViabilityEvaluator.BuildMinimumTransitionCostDetail(Swap(0m, null), settings, 1m)!.Status);
        // An unavailable simulation still yields a detail with its own status. Null is kept for
        // the missing-target case only.
        Assert.Contains("INDISPONIBLE", AccumulationRangeViabilityEvaluator.BuildMinimumTransitionCostDetail(
            new ConcentratedLiquidityAccumulationSimulationSnapshot { UnavailableReason = "x" }, settings, 1m)!.Status);
    }
}
