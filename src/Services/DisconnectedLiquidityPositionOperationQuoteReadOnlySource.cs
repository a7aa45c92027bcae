/*
 * Answers every quote request with an unavailable result and reports its own status as
 * disconnected, so callers get a well-formed reply instead of an exception.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public sealed class DisconnectedLiquidityPositionOperationQuoteReadOnlySource : ILiquidityPositionOperationQuoteReadOnlySource
{
    public DisconnectedLiquidityPositionOperationQuoteReadOnlySource()
    {
    }

    public Task<LiquidityPositionOperationQuoteSnapshot> GetQuoteAsync(
        LiquidityPositionOperationSnapshot operation,
        CancellationToken cancellationToken = default)
    {
        // A null operation throws first, and a cancelled token throws second. Both checks run
        // before any result is built.
        ArgumentNullException.ThrowIfNull(operation);
        cancellationToken.ThrowIfCancellationRequested();

        // The requested operation type is copied so the caller can tell which request this
        // unavailable reply belongs to.
        return Task.FromResult(new LiquidityPositionOperationQuoteSnapshot
        {
            OperationType = operation.OperationType,
            IsAvailable = false,
            UnavailableReason = "Aucune source de quote d'opération read-only réelle n'est actuellement branchée.",
            SourceName = "Quote opération"
        });
    }

    /// <summary>
    /// A new status object is built on each read.
    /// </summary>
    public DataSourceStatus Status => new()
    {
        SourceName = "Quote opération",
        Availability = DataSourceAvailability.Disconnected,
        Message = "Aucune source de quote d'opération read-only réelle n'est configurée."
    };
}
