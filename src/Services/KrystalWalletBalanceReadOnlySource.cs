/*
 * Fetches the configured wallet's public token balances for one chain from Krystal Cloud and turns
 * the JSON reply into a WalletBalanceSnapshot, while keeping a shared Status for display. Each
 * GetBalancesAsync call takes a new version number from an interlocked counter, and both the
 * success path and Unavailable publish Status only when WalletBalanceStatusScopePolicy accepts
 * that version and the chain and wallet against the current configuration. Missing settings, HTTP
 * errors, timeouts, network errors and bad JSON become unavailable snapshots instead of
 * exceptions. Cancellation requested by the caller is not caught and still propagates.
 * ParseResponse is static, so it can parse a reply without a request.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>Lecture MAINNET agrégée des soldes publics du wallet connu via Krystal Cloud.</summary>
public sealed class KrystalWalletBalanceReadOnlySource : IWalletBalanceReadOnlySource
{
    /// <summary>
    /// Read from the configuration on every access, so each request uses whatever URL is set at
    /// that moment.
    /// </summary>
    private static string BaseUrl => KrystalReadOnlyConfiguration.ApiUrl;
    /// <summary>
    /// One client is shared by all instances, so every request gets the same 10-second timeout from
    /// CreateHttpClient.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();
    private readonly KrystalReadOnlyConfiguration _configuration;
    /// <summary>
    /// Only changed through Interlocked, so concurrent calls get distinct, increasing versions that
    /// the publish policy compares against the latest one.
    /// </summary>
    private long _statusRequestVersion;
    /// <summary>
    /// These three fields remember when and for which chain and wallet the last published success
    /// happened, so GetLastSuccessfulUpdateUtcFor can keep a timestamp only for the same identity.
    /// </summary>
    private DateTimeOffset? _lastSuccessfulUpdateUtc;
    private int? _lastSuccessfulChainId;
    private string? _lastSuccessfulWalletAddress;

    /// <summary>
    /// Stays Disconnected until a call's result is allowed to publish a status.
    /// </summary>
    public DataSourceStatus Status { get; private set; } = new()
    {
        SourceName = "Krystal Wallet Balances",
        Availability = DataSourceAvailability.Disconnected,
        Message = "Balances publiques en attente de lecture."
    };
    public KrystalWalletBalanceReadOnlySource(KrystalReadOnlyConfiguration configuration) => _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

    public async Task<WalletBalanceSnapshot> GetBalancesAsync(int chainId, bool includeDustTokens = false, CancellationToken cancellationToken = default)
    {
        // Taken before any validation, so even an early rejection counts as the newest request and
        // can replace an older status.
        long requestVersion = Interlocked.Increment(ref _statusRequestVersion);
        // Both settings are captured once, so the request and the later checks all use the same
        // values even if the configuration changes meanwhile.
        string apiKey = _configuration.ApiKey;
        string walletAddress = _configuration.WalletAddress;
        if (string.IsNullOrWhiteSpace(apiKey)) return Unavailable(requestVersion, chainId, walletAddress, "KRYSTAL_API_KEY n'est pas configuree.");
        if (!EvmAddressValidator.IsValid(walletAddress)) return Unavailable(requestVersion, chainId, walletAddress, "Aucune adresse publique de wallet n'est configuree.");
        if (chainId <= 0) return Unavailable(requestVersion, chainId, walletAddress, "ChainId invalide pour la lecture des balances.");

        try
        {
            string encodedWallet = Uri.EscapeDataString(walletAddress);
            // For chain 137 with dust excluded, the query part becomes
            // "?chainIds=137&includeDustToken=false"; invariant formatting keeps the chain id free
            // of culture separators.
            string url = $"/v1/balances/{encodedWallet}?chainIds={chainId.ToString(CultureInfo.InvariantCulture)}&includeDustToken={(includeDustTokens ? "true" : "false")}";
            using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + url);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The custom key header is added without validation, so its value is sent exactly as
            // configured.
            request.Headers.TryAddWithoutValidation("KC-APIKey", apiKey);

            using HttpResponseMessage response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check, so the error branch and the parser both
            // work from the same text.
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // If the configured wallet changed while the request was in flight, the result is
            // dropped through StaticUnavailable, which leaves Status untouched, so data for the
            // old wallet cannot be published under the new one.
            if (!WalletBalanceStatusScopePolicy.IsCurrentWallet(walletAddress, _configuration.WalletAddress))
                return StaticUnavailable(chainId, "Lecture balances ignoree : le wallet configure a change pendant l'actualisation.");

            if (!response.IsSuccessStatusCode)
            {
                string reason = response.StatusCode switch
                {
                    HttpStatusCode.BadRequest => "Krystal a refuse les parametres de lecture des balances.",
                    HttpStatusCode.Unauthorized => "La cle Krystal est absente ou invalide.",
                    HttpStatusCode.PaymentRequired => "Le compte Krystal Cloud n'a plus de credits API disponibles.",
                    _ => $"Krystal Cloud a repondu avec le statut HTTP {(int)response.StatusCode}."
                };
                return Unavailable(requestVersion, chainId, walletAddress, reason);
            }

            // Malformed JSON throws JsonException here and is caught below; a parsed but unusable
            // shape comes back as an unavailable snapshot instead.
            WalletBalanceSnapshot snapshot = ParseResponse(body, chainId);
            if (WalletBalanceStatusScopePolicy.ShouldPublishCentralStatus(
                    requestVersion,
                    Interlocked.Read(ref _statusRequestVersion),
                    chainId,
                    walletAddress,
                    _configuration.ChainId,
                    _configuration.WalletAddress))
            {
                // Only a success moves the remembered chain, wallet and timestamp; an unavailable
                // parse keeps the previous timestamp if it belongs to the same chain and wallet.
                if (snapshot.IsAvailable)
                {
                    DateTimeOffset timestampUtc = DateTimeOffset.UtcNow;
                    _lastSuccessfulUpdateUtc = timestampUtc;
                    _lastSuccessfulChainId = chainId;
                    _lastSuccessfulWalletAddress = walletAddress;
                    Status = new()
                    {
                        SourceName = "Krystal Wallet Balances",
                        Availability = DataSourceAvailability.Available,
                        Message = $"{snapshot.Tokens.Count} solde(s) public(s) lu(s) en lecture seule sur la chaine {chainId}.",
                        LastSuccessfulUpdateUtc = timestampUtc
                    };
                }
                else
                {
                    Status = new()
                    {
                        SourceName = "Krystal Wallet Balances",
                        Availability = DataSourceAvailability.Unavailable,
                        Message = snapshot.UnavailableReason,
                        LastSuccessfulUpdateUtc = GetLastSuccessfulUpdateUtcFor(chainId, walletAddress)
                    };
                }
            }
            return snapshot;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Unavailable(requestVersion, chainId, walletAddress, "Krystal Cloud n'a pas repondu avant le delai de securite.");
        }
        catch (HttpRequestException)
        {
            return Unavailable(requestVersion, chainId, walletAddress, "Krystal Cloud est temporairement inaccessible.");
        }
        catch (JsonException)
        {
            return Unavailable(requestVersion, chainId, walletAddress, "La reponse balances Krystal n'est pas un JSON exploitable.");
        }
    }

    /// <summary>
    /// Expects a JSON array of per-chain entries, each with a "chain" object and a "balances"
    /// array. Only the first entry whose chain id equals the requested one is used.
    /// </summary>
    public static WalletBalanceSnapshot ParseResponse(string json, int requestedChainId)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            return StaticUnavailable(requestedChainId, "Format balances Krystal inattendu.");

        // FirstOrDefault yields a default JsonElement whose ValueKind is Undefined when nothing
        // matches, which the next check relies on.
        JsonElement selected = document.RootElement.EnumerateArray()
            .FirstOrDefault(item => ReadChainId(item) == requestedChainId);
        // A reply without an entry for this chain counts as available with no tokens, not as an
        // error.
        if (selected.ValueKind != JsonValueKind.Object)
            return new() { IsAvailable = true, ChainId = requestedChainId, Tokens = [] };

        if (!selected.TryGetProperty("balances", out JsonElement balances) || balances.ValueKind != JsonValueKind.Array)
            return StaticUnavailable(requestedChainId, "Aucun tableau de balances exploitable n'a ete fourni.");

        List<WalletTokenBalanceSnapshot> tokens = [];
        foreach (JsonElement balance in balances.EnumerateArray())
        {
            // Balance entries without a token object are skipped rather than failing the whole
            // snapshot.
            if (!balance.TryGetProperty("token", out JsonElement token) || token.ValueKind != JsonValueKind.Object)
                continue;

            // A missing or unreadable decimals value falls back to 0.
            int decimals = ReadInt32(token, "decimals") ?? 0;
            string rawBalanceText = ReadRawUnsignedInteger(balance, "balance");
            string amountText = string.Empty;
            decimal? amount = null;
            decimal? rawBalance = null;
            // AmountText and Amount stay empty and null when the converter rejects the raw text,
            // for example when it is empty because of a sign or exponent.
            if (TokenAmountRawConverter.TryFromRawAmount(rawBalanceText, decimals, out string normalizedAmountText))
            {
                amountText = normalizedAmountText;
                // Only a decimal point is allowed, with no sign or exponent. A value too large for
                // decimal leaves Amount null but keeps AmountText.
                if (decimal.TryParse(
                    normalizedAmountText,
                    NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture,
                    out decimal parsedAmount))
                {
                    amount = parsedAmount;
                }
            }

            // Raw integers above decimal's maximum, about 7.9e28, fail here, so RawBalance is null
            // while RawBalanceText still holds every digit.
            if (decimal.TryParse(
                rawBalanceText,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out decimal parsedRawBalance))
            {
                rawBalance = parsedRawBalance;
            }

            tokens.Add(new()
            {
                ChainId = requestedChainId,
                TokenAddress = ReadString(token, "address"),
                Symbol = ReadString(token, "symbol"),
                Name = ReadString(token, "name"),
                Decimals = decimals,
                RawBalance = rawBalance,
                RawBalanceText = rawBalanceText,
                Amount = amount,
                AmountText = amountText,
                PriceUsd = ReadDecimal(balance, "price"),
                ValueUsd = ReadDecimal(balance, "value")
            });
        }

        return new()
        {
            IsAvailable = true,
            ChainId = requestedChainId,
            Tokens = tokens
        };
    }

    /// <summary>
    /// Returns the stored timestamp only if the last success was for the same chain and wallet as
    /// judged by IsSameIdentity; otherwise null, so another wallet's time is never shown.
    /// </summary>
    private DateTimeOffset? GetLastSuccessfulUpdateUtcFor(int chainId, string? walletAddress)
        => _lastSuccessfulChainId.HasValue
            && WalletBalanceStatusScopePolicy.IsSameIdentity(
                _lastSuccessfulChainId.Value,
                _lastSuccessfulWalletAddress ?? string.Empty,
                chainId,
                walletAddress)
            ? _lastSuccessfulUpdateUtc
            : null;

    /// <summary>
    /// Publishes an Unavailable status only when the publish policy accepts this request, but
    /// always returns an unavailable snapshot with the reason.
    /// </summary>
    private WalletBalanceSnapshot Unavailable(
        long requestVersion,
        int chainId,
        string? requestedWalletAddress,
        string reason)
    {
        if (WalletBalanceStatusScopePolicy.ShouldPublishCentralStatus(
                requestVersion,
                Interlocked.Read(ref _statusRequestVersion),
                chainId,
                requestedWalletAddress,
                _configuration.ChainId,
                _configuration.WalletAddress))
        {
            Status = new()
            {
                SourceName = "Krystal Wallet Balances",
                Availability = DataSourceAvailability.Unavailable,
                Message = reason,
                LastSuccessfulUpdateUtc = GetLastSuccessfulUpdateUtcFor(chainId, requestedWalletAddress)
            };
        }

        return StaticUnavailable(chainId, reason);
    }

    private static WalletBalanceSnapshot StaticUnavailable(int chainId, string reason) => new()
    {
        IsAvailable = false,
        ChainId = chainId,
        UnavailableReason = reason,
        Tokens = []
    };

    /// <summary>
    /// Reads "chain.id", then "chain.chainId", and falls back to 0; GetBalancesAsync rejects chain
    /// ids of 0 or less, so entries without an id never match there.
    /// </summary>
    private static int ReadChainId(JsonElement item)
    {
        if (!item.TryGetProperty("chain", out JsonElement chain) || chain.ValueKind != JsonValueKind.Object)
            return 0;
        return ReadInt32(chain, "id") ?? ReadInt32(chain, "chainId") ?? 0;
    }

    /// <summary>
    /// Accepts a JSON string or number, drops one leading '+', and keeps the text only if it is all
    /// ASCII digits: "+1500" gives "1500", while "-3", "1.5" and "1e21" give an empty string.
    /// </summary>
    private static string ReadRawUnsignedInteger(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out JsonElement property))
            return string.Empty;

        string raw = property.ValueKind switch
        {
            JsonValueKind.String => property.GetString()?.Trim() ?? string.Empty,
            JsonValueKind.Number => property.GetRawText(),
            _ => string.Empty
        };

        if (raw.StartsWith('+'))
            raw = raw[1..];

        return raw.Length > 0 && raw.All(c => c is >= '0' and <= '9')
            ? raw
            : string.Empty;
    }

    private static decimal? Normalize(decimal? raw, int decimals)
    {
        if (!raw.HasValue || decimals is < 0 or > 28) return null;
        decimal divisor = 1m;
        for (int i = 0; i < decimals; i++) divisor *= 10m;
        return divisor > 0 ? raw.Value / divisor : null;
    }

    /// <summary>
    /// Non-string values come back as their JSON text, and a missing property gives an empty
    /// string.
    /// </summary>
    internal static string ReadString(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out JsonElement property)) return string.Empty;
        return property.ValueKind == JsonValueKind.String ? (property.GetString() ?? string.Empty) : property.ToString();
    }

    /// <summary>
    /// Numbers that do not fit Int32 and strings such as "18" are retried through int.TryParse, so
    /// "18" yields 18 but "18.0" yields null.
    /// </summary>
    internal static int? ReadInt32(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out JsonElement property)) return null;
        if (property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out int number)) return number;
        return int.TryParse(property.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : null;
    }

    /// <summary>
    /// The string fallback allows a sign and an exponent, so "1.5e2" yields 150.
    /// </summary>
    internal static decimal? ReadDecimal(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out JsonElement property)) return null;
        if (property.ValueKind == JsonValueKind.Number && property.TryGetDecimal(out decimal number)) return number;
        return decimal.TryParse(property.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal parsed) ? parsed : null;
    }

    /// <summary>
    /// When this timeout expires, the request fails with an OperationCanceledException that
    /// GetBalancesAsync reports as no reply in time.
    /// </summary>
    private static HttpClient CreateHttpClient() => new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };
}
