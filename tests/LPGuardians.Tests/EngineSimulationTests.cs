namespace LPGuardians.Tests;

public class EngineSimulationTests
{
    private static readonly GuardianEngine Engine = new();

    // Position worth 1000 USD: 5 ETH at 100 USD and 500 USDC; the pool quotes USDC per ETH.
    private static PortfolioSnapshot EthUsdc(decimal? fee = 0.3m, decimal price = 100m) => new()
    {
        PoolPrice = price,
        Token0Amount = 5m,
        Token1Amount = 500m,
        Token0PriceUsd = 100m,
        Token1PriceUsd = 1m,
        PoolSwapFeePercent = fee,
        Position = new LiquidityPosition { Token0Symbol = "ETH", Token1Symbol = "USDC" }
    };

    private static PositionStrategySettingsSnapshot Accumulate(string token, decimal maxCost = 10m) => new()
    {
        StrategyGoal = PositionStrategyGoal.AccumulateToken,
        AccumulationTokenSymbol = token,
        TargetRangeWidthPercent = 20m,
        RangeAlertThresholdPercent = 5m,
        MaxEstimatedTransitionCostUsd = maxCost
    };

    private static MarketRegimeAnalysisSnapshot Regime(MarketRegime regime) => new() { Regime = regime, ConfidenceScore = 80 };

    private static readonly MarketRegimeRangeRecommendationSnapshot Range81To121 = new()
    {
        ProposedMinPrice = 81m,
        ProposedMaxPrice = 121m,
        IsRegimeAware = true,
        PriceOrientation = MarketPriceOrientation.Direct
    };

    private static AccumulationRangeOptimizationSnapshot Optimize(string token, MarketRegime regime, decimal? fee = 0.3m, decimal maxCost = 10m)
    {
        var current = EthUsdc(fee);
        var settings = Accumulate(token, maxCost);
        var guardianRange = MarketRegimeRangeAdvisor.Recommend(current, settings, new MarketDataSnapshot { ReferencePrice = 100m }, Regime(regime));
        return AccumulationRangeOptimizer.Optimize(current, settings, Regime(regime), guardianRange);
    }

    [Fact]
    public void RebalanceScoreIsTakenOnAnInRangeCentredRange()
    {
        var demo = new DemoLPGuardiansDataProvider();
        var settings = demo.GetPositionStrategySettingsSnapshot();
        var demoPortfolio = demo.GetPortfolioSnapshot();

        // The demo position carries no pool price: nothing to simulate.
        Assert.Null(RebalancingSimulationEstimator.EstimateGuardianScore(demoPortfolio, settings, Engine));

        // Out of range now; width 18 around 100 gives 91..109, 9% from each bound, over the 8% alert:
        // the demo figures score 82 once in range.
        var outOfRange = new PortfolioSnapshot
        {
            TotalFeesGenerated = demoPortfolio.TotalFeesGenerated,
            UnclaimedFees = demoPortfolio.UnclaimedFees,
            LpPnl = demoPortfolio.LpPnl,
            LpPerformancePercent = demoPortfolio.LpPerformancePercent,
            HodlPerformancePercent = demoPortfolio.HodlPerformancePercent,
            HasHodlComparison = true,
            PoolPrice = 100m,
            MinPrice = 110m,
            MaxPrice = 130m,
            Position = new LiquidityPosition { IsInRange = false }
        };
        Assert.Equal(82, RebalancingSimulationEstimator.EstimateGuardianScore(outOfRange, settings, Engine));

        // A proposed range wins over the width: 99..130 sits 1% from the lower bound, 1/8 of the alert, minus 18.
        var proposed = new MarketRegimeRangeRecommendationSnapshot { ProposedMinPrice = 99m, ProposedMaxPrice = 130m };
        Assert.Equal(64, RebalancingSimulationEstimator.EstimateGuardianScore(outOfRange, settings, Engine, proposed));

        // A width of 200% puts the lower bound at zero.
        var tooWide = new PositionStrategySettingsSnapshot { TargetRangeWidthPercent = 200m };
        Assert.Null(RebalancingSimulationEstimator.EstimateGuardianScore(outOfRange, tooWide, Engine));
    }

