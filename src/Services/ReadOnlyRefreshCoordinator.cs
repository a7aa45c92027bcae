/*
 * Runs a read-only refresh in two sequential steps and collects the outcome in a
 * ReadOnlyRefreshSnapshot. The synchronous position callback runs first on the thread pool; the
 * wallet-balance read follows only when requested. Any failure other than cancellation is turned
 * into a fixed French message, so one failing step does not stop the other. Cancellation is
 * rethrown, so no partial snapshot is returned.
 */
#nullable enable

using System;
using System.Threading;
using System.Threading.Tasks;
using LPGuardians.Models;

namespace LPGuardians.Services;

public sealed class ReadOnlyRefreshSnapshot
{
    public bool PositionRefreshSucceeded { get; init; }

    public string PositionRefreshError { get; init; } = string.Empty;

    public bool WalletBalanceAttempted { get; init; }

    public WalletBalanceSnapshot? WalletBalances { get; init; }

    public string WalletBalanceError { get; init; } = string.Empty;

    /// <summary>
    /// True only when balances were requested and an available snapshot came back; a null or
    /// unavailable snapshot counts as failure.
    /// </summary>
    public bool WalletBalanceSucceeded
        => WalletBalanceAttempted && (WalletBalances?.IsAvailable ?? false);
}

public static class ReadOnlyRefreshCoordinator
{
    public static async Task<ReadOnlyRefreshSnapshot> RefreshAsync(
        Func<bool> refreshPositions,
        Func<CancellationToken, Task<WalletBalanceSnapshot>> readWalletBalances,
        bool includeWalletBalances,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(refreshPositions);
        ArgumentNullException.ThrowIfNull(readWalletBalances);

        var positionsRefreshed = false;
        var positionError = string.Empty;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // If the token is already cancelled, Task.Run does not start the delegate; once the
            // delegate is running, the token does not interrupt it.
            positionsRefreshed = await Task.Run(refreshPositions, cancellationToken);
            // A false return is kept distinct from an exception: it gets its own message rather
            // than the temporary-unavailability one.
            if (!positionsRefreshed)
            {
                positionError = "La source de positions n'a pas fourni de lecture fraiche.";
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrowing lets the caller see the cancellation instead of an error text; the wallet
            // step is then skipped entirely.
            throw;
        }
        catch (Exception)
        {
            positionError = "L'actualisation read-only des positions est temporairement indisponible.";
        }

        WalletBalanceSnapshot? walletBalances = null;
        var walletError = string.Empty;

        if (includeWalletBalances)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                walletBalances = await readWalletBalances(cancellationToken);

                if (walletBalances is null)
                {
                    walletError = "La source de balances n'a retourne aucun snapshot exploitable.";
                }
                else if (!walletBalances.IsAvailable)
                {
                    // A non-blank reason from the source is preferred over the generic message.
                    walletError = string.IsNullOrWhiteSpace(walletBalances.UnavailableReason)
                        ? "La lecture des balances publiques est indisponible."
                        : walletBalances.UnavailableReason;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                walletError = "L'actualisation read-only des balances publiques est temporairement indisponible.";
            }
        }

        // When balances were not requested, WalletBalanceAttempted is false and the wallet fields
        // stay null or empty, so WalletBalanceSucceeded reads false without any error text.
        return new ReadOnlyRefreshSnapshot
        {
            PositionRefreshSucceeded = positionsRefreshed,
            PositionRefreshError = positionError,
            WalletBalanceAttempted = includeWalletBalances,
            WalletBalances = walletBalances,
            WalletBalanceError = walletError
        };
    }
}
