/*
 * Fetches the open positions of one configured wallet on one chain from Krystal Cloud and hands
 * back the raw JSON, unparsed, inside a KrystalApiResult. Missing configuration, timeouts,
 * unreachable hosts and non-success statuses are reported through the result's IsSuccess,
 * StatusCode and Message instead of exceptions. Only a cancellation the caller requested
 * propagates. Each result carries the requested chain id and wallet address, so callers can match
 * a result to its query.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace LPGuardians.Services;

public sealed class KrystalCloudReadOnlyClient
{
    /// <summary>
    /// A static property evaluated on each access, so it follows
    /// KrystalReadOnlyConfiguration.ApiUrl at call time.
    /// </summary>
    private static string BaseUrl => KrystalReadOnlyConfiguration.ApiUrl;
    private readonly KrystalReadOnlyConfiguration _configuration;

    public int ChainId => _configuration.ChainId;

    public string WalletAddress => _configuration.WalletAddress;

    public KrystalCloudReadOnlyClient(KrystalReadOnlyConfiguration configuration)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    public async Task<KrystalApiResult> GetOpenPositionsAsync(
        CancellationToken cancellationToken = default)
    {
        // Key, wallet and chain are read once and reused for the request and for every result
        // built below.
        var apiKey = _configuration.ApiKey;
        var requestedWalletAddress = _configuration.WalletAddress;
        var requestedChainId = _configuration.ChainId;

        // Both configuration checks return before any request is sent, with StatusCode left null.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return KrystalApiResult.ConfigurationError(
                "KRYSTAL_API_KEY n'est pas configuree.",
                requestedChainId,
                requestedWalletAddress);
        }

        if (!EvmAddressValidator.IsValid(requestedWalletAddress))
        {
            return KrystalApiResult.ConfigurationError(
                "KRYSTAL_WALLET_ADDRESS n'est pas configuree ou n'est pas une adresse EVM valide.",
                requestedChainId,
                requestedWalletAddress);
        }

        var escapedWalletAddress = Uri.EscapeDataString(requestedWalletAddress);
        // Requests only the first 100 open positions at offset 0, and no further pages are
        // fetched.
        var requestAddress = $"{BaseUrl}/v1/positions?wallet={escapedWalletAddress}" +
            $"&positionStatus=OPEN&chainIds={requestedChainId}" +
            "&includeClosedPosition=false" +
            "&includeSpamPosition=false&limit=100&offset=0";

        try
        {
            // A client is created and disposed on each call, with an eight-second timeout.
            using var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(8)
            };

            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The API key goes in the KC-APIKey header, added without header-format validation.
            client.DefaultRequestHeaders.TryAddWithoutValidation("KC-APIKey", apiKey);

            using var response = await client.GetAsync(requestAddress, cancellationToken)
                .ConfigureAwait(false);
            // The body is read before the status is checked, so failed responses also carry their
            // payload in Json.
            var json = await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                return new KrystalApiResult
                {
                    IsSuccess = true,
                    StatusCode = (int)response.StatusCode,
                    Json = json,
                    Message = "Positions Krystal recues en lecture seule.",
                    RequestedChainId = requestedChainId,
                    RequestedWalletAddress = requestedWalletAddress
                };
            }

            return new KrystalApiResult
            {
                IsSuccess = false,
                StatusCode = (int)response.StatusCode,
                Json = json,
                Message = FailureMessage(response.StatusCode),
                RequestedChainId = requestedChainId,
                RequestedWalletAddress = requestedWalletAddress
            };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return KrystalApiResult.NetworkError(
                "Krystal Cloud n'a pas repondu avant le delai de securite.",
                requestedChainId,
                requestedWalletAddress);
        }
        catch (HttpRequestException)
        {
            return KrystalApiResult.NetworkError(
                "Krystal Cloud est temporairement inaccessible.",
                requestedChainId,
                requestedWalletAddress);
        }
    }

    /// <summary>The message of a Krystal Cloud error status, for every Krystal read.</summary>
    internal static string FailureMessage(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.BadRequest => "Krystal a refuse les parametres de lecture.",
        HttpStatusCode.Unauthorized => "La cle KRYSTAL_API_KEY est absente ou invalide.",
        HttpStatusCode.PaymentRequired => "Le compte Krystal Cloud n'a plus de credits API disponibles.",
        _ => $"Krystal Cloud a repondu avec le statut HTTP {(int)statusCode}."
    };
}

/// <summary>
/// StatusCode stays null when no HTTP response was received, which separates configuration and
/// network failures from HTTP error statuses.
/// </summary>
public sealed class KrystalApiResult
{
    public bool IsSuccess { get; init; }
    public int? StatusCode { get; init; }
    public string Json { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public int? RequestedChainId { get; init; }
    public string RequestedWalletAddress { get; init; } = string.Empty;

    /// <summary>
    /// ConfigurationError and NetworkError build identical results apart from the message, so
    /// callers tell them apart only by their text.
    /// </summary>
    public static KrystalApiResult ConfigurationError(
        string message,
        int? requestedChainId = null,
        string requestedWalletAddress = "") => new()
    {
        IsSuccess = false,
        Message = message,
        RequestedChainId = requestedChainId,
        RequestedWalletAddress = requestedWalletAddress
    };

    public static KrystalApiResult NetworkError(
        string message,
        int? requestedChainId = null,
        string requestedWalletAddress = "") => new()
    {
        IsSuccess = false,
        Message = message,
        RequestedChainId = requestedChainId,
        RequestedWalletAddress = requestedWalletAddress
    };
}
