using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using LPGuardians.Models;
using static LPGuardians.Services.KrystalWalletBalanceReadOnlySource;

namespace LPGuardians.Services;

/// <summary>
/// Read-only Krystal Cloud reads of the supported chains and of the pools of one chain, through
/// the shared Krystal address setting and key. A refused key gives an empty chain list; a failed
/// pool search throws with a French message that the caller shows.
/// </summary>
public sealed class KrystalPoolDiscoveryReadOnlySource : IPoolDiscoveryReadOnlySource
{
    private const string SourceName = "Krystal Pool Discovery";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly KrystalReadOnlyConfiguration _configuration;

    public KrystalPoolDiscoveryReadOnlySource(KrystalReadOnlyConfiguration configuration)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    public DataSourceStatus Status { get; private set; } = new()
    {
        SourceName = SourceName,
        Availability = DataSourceAvailability.Disconnected,
        Message = "Recherche de pools en attente de lecture."
    };

    /// <summary>
    /// Returns an empty list when no key is set or when Krystal answers with an error status (the
    /// key was refused). Throws InvalidOperationException when Krystal cannot be reached or its
    /// answer cannot be read.
    /// </summary>
    public async Task<IReadOnlyList<SupportedChainSnapshot>> GetSupportedChainsAsync(
        CancellationToken cancellationToken = default)
    {
        string apiKey = _configuration.ApiKey;
        KrystalApiResult result = await GetAsync(apiKey, "/v1/chains", cancellationToken).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            SetStatus(DataSourceAvailability.Unavailable, result.Message);
            // Only an unreachable Krystal throws; a missing key or an error status reads as a
            // refused key.
            if (result.StatusCode is null && !string.IsNullOrWhiteSpace(apiKey))
                throw new InvalidOperationException(result.Message);
            return Array.Empty<SupportedChainSnapshot>();
        }

        var chains = new List<SupportedChainSnapshot>();
        foreach (JsonElement item in ParseArray(result.Json, "chaines"))
        {
            int chainId = ReadInt32(item, "id") ?? 0;
            if (chainId <= 0)
                continue;
            chains.Add(new SupportedChainSnapshot
            {
                ChainId = chainId,
                Name = ReadString(item, "name"),
                LogoUrl = ReadString(item, "logo"),
                ExplorerUrl = ReadString(item, "explorer")
            });
        }

