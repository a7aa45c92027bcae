/*
 * Groups the statuses of the wallet, wallet balance, liquidity position and market data sources.
 * Each starts as a Disconnected status with its own name and message until an initializer replaces
 * it.
 */
namespace LPGuardians.Models;

public sealed class DataSourcesSnapshot
{
    public DataSourceStatus Wallet { get; init; } = new()
    {
        SourceName = "Wallet",
        Availability = DataSourceAvailability.Disconnected,
        Message = "Source wallet non configuree."
    };

    public DataSourceStatus WalletBalances { get; init; } = new()
    {
        SourceName = "Balances wallet",
        Availability = DataSourceAvailability.Disconnected,
        Message = "Source de balances wallet non configuree."
    };

    public DataSourceStatus LiquidityPosition { get; init; } = new()
    {
        SourceName = "Position LP",
        Availability = DataSourceAvailability.Disconnected,
        Message = "Source de position LP non configuree."
    };

    public DataSourceStatus MarketData { get; init; } = new()
    {
        SourceName = "Donnees marche",
        Availability = DataSourceAvailability.Disconnected,
        Message = "Source de donnees marche non configuree."
    };

    /// <summary>
    /// False while any source keeps its default, since Disconnected is not usable.
    /// </summary>
    public bool AllSourcesAvailable =>
        Wallet.IsUsable &&
        WalletBalances.IsUsable &&
        LiquidityPosition.IsUsable &&
        MarketData.IsUsable;

    /// <summary>
    /// Only Error counts here, so a snapshot can show no error yet still not have all sources
    /// available, as with the Disconnected defaults.
    /// </summary>
    public bool HasAnyError =>
        Wallet.Availability == DataSourceAvailability.Error ||
        WalletBalances.Availability == DataSourceAvailability.Error ||
        LiquidityPosition.Availability == DataSourceAvailability.Error ||
        MarketData.Availability == DataSourceAvailability.Error;
}
