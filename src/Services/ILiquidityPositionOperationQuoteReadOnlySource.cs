/*
 * Asynchronously quotes a liquidity operation with cancellation support, and exposes the source's
 * data status.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public interface ILiquidityPositionOperationQuoteReadOnlySource
{
    Task<LiquidityPositionOperationQuoteSnapshot> GetQuoteAsync(
        LiquidityPositionOperationSnapshot operation,
        CancellationToken cancellationToken = default);

    DataSourceStatus Status { get; }
}
