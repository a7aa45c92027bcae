using LPGuardians.Models;

namespace LPGuardians.Services;

public interface ILPGuardiansDataProvider
{
    string ProviderName { get; }

    PortfolioSnapshot GetPortfolioSnapshot();

    LiquidityPositionDataSnapshot GetActiveLiquidityPositionSnapshot();

    IReadOnlyList<PortfolioSnapshot> GetPortfolioSnapshots();

    /// <summary>
    /// Null when no position is active.
    /// </summary>
    string? ActivePositionKey { get; }

    /// <summary>
    /// Returns false when the key does not select a position.
    /// </summary>
    bool TrySelectPosition(string positionKey);

    /// <summary>
    /// Returns whether the refresh succeeded.
    /// </summary>
    bool RefreshData();

    RebalancingSimulation GetRebalancingSimulation();

    GuardianHistorySnapshot GetHistorySnapshot();

    GuardianSettingsSnapshot GetSettingsSnapshot();

    PositionStrategySettingsSnapshot GetPositionStrategySettingsSnapshot();

    /// <summary>
    /// Saves the edited strategy of the active position to the per-position store, under the key
    /// the settings are read back with. Returns null when saved, else the message to show.
    /// </summary>
    string? SavePositionStrategySettings(PositionStrategySettingsSnapshot settings);

    MarketDataSnapshot GetMarketDataSnapshot();

    Task<WalletBalanceSnapshot> GetWalletBalancesAsync(
        int chainId,
        CancellationToken cancellationToken = default);

    DataSourcesSnapshot GetDataSourcesSnapshot();
}

/// <summary>
/// The save both providers share, so that the per-position store holds the entry exactly where
/// Form1's CurrentPositionStrategySettings reads it back (GetOrCreate under the runtime key).
/// </summary>
internal static class PositionStrategySettingsSave
{
    /// <summary>
    /// The identity (position id, key and token symbols) comes from the provider's current
    /// settings, the strategy fields from the edit. A blank key is stored under "default", as the
    /// store's GetOrCreate reads it.
    /// </summary>
    public static string? Save(
        IPositionStrategySettingsStore store,
        PositionStrategySettingsSnapshot current,
        PositionStrategySettingsSnapshot edited)
    {
        if (edited is null)
            return "Aucun réglage de stratégie à enregistrer.";
        string positionKey = string.IsNullOrWhiteSpace(current.EffectivePositionKey)
            ? "default"
            : current.EffectivePositionKey;
        try
        {
            store.Save(new PositionStrategySettingsSnapshot
            {
                PositionId = current.PositionId,
                PositionKey = positionKey,
                Token0Symbol = current.Token0Symbol,
                Token1Symbol = current.Token1Symbol,
                StrategyGoal = edited.StrategyGoal,
                AccumulationTokenSymbol = edited.AccumulationTokenSymbol,
                FeeTargetTokenSymbol = edited.FeeTargetTokenSymbol,
                TargetRangeWidthPercent = edited.TargetRangeWidthPercent,
                RangeAlertThresholdPercent = edited.RangeAlertThresholdPercent,
                SafetyDelay = edited.SafetyDelay,
                TargetToken0AllocationPercent = edited.TargetToken0AllocationPercent,
                TargetToken1AllocationPercent = edited.TargetToken1AllocationPercent,
                RebalanceWhenOutOfRange = edited.RebalanceWhenOutOfRange,
                OutOfRangeConfirmationDelay = edited.OutOfRangeConfirmationDelay,
                MaxEstimatedTransitionCostUsd = edited.MaxEstimatedTransitionCostUsd,
                MaxSlippagePercent = edited.MaxSlippagePercent,
                SimulationOnly = true
            });
            return null;
        }
        catch (ArgumentException)
        {
            return "Réglages non enregistrés : largeur 0-100 %, alerte 0-50 %, répartition totale de 100 %, " +
                   "slippage 0-100 %, délais et coût positifs, et un token à accumuler qui appartient à la paire.";
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            return "Impossible d'enregistrer les réglages : " + failure.Message;
        }
    }
}
