/*
 * Checks how PositionStrategyAdvisor.Analyze combines a strategy goal, a market regime with its
 * confidence, and the pool's price orientation into an alignment verdict. The helpers fix every
 * input but one: the pair is ETH/USDC, the confidence is 80, and the range recommendation sets
 * only the orientation. Each case can then change a single input and show its effect.
 */
namespace LPGuardians.Tests;

public class EngineStrategyAdvisorTests
{
    /// <summary>
    /// Token0 is always ETH and token1 USDC, so "ends in token0" in the cases below means ending in
    /// ETH.
    /// </summary>
    private static PositionStrategySettingsSnapshot Goal(PositionStrategyGoal goal, string target = "") => new()
    {
        Token0Symbol = "ETH",
        Token1Symbol = "USDC",
        StrategyGoal = goal,
        AccumulationTokenSymbol = target
    };

    private static MarketRegimeAnalysisSnapshot Regime(MarketRegime regime) => new() { Regime = regime, ConfidenceScore = 80 };

    private static MarketRegimeRangeRecommendationSnapshot Oriented(MarketPriceOrientation orientation) => new() { PriceOrientation = orientation };

    [Fact]
    public void RegimeAndOrientationSetTheTokenTheLpDriftsToward()
    {
        // The lowercase target still resolves to the pair's ETH, as the asserted symbol shows, so
        // target matching ignores case.
        var accumulateEth = Goal(PositionStrategyGoal.AccumulateToken, "eth");

        // Direct price falling in a bear market: the LP ends in token0.
        var aligned = PositionStrategyAdvisor.Analyze(accumulateEth, Regime(MarketRegime.Bear), Oriented(MarketPriceOrientation.Direct));
        Assert.Equal(PositionStrategyAlignment.Aligned, aligned.Alignment);
        Assert.Equal("ETH", aligned.ExpectedLpConversionTowardSymbol);

        // The goal and orientation are unchanged but the regime is bull. A rising direct price
        // moves the LP toward token1, USDC, which goes against the ETH target, so the result is a
        // conflict flagged for attention.
        var conflict = PositionStrategyAdvisor.Analyze(accumulateEth, Regime(MarketRegime.Bull), Oriented(MarketPriceOrientation.Direct));
        Assert.Equal(PositionStrategyAlignment.Conflict, conflict.Alignment);
        Assert.Equal("USDC", conflict.ExpectedLpConversionTowardSymbol);
        Assert.True(conflict.NeedsAttention);

        // An inverse quote falls in a bull market, so the LP ends in token0 again.
        var inverse = PositionStrategyAdvisor.Analyze(accumulateEth, Regime(MarketRegime.Bull), Oriented(MarketPriceOrientation.Inverse));
        Assert.Equal(PositionStrategyAlignment.Aligned, inverse.Alignment);
    }

    [Fact]
    public void NoDirectionOrNoValidTargetGivesNoAlignment()
    {
        var accumulateEth = Goal(PositionStrategyGoal.AccumulateToken, "ETH");
        var direct = Oriented(MarketPriceOrientation.Direct);

        // Each case takes away one condition that the aligned case had: the regime is range, the
        // confidence is 59 instead of 80, the orientation is unknown, or the target is BTC, which
        // is outside the pair.
        foreach (var guidance in new[]
        {
            PositionStrategyAdvisor.Analyze(accumulateEth, Regime(MarketRegime.Range), direct),
            PositionStrategyAdvisor.Analyze(accumulateEth, new MarketRegimeAnalysisSnapshot { Regime = MarketRegime.Bull, ConfidenceScore = 59 }, direct),
            PositionStrategyAdvisor.Analyze(accumulateEth, Regime(MarketRegime.Bull), Oriented(MarketPriceOrientation.Unknown)),
            PositionStrategyAdvisor.Analyze(Goal(PositionStrategyGoal.AccumulateToken, "BTC"), Regime(MarketRegime.Bull), direct)
        })
        {
            Assert.Equal(PositionStrategyAlignment.Unknown, guidance.Alignment);
            Assert.False(guidance.HasDirectionalAssessment);
        }

        // Fee and balanced goals stay neutral whatever the market.
        Assert.Equal(PositionStrategyAlignment.Neutral,
            PositionStrategyAdvisor.Analyze(Goal(PositionStrategyGoal.BalancedExposure), Regime(MarketRegime.Bull), direct).Alignment);
        // MaximizeFees stays neutral even with an ETH target set, so a target on its own does not
        // make a goal directional.
        Assert.Equal(PositionStrategyAlignment.Neutral,
            PositionStrategyAdvisor.Analyze(Goal(PositionStrategyGoal.MaximizeFees, "ETH"), Regime(MarketRegime.Bull), direct).Alignment);
    }
}
