/*
 * Market price contract: a live flag, the last update time, a nullable reference price by symbol,
 * and status. The derived history interface adds per-symbol metrics.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public interface IMarketDataReadOnlySource
{
    bool IsLive { get; }

    DateTimeOffset? LastUpdatedUtc { get; }

    decimal? GetReferencePrice(string symbol);

    DataSourceStatus Status { get; }
}

public interface IMarketHistoryReadOnlySource : IMarketDataReadOnlySource
{
    MarketHistoryMetricsSnapshot GetHistoryMetrics(string symbol);
}