        SetStatus(DataSourceAvailability.Available, $"{chains.Count} reseau(x) lu(s) en lecture seule.");
        return chains;
    }

    /// <summary>
    /// Throws InvalidOperationException with the reason when the pools cannot be read.
    /// </summary>
    public async Task<IReadOnlyList<PoolDiscoverySnapshot>> GetPoolsAsync(
        int chainId,
        string? token = null,
        decimal? minTvlUsd = null,
        decimal? minVolume24hUsd = null,
        int limit = 50,
        int offset = 0,
        CancellationToken cancellationToken = default)
    {
        if (chainId <= 0)
            throw new InvalidOperationException("ChainId invalide pour la recherche de pools.");

        string query = "/v1/pools?chainId=" + chainId.ToString(CultureInfo.InvariantCulture) +
            (string.IsNullOrWhiteSpace(token) ? string.Empty : "&token=" + Uri.EscapeDataString(token!.Trim())) +
            (minTvlUsd is decimal tvl ? "&tvlFrom=" + tvl.ToString(CultureInfo.InvariantCulture) : string.Empty) +
            (minVolume24hUsd is decimal volume ? "&volume24hFrom=" + volume.ToString(CultureInfo.InvariantCulture) : string.Empty) +
            "&limit=" + limit.ToString(CultureInfo.InvariantCulture) +
            "&offset=" + offset.ToString(CultureInfo.InvariantCulture);
        KrystalApiResult result = await GetAsync(_configuration.ApiKey, query, cancellationToken).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            SetStatus(DataSourceAvailability.Unavailable, result.Message);
            throw new InvalidOperationException(result.Message);
        }

        var pools = new List<PoolDiscoverySnapshot>();
        foreach (JsonElement item in ParseArray(result.Json, "pools"))
        {
            string poolAddress = ReadString(item, "poolAddress");
            if (string.IsNullOrWhiteSpace(poolAddress))
                continue;
            JsonElement chain = Child(item, "chain");
            JsonElement protocol = Child(item, "protocol");
            pools.Add(new PoolDiscoverySnapshot
            {
                // A pool without its own chain id belongs to the chain that was searched.
                ChainId = ReadInt32(chain, "id") ?? chainId,
                ChainName = ReadString(chain, "name"),
                PoolAddress = poolAddress,
                ProtocolKey = ReadString(protocol, "key"),
                ProtocolName = ReadString(protocol, "name"),
                FactoryAddress = ReadString(protocol, "factoryAddress"),
                FeeTierRaw = ReadDecimal(item, "feeTier"),
                TvlUsd = ReadDecimal(item, "tvl"),
                PoolPrice = ReadDecimal(item, "poolPrice"),
                TickSpacing = ReadInt32(item, "tickSpacing"),
                Token0 = ReadToken(Child(item, "token0")),
                Token1 = ReadToken(Child(item, "token1")),
                Stats1h = ReadStats(Child(item, "stats1h")),
                Stats24h = ReadStats(Child(item, "stats24h")),
                Stats7d = ReadStats(Child(item, "stats7d")),
                Stats30d = ReadStats(Child(item, "stats30d"))
            });
        }

        SetStatus(DataSourceAvailability.Available, $"{pools.Count} pool(s) lue(s) en lecture seule sur la chaine {chainId}.");
        return pools;
    }

    /// <summary>
    /// One GET on Krystal Cloud with the KC-APIKey header. Never throws except when the caller
    /// cancels: a missing key, an error status, a timeout or a network failure come back as a
    /// failed result with the same messages as KrystalCloudReadOnlyClient (StatusCode null unless
    /// Krystal answered).
    /// </summary>
    internal static async Task<KrystalApiResult> GetAsync(string apiKey, string pathAndQuery, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            return KrystalApiResult.ConfigurationError("KRYSTAL_API_KEY n'est pas configuree.");
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, KrystalReadOnlyConfiguration.ApiUrl + pathAndQuery);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.TryAddWithoutValidation("KC-APIKey", apiKey);
            using HttpResponseMessage response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return new KrystalApiResult
            {
                IsSuccess = response.IsSuccessStatusCode,
                StatusCode = (int)response.StatusCode,
                Json = json,
                Message = response.IsSuccessStatusCode
                    ? "Donnees Krystal recues en lecture seule."
                    : KrystalCloudReadOnlyClient.FailureMessage(response.StatusCode)
            };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return KrystalApiResult.NetworkError("Krystal Cloud n'a pas repondu avant le delai de securite.");
        }
        catch (HttpRequestException)
        {
            return KrystalApiResult.NetworkError("Krystal Cloud est temporairement inaccessible.");
        }
    }

    /// <summary>
    /// Returns the elements of a bare JSON array; any other answer throws InvalidOperationException.
    /// </summary>
    internal static IReadOnlyList<JsonElement> ParseArray(string json, string what)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Array)
                return document.RootElement.EnumerateArray().Select(item => item.Clone()).ToArray();
        }
        catch (JsonException)
        {
        }

        throw new InvalidOperationException($"La reponse Krystal ({what}) n'est pas un JSON exploitable.");
    }

    private void SetStatus(DataSourceAvailability availability, string message) => Status = new()
    {
        SourceName = SourceName,
        Availability = availability,
        Message = message,
        LastSuccessfulUpdateUtc = availability == DataSourceAvailability.Available
            ? DateTimeOffset.UtcNow
            : Status.LastSuccessfulUpdateUtc
    };

    private static PoolTokenSnapshot ReadToken(JsonElement token) => new()
    {
        Address = ReadString(token, "address"),
        Symbol = ReadString(token, "symbol"),
        Name = ReadString(token, "name"),
        Decimals = ReadInt32(token, "decimals") ?? 0,
        LogoUrl = ReadString(token, "logo"),
        PriceUsd = ReadDecimal(token, "price")
    };

    private static PoolPeriodStatsSnapshot ReadStats(JsonElement stats) => new()
    {
        VolumeUsd = ReadDecimal(stats, "volume"),
        FeesUsd = ReadDecimal(stats, "fee"),
        ObservedApr = ReadDecimal(stats, "apr")
    };

    private static JsonElement Child(JsonElement parent, string name) =>
        parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out JsonElement child) ? child : default;

    /// <summary>
    /// Numbers sent as strings, such as "18", are read too.
    /// </summary>
    internal static long? ReadInt64(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out JsonElement property)) return null;
        if (property.ValueKind == JsonValueKind.Number && property.TryGetInt64(out long number)) return number;
        return property.ValueKind == JsonValueKind.String &&
               long.TryParse(property.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed)
            ? parsed
            : null;
    }
}