    [Fact]
    public void TransitionCostIsPoolFeeOnSwapToTargetSplit()
    {
        var half = new PositionStrategySettingsSnapshot { TargetToken0AllocationPercent = 50m, TargetToken1AllocationPercent = 50m };
        var position = new LiquidityPosition { Token0Symbol = "USDC", Token1Symbol = "cbBTC" };

        // 600 and 400 USD to 50/50 at 0.3%: swap 100 USD of USDC, fee 0.30 USD.
        var estimate = RebalancingTransitionCostEstimator.Estimate(
            new PortfolioSnapshot { Token0ValueUsd = 600m, Token1ValueUsd = 400m, PoolSwapFeePercent = 0.3m, Position = position }, half);
        Assert.Equal(100m, estimate!.SwapNotionalUsd);
        Assert.Equal(0.3m, estimate.EstimatedSwapFeeUsd);
        Assert.Equal("USDC", estimate.FromTokenSymbol);
        Assert.Equal("cbBTC", estimate.ToTokenSymbol);

        // The operation planner passes a position snapshot: 300 and 700 USD buy 200 USD of USDC.
        var reverse = RebalancingTransitionCostEstimator.Estimate(
            new LiquidityPositionDataSnapshot { Token0ValueUsd = 300m, Token1ValueUsd = 700m, PoolSwapFeePercent = 0.3m, Position = position }, half);
        Assert.Equal(200m, reverse!.SwapNotionalUsd);
        Assert.Equal("cbBTC", reverse.FromTokenSymbol);

        var invalidTarget = new PositionStrategySettingsSnapshot { TargetToken0AllocationPercent = 60m, TargetToken1AllocationPercent = 30m };
        Assert.Null(RebalancingTransitionCostEstimator.Estimate(
            new PortfolioSnapshot { Token0ValueUsd = 600m, Token1ValueUsd = 400m, PoolSwapFeePercent = 0.3m }, invalidTarget));
        Assert.Null(RebalancingTransitionCostEstimator.Estimate(
            new PortfolioSnapshot { Token0ValueUsd = 600m, Token1ValueUsd = 400m, PoolSwapFeePercent = -0.1m }, half));
    }

    [Fact]
    public void ClmmSplitAndRegimeBoundaryFollowSquareRootPrices()
    {
        // sqrt of 100, 81, 121 = 10, 9, 11: a unit holds 1/110 ETH and 1 USDC, worth 21/11 USD,
        // so 1000 USD is 11000/21 units.
        var bear = ConcentratedLiquidityAccumulationSimulator.Simulate(EthUsdc(), Accumulate("eth"), Regime(MarketRegime.Bear), Range81To121);
        Assert.True(bear.IsAvailable);
        Assert.Equal(100m / 21m, bear.ProposedToken0Amount, 6);
        Assert.Equal(11000m / 21m, bear.ProposedToken1Amount, 6);
        Assert.Equal(1000m / 21m, bear.ProposedToken0AllocationPercent, 6);
        // 500 USD of ETH held against 476.19 proposed: sell 23.81 USD of ETH at 0.3%.
        Assert.Equal(500m / 21m, bear.SwapNotionalUsd, 6);
        Assert.Equal(1.5m / 21m, bear.EstimatedSwapFeeUsd!.Value, 6);
        Assert.Equal("ETH", bear.SwapFromTokenSymbol);
        Assert.Equal("USDC", bear.SwapToTokenSymbol);

        // Bear with a direct price reads the lower bound, where all is ETH: 11000/21 * 2/99.
        Assert.Equal("BASSE", bear.DirectionalBoundaryName);
        Assert.Equal(22000m / 2079m, bear.DirectionalTargetAmount!.Value, 6);
        Assert.True(bear.DirectionalFavorsTargetAccumulation);

        // Bull reads the upper bound, where no ETH is left.
        var bull = ConcentratedLiquidityAccumulationSimulator.Simulate(EthUsdc(), Accumulate("ETH"), Regime(MarketRegime.Bull), Range81To121);
        Assert.Equal("HAUTE", bull.DirectionalBoundaryName);
        Assert.Equal(0m, bull.DirectionalTargetAmount);
        Assert.False(bull.DirectionalFavorsTargetAccumulation);

        // A Range regime, or no target, gives no directional scenario; no fee gives no fee figure.
        var lateral = ConcentratedLiquidityAccumulationSimulator.Simulate(EthUsdc(fee: null), Accumulate("ETH"), Regime(MarketRegime.Range), Range81To121);
        Assert.False(lateral.HasDirectionalScenario);
        Assert.Null(lateral.EstimatedSwapFeeUsd);
        Assert.False(ConcentratedLiquidityAccumulationSimulator.Simulate(EthUsdc(), new PositionStrategySettingsSnapshot(), Regime(MarketRegime.Bear), Range81To121).HasAccumulationTarget);
    }

