/*
 * Covers regime detection from two sources and its use in range advice. Market changes are weighed
 * against 7-day volatility to give a regime and a confidence. Pool price history is read over
 * 24-hour, 7-day and 30-day windows and is refused when it is too short or too sparse. The range
 * advisor then widens the target width and tilts it toward the expected move. It does so only when
 * the regime is reliable and the pool's price orientation matches the reference price.
 */
namespace LPGuardians.Tests;

public class EngineMarketRegimeTests
{
    /// <summary>
    /// Only the 7-day and 30-day changes and the 7-day volatility are set; every other field keeps
    /// its default.
    /// </summary>
    private static MarketDataSnapshot Market(decimal? change7d, decimal? change30d, decimal? volatility7d) => new()
    {
        Change7dPercent = change7d,
        Change30dPercent = change30d,
        Volatility7dPercent = volatility7d
    };

    // One point a day over 30 days; day 30 is the latest.
    private static PoolHistoricalSnapshot Daily(Func<int, decimal?> price, int days = 30, bool available = true)
    {
        // A fixed end keeps the daily timestamps repeatable; point i sits days - i days before it.
        var end = new DateTimeOffset(2026, 1, 31, 0, 0, 0, TimeSpan.Zero);
        return new PoolHistoricalSnapshot
        {
            IsAvailable = available,
            Points = Enumerable.Range(0, days + 1)
                .Select(i => new PoolHistoricalPricePointSnapshot { TimestampUtc = end.AddDays(i - days), PoolPrice = price(i) })
                .ToArray()
        };
    }

    /// <summary>
    /// Confidence 80 makes a reliable regime by default, while 59 in a later test is refused.
    /// </summary>
    private static MarketRegimeAnalysisSnapshot Regime(MarketRegime regime, int confidence = 80) => new() { Regime = regime, ConfidenceScore = confidence };

    // Token0 worth 100 USD, token1 1 USD: a direct pool price is 100, an inverse one 0.01.
    private static PortfolioSnapshot Pool(decimal? price, decimal usd0 = 100m, decimal usd1 = 1m) => new()
    {
        PoolPrice = price,
        Token0PriceUsd = usd0,
        Token1PriceUsd = usd1
    };

    /// <summary>
    /// The alert threshold defaults to 5%; only the floor case raises it.
    /// </summary>
    private static PositionStrategySettingsSnapshot Width(decimal width, decimal alert = 5m) => new()
    {
        TargetRangeWidthPercent = width,
        RangeAlertThresholdPercent = alert
    };

    [Fact]
    public void MarketTrendAgainstVolatilityGivesRegime()
    {
        // 0.65 * 12 + 0.35 * 10 = 11.3 over a bar of 3: strength capped at 1.5 gives 95.
        var bull = MarketRegimeAnalyzer.Analyze(Market(10m, 12m, 4m));
        Assert.Equal(MarketRegime.Bull, bull.Regime);
        Assert.Equal(95, bull.ConfidenceScore);

        // Volatility 12 raises the bar to 8.4 and takes 8 off the confidence.
        var bear = MarketRegimeAnalyzer.Analyze(Market(-20m, -20m, 12m));
        Assert.Equal(MarketRegime.Bear, bear.Regime);
        Assert.Equal(87, bear.ConfidenceScore);

        // 6.1 under a bar of 7: Range, 55 + round(0.129 * 30) - 4 = 55, not reliable.
        var range = MarketRegimeAnalyzer.Analyze(Market(10m, 4m, 10m));
        Assert.Equal(MarketRegime.Range, range.Regime);
        Assert.Equal(55, range.ConfidenceScore);
        // 55 falls short of reliability, unlike the 80 used in the advisor tests.
        Assert.False(range.HasReliableRegime);

        // Horizons pointing opposite ways force Range at a flat 45.
        var conflict = MarketRegimeAnalyzer.Analyze(Market(5m, -2m, 1m));
        Assert.Equal(MarketRegime.Range, conflict.Regime);
        Assert.Equal(45, conflict.ConfidenceScore);
    }

