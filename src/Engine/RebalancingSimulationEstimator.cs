/*
 * Estimates the Guardian score a freshly rebalanced position would get. EstimateGuardianScore
 * builds a hypothetical range: the recommendation's proposed bounds when present, otherwise a
 * symmetric band around the current pool price. It places that range in a copied portfolio whose
 * position uses the target allocation and is in range, then runs it through PositionRangeAnalyzer
 * and the supplied GuardianEngine. It returns null when no valid range can be formed or the engine
 * reports insufficient data.
 */
using LPGuardians.Models;

namespace LPGuardians.Engine;

public static class RebalancingSimulationEstimator
{
    public static int? EstimateGuardianScore(
        PortfolioSnapshot current,
        PositionStrategySettingsSnapshot settings,
        GuardianEngine guardianEngine,
        MarketRegimeRangeRecommendationSnapshot? rangeRecommendation = null)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(guardianEngine);

        // The width setting must be positive even when a recommended range will be used instead.
        if (!current.PoolPrice.HasValue || current.PoolPrice.Value <= 0 || settings.TargetRangeWidthPercent <= 0)
        {
            return null;
        }

        var center = current.PoolPrice.Value;
        decimal simulatedMin;
        decimal simulatedMax;

        if (rangeRecommendation?.HasProposedRange == true)
        {
            simulatedMin = rangeRecommendation.ProposedMinPrice!.Value;
            simulatedMax = rangeRecommendation.ProposedMaxPrice!.Value;
        }
        else
        {
            // Half the width goes on each side. A 10% width around 2000 gives 0.05, so the band
            // runs from 1900 to 2100.
            var halfFraction = settings.TargetRangeWidthPercent / 200m;
            simulatedMin = center * (1m - halfFraction);
            simulatedMax = center * (1m + halfFraction);
        }

        // This rejects widths of 200% or more, which push the lower bound to zero or below, and
        // recommended bounds that are non-positive or inverted.
        if (simulatedMin <= 0 || simulatedMax <= simulatedMin)
        {
            return null;
        }

        // The simulation uses the target allocation configured in settings, not the live
        // allocation currently shown in the UI.
        var simulatedPosition = new LiquidityPosition
        {
            Id = current.Position.Id,
            ChainId = current.Position.ChainId,
            PoolAddress = current.Position.PoolAddress,
            Pair = current.Position.Pair,
            Protocol = current.Position.Protocol,
            Token0Symbol = current.Position.Token0Symbol,
            Token1Symbol = current.Position.Token1Symbol,
            Token0AllocationPercent = settings.TargetToken0AllocationPercent,
            Token1AllocationPercent = settings.TargetToken1AllocationPercent,
            IsInRange = true,
            SafetyDelay = current.Position.SafetyDelay,
            AutoRebalanceEnabled = false,
            AutoRebalanceProvider = current.Position.AutoRebalanceProvider
        };

        // Performance and fee fields are copied from the live snapshot, while the range and pool
        // price are replaced by the simulated ones. HasRangeStateData is forced true. Fields not
        // listed here, such as token amounts and USD values, keep their defaults.
        var portfolio = new PortfolioSnapshot
        {
            PortfolioValue = current.PortfolioValue,
            HasPortfolioValueData = current.HasPortfolioValueData,
            UnclaimedFees = current.UnclaimedFees,
            HasUnclaimedFeesData = current.HasUnclaimedFeesData,
            TotalFeesGenerated = current.TotalFeesGenerated,
            HasTotalFeesGeneratedData = current.HasTotalFeesGeneratedData,
            LpPnl = current.LpPnl,
            HasLpPnlData = current.HasLpPnlData,
            AprPercent = current.AprPercent,
            LpPerformancePercent = current.LpPerformancePercent,
            HasLpPerformanceData = current.HasLpPerformanceData,
            MinPrice = simulatedMin,
            MaxPrice = simulatedMax,
            PoolPrice = center,
            HasRangeStateData = true,
            Earning24h = current.Earning24h,
            HasCurrentAllocationData = current.HasCurrentAllocationData,
            ImpermanentLoss = current.ImpermanentLoss,
            HodlPerformancePercent = current.HodlPerformancePercent,
            HodlEstimatedValue = current.HodlEstimatedValue,
            LpVsHodlPerformanceValueGap = current.LpVsHodlPerformanceValueGap,
            HasHodlComparison = current.HasHodlComparison,
            Position = simulatedPosition,
        };

        // The simulated range analysis is computed first because Evaluate takes it alongside the
        // portfolio.
        var simulatedRange = PositionRangeAnalyzer.Analyze(portfolio, settings);
        var decision = guardianEngine.Evaluate(portfolio, simulatedRange);

        // A score is reported only when the engine itself judged the data sufficient.
        return decision.HasSufficientData ? decision.Score : null;
    }
}
