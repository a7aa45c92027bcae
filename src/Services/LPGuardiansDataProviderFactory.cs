/*
 * Picks the data provider for a mode: only ReadOnly builds a provider wired to read-only
 * configuration, wallet, position and market-data sources, while any other mode value, including
 * the Demo default, returns the demo provider.
 */
namespace LPGuardians.Services;

public static class LPGuardiansDataProviderFactory
{
    public static ILPGuardiansDataProvider Create(
        KrystalReadOnlyConfiguration? configuration,
        LPGuardiansDataMode mode = LPGuardiansDataMode.Demo,
        IWalletBalanceReadOnlySource? walletBalanceSource = null) =>
        mode == LPGuardiansDataMode.ReadOnly
            ? CreateReadOnlyProvider(
                configuration ?? KrystalReadOnlyConfiguration.FromEnvironment(),
                walletBalanceSource)
            : new DemoLPGuardiansDataProvider();

    private static ILPGuardiansDataProvider CreateReadOnlyProvider(
        KrystalReadOnlyConfiguration configuration,
        IWalletBalanceReadOnlySource? walletBalanceSource)
    {
        // The client is built once here and is used only by the position source; a caller-supplied
        // wallet balance source replaces the one built from configuration.
        var client = new KrystalCloudReadOnlyClient(configuration);
        return new RealLPGuardiansDataProvider(
            new ConfiguredWalletReadOnlySource(configuration),
            walletBalanceSource ?? new KrystalWalletBalanceReadOnlySource(configuration),
            new KrystalLiquidityPositionReadOnlySource(client),
            new KrakenMarketDataReadOnlySource());
    }
}
