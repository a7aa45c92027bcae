/*
 * Asynchronously reads wallet balances for a chain, with includeDustTokens defaulting to false,
 * and exposes the data status.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public interface IWalletBalanceReadOnlySource
{
    Task<WalletBalanceSnapshot> GetBalancesAsync(
        int chainId,
        bool includeDustTokens = false,
        CancellationToken cancellationToken = default);

    DataSourceStatus Status { get; }
}
