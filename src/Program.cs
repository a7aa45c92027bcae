/*
 * Builds the credential stores, settings stores, Krystal read-only sources and data provider from
 * environment variables and the saved settings, then runs the main form over them.
 */
using LPGuardians.Services;

namespace LPGuardians;

static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread, which this attribute gives
    /// Main.
    /// </summary>
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(CreateMainForm());
    }

    /// <summary>
    /// Builds the stores and sources and the main form over them.
    /// </summary>
    internal static Form1 CreateMainForm()
    {
        LPGuardiansDataMode dataMode = ResolveDataMode();
        IGuardianGlobalSettingsStore globalSettingsStore = new JsonGuardianGlobalSettingsStore();
        var globalSettings = globalSettingsStore.Load();
        IKrystalApiKeyStore krystalApiKeyStore = new WindowsCredentialKrystalApiKeyStore();
        ITelegramBotTokenStore telegramBotTokenStore = new WindowsCredentialTelegramBotTokenStore();
        // The API key comes from the credential store, not from the settings file.
        string krystalApiKey = krystalApiKeyStore.Load();
        // A saved wallet address wins over KRYSTAL_WALLET_ADDRESS, else the address is empty; a
        // chain id of zero or less falls back to 8453.
        KrystalReadOnlyConfiguration krystalConfiguration = new()
        {
            ApiKey = krystalApiKey,
            WalletAddress = globalSettings.HasWalletAddress
                ? globalSettings.WalletAddress
                : Environment.GetEnvironmentVariable("KRYSTAL_WALLET_ADDRESS") ?? string.Empty,
            ChainId = globalSettings.WalletChainId > 0 ? globalSettings.WalletChainId : 8453,
        };

        // Wallet balances get a source only in read-only mode; in Demo mode the factory receives
        // null.
        IWalletBalanceReadOnlySource? walletBalanceSource = dataMode == LPGuardiansDataMode.ReadOnly
            ? new KrystalWalletBalanceReadOnlySource(krystalConfiguration)
            : null;
        ILPGuardiansDataProvider dataProvider = LPGuardiansDataProviderFactory.Create(krystalConfiguration, dataMode, walletBalanceSource);
        IPositionStrategySettingsStore settingsStore = new JsonPositionStrategySettingsStore(null);
        IPoolDiscoveryReadOnlySource poolDiscoveryReadOnlySource = new KrystalPoolDiscoveryReadOnlySource(krystalConfiguration);
        IPoolHistoricalReadOnlySource poolHistoricalReadOnlySource = new KrystalPoolHistoricalReadOnlySource(krystalConfiguration);
        ILiquidityPositionOperationQuoteReadOnlySource liquidityPositionOperationQuoteReadOnlySource =
            new DisconnectedLiquidityPositionOperationQuoteReadOnlySource();
        // The form gets its own global settings store instance, separate from the one used above
        // for the startup load.
        IGuardianGlobalSettingsStore guardianGlobalSettingsStore = new JsonGuardianGlobalSettingsStore();
        CommercialApiConfiguration commercialApiConfiguration = CommercialApiConfiguration.FromEnvironment();
        ICommercialApiClient commercialApiClient = CommercialApiClientFactory.Create(commercialApiConfiguration);
        return new Form1(dataProvider, settingsStore, poolDiscoveryReadOnlySource,
            poolHistoricalReadOnlySource, liquidityPositionOperationQuoteReadOnlySource,
            guardianGlobalSettingsStore, krystalConfiguration, krystalApiKeyStore,
            telegramBotTokenStore, commercialApiConfiguration,
            commercialApiClient);
    }

    private static LPGuardiansDataMode ResolveDataMode()
    {
        // The value ReadOnly, in any letter case, selects read-only mode; an unset variable or any
        // other value gives Demo.
        string? value = Environment.GetEnvironmentVariable("LP_GUARDIANS_DATA_MODE");
        return string.Equals(value, "ReadOnly", StringComparison.OrdinalIgnoreCase)
            ? LPGuardiansDataMode.ReadOnly
            : LPGuardiansDataMode.Demo;
    }
}
