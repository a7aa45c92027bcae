using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Reads the expected swap rates of every Krystal route for one exact amount (GET allRates). Read
/// only: no transaction object is asked for or kept. Never throws except when the caller cancels.
/// </summary>
public sealed class KrystalSwapRateReadOnlyClient : IKrystalSwapRateReadOnlyClient
{
    private const string SourceName = "Krystal allRates";
    /// <summary>
    /// One shared client serves every call. Its 10-second timeout surfaces as an
    /// OperationCanceledException while the caller's token is not cancelled, and the first catch
    /// turns that into an unavailable snapshot.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Adresse de l'API swap Krystal (réglage LP_GUARDIANS_KRYSTAL_SWAP_API_URL).</summary>
    public static string ApiUrl =>
        Environment.GetEnvironmentVariable("LP_GUARDIANS_KRYSTAL_SWAP_API_URL") ?? "https://api.krystal.app";

    public async Task<KrystalSwapRateReadOnlySnapshot> GetExpectedRatesAsync(
        int chainId,
        string sourceTokenAddress,
        string destinationTokenAddress,
        string sourceAmountRaw,
        CancellationToken cancellationToken = default)
    {
        // Only these six chain ids have a path segment. Any other id returns unavailable before
        // the addresses are checked or a request is made.
        string? chainName = chainId switch
        {
            1 => "ethereum",
            10 => "optimism",
            56 => "bsc",
            137 => "polygon",
            8453 => "base",
            42161 => "arbitrum",
            _ => null
        };
        if (chainName is null)
            return Unavailable($"Reseau {chainId} non pris en charge par l'observation swap Krystal.");
        if (!EvmAddressValidator.IsValid(sourceTokenAddress) || !EvmAddressValidator.IsValid(destinationTokenAddress))
            return Unavailable("Adresses de tokens invalides pour l'observation swap.");
        // The amount must be ASCII digits only and not all zeros, so it has no sign, point or
        // exponent and can go into the query unescaped. Leading zeros such as "0050" still pass.
        if (string.IsNullOrWhiteSpace(sourceAmountRaw) || !sourceAmountRaw.All(c => c is >= '0' and <= '9') || sourceAmountRaw.All(c => c == '0'))
            return Unavailable("Montant brut invalide pour l'observation swap.");

        string url = $"{ApiUrl}/{chainName}/v2/swap/allRates?src={Uri.EscapeDataString(sourceTokenAddress)}" +
            $"&dest={Uri.EscapeDataString(destinationTokenAddress)}&srcAmount={sourceAmountRaw}";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using HttpResponseMessage response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return Unavailable($"L'API swap Krystal a repondu avec le statut HTTP {(int)response.StatusCode}.");

            using JsonDocument document = JsonDocument.Parse(json);
            var routes = new List<KrystalSwapRateRouteSnapshot>();
            // A missing or non-array rates field yields no routes, which ends as unavailable below
            // rather than as an error.
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("rates", out JsonElement rates) &&
                rates.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement rate in rates.EnumerateArray())
                {
                    routes.Add(new KrystalSwapRateRouteSnapshot
                    {
                        Platform = ReadText(rate, "platform"),
                        PlatformShort = ReadText(rate, "platformShort"),
                        DestinationAmountRaw = ReadText(rate, "amount"),
                        RateRaw = ReadText(rate, "rate"),
                        PriceImpactRaw = ReadText(rate, "priceImpact"),
                        EstimatedGas = ReadInt64(rate, "estimatedGas"),
                        EstimatedGasConsumed = ReadInt64(rate, "estimatedGasConsumed")
                    });
                }
            }

            if (routes.Count == 0)
                return Unavailable("Aucune route de swap Krystal n'est disponible pour ce montant.");
            return new KrystalSwapRateReadOnlySnapshot
            {
                IsAvailable = true,
                ChainId = chainId,
                SourceName = SourceName,
                SourceTokenAddress = sourceTokenAddress,
                DestinationTokenAddress = destinationTokenAddress,
                SourceAmountRaw = sourceAmountRaw,
                QuotedAtUtc = DateTimeOffset.UtcNow,
                Routes = routes
            };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only on the client timeout; a cancellation asked for by the caller
            // propagates.
            return Unavailable("L'API swap Krystal n'a pas repondu avant le delai de securite.");
        }
        catch (HttpRequestException)
        {
            return Unavailable("L'API swap Krystal est temporairement inaccessible.");
        }
        catch (JsonException)
        {
            return Unavailable("La reponse swap Krystal n'est pas un JSON exploitable.");
        }

        // This runs before validation too, so a null address or amount becomes an empty string in
        // the snapshot.
        KrystalSwapRateReadOnlySnapshot Unavailable(string reason) => new()
        {
            IsAvailable = false,
            UnavailableReason = reason,
            ChainId = chainId,
            SourceName = SourceName,
            SourceTokenAddress = sourceTokenAddress ?? string.Empty,
            DestinationTokenAddress = destinationTokenAddress ?? string.Empty,
            SourceAmountRaw = sourceAmountRaw ?? string.Empty
        };
    }

    /// <summary>
    /// Strings are kept as sent and numbers keep their raw text, so big amounts are not rounded.
    /// </summary>
    private static string ReadText(JsonElement parent, string name)
    {
        // Any other JSON kind, such as null, true or an object, counts as absent and gives an
        // empty string.
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out JsonElement property)) return string.Empty;
        return property.ValueKind switch
        {
            JsonValueKind.String => property.GetString()?.Trim() ?? string.Empty,
            JsonValueKind.Number => property.GetRawText(),
            _ => string.Empty
        };
    }

    private static long? ReadInt64(JsonElement parent, string name)
    {
        string text = ReadText(parent, name);
        // Integer text only: "21000" gives 21000, while "2.1e4", "21000.5", an out-of-range value
        // or a missing field give null.
        return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : null;
    }
}