    [Fact]
    public void MarketWithoutRegimeInputsIsUnknown()
    {
        // A missing volatility is enough to give Unknown, even when both changes are present.
        var unknown = MarketRegimeAnalyzer.Analyze(Market(10m, 12m, null));

        Assert.Equal(MarketRegime.Unknown, unknown.Regime);
        Assert.Equal(0, unknown.ConfidenceScore);
        Assert.Equal("Historique marche insuffisant.", unknown.Summary);
    }

    [Fact]
    public void PoolHistoryTrendGivesRegime()
    {
        // +3 a day from 100: 24h +1.6%, 7d +12.4%, 30d +90%; all agree, strong, three windows.
        var bull = PoolMarketRegimeAnalyzer.Analyze(Daily(i => 100m + 3m * i));
        Assert.True(bull.IsAvailable);
        Assert.Equal(MarketRegime.Bull, bull.Regime);
        Assert.Equal(95, bull.ConfidenceScore);
        // 30 days with both ends included give 31 points.
        Assert.Equal(31, bull.ValidPricePointCount);
        Assert.True(bull.HasSufficient30dHistory);

        var bear = PoolMarketRegimeAnalyzer.Analyze(Daily(i => 200m - 3m * i));
        Assert.Equal(MarketRegime.Bear, bear.Regime);

        // 100/101 alternating: every window under 1.5%, returns of +1% and -0.99%.
        var range = PoolMarketRegimeAnalyzer.Analyze(Daily(i => i % 2 == 0 ? 100m : 101m));
        Assert.Equal(MarketRegime.Range, range.Regime);
        Assert.Equal(75, range.ConfidenceScore);
        // The last point is 100 after 101, so the 24h change is (100 - 101) / 101 = -0.990099%.
        Assert.Equal(-0.990099m, Math.Round(range.Change24hPercent!.Value, 6));
        // This volatility comes from daily returns alternating between +1% and -0.99%.
        Assert.Equal(0.995m, Math.Round(range.Volatility7dPercent!.Value, 3));

        // 24h +7.8% against 7d and 30d -3%: mixed directions give Range at 55.
        var mixed = PoolMarketRegimeAnalyzer.Analyze(Daily(i => i == 30 ? 97m : i == 29 ? 90m : 100m));
        Assert.Equal(MarketRegime.Range, mixed.Regime);
        Assert.Equal(55, mixed.ConfidenceScore);
    }

    [Fact]
    public void PoolHistoryTooThinIsUnavailable()
    {
        // Eight points with one missing price leave seven valid ones.
        var tooFew = PoolMarketRegimeAnalyzer.Analyze(Daily(i => i == 3 ? null : 100m, days: 7));
        Assert.False(tooFew.IsAvailable);
        Assert.Equal(MarketRegime.Unknown, tooFew.Regime);

        // A snapshot marked unavailable is refused whatever points it holds.
        Assert.False(PoolMarketRegimeAnalyzer.Analyze(Daily(i => 100m + i, available: false)).IsAvailable);

        // Ten hourly points span nine hours: no 24h or 7d window.
        var end = DateTimeOffset.UtcNow;
        var hourly = new PoolHistoricalSnapshot
        {
            IsAvailable = true,
            Points = Enumerable.Range(0, 10)
                .Select(i => new PoolHistoricalPricePointSnapshot { TimestampUtc = end.AddHours(i - 9), PoolPrice = 100m + i })
                .ToArray()
        };
        var shortSpan = PoolMarketRegimeAnalyzer.Analyze(hourly);
        Assert.False(shortSpan.IsAvailable);
        Assert.StartsWith("Couverture historique insuffisante", shortSpan.UnavailableReason);
    }