    [Fact]
    public void ClmmSplitNeedsMatchingOrientationAndRange()
    {
        // A pool price of 0.01 is the inverse of the 100 USD ratio.
        var inverse = ConcentratedLiquidityAccumulationSimulator.Simulate(EthUsdc(price: 0.01m), Accumulate("ETH"), Regime(MarketRegime.Bear), Range81To121);
        Assert.False(inverse.IsAvailable);
        Assert.StartsWith("Orientation", inverse.UnavailableReason);

        var noRange = ConcentratedLiquidityAccumulationSimulator.Simulate(EthUsdc(), Accumulate("ETH"), Regime(MarketRegime.Bear), new MarketRegimeRangeRecommendationSnapshot());
        Assert.False(noRange.IsAvailable);
    }

    [Fact]
    public void OptimizerPicksBestRetentionThenAppliesCostGuard()
    {
        // Bear, direct: Guardian range 14.4/9.6, symmetric 10/10 and 12/12, target bias 5.5/14.5 and
        // 5.5/18.5. All end with more ETH at the lower bound; the widest lower side keeps most (10.51).
        var eligible = Optimize("ETH", MarketRegime.Bear);
        Assert.Equal(5, eligible.Candidates.Count);
        Assert.Equal(5.5m, eligible.MinimumSideDistancePercent);
        Assert.Equal("Guardian regime", eligible.BestCandidate!.Name);
        Assert.Equal(10.5056m, Math.Round(eligible.BestCandidate.RankingTargetAmount, 4));
        Assert.True(eligible.CanRecommendForAccumulation);

        // A zero cost cap blocks every known fee; the cheapest swap (10/10, 24.42 USD) is reported.
        var blocked = Optimize("ETH", MarketRegime.Bear, maxCost: 0m);
        Assert.False(blocked.CanRecommendForAccumulation);
        Assert.True(blocked.HasMechanicallyFavorableButCostBlockedCandidate);
        Assert.Equal("Configuree symetrique", blocked.BestCandidate!.Name);

        // No pool fee: the cost is unresolved, never treated as free.
        var unknown = Optimize("ETH", MarketRegime.Bear, fee: null);
        Assert.False(unknown.CanRecommendForAccumulation);
        Assert.True(unknown.HasMechanicallyFavorableButCostUnknownCandidate);

        // USDC is sold off toward the lower bound: nothing favourable to recommend.
        var adverse = Optimize("USDC", MarketRegime.Bear);
        Assert.True(adverse.IsAvailable);
        Assert.False(adverse.HasMechanicallyFavorableCandidate);
        Assert.False(adverse.CanRecommendForAccumulation);
        Assert.StartsWith("Aucune range sure testee", adverse.Summary);
    }

    [Fact]
    public void OptimizerNeedsTargetInPairAndReliableDirection()
    {
        Assert.False(Optimize("", MarketRegime.Bear).IsAvailable);
        Assert.False(Optimize("BTC", MarketRegime.Bear).IsAvailable);
        Assert.False(Optimize("ETH", MarketRegime.Range).IsAvailable);

        // A symmetric Guardian range carries no verified orientation.
        var current = EthUsdc();
        var symmetric = MarketRegimeRangeAdvisor.Recommend(current, Accumulate("ETH"), new MarketDataSnapshot(), Regime(MarketRegime.Bear));
        Assert.False(AccumulationRangeOptimizer.Optimize(current, Accumulate("ETH"), Regime(MarketRegime.Bear), symmetric).IsAvailable);
    }
}
