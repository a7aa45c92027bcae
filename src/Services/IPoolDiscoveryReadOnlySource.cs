/*
 * Asynchronous read-only contracts. One discovers supported chains and the pools on a chain; the
 * other fetches a pool's history within an optional UTC window. Each also exposes its data status.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public interface IPoolDiscoveryReadOnlySource
{
    Task<IReadOnlyList<SupportedChainSnapshot>> GetSupportedChainsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Filters are optional, with a null token or minimum meaning no filter. Results are paged,
    /// with a default limit of 50 and offset of 0.
    /// </summary>
    Task<IReadOnlyList<PoolDiscoverySnapshot>> GetPoolsAsync(
        int chainId,
        string? token = null,
        decimal? minTvlUsd = null,
        decimal? minVolume24hUsd = null,
        int limit = 50,
        int offset = 0,
        CancellationToken cancellationToken = default);

    DataSourceStatus Status { get; }
}

public interface IPoolHistoricalReadOnlySource
{
    Task<PoolHistoricalSnapshot> GetHistoryAsync(
        int chainId,
        string poolAddress,
        DateTimeOffset? startUtc = null,
        DateTimeOffset? endUtc = null,
        CancellationToken cancellationToken = default);

    DataSourceStatus Status { get; }
}
