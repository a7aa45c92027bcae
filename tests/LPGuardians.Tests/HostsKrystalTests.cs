/*
 * Tests the Krystal position and wallet-balance readers against local HTTP servers whose addresses
 * come from environment variables. It covers a normal read, a key refused after a first good read,
 * and a reply that cannot be parsed. The position source has already read its data once it is
 * built, since its status and snapshots are checked without a Refresh call. Both readers share one
 * mutable configuration object, so changing the key on it affects their later requests.
 */
namespace LPGuardians.Tests;

// The project's Krystal Cloud readers against the stand-in that `. stubs/start.sh` starts and points them at.
public class HostsKrystalTests
{
    private static KrystalReadOnlyConfiguration Configuration(string? wallet = null)
    {
        var configuration = KrystalReadOnlyConfiguration.FromEnvironment();
        // A null wallet keeps the address from the environment, while a given one points the
        // readers at that wallet's data.
        configuration.WalletAddress = wallet ?? configuration.WalletAddress;
        return configuration;
    }

    [Fact]
    public async Task OpenPositionsWithRangeStateAerodromeFeeAndBalancesAreRead()
    {
        var configuration = Configuration();
        var positions = new KrystalLiquidityPositionReadOnlySource(new KrystalCloudReadOnlyClient(configuration));

        Assert.Equal(DataSourceAvailability.Available, positions.Status.Availability);
        Assert.Equal(2, positions.GetSnapshots().Count);
        Assert.All(positions.GetSnapshots(), s => Assert.True(s.HasRangeStateData));
        var inRange = Assert.Single(positions.GetSnapshots(), s => s.Position.IsInRange);
        // The in-range position carries the Uniswap V3 pair values. Its pool fee stays null, and
        // its HODL estimate of 9000 sits above its position value of 8900.
        Assert.Equal(("WETH / USDC", "Uniswap V3", 8900m, 1.5m), (inRange.Position.Pair, inRange.Position.Protocol, inRange.PortfolioValue, inRange.Token0Amount));
        Assert.Null(inRange.PoolSwapFeePercent);
        Assert.Equal(9000m, inRange.HodlEstimatedValue);
        var outOfRange = Assert.Single(positions.GetSnapshots(), s => !s.Position.IsInRange);
        // The Aerodrome pool's fee comes from the Base JSON-RPC stand-in (factory(), then getSwapFee(pool)).
        Assert.Equal(0.04m, outOfRange.PoolSwapFeePercent);

        var balances = new KrystalWalletBalanceReadOnlySource(configuration);
        // 8453 is the Base chain id. Without the dust flag the dust token is left out, leaving
        // WETH then USDC in that order.
        var withoutDust = await balances.GetBalancesAsync(8453);
        Assert.True(withoutDust.IsAvailable);
        Assert.Equal(new[] { "WETH", "USDC" }, withoutDust.Tokens.Select(t => t.Symbol));
        Assert.Equal((2.5m, 7500m), (withoutDust.Tokens[0].Amount, withoutDust.Tokens[0].ValueUsd));
        Assert.Equal(3, (await balances.GetBalancesAsync(8453, includeDustTokens: true)).Tokens.Count);
        Assert.Equal(DataSourceAvailability.Available, balances.Status.Availability);
    }

    [Fact]
    public async Task ARefusedKeyKeepsTheLastPositionsAndGivesNoBalances()
    {
        var configuration = Configuration();
        var positions = new KrystalLiquidityPositionReadOnlySource(new KrystalCloudReadOnlyClient(configuration));
        // The key is changed after the first good read, on the same configuration object the
        // client already holds.
        configuration.ApiKey = "not-the-key";

        // Refresh reports failure, and the message says the earlier positions were kept, so both
        // earlier snapshots are still returned.
        Assert.False(positions.Refresh());
        Assert.Equal(DataSourceAvailability.Error, positions.Status.Availability);
        Assert.StartsWith("La cle KRYSTAL_API_KEY est absente ou invalide.", positions.Status.Message);
        Assert.Contains("conservees", positions.Status.Message);
        Assert.Equal(2, positions.GetSnapshots().Count);
        // The balance reader has no earlier data to keep, and it gives its own shorter key
        // message.
        var balances = await new KrystalWalletBalanceReadOnlySource(configuration).GetBalancesAsync(8453);
        Assert.False(balances.IsAvailable);
        Assert.Equal("La cle Krystal est absente ou invalide.", balances.UnavailableReason);
    }

    [Fact]
    public async Task AMalformedAnswerIsReportedNotThrown()
    {
        // The stand-in relays this wallet's data file, cut short, as it is.
        var configuration = Configuration("0xbad0000000000000000000000000000000000001");
        var positions = new KrystalLiquidityPositionReadOnlySource(new KrystalCloudReadOnlyClient(configuration));

        // Unlike the refused key, a bad reply on the very first read leaves nothing to keep, so
        // the snapshot list is empty.
        Assert.Equal(DataSourceAvailability.Error, positions.Status.Availability);
        Assert.Equal("La reponse Krystal n'a pas pu etre interpretee.", positions.Status.Message);
        Assert.Empty(positions.GetSnapshots());
        var balances = await new KrystalWalletBalanceReadOnlySource(configuration).GetBalancesAsync(8453);
        Assert.Equal("La reponse balances Krystal n'est pas un JSON exploitable.", balances.UnavailableReason);
    }
}
