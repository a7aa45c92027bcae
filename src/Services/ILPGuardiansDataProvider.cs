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
    /// Returns false when the id does not select a position.
    /// </summary>
    bool TrySelectPosition(string positionId);

    /// <summary>
    /// Returns whether the refresh succeeded.
    /// </summary>
    bool RefreshData();

    RebalancingSimulation GetRebalancingSimulation();

    GuardianHistorySnapshot GetHistorySnapshot();

    GuardianSettingsSnapshot GetSettingsSnapshot();

    PositionStrategySettingsSnapshot GetPositionStrategySettingsSnapshot();

    MarketDataSnapshot GetMarketDataSnapshot();

    Task<WalletBalanceSnapshot> GetWalletBalancesAsync(
        int chainId,
        CancellationToken cancellationToken = default);

    DataSourcesSnapshot GetDataSourcesSnapshot();
}
