/*
 * Checks the guardian engine's score, recommendation and risk level together with the range
 * analyzer, whose output can be passed into Evaluate. Scores are sums of fixed contributions, so
 * each case spells out its terms. The range analysis measures the price against both bounds and
 * flags nearness against the alert threshold. That flag then adjusts the engine's score and can
 * override its verdict.
 */
namespace LPGuardians.Tests;

public class EngineGuardianTests
{
    /// <summary>
    /// A single engine instance serves every test in the class.
    /// </summary>
    private static readonly GuardianEngine Engine = new();

    // Demo figures: fees and unclaimed fees, LP 3.25 points under HODL, PnL -98.33.
    // In range that scores 50 + 20 + 8 + 4 + 2 - 2 = 82.
    private static PortfolioSnapshot Position(bool inRange, decimal? min, decimal? max, decimal? price) => new()
    {
        TotalFeesGenerated = 729m,
        UnclaimedFees = 15.26m,
        LpPnl = -98.33m,
        LpPerformancePercent = 24.14m,
        HodlPerformancePercent = 27.39m,
        HasHodlComparison = true,
        MinPrice = min,
        MaxPrice = max,
        PoolPrice = price,
        Position = new LiquidityPosition { IsInRange = inRange }
    };

    private static PositionStrategySettingsSnapshot Alert(decimal percent) => new() { RangeAlertThresholdPercent = percent };

    [Fact]
    public void DemoPositionInRangeIsHeld()
    {
        // The portfolio comes from the demo provider, so these expectations depend on its figures.
        var decision = Engine.Evaluate(new DemoLPGuardiansDataProvider().GetPortfolioSnapshot());

        Assert.Equal(82, decision.Score);
        Assert.Equal(GuardianRecommendation.Hold, decision.Recommendation);
        Assert.Equal(GuardianRiskLevel.Low, decision.RiskLevel);
        Assert.True(decision.HasSufficientData);
    }

    [Fact]
    public void MiddlingScoreInRangeIsObserved()
    {
        // 50 + 20 + 8 + 4 - 8 (PnL -200) = 74, one short of Hold.
        var decision = Engine.Evaluate(new PortfolioSnapshot
        {
            TotalFeesGenerated = 10m,
            UnclaimedFees = 1m,
            LpPnl = -200m,
            Position = new LiquidityPosition { IsInRange = true }
        });

        // 74 gives Observe where 82 gave Hold, so Hold needs at least 75.
        Assert.Equal(74, decision.Score);
        Assert.Equal(GuardianRecommendation.Observe, decision.Recommendation);
        Assert.Equal(GuardianRiskLevel.Medium, decision.RiskLevel);
    }

    [Fact]
    public void PriceInsideRangeGivesDistancesToEachBound()
    {
        var snapshot = Position(true, 90m, 120m, 100m);

        var range = PositionRangeAnalyzer.Analyze(snapshot, Alert(8m));
        Assert.True(range.HasRangePricing);
        // Distances are taken relative to the pool price: (100 - 90) / 100 = 10% and (120 - 100) /
        // 100 = 20%.
        Assert.Equal(10m, range.DistanceToLowerBoundPercent);
        Assert.Equal(20m, range.DistanceToUpperBoundPercent);
        Assert.Equal(10m, range.NearestBoundDistancePercent);
        Assert.Equal("BASSE", range.NearestBound);
        // (100 - 90) / (120 - 90) = 33.33% of the way from the lower bound to the upper bound.
        Assert.Equal(33.33m, Math.Round(range.PositionInsideRangePercent, 2));
        // 10% is above the 8% threshold, so there is no alert and the engine still holds.
        Assert.False(range.IsNearBoundary);
        Assert.Equal(GuardianRecommendation.Hold, Engine.Evaluate(snapshot, range).Recommendation);

        // The threshold is inclusive.
        Assert.True(PositionRangeAnalyzer.Analyze(snapshot, Alert(10m)).IsNearBoundary);
    }

