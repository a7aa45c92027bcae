/*
 * Supplies a current reference price, 24h, 7d and 30d percent changes and a 7-day volatility
 * figure for BTC- and ETH-like symbols, read from the Kraken public Ticker and daily OHLC
 * endpoints. Both public getters go through GetOrRefresh. It maps the symbol to a Kraken pair and
 * serves a per-pair cache entry younger than five minutes. Otherwise it fetches synchronously
 * under a lock. Each refresh replaces the shared Status, and a failed refresh falls back to the
 * last cached entry for that pair, whatever its age.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using LPGuardians.Models;

namespace LPGuardians.Services;

public sealed class KrakenMarketDataReadOnlySource : IMarketHistoryReadOnlySource, IMarketDataReadOnlySource
{
    /// <summary>
    /// One client is shared by all instances, so its six-second timeout and user agent apply to
    /// every Kraken request.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The environment variable is read again on each access, so every request uses its current
    /// value.
    /// </summary>
    private static string BaseUrl => Environment.GetEnvironmentVariable("LP_GUARDIANS_KRAKEN_API_URL") ?? "https://api.kraken.com";
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by the resolved Kraken pair rather than the caller's symbol, so "WBTC" and "BTC/USD"
    /// share one entry.
    /// </summary>
    private readonly Dictionary<string, CacheEntry> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays Disconnected until the first lookup either succeeds or fails.
    /// </summary>
    private DataSourceStatus _status = new()
    {
        SourceName = "Kraken public",
        Availability = DataSourceAvailability.Disconnected,
        Message = "Source marche publique en attente de lecture."
    };

    /// <summary>
    /// True only when the last successful fetch is at most ten minutes old and the latest status is
    /// Available. After a failed refresh it is false even though a cached entry may still be
    /// returned.
    /// </summary>
    public bool IsLive => LastUpdatedUtc.HasValue
        && DateTimeOffset.UtcNow - LastUpdatedUtc.Value <= TimeSpan.FromMinutes(10)
        && _status.Availability == DataSourceAvailability.Available;

    public DateTimeOffset? LastUpdatedUtc { get; private set; }

    public DataSourceStatus Status => _status;

    public decimal? GetReferencePrice(string symbol)
        => GetOrRefresh(symbol)?.CurrentPrice;

    public MarketHistoryMetricsSnapshot? GetHistoryMetrics(string symbol)
        => GetOrRefresh(symbol)?.History;

    private CacheEntry? GetOrRefresh(string symbol)
    {
        var pair = ResolveKrakenPair(symbol);
        if (pair is null)
        {
            // While fresh data is served for a supported pair, the shared status is left as it is.
            if (!IsLive)
            {
                SetUnavailable("Paire marche non prise en charge pour le regime Guardian.");
            }

            return null;
        }

        lock (_sync)
        {
            // An entry exactly five minutes old still counts as fresh. Older entries are refetched
            // while the lock is held, so concurrent callers for any pair wait behind the same
            // blocking HTTP calls.
            if (_cache.TryGetValue(pair, out var cached)
                && DateTimeOffset.UtcNow - cached.FetchedAtUtc <= CacheDuration)
            {
                return cached;
            }

            try
            {
                var entry = Fetch(pair);
                // Cache, LastUpdatedUtc and status change only after both requests and all
                // calculations succeed, so a partial failure leaves the previous entry in place.
                _cache[pair] = entry;
                LastUpdatedUtc = entry.FetchedAtUtc;
                _status = new DataSourceStatus
                {
                    SourceName = "Kraken public",
                    Availability = DataSourceAvailability.Available,
                    Message = "Ticker et historique journalier publics, lecture seule.",
                    LastSuccessfulUpdateUtc = entry.FetchedAtUtc
                };
                return entry;
            }
            catch (Exception exception)
            {
                _status = new DataSourceStatus
                {
                    SourceName = "Kraken public",
                    Availability = DataSourceAvailability.Unavailable,
                    Message = $"Source marche temporairement indisponible: {SafeMessage(exception.Message)}",
                    LastSuccessfulUpdateUtc = LastUpdatedUtc
                };
                // Returns the stale entry regardless of age. It returns null only when this pair
                // has never been fetched successfully.
                return _cache.TryGetValue(pair, out var stale) ? stale : null;
            }
        }
    }

    private static CacheEntry Fetch(string pair)
    {
        // The ticker is read before the candles. Any exception from either request or from the
        // metric checks propagates to the catch in GetOrRefresh.
        var currentPrice = FetchTickerPrice(pair);
        var closes = FetchCompletedDailyCloses(pair);
        // At least 31 completed closes are needed so that closes[^30] exists and the eight-close
        // volatility window is covered.
        if (closes.Count < 31)
        {
            throw new InvalidOperationException("Historique journalier insuffisant.");
        }

        // Indexes count from the end: with 31 closes, ^1 is index 30, ^7 is index 24 and ^30 is
        // index 1. Every change compares the live ticker price against these closes.
        var newest = closes[^1];
        var sevenDaysAgo = closes[^7];
        var thirtyDaysAgo = closes[^30];
        var change24h = PercentChange(currentPrice, newest);
        var change7d = PercentChange(currentPrice, sevenDaysAgo);
        var change30d = PercentChange(currentPrice, thirtyDaysAgo);
        var volatility7d = CalculateSevenDayVolatility(closes);

        return new CacheEntry
        {
            CurrentPrice = currentPrice,
            History = new MarketHistoryMetricsSnapshot
            {
                Change24hPercent = change24h,
                Change7dPercent = change7d,
                Change30dPercent = change30d,
                Volatility7dPercent = volatility7d
            },
            FetchedAtUtc = DateTimeOffset.UtcNow
        };
    }

    private static decimal FetchTickerPrice(string pair)
    {
        var url = BaseUrl + "/0/public/Ticker?pair="
            + Uri.EscapeDataString(pair);
        // Blocks the calling thread, and in GetOrRefresh the lock, until the response arrives or
        // the timeout fires.
        using var response = Http.GetAsync(url).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(
            response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        EnsureNoKrakenErrors(document.RootElement);
        // The result object is keyed by the pair name in the response, which can differ from the
        // requested string, so its first property is taken instead of a lookup by name.
        var result = FirstObjectValue(document.RootElement.GetProperty("result"));
        var closeArray = result.GetProperty("c");
        // Element 0 of "c" is the price. If it is missing, unparsable or not positive, the whole
        // refresh is rejected.
        if (closeArray.GetArrayLength() == 0
            || !TryDecimal(closeArray[0], out var price)
            || price <= 0)
        {
            throw new InvalidOperationException("Prix ticker Kraken invalide.");
        }

        return price;
    }

    private static List<decimal> FetchCompletedDailyCloses(string pair)
    {
        // An interval of 1440 minutes asks for one candle per day.
        var url = BaseUrl + "/0/public/OHLC?pair="
            + Uri.EscapeDataString(pair)
            + "&interval=1440";
        using var response = Http.GetAsync(url).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(
            response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        EnsureNoKrakenErrors(document.RootElement);
        var result = document.RootElement.GetProperty("result");
        JsonElement candleArray = default;
        var foundCandleArray = false;
        // The first array-valued property other than "last" is taken as the candle list.
        foreach (var property in result.EnumerateObject())
        {
            if (string.Equals(property.Name, "last", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (property.Value.ValueKind == JsonValueKind.Array)
            {
                candleArray = property.Value;
                foundCandleArray = true;
                break;
            }
        }

        // At least 32 candles are required because the final candle is dropped below.
        if (!foundCandleArray || candleArray.GetArrayLength() < 32)
        {
            throw new InvalidOperationException("Bougies Kraken insuffisantes.");
        }

        var closes = new List<decimal>(candleArray.GetArrayLength() - 1);
        // Stops before the final candle, which is treated as the still-open day. For example, 720
        // candles yield at most 719 closes.
        for (var index = 0; index < candleArray.GetArrayLength() - 1; index++)
        {
            var candle = candleArray[index];
            // A candle that is not an array, is too short, or has an unparsable or non-positive
            // value at element 4 is skipped. The list can therefore be shorter than the candle
            // count, which is why Fetch checks its length again.
            if (candle.ValueKind == JsonValueKind.Array
                && candle.GetArrayLength() >= 5
                && TryDecimal(candle[4], out var close)
                && close > 0)
            {
                closes.Add(close);
            }
        }

        return closes;
    }

    private static decimal CalculateSevenDayVolatility(IReadOnlyList<decimal> closes)
    {
        if (closes.Count < 8)
        {
            throw new InvalidOperationException("Historique volatilite insuffisant.");
        }

        var returns = new List<decimal>(7);
        // start is Count - 7, so the loop yields seven returns from the last eight closes. For
        // example, a close of 100 followed by 102 gives a return of 2.
        var start = closes.Count - 8 + 1;
        for (var index = start; index < closes.Count; index++)
        {
            var previous = closes[index - 1];
            var current = closes[index];
            if (previous <= 0)
            {
                continue;
            }

            returns.Add(((current / previous) - 1m) * 100m);
        }

        if (returns.Count < 7)
        {
            throw new InvalidOperationException("Rendements journaliers insuffisants.");
        }

        var mean = returns.Average();
        // Population variance, divided by n rather than n - 1, is summed in decimal and converted
        // to double only for the square root. Seven equal returns give 0.
        double variance = (double)(returns.Sum(r => (r - mean) * (r - mean)) / returns.Count);
        return (decimal)Math.Sqrt(variance);
    }

    /// <summary>
    /// For example, current 105 against previous 100 gives 5, and current 90 gives -10. A
    /// non-positive reference throws, which fails the whole refresh.
    /// </summary>
    private static decimal PercentChange(decimal current, decimal previous)
    {
        if (previous <= 0)
        {
            throw new InvalidOperationException("Prix historique invalide.");
        }

        return ((current / previous) - 1m) * 100m;
    }

    private static string? ResolveKrakenPair(string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return null;
        }

        // Spaces are removed, so " wbtc / eth " becomes "WBTC/ETH" and splits into WBTC and ETH.
        var normalized = symbol.Trim().ToUpperInvariant().Replace(" ", string.Empty);
        var pairParts = normalized.Split(
            '/',
            StringSplitOptions.RemoveEmptyEntries);

        // Bitcoin-like parts are checked across all parts before Ether-like ones, so "WBTC/ETH"
        // resolves to XBTUSD. The other side of the pair is ignored and a USD quote is always
        // returned.
        foreach (var part in pairParts)
        {
            if (part is "BTC" or "XBT" or "CBBTC" or "WBTC" or "TBTC")
            {
                return "XBTUSD";
            }
        }

        foreach (var part in pairParts)
        {
            if (part is "ETH" or "WETH" or "CBETH")
            {
                return "ETHUSD";
            }
        }

        // Input without a slash reaches this point as one part, so only these exact concatenated
        // forms are recognised here.
        if (normalized is "BTCUSD" or "XBTUSD")
        {
            return "XBTUSD";
        }

        if (normalized == "ETHUSD")
        {
            return "ETHUSD";
        }

        return null;
    }

    private static void EnsureNoKrakenErrors(JsonElement root)
    {
        // A missing, non-array or empty "error" property counts as success.
        if (!root.TryGetProperty("error", out var errors)
            || errors.ValueKind != JsonValueKind.Array
            || errors.GetArrayLength() == 0)
        {
            return;
        }

        // Blank entries are dropped, and if none remain a generic message is thrown instead.
        var message = string.Join(", ", errors.EnumerateArray()
            .Select(e => e.GetString())
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(message)
            ? "Erreur API Kraken."
            : message);
    }

    private static JsonElement FirstObjectValue(JsonElement obj)
    {
        // Returns the value of the first property. An object with no properties throws.
        foreach (var property in obj.EnumerateObject())
        {
            return property.Value;
        }

        throw new InvalidOperationException("Reponse Kraken vide.");
    }

    /// <summary>
    /// Accepts JSON numbers and numeric strings. Strings are parsed with the invariant culture, so
    /// a period is always the decimal separator regardless of machine locale.
    /// </summary>
    private static bool TryDecimal(JsonElement element, out decimal value)
    {
        value = default;
        return element.ValueKind switch
        {
            JsonValueKind.Number => element.TryGetDecimal(out value),
            JsonValueKind.String => decimal.TryParse(
                element.GetString(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value),
            _ => false
        };
    }

    private void SetUnavailable(string message)
    {
        // Keeps the last successful update time so the status still shows when data was last good.
        _status = new DataSourceStatus
        {
            SourceName = "Kraken public",
            Availability = DataSourceAvailability.Unavailable,
            Message = message,
            LastSuccessfulUpdateUtc = LastUpdatedUtc
        };
    }

    private static string SafeMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "erreur inconnue";
        }

        var compact = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Line breaks become spaces and the text is cut to 160 characters.
        return compact.Length <= 160 ? compact : compact[..160];
    }

    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(6)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("LPGuardians/1.0-readonly");
        return client;
    }

    /// <summary>
    /// FetchedAtUtc drives both the five-minute cache expiry and LastUpdatedUtc.
    /// </summary>
    private sealed class CacheEntry
    {
        public decimal CurrentPrice { get; init; }
        public MarketHistoryMetricsSnapshot History { get; init; } = new();
        public DateTimeOffset FetchedAtUtc { get; init; }
    }
}
