namespace LPGuardians.Tests;

// Kraken market data and the Base pool fee against the stand-in that `. stubs/start.sh` starts and points them at.
public class HostsMarketTests
{
    [Fact]
    public void KrakenTickerAndDailyClosesGivePriceAndHistoryMetrics()
    {
        var kraken = new KrakenMarketDataReadOnlySource();

        Assert.Equal(3000m, kraken.GetReferencePrice("WETH/USDC"));
        var bitcoin = kraken.GetHistoryMetrics("cbBTC/USDC");
        Assert.True(bitcoin is { IsComplete: true, Volatility7dPercent: > 0m });
        Assert.NotEqual(0m, bitcoin!.Change30dPercent);
        Assert.True(kraken.IsLive);
        // An unsupported pair has no price; it makes the source unavailable only when no fresh data is served.
        Assert.Null(kraken.GetReferencePrice("AERO/USDC"));
        Assert.True(kraken.IsLive);
        var unread = new KrakenMarketDataReadOnlySource();
        Assert.Null(unread.GetReferencePrice("AERO/USDC"));
        Assert.Equal(DataSourceAvailability.Unavailable, unread.Status.Availability);
    }

    [Fact]
    public void BasePoolFeeIsReadFromTheAerodromeFactoryAndNullElsewhere()
    {
        var client = new BasePoolFeeReadOnlyClient();

        Assert.Equal(0.04m, client.TryGetCurrentSwapFeePercent("0xba5e000000000000000000000000000000000002"));
        // A Uniswap factory has no getSwapFee (the call reverts); an address that is no pool answers "0x".
        Assert.Null(client.TryGetCurrentSwapFeePercent("0xba5e000000000000000000000000000000000001"));
        Assert.Null(client.TryGetCurrentSwapFeePercent("0x0000000000000000000000000000000000000009"));
    }
}
