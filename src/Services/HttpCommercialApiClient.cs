/*
 * Talks to a commercial server over HTTPS to create and poll invoices and to fetch signed
 * entitlements. Timeouts, transport errors, HTTP error codes and malformed responses become result
 * objects marked unavailable, each with a French reason. Each public call resolves the HTTPS
 * endpoint from configuration, validates its input, builds a URI under that base, and sends a JSON
 * request through the shared HttpClient. It then hands the body to a static parser. The parsers
 * are public, static and use no instance state, so they can be called on their own. A cancellation
 * requested through the caller's token still propagates as an exception.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using LPGuardians.Models;

namespace LPGuardians.Services;

public sealed class HttpCommercialApiClient : ICommercialApiClient, IDisposable
{
    private readonly CommercialApiConfiguration _configuration;
    private readonly HttpClient _client;
    /// <summary>
    /// True only when this instance created the HttpClient itself; Dispose then releases it, while
    /// an injected client stays with whoever passed it in.
    /// </summary>
    private readonly bool _ownsClient;

    /// <summary>
    /// Builds its own client, with redirects off and an 8-second timeout, and therefore owns it.
    /// </summary>
    public HttpCommercialApiClient(CommercialApiConfiguration configuration)
        : this(configuration, CreateDefaultClient(), ownsClient: true)
    {
    }

    /// <summary>
    /// Accepts an external HttpClient, which is not owned by default; a null configuration or
    /// client throws here rather than on the first call.
    /// </summary>
    internal HttpCommercialApiClient(CommercialApiConfiguration configuration, HttpClient client, bool ownsClient = false)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _ownsClient = ownsClient;
    }

    public async Task<CommercialInvoiceSnapshot> CreateInvoiceAsync(string offerId, string paymentMethodId, CancellationToken cancellationToken = default)
    {
        // Checks run in a fixed order: the endpoint first, so an unconfigured server is reported
        // before any input problem. Then the offer id must be non-blank and at most 128 chars,
        // then the payment method must match the catalog exactly. Only after that is a request
        // sent.
        if (!TryResolveEndpoint(out Uri endpoint, out string failureReason))
        {
            return InvoiceUnavailable(paymentMethodId, failureReason);
        }

        if (string.IsNullOrWhiteSpace(offerId) || offerId.Length > 128)
        {
            return InvoiceUnavailable(paymentMethodId, "Offre commerciale invalide.");
        }

        // Ordinal, case-sensitive lookup: an id that differs from a catalog id only in case is
        // rejected.
        CommercialPaymentMethodDefinition? method = CommercialPaymentMethodCatalog.GetSupportedMethods()
            .FirstOrDefault(m => string.Equals(m.Id, paymentMethodId, StringComparison.Ordinal));
        if (method is null)
        {
            return InvoiceUnavailable(paymentMethodId, "Methode de paiement non prise en charge.");
        }

        // BuildRelativeUri appends a slash to the base first, so a base path ending in /api is
        // kept and the request goes to /api/v1/invoices.
        var uri = BuildRelativeUri(endpoint, "v1/invoices");
        // Serialised with default options, so the JSON property names stay exactly as written in
        // the anonymous type: offerId and paymentMethodId.
        var body = JsonSerializer.Serialize(new { offerId, paymentMethodId = method.Id });
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        try
        {
            using var response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read before the status check, but on failure only the status code shapes
            // the message.
            var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return InvoiceUnavailable(method.Id, BuildHttpFailureMessage(response.StatusCode));
            }

            // Passing method.Id makes the parser reject a response whose payment method differs
            // from the one requested.
            return ParseInvoiceResponse(payload, method.Id);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return InvoiceUnavailable(method.Id, "Le serveur commercial n a pas repondu avant le delai de securite.");
        }
        catch (HttpRequestException)
        {
            return InvoiceUnavailable(method.Id, "Le serveur commercial est temporairement inaccessible.");
        }
    }

    public async Task<CommercialInvoiceSnapshot> GetInvoiceAsync(string invoiceId, CancellationToken cancellationToken = default)
    {
        if (!TryResolveEndpoint(out Uri endpoint, out string failureReason))
        {
            // Failure results here carry the requested invoice id but an empty payment method,
            // since none is known before a valid response.
            return InvoiceUnavailable(string.Empty, failureReason, invoiceId);
        }

        // The id must be 1 to 128 letters, digits, '-', '.' or '_' before it goes into the path;
        // non-ASCII letters pass this check and are percent-encoded by Uri.EscapeDataString below.
        if (!IsSafeOpaqueIdentifier(invoiceId))
        {
            return InvoiceUnavailable(string.Empty, "Identifiant de facture invalide.", invoiceId);
        }

        Uri uri = BuildRelativeUri(endpoint, "v1/invoices/" + Uri.EscapeDataString(invoiceId));
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        try
        {
            using HttpResponseMessage response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            string payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return InvoiceUnavailable(string.Empty, BuildHttpFailureMessage(response.StatusCode), invoiceId);
            }

            // Null disables the parser's method-match check, because only the invoice id is known
            // here; the returned method must still be in the catalog.
            CommercialInvoiceSnapshot invoice = ParseInvoiceResponse(payload, null);
            // A valid response describing a different invoice is replaced by an unavailable result
            // that keeps the requested id; an unavailable parse result is returned as it is.
            return invoice.IsAvailable && !string.Equals(invoice.InvoiceId, invoiceId, StringComparison.Ordinal)
                ? InvoiceUnavailable(invoice.PaymentMethodId, "Le serveur a retourne une autre facture que celle demandee.", invoiceId)
                : invoice;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return InvoiceUnavailable(string.Empty, "Le serveur commercial n a pas repondu avant le delai de securite.", invoiceId);
        }
        catch (HttpRequestException)
        {
            return InvoiceUnavailable(string.Empty, "Le serveur commercial est temporairement inaccessible.", invoiceId);
        }
    }

    public async Task<CommercialEntitlementEnvelope> GetEntitlementAsync(string entitlementReference, CancellationToken cancellationToken = default)
    {
        if (!TryResolveEndpoint(out Uri endpoint, out string failureReason))
        {
            return EntitlementUnavailable(failureReason);
        }

        // The reference gets the same identifier check as invoice ids; failure results carry only
        // the reason.
        if (!IsSafeOpaqueIdentifier(entitlementReference))
        {
            return EntitlementUnavailable("Reference d entitlement invalide.");
        }

        Uri uri = BuildRelativeUri(endpoint, "v1/entitlements/" + Uri.EscapeDataString(entitlementReference));
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        try
        {
            using var response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var payloadJson = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return EntitlementUnavailable(BuildHttpFailureMessage(response.StatusCode));
            }

            // A success status alone is not enough; the body must still pass
            // ParseEntitlementResponse.
            return ParseEntitlementResponse(payloadJson);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return EntitlementUnavailable("Le serveur commercial n a pas repondu avant le delai de securite.");
        }
        catch (HttpRequestException)
        {
            return EntitlementUnavailable("Le serveur commercial est temporairement inaccessible.");
        }
    }

    /// <summary>
    /// The validation order decides what a failure reports. Until the three required strings are
    /// read, only the expected method (or empty) is known. After that, the server's method and
    /// invoice id are used, except that an invalid invoice id is left out. A response passes only
    /// if every check holds: invoiceId, paymentMethodId and status are non-blank strings; the id is
    /// a safe identifier; the method matches the expected one when given and is in the catalog; the
    /// status is known; and the fields its status needs are present.
    /// </summary>
    public static CommercialInvoiceSnapshot ParseInvoiceResponse(string json, string? expectedPaymentMethodId)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return InvoiceUnavailable(expectedPaymentMethodId ?? string.Empty, "Reponse de facture vide.");
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !TryRequiredString(root, "invoiceId", out string invoiceId) ||
                !TryRequiredString(root, "paymentMethodId", out string paymentMethodId) ||
                !TryRequiredString(root, "status", out string rawStatus))
            {
                return InvoiceUnavailable(expectedPaymentMethodId ?? string.Empty, "Reponse de facture invalide.");
            }

            if (!IsSafeOpaqueIdentifier(invoiceId))
            {
                return InvoiceUnavailable(paymentMethodId, "Identifiant de facture serveur invalide.");
            }
            // This failure names the expected method rather than the server's, so the caller sees
            // what it asked for.
            if (expectedPaymentMethodId is not null && !string.Equals(paymentMethodId, expectedPaymentMethodId, StringComparison.Ordinal))
            {
                return InvoiceUnavailable(expectedPaymentMethodId, "La methode de paiement retournee ne correspond pas a la demande.", invoiceId);
            }
            if (!CommercialPaymentMethodCatalog.GetSupportedMethods().Any(m => string.Equals(m.Id, paymentMethodId, StringComparison.Ordinal)))
            {
                return InvoiceUnavailable(paymentMethodId, "Methode de paiement serveur non prise en charge.", invoiceId);
            }

            // Matching ignores case, so "Settled" and "SETTLED" both map to Settled; any other
            // text, "unavailable" included, falls to Unavailable and is rejected just below.
            CommercialInvoiceStatus status = rawStatus.ToLowerInvariant() switch
            {
                "pending" => CommercialInvoiceStatus.Pending,
                "settled" => CommercialInvoiceStatus.Settled,
                "expired" => CommercialInvoiceStatus.Expired,
                "failed" => CommercialInvoiceStatus.Failed,
                _ => CommercialInvoiceStatus.Unavailable
            };
            if (status == CommercialInvoiceStatus.Unavailable)
            {
                return InvoiceUnavailable(paymentMethodId, "Statut de facture serveur inconnu.", invoiceId);
            }

            // Missing or non-string optional fields become empty or null; whether each is required
            // depends on the status, checked next.
            string paymentPayload = OptionalString(root, "paymentPayload");
            string amountDisplay = OptionalString(root, "amountDisplay");
            string entitlementReference = OptionalString(root, "entitlementReference");
            // Only a round-trip ("O") timestamp with a zero offset is kept; a value with any other
            // offset, or one that fails to parse, reads as absent.
            DateTimeOffset? expiresAtUtc = OptionalUtcTimestamp(root, "expiresAtUtc");

            // A pending invoice needs its payment payload, amount text and expiry; missing any one
            // of them rejects the whole response, while expired and failed invoices need none.
            if (status == CommercialInvoiceStatus.Pending && (string.IsNullOrWhiteSpace(paymentPayload) || string.IsNullOrWhiteSpace(amountDisplay) || expiresAtUtc is null))
            {
                return InvoiceUnavailable(paymentMethodId, "Facture en attente incomplete : payload, montant ou expiration absent.", invoiceId);
            }
            // A settled invoice must carry an entitlement reference that passes the same
            // identifier check GetEntitlementAsync applies, so a reference accepted here is not
            // refused there for its shape.
            if (status == CommercialInvoiceStatus.Settled && !IsSafeOpaqueIdentifier(entitlementReference))
            {
                return InvoiceUnavailable(paymentMethodId, "Paiement confirme mais reference d entitlement absente ou invalide.", invoiceId);
            }

            return new CommercialInvoiceSnapshot
            {
                IsAvailable = true,
                InvoiceId = invoiceId,
                PaymentMethodId = paymentMethodId,
                PaymentPayload = paymentPayload,
                AmountDisplay = amountDisplay,
                EntitlementReference = entitlementReference,
                ExpiresAtUtc = expiresAtUtc,
                Status = status
            };
        }
        catch (JsonException)
        {
            // Nothing could be read from malformed JSON, so only the expected method is reported.
            return InvoiceUnavailable(expectedPaymentMethodId ?? string.Empty, "Reponse de facture illisible.");
        }
    }

    /// <summary>
    /// Returns the payload, signature and key id exactly as received. They must be non-blank
    /// strings, the signature must decode as Base64, and the lengths must stay within 128, 16,384
    /// and 4,096 chars.
    /// </summary>
    public static CommercialEntitlementEnvelope ParseEntitlementResponse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return EntitlementUnavailable("Reponse entitlement vide.");
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !TryRequiredString(root, "payloadJson", out string payloadJson) ||
                !TryRequiredString(root, "signatureBase64", out string signatureBase64) ||
                !TryRequiredString(root, "keyId", out string keyId))
            {
                return EntitlementUnavailable("Reponse entitlement invalide.");
            }

            // The decoded bytes are discarded; the call only proves that the text is valid Base64,
            // and the original string is what gets stored.
            try { Convert.FromBase64String(signatureBase64); }
            catch (FormatException) { return EntitlementUnavailable("Signature entitlement non Base64."); }

            // Limits count UTF-16 chars: a key id of 129 chars or a payload of 16,385 chars is
            // rejected.
            if (keyId.Length > 128 || payloadJson.Length > 16_384 || signatureBase64.Length > 4_096)
            {
                return EntitlementUnavailable("Entitlement serveur hors limites de securite.");
            }

            return new CommercialEntitlementEnvelope
            {
                IsAvailable = true,
                PayloadJson = payloadJson,
                SignatureBase64 = signatureBase64,
                KeyId = keyId
            };
        }
        catch (JsonException)
        {
            return EntitlementUnavailable("Reponse entitlement illisible.");
        }
    }

    /// <summary>
    /// A false return or a null URI from the configuration both mean no HTTPS endpoint. Endpoint is
    /// then null (hidden from the compiler with null!), so callers must check the return value
    /// before using it.
    /// </summary>
    private bool TryResolveEndpoint(out Uri endpoint, out string failureReason)
    {
        failureReason = string.Empty;
        if (!_configuration.TryGetSecureEndpoint(out Uri? secureEndpoint) || secureEndpoint is null)
        {
            failureReason = "Serveur commercial HTTPS non configure.";
            endpoint = null!;
            return false;
        }

        endpoint = secureEndpoint;
        return true;
    }

    /// <summary>
    /// Resolving a relative path against a base without a trailing slash replaces the base's last
    /// segment. A base ending in /api would then yield /v1/invoices; with the slash added it yields
    /// /api/v1/invoices.
    /// </summary>
    private static Uri BuildRelativeUri(Uri endpoint, string relativePath)
    {
        var baseText = endpoint.AbsoluteUri.EndsWith("/", StringComparison.Ordinal)
            ? endpoint.AbsoluteUri
            : endpoint.AbsoluteUri + "/";
        return new Uri(new Uri(baseText, UriKind.Absolute), relativePath);
    }

    /// <summary>
    /// Accepts 1 to 128 chars, each a letter, digit, '-', '.' or '_'. Null or whitespace-only
    /// fails, and char.IsLetterOrDigit also admits non-ASCII letters. For example, "inv_42-a.b"
    /// passes, while "inv 1" and "a/b" fail.
    /// </summary>
    private static bool IsSafeOpaqueIdentifier(string? value)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= 128 && value.All(c =>
            char.IsLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// Fails when the property is missing, is not a JSON string (a number or null fails) or is
    /// blank. The lookup is case-sensitive and the value is not trimmed.
    /// </summary>
    private static bool TryRequiredString(JsonElement root, string propertyName, out string value)
    {
        value = string.Empty;
        if (!root.TryGetProperty(propertyName, out JsonElement element) || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = element.GetString() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Missing and non-string properties both return empty, so callers cannot tell them apart from
    /// an empty string.
    /// </summary>
    private static string OptionalString(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out JsonElement element) || element.ValueKind != JsonValueKind.String)
        {
            return string.Empty;
        }

        return element.GetString() ?? string.Empty;
    }

    private static DateTimeOffset? OptionalUtcTimestamp(JsonElement root, string propertyName)
    {
        string raw = OptionalString(root, propertyName);
        return string.IsNullOrWhiteSpace(raw)
            || !DateTimeOffset.TryParseExact(raw, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            || parsed.Offset != TimeSpan.Zero
                ? null
                : parsed;
    }

    /// <summary>
    /// Gives specific French messages for 400, 401, 403, 404 and 429; any other code, for example
    /// 500, gets a generic message that includes the number.
    /// </summary>
    private static string BuildHttpFailureMessage(System.Net.HttpStatusCode statusCode)
        => statusCode switch
        {
            System.Net.HttpStatusCode.BadRequest => "Le serveur commercial a refuse la demande.",
            System.Net.HttpStatusCode.Unauthorized => "La demande commerciale n est pas autorisee.",
            System.Net.HttpStatusCode.Forbidden => "L acces au service commercial est refuse.",
            System.Net.HttpStatusCode.NotFound => "La ressource commerciale demandee est introuvable.",
            (System.Net.HttpStatusCode)429 => "Le service commercial recoit trop de demandes. Reessayez plus tard.",
            _ => $"Le serveur commercial a repondu avec le statut HTTP {(int)statusCode}."
        };

    /// <summary>
    /// Single builder for failure snapshots, so each one has IsAvailable false, status Unavailable
    /// and non-null ids; invoiceId stays empty when the caller has none to report.
    /// </summary>
    private static CommercialInvoiceSnapshot InvoiceUnavailable(string paymentMethodId, string reason, string invoiceId = "")
        => new()
        {
            IsAvailable = false,
            InvoiceId = invoiceId ?? string.Empty,
            PaymentMethodId = paymentMethodId ?? string.Empty,
            Status = CommercialInvoiceStatus.Unavailable,
            UnavailableReason = reason
        };

    private static CommercialEntitlementEnvelope EntitlementUnavailable(string reason)
        => new() { IsAvailable = false, UnavailableReason = reason };

    /// <summary>
    /// Redirects are not followed, so a 3xx reply reaches the status check and becomes an
    /// unavailable result with its code. Exceeding the 8-second timeout raises the
    /// OperationCanceledException caught in each call.
    /// </summary>
    private static HttpClient CreateDefaultClient()
    {
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) };
        return client;
    }

    /// <summary>
    /// An injected client is left open; only a client this instance created is disposed.
    /// </summary>
    public void Dispose()
    {
        if (_ownsClient)
        {
            _client.Dispose();
        }
    }
}
