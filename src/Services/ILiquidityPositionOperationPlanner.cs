/*
 * Lists the operations available for a position. Wallet balances and strategy settings are
 * optional and default to null.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public interface ILiquidityPositionOperationPlanner
{
    IReadOnlyList<LiquidityPositionOperationSnapshot> GetAvailableOperations(
        LiquidityPositionDataSnapshot position,
        WalletBalanceSnapshot? walletBalances = null,
        PositionStrategySettingsSnapshot? strategySettings = null);
}
