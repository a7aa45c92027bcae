/*
 * Checks the pool scorer's additive score, its verdict bands, the adjustment for a target token,
 * and the ranking of pools. Each pool has a 3000 USD token0 and a fixed protocol. Only TVL, 24h
 * volume, fees, the token1 price and the address vary between cases.
 */
namespace LPGuardians.Tests;

public class EnginePoolScorerTests
{
    private static PoolDiscoverySnapshot Pool(decimal tvl, decimal volume, decimal fees, decimal? price1 = 1m, string address = "0xpool") => new()
    {
        PoolAddress = address,
        ProtocolName = "Uniswap V3",
        TvlUsd = tvl,
        PoolPrice = 3000m,
        Token0 = new PoolTokenSnapshot { Symbol = "WETH", PriceUsd = 3000m },
        Token1 = new PoolTokenSnapshot { Symbol = "USDC", PriceUsd = price1 },
        Stats24h = new PoolPeriodStatsSnapshot { VolumeUsd = volume, FeesUsd = fees }
    };

    // TVL 12 M$ (25), volume/TVL 0.58 (20), fees/TVL 0.00125 (20), TVL 2400x the capital (15), all data (10).
    private static readonly PoolDiscoverySnapshot Deep = Pool(12_000_000m, 7_000_000m, 15_000m);

    [Fact]
    public void DeepActivePoolIsStrongCandidateAndTargetAdjusts()
    {
        // A capital of 5000 USD sets the TVL-to-capital ratio: 12 M$ / 5000 = 2400x.
        var plain = PoolGuardianScorer.Score(Deep, 5_000m, PositionStrategyGoal.MaximizeFees);
        // 25 + 20 + 20 + 15 + 10 = 90, which makes a strong candidate.
        Assert.Equal(90, plain.Score);
        Assert.Equal(PoolGuardianVerdict.StrongCandidate, plain.Verdict);
        Assert.Equal(10, plain.DataQualityScore);

        var matching = PoolGuardianScorer.Score(Deep, 5_000m, PositionStrategyGoal.AccumulateToken, " weth ");
        // A matching target, compared after trimming and regardless of case, adds 5.
        Assert.Equal(95, matching.Score);
        Assert.True(matching.MatchesTargetToken);

        var other = PoolGuardianScorer.Score(Deep, 5_000m, PositionStrategyGoal.AccumulateToken, "cbBTC");
        // A target outside the pair takes 35 off, leaving 55 and only Observe.
        Assert.Equal(55, other.Score);
        Assert.False(other.MatchesTargetToken);
        Assert.Equal(PoolGuardianVerdict.Observe, other.Verdict);
    }

    [Fact]
    public void MiddlingPoolIsStudied()
    {
        // 16 + 13 (0.1) + 13 (0.0003) + 10 (120x) + 10 = 62.
        var middling = PoolGuardianScorer.Score(Pool(600_000m, 60_000m, 180m), 5_000m, PositionStrategyGoal.MaximizeFees);

        Assert.Equal(62, middling.Score);
        // 62 falls in the Study band, between the 55 that is Observe and the 90 that is a strong
        // candidate.
        Assert.Equal(PoolGuardianVerdict.Study, middling.Verdict);
    }

    [Fact]
    public void ShallowOrUnpricedPoolIsOnlyObserved()
    {
        // 10 + 20 + 20 + 10 (80x) + 10 = 70, minus 35 under 500 k$.
        var shallow = PoolGuardianScorer.Score(Pool(400_000m, 200_000m, 1_000m), 5_000m, PositionStrategyGoal.MaximizeFees);
        Assert.Equal(35, shallow.Score);
        Assert.Equal(PoolGuardianVerdict.Observe, shallow.Verdict);

        // 90 - 25 = 65 would be Study, but a pool without both USD prices is never put forward.
        var unpriced = PoolGuardianScorer.Score(Pool(12_000_000m, 7_000_000m, 15_000m, price1: null), 5_000m, PositionStrategyGoal.MaximizeFees);
        // A missing token1 price costs 25 points and caps the verdict at Observe.
        Assert.Equal(65, unpriced.Score);
        Assert.Equal(PoolGuardianVerdict.Observe, unpriced.Verdict);
    }

    [Fact]
    public void PoolsAreRankedByScoreThenTvl()
    {
        // Same score 88 (data quality 8 without address), ranked by TVL.
        var smaller = Pool(11_000_000m, 7_000_000m, 15_000m, address: "");
        var larger = Pool(20_000_000m, 12_000_000m, 25_000m, address: "");
        var middling = Pool(600_000m, 60_000m, 180m);

        var ranked = PoolGuardianScorer.ScorePools(new[] { middling, smaller, Deep, larger }, 5_000m, PositionStrategyGoal.MaximizeFees);

        // Deep's 90 leads, the two 88s follow by descending TVL (20 M$ before 11 M$), and 62 comes
        // last.
        Assert.Equal(new[] { Deep, larger, smaller, middling }, ranked.Select(r => r.Pool));
    }
}