    [Fact]
    public void OutOfRangeIsNearBoundaryAndRebalanceIsStudied()
    {
        var snapshot = Position(false, 90m, 120m, 130m);

        var range = PositionRangeAnalyzer.Analyze(snapshot, Alert(0m));
        // A price of 130, above the upper bound at 120, clamps the distance to 0 and the position
        // inside the range to 100%.
        Assert.Equal(0m, range.DistanceToUpperBoundPercent);
        Assert.Equal("HAUTE", range.NearestBound);
        Assert.Equal(100m, range.PositionInsideRangePercent);
        // Even a zero threshold flags it, since a 0% distance meets an inclusive threshold.
        Assert.True(range.IsNearBoundary);

        // 50 - 20 + 8 + 4 + 2 - 2 = 42.
        var decision = Engine.Evaluate(snapshot, range);
        Assert.Equal(42, decision.Score);
        // A score of 42 drops to Rebalance with high risk.
        Assert.Equal(GuardianRecommendation.Rebalance, decision.Recommendation);
        Assert.Equal(GuardianRiskLevel.High, decision.RiskLevel);
        Assert.True(decision.IsRebalanceRecommended);
    }

    [Fact]
    public void NearEdgeInRangeIsObservedWithPenaltyByDistance()
    {
        // Threshold 2%: 0.5% (ratio 0.25) costs 18, 0.8% (0.4) costs 14, 1.5% (0.75) costs 10,
        // and the alert overrides Hold even though the base score is 82.
        foreach (var (min, score) in new[] { (99.5m, 64), (99.2m, 68), (98.5m, 72) })
        {
            // Only the lower bound moves, and 130 keeps the upper side far from the price of 100.
            var snapshot = Position(true, min, 130m, 100m);
            var range = PositionRangeAnalyzer.Analyze(snapshot, Alert(2m));
            var decision = Engine.Evaluate(snapshot, range);

            Assert.True(range.IsNearBoundary);
            Assert.Equal(score, decision.Score);
            Assert.Equal(GuardianRecommendation.Observe, decision.Recommendation);
            Assert.Equal("SURVEILLER LA POSITION", decision.Summary);
            Assert.Contains("borne basse", decision.Explanation);
        }
    }

    [Fact]
    public void MissingRangeStateOrPricingGivesNoRangeVerdict()
    {
        // Unknown range state is never read as out of range.
        var noState = new PortfolioSnapshot { HasRangeStateData = false, Position = new LiquidityPosition { IsInRange = false } };
        var decision = Engine.Evaluate(noState);
        // Without range state the engine scores 0 and marks the data as insufficient instead of
        // assuming out of range.
        Assert.Equal(0, decision.Score);
        Assert.Equal(GuardianRecommendation.Observe, decision.Recommendation);
        Assert.False(decision.HasSufficientData);
        Assert.Equal("ÉTAT DE RANGE INDISPONIBLE", decision.Summary);

        // Inverted bounds give no pricing, so no near-edge alert reaches the engine.
        var inverted = Position(true, 120m, 90m, 100m);
        var range = PositionRangeAnalyzer.Analyze(inverted, Alert(50m));
        Assert.False(range.HasRangePricing);
        // The threshold is still echoed back even though no distances are computed.
        Assert.Equal(50m, range.AlertThresholdPercent);
        // 82 is the in-range base score, untouched by the 50% alert.
        Assert.Equal(82, Engine.Evaluate(inverted, range).Score);
    }

    [Fact]
    public void PnlExplanationReportsNoFeeAnomalyWhenTheTotalFeesAreMissing()
    {
        // Unclaimed fees of 5 set against a missing total must not produce the unusual-fee
        // wording.
        var snapshot = new PortfolioSnapshot { LpPnl = 10m, UnclaimedFees = 5m, HasTotalFeesGeneratedData = false };

        Assert.DoesNotContain("inhabituelle", LpPnlEducationFormatter.BuildExplanation(snapshot));
    }
}
