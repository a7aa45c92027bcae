/*
 * Reads one pool's price, volume, fee and TVL history from Krystal Cloud through the GET helper of
 * the discovery source, then turns any failure into an unavailable snapshot. The query is built
 * from the chain id, the trimmed address and optional time bounds. The answer must be a bare JSON
 * array. Points with an unusable timestamp are dropped and the rest are sorted. After each call,
 * Status is replaced: Available with a fresh success time, or Unavailable with the previous
 * success time kept.
 */
using System.Globalization;
using System.Text.Json;
using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Read-only Krystal Cloud history of one pool. Never throws except when the caller cancels: every
/// failure comes back as an unavailable snapshot with its reason.
/// </summary>
public sealed class KrystalPoolHistoricalReadOnlySource : IPoolHistoricalReadOnlySource
{
    private const string SourceName = "Krystal Pool History";
    private readonly KrystalReadOnlyConfiguration _configuration;

    public KrystalPoolHistoricalReadOnlySource(KrystalReadOnlyConfiguration configuration)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    public DataSourceStatus Status { get; private set; } = new()
    {
        SourceName = SourceName,
        Availability = DataSourceAvailability.Disconnected,
        Message = "Historique de pool en attente de lecture."
    };

    public async Task<PoolHistoricalSnapshot> GetHistoryAsync(
        int chainId,
        string poolAddress,
        DateTimeOffset? startUtc = null,
        DateTimeOffset? endUtc = null,
        CancellationToken cancellationToken = default)
    {
        // Checked before any request, so a zero or negative chain id or a blank address never
        // reaches the network.
        if (chainId <= 0 || string.IsNullOrWhiteSpace(poolAddress))
            return Unavailable(chainId, poolAddress, startUtc, endUtc, "Pool ou reseau invalide pour la lecture de l'historique.");

        // With no start bound the query still gets "?", so that "&endTime" can follow it. For
        // example, an end of 1000 seconds alone gives "/historical?&endTime=1000", and no bounds
        // at all leave a trailing "?".
        string query = $"/v1/pools/{chainId.ToString(CultureInfo.InvariantCulture)}/{Uri.EscapeDataString(poolAddress.Trim())}/historical" +
            (startUtc is DateTimeOffset start ? "?startTime=" + start.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) : "?") +
            (endUtc is DateTimeOffset end ? "&endTime=" + end.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) : string.Empty);
        KrystalApiResult result = await KrystalPoolDiscoveryReadOnlySource
            .GetAsync(_configuration.ApiKey, query, cancellationToken)
            .ConfigureAwait(false);
        // A missing key, an error status, a timeout or a network failure all arrive here as a
        // failed result that carries its message.
        if (!result.IsSuccess)
            return Unavailable(chainId, poolAddress, startUtc, endUtc, result.Message);

        IReadOnlyList<JsonElement> items;
        try
        {
            // ParseArray throws on malformed JSON or on any root that is not an array; the catch
            // turns that into an unavailable snapshot.
            items = KrystalPoolDiscoveryReadOnlySource.ParseArray(result.Json, "historique");
        }
        catch (InvalidOperationException failure)
        {
            return Unavailable(chainId, poolAddress, startUtc, endUtc, failure.Message);
        }

        // Points without a usable unix timestamp (seconds) are dropped; the others are sorted by
        // time.
        PoolHistoricalPricePointSnapshot[] points = items
            .Select(item => (Item: item, Time: KrystalPoolDiscoveryReadOnlySource.ReadInt64(item, "timestamp")))
            .Where(entry => entry.Time is > 0 and < 253402300800L)
            .Select(entry => new PoolHistoricalPricePointSnapshot
            {
                TimestampUtc = DateTimeOffset.FromUnixTimeSeconds(entry.Time!.Value),
                PoolPrice = KrystalWalletBalanceReadOnlySource.ReadDecimal(entry.Item, "poolPrice"),
                Volume24hUsd = KrystalWalletBalanceReadOnlySource.ReadDecimal(entry.Item, "volume24h"),
                Fee24hUsd = KrystalWalletBalanceReadOnlySource.ReadDecimal(entry.Item, "fee24h"),
                TvlUsd = KrystalWalletBalanceReadOnlySource.ReadDecimal(entry.Item, "tvlUsd")
            })
            .OrderBy(point => point.TimestampUtc)
            .ToArray();
        // Both an empty array and an array whose points were all dropped end here, which
        // guarantees that points[0] and points[^1] below exist.
        if (points.Length == 0)
            return Unavailable(chainId, poolAddress, startUtc, endUtc, "Krystal n'a renvoye aucun point historique pour cette pool.");

        Status = new()
        {
            SourceName = SourceName,
            Availability = DataSourceAvailability.Available,
            Message = $"{points.Length} point(s) historique(s) lu(s) en lecture seule.",
            LastSuccessfulUpdateUtc = DateTimeOffset.UtcNow
        };
        // Missing bounds fall back to the first and last sorted point times, so an available
        // snapshot always has both. The address is trimmed the same way as in the query.
        return new PoolHistoricalSnapshot
        {
            IsAvailable = true,
            ChainId = chainId,
            PoolAddress = poolAddress.Trim(),
            StartUtc = startUtc ?? points[0].TimestampUtc,
            EndUtc = endUtc ?? points[^1].TimestampUtc,
            PointCount = points.Length,
            Points = points,
            Summary = $"{points.Length} point(s) historique(s) Krystal.",
            Explanation = "Historique public de la pool lu en lecture seule ; aucune transaction n'est construite."
        };
    }

    /// <summary>
    /// Keeps the previous LastSuccessfulUpdateUtc, so a failure does not erase when data last
    /// arrived. The reason is stored both in Status and in the snapshot.
    /// </summary>
    private PoolHistoricalSnapshot Unavailable(
        int chainId,
        string? poolAddress,
        DateTimeOffset? startUtc,
        DateTimeOffset? endUtc,
        string reason)
    {
        Status = new()
        {
            SourceName = SourceName,
            Availability = DataSourceAvailability.Unavailable,
            Message = reason,
            LastSuccessfulUpdateUtc = Status.LastSuccessfulUpdateUtc
        };
        // The null-conditional trim gives an empty address when the caller passed null.
        return new PoolHistoricalSnapshot
        {
            IsAvailable = false,
            UnavailableReason = reason,
            ChainId = chainId,
            PoolAddress = poolAddress?.Trim() ?? string.Empty,
            StartUtc = startUtc,
            EndUtc = endUtc,
            Summary = "Historique de pool indisponible.",
            Explanation = reason
        };
    }
}
