namespace LPGuardians.Tests;

// The Krystal pool search, pool history and swap-rate observation against the stand-in that `. stubs/start.sh`
// starts, wired as Program.cs wires them: one shared configuration (key, wallet, chain 8453).
public class MissingHostsKrystalPoolsAndSwapTests
{
    private const string UniswapPool = "0xba5e000000000000000000000000000000000001";

    private static KrystalReadOnlyConfiguration Configuration() => new()
    {
        ApiKey = Environment.GetEnvironmentVariable("KRYSTAL_API_KEY") ?? string.Empty,
        WalletAddress = Environment.GetEnvironmentVariable("KRYSTAL_WALLET_ADDRESS") ?? string.Empty,
        ChainId = 8453
    };

    [Fact]
    public async Task PoolDiscoveryReadsChainsAndFilteredPoolsAndARefusedKeyGivesNoChains()
    {
        var configuration = Configuration();
        var source = new KrystalPoolDiscoveryReadOnlySource(configuration);

        var chains = await source.GetSupportedChainsAsync();
        Assert.Equal(new[] { 8453, 1, 42161 }, chains.Select(c => c.ChainId));
        Assert.Equal(("Base", "https://basescan.org"), (chains[0].Name, chains[0].ExplorerUrl));

        // WETH pools of Base holding at least $10M, largest first: the Aerodrome one, then the Uniswap one.
        var pools = await source.GetPoolsAsync(8453, "WETH", 10_000_000m);
        Assert.Equal(new[] { "0xba5e000000000000000000000000000000000002", UniswapPool }, pools.Select(p => p.PoolAddress));
        var top = pools[0];
        Assert.Equal((8453, "Base", "aerodrome-slipstream", "Aerodrome Slipstream"), (top.ChainId, top.ChainName, top.ProtocolKey, top.ProtocolName));
        Assert.Equal((400m, 100, 3000m), (top.FeeTierRaw, top.TickSpacing, top.PoolPrice));
        Assert.Equal(("WETH", 18, "USDC", 6), (top.Token0.Symbol, top.Token0.Decimals, top.Token1.Symbol, top.Token1.Decimals));
        Assert.True(top.TvlUsd > 10_000_000m && top.Stats24h.VolumeUsd > 0m && top.Stats30d.ObservedApr > 0m);
        Assert.Equal(DataSourceAvailability.Available, source.Status.Availability);

        // The settings dialog reads an empty chain list as a refused key (Form1.GuardianSettingsDialogs.cs); a pool search throws the reason.
        configuration.ApiKey = "not-the-key";
        Assert.Empty(await source.GetSupportedChainsAsync());
        Assert.Equal(DataSourceAvailability.Unavailable, source.Status.Availability);
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => source.GetPoolsAsync(8453, "WETH"));
        Assert.Equal("La cle KRYSTAL_API_KEY est absente ou invalide.", failure.Message);
    }

    [Fact]
    public async Task PoolsAreReadWithTheirTokenPricesSoTheScorerRanksACandidate()
    {
        var pools = await new KrystalPoolDiscoveryReadOnlySource(Configuration()).GetPoolsAsync(8453, "WETH", 10_000_000m);

        Assert.Equal((3000m, 1m), (pools[0].Token0.PriceUsd, pools[0].Token1.PriceUsd));
        var ranked = PoolGuardianScorer.ScorePools(pools, 2000m, PositionStrategyGoal.BalancedExposure);
        Assert.NotEqual(PoolGuardianVerdict.Observe, ranked[0].Verdict);
    }

    [Fact]
    public async Task PoolHistoryReadsThe30DayWindowAndReportsARefusedKey()
    {
        var configuration = Configuration();
        var source = new KrystalPoolHistoricalReadOnlySource(configuration);
        DateTimeOffset end = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds()), start = end.AddDays(-30);

        // The window the pool detail asks for (Form1.FirstPositionPoolSearch.cs): daily points over the whole 30 days, so the pool study
        // has its 30-day change.
        var history = await source.GetHistoryAsync(8453, UniswapPool, start, end);
        Assert.True(history.IsAvailable, history.UnavailableReason);
        Assert.Equal(31, history.PointCount);
        Assert.All(history.Points, p => Assert.InRange(p.TimestampUtc, start, end));
        Assert.NotNull(PoolMarketRegimeAnalyzer.Analyze(history).Change30dPercent);
        var last = history.Points[history.Points.Count - 1];
        Assert.Equal(3000m, last.PoolPrice);
        Assert.True(last.TvlUsd > 10_000_000m);
        // A 0.05 % fee tier: the day's fees are 0.05 % of its volume.
        Assert.InRange(last.Fee24hUsd!.Value, last.Volume24hUsd!.Value * 0.0005m - 0.01m, last.Volume24hUsd.Value * 0.0005m + 0.01m);

        configuration.ApiKey = "not-the-key";
        var refused = await source.GetHistoryAsync(8453, UniswapPool, start, end);
        Assert.False(refused.IsAvailable);
        Assert.Equal("La cle KRYSTAL_API_KEY est absente ou invalide.", refused.UnavailableReason);
        Assert.Empty(refused.Points);
        Assert.Equal(DataSourceAvailability.Unavailable, source.Status.Availability);
    }

    [Fact]
    public async Task SwapObservationOfAPlannedOperationReadsTheRoutesAndNamesTheBestOne()
    {
        // As the program does: the Krystal position, then the planner's operation on it.
        var positions = new KrystalLiquidityPositionReadOnlySource(new KrystalCloudReadOnlyClient(Configuration()));
        var position = Assert.Single(positions.GetSnapshots(), s => s.Position.PoolAddress == UniswapPool);
        var operation = new LiquidityPositionOperationPlanner().GetAvailableOperations(position).First();

        var snapshot = await new KrystalSwapRateObservationReadOnlyService().ObserveExplicitAsync(operation, true, 1m);

        Assert.True(snapshot.IsAvailable, snapshot.UnavailableReason);
        Assert.Equal(("WETH", "USDC", "1000000000000000000"), (snapshot.Request.SourceTokenSymbol, snapshot.Request.DestinationTokenSymbol, snapshot.Request.SourceAmountRaw));
        // Both WETH / USDC pools of Base quote; the Aerodrome one (lower fee, deeper) returns more.
        Assert.Equal(new[] { "aerodrome-slipstream", "uniswapv3" }, snapshot.RateSnapshot!.Routes.Select(r => r.PlatformShort));
        Assert.Equal(170000L, snapshot.RateSnapshot.Routes[0].EstimatedGas);
        string summary = KrystalSwapRateObservationDisplayFormatter.FormatNeutralSummary(snapshot);
        Assert.StartsWith("2 route(s) Krystal observee(s) pour 1 WETH → USDC • montant le plus eleve : 2998.", summary);
        Assert.Contains(" USDC via Aerodrome Slipstream • taux 1 WETH = 2998.", summary);
        Assert.Contains("gas estime 170,000 unites", summary);
    }
}