    [Fact]
    public void TrendRegimeWidensRangeTowardTheMove()
    {
        // Reference price 100 matches the token0/token1 USD ratio of 100 / 1 that Pool sets by
        // default.
        var market = new MarketDataSnapshot { ReferencePrice = 100m };

        // Width 20 * 1.2 = 24: a bull market with a direct price keeps 60% (14.4) above.
        var direct = MarketRegimeRangeAdvisor.Recommend(Pool(100m), Width(20m), market, Regime(MarketRegime.Bull));
        Assert.Equal(MarketPriceOrientation.Direct, direct.PriceOrientation);
        Assert.Equal(24m, direct.ProposedTotalRangeWidthPercent);
        // 24 * 0.4 = 9.6 below and 24 * 0.6 = 14.4 above, so the bounds are 100 - 9.6 = 90.4 and
        // 100 + 14.4 = 114.4.
        Assert.Equal(9.6m, direct.LowerDistancePercent);
        Assert.Equal(14.4m, direct.UpperDistancePercent);
        Assert.Equal(90.4m, direct.ProposedMinPrice);
        Assert.Equal(114.4m, direct.ProposedMaxPrice);
        Assert.True(direct.UsesAsymmetry);

        // Inverse quote: the pool price falls in a bull market, so 60% goes below.
        var inverse = MarketRegimeRangeAdvisor.Recommend(Pool(0.01m, 1m, 100m), Width(20m), market, Regime(MarketRegime.Bull));
        Assert.Equal(MarketPriceOrientation.Inverse, inverse.PriceOrientation);
        Assert.Equal(14.4m, inverse.LowerDistancePercent);
        Assert.Equal(9.6m, inverse.UpperDistancePercent);

        // Alert 15% needs 16.5 / 0.40 = 41.25 in total.
        var floor = MarketRegimeRangeAdvisor.Recommend(Pool(100m), Width(20m, alert: 15m), market, Regime(MarketRegime.Bear));
        // Bear puts 60% below, so the narrower upper side is 40%: 41.25 * 0.4 = 16.5, the distance
        // the 15% alert requires.
        Assert.Equal(41.25m, floor.ProposedTotalRangeWidthPercent);
        Assert.Equal(41.25m * 0.6m, floor.LowerDistancePercent);
    }

    [Fact]
    public void RangeOrUnreliableRegimeKeepsSymmetricRange()
    {
        var market = new MarketDataSnapshot { ReferencePrice = 100m };

        var lateral = MarketRegimeRangeAdvisor.Recommend(Pool(100m), Width(20m), market, Regime(MarketRegime.Range));
        // In a Range regime, 20 is split 10/10 without widening, yet the advice still counts as
        // regime-aware.
        Assert.Equal(90m, lateral.ProposedMinPrice);
        Assert.Equal(110m, lateral.ProposedMaxPrice);
        Assert.False(lateral.UsesAsymmetry);
        Assert.True(lateral.IsRegimeAware);

        var unreliable = MarketRegimeRangeAdvisor.Recommend(Pool(100m), Width(20m), market, Regime(MarketRegime.Bull, 59));
        Assert.False(unreliable.UsesAsymmetry);
        // At confidence 59 the regime is ignored: the bounds stay symmetric and the advice is not
        // regime-aware.
        Assert.False(unreliable.IsRegimeAware);
        Assert.Equal(90m, unreliable.ProposedMinPrice);

        // No reference price, or a pool price that disagrees with the USD ratio: orientation unknown.
        var noReference = MarketRegimeRangeAdvisor.Recommend(Pool(100m), Width(20m), new MarketDataSnapshot(), Regime(MarketRegime.Bull));
        // A pool price of 100 against a USD ratio of 1 / 100 = 0.01 contradicts itself.
        var disagreeing = MarketRegimeRangeAdvisor.Recommend(Pool(100m, 1m, 100m), Width(20m), market, Regime(MarketRegime.Bull));
        foreach (var symmetric in new[] { noReference, disagreeing })
        {
            Assert.Equal(MarketPriceOrientation.Unknown, symmetric.PriceOrientation);
            // An unknown orientation falls back to 10% on each side.
            Assert.Equal(10m, symmetric.UpperDistancePercent);
            Assert.False(symmetric.UsesAsymmetry);
        }

        // Without a pool price there is nothing to place the bounds around.
        Assert.False(MarketRegimeRangeAdvisor.Recommend(Pool(null), Width(20m), market, Regime(MarketRegime.Bull)).HasProposedRange);
    }
}
