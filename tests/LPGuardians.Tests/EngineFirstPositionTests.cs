/*
 * Exercises three first-position helpers. The range advisor turns a pool regime into proposed
 * bounds. The CLMM simulator splits a capital between the two tokens of a range. The cost
 * estimator reads the pool fee alongside that split. The cost test feeds the simulator's result
 * straight into the estimator, so both see the same pool.
 */
namespace LPGuardians.Tests;

public class EngineFirstPositionTests
{
    /// <summary>
    /// The defaults give a usable regime: confidence 75 and a full week of history.
    /// </summary>
    private static PoolMarketRegimeAnalysisSnapshot PoolRegime(MarketRegime regime, decimal volatility, int confidence = 75, bool week = true) => new()
    {
        IsAvailable = true,
        Regime = regime,
        ConfidenceScore = confidence,
        Volatility7dPercent = volatility,
        HasSufficient7dHistory = week
    };

    // Token0 at 100 USD, token1 at 1 USD, pool price 100.
    private static PoolDiscoverySnapshot Pool(string protocol = "uniswap-v3", decimal? feeTier = 3000m, decimal? price1 = 1m) => new()
    {
        ProtocolKey = protocol,
        FeeTierRaw = feeTier,
        PoolPrice = 100m,
        Token0 = new PoolTokenSnapshot { Symbol = "ETH", PriceUsd = 100m },
        Token1 = new PoolTokenSnapshot { Symbol = "USDC", PriceUsd = price1 }
    };

    [Fact]
    public void PoolRegimeShapesFirstRange()
    {
        // Range: buffer min(2 * 4, 20 / 4) = 5 widens 20 to 25, split evenly.
        var lateral = FirstPositionRangeAdvisor.Recommend(100m, 20m, PoolRegime(MarketRegime.Range, 4m));
        // The widened 25 is split as 12.5 on each side of 100.
        Assert.Equal(87.5m, lateral.ProposedMinPrice);
        Assert.Equal(112.5m, lateral.ProposedMaxPrice);
        Assert.False(lateral.UsesAsymmetry);

        // Trend: 20 * 1.2 + 2 = 26, 60% on the side of the move.
        var bull = FirstPositionRangeAdvisor.Recommend(100m, 20m, PoolRegime(MarketRegime.Bull, 1m));
        Assert.Equal(26m, bull.ProposedTotalRangeWidthPercent);
        // 26 * 0.4 = 10.4 below 100 and 26 * 0.6 = 15.6 above.
        Assert.Equal(89.6m, bull.ProposedMinPrice);
        Assert.Equal(115.6m, bull.ProposedMaxPrice);

        var bear = FirstPositionRangeAdvisor.Recommend(100m, 20m, PoolRegime(MarketRegime.Bear, 1m));
        // Bear mirrors the split: 15.6 below and 10.4 above.
        Assert.Equal(84.4m, bear.ProposedMinPrice);
        Assert.Equal(110.4m, bear.ProposedMaxPrice);
    }

    [Fact]
    public void UnreliablePoolHistoryGivesNoFirstRange()
    {
        // Confidence 59 is refused where the default 75 passes. A missing week, an unavailable
        // snapshot or no current price likewise give no range.
        Assert.False(FirstPositionRangeAdvisor.Recommend(100m, 20m, PoolRegime(MarketRegime.Bull, 1m, confidence: 59)).HasProposedRange);
        Assert.False(FirstPositionRangeAdvisor.Recommend(100m, 20m, PoolRegime(MarketRegime.Bull, 1m, week: false)).HasProposedRange);
        Assert.False(FirstPositionRangeAdvisor.Recommend(100m, 20m, new PoolMarketRegimeAnalysisSnapshot()).HasProposedRange);
        Assert.False(FirstPositionRangeAdvisor.Recommend(null, 20m, PoolRegime(MarketRegime.Range, 4m)).HasProposedRange);
    }

    [Fact]
    public void EntrySplitsCapitalByClmmFormula()
    {
        // 90..110 around 100: sqrt 9.48683, 10, 10.48809; a unit holds 0.0046537 token0 (0.46537 USD)
        // and 0.513167 token1, so token0 takes 47.56% of the capital.
        var entry = FirstPositionClmmEntrySimulator.Simulate(Pool(), 1000m, 20m);

        Assert.True(entry.IsAvailable);
        // Width 20 is split evenly, 10% on each side of the pool price 100.
        Assert.Equal(90m, entry.MinPrice);
        Assert.Equal(110m, entry.MaxPrice);
        Assert.Equal(47.558m, Math.Round(entry.Token0AllocationPercent, 3));
        // 47.558% of 1000 USD is 475.58 USD, which at 100 USD per token0 is 4.7558 token0.
        Assert.Equal(4.7558m, Math.Round(entry.Token0Amount, 4));
        Assert.Equal(1000m, Math.Round(entry.Token0ValueUsd + entry.Token1ValueUsd, 6));
    }

    [Fact]
    public void EntryNeedsCapitalWidthAndUsdPrices()
    {
        Assert.False(FirstPositionClmmEntrySimulator.Simulate(Pool(), 0m, 20m).IsAvailable);
        // Width 200 split evenly would put the lower bound at 100 - 100 = 0.
        Assert.False(FirstPositionClmmEntrySimulator.Simulate(Pool(), 1000m, 200m).IsAvailable);
        // A missing token1 USD price alone blocks the split.
        Assert.False(FirstPositionClmmEntrySimulator.Simulate(Pool(price1: null), 1000m, 20m).IsAvailable);
    }

    [Fact]
    public void EntryCostShowsOnlyKnownPoolFee()
    {
        var pool = Pool();
        var known = FirstPositionEntryCostEstimator.Estimate(pool, FirstPositionClmmEntrySimulator.Simulate(pool, 1000m, 20m));
        // The fee tier is read per million: 3000 / 1,000,000 = 0.3%.
        Assert.Equal(0.3m, known.PoolFeePercent);
        // The swap notional stays null, so the total cost is reported as unknown even though the
        // fee is known.
        Assert.Equal("COUT TOTAL INCONNU", known.Status);
        Assert.Null(known.SwapNotionalUsd);
        Assert.False(known.HasCompleteExecutionCost);

        // The fee is still reported when the composition is unavailable.
        var unavailable = new FirstPositionClmmEntrySimulationSnapshot();
        var noEntry = FirstPositionEntryCostEstimator.Estimate(pool, unavailable);
        Assert.Equal("COUTS NON QUANTIFIABLES", noEntry.Status);
        Assert.Equal(0.3m, noEntry.PoolFeePercent);

        // Fee tiers are read only for Uniswap or Pancake, and not above 1,000,000.
        Assert.Null(FirstPositionEntryCostEstimator.Estimate(Pool("aerodrome-slipstream"), unavailable).PoolFeePercent);
        Assert.Null(FirstPositionEntryCostEstimator.Estimate(Pool(feeTier: 2_000_000m), unavailable).PoolFeePercent);
    }
}
