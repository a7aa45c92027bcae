/*
 * Verifies a server-signed entitlement and turns its payload into a server-verified license
 * snapshot. The ECDSA signature over the UTF-8 bytes of PayloadJson is checked with SHA-256 before
 * the JSON is parsed, so unverified content is never interpreted. The payload must then meet
 * schema version 1 and contain a license id, a known kind and a well-ordered validity window. The
 * embedded key store that supplies approved keys holds no entries, so its lookups never succeed.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Vérifie un reçu commercial serveur avec une clé publique approuvée de manière
/// externe. La clé privée reste chez le distributeur/serveur.
/// </summary>
public static class CommercialSignedEntitlementVerifier
{
    /// <summary>
    /// license stays an empty snapshot and failureReason explains every false result; expected
    /// failures return false rather than throwing.
    /// </summary>
    public static bool TryVerify(
        CommercialEntitlementEnvelope envelope,
        string publicKeyPem,
        out CommercialLicenseSnapshot license,
        out string failureReason)
    {
        license = new CommercialLicenseSnapshot();
        failureReason = string.Empty;

        if (envelope is null ||
            !envelope.IsAvailable ||
            string.IsNullOrWhiteSpace(envelope.PayloadJson) ||
            string.IsNullOrWhiteSpace(envelope.SignatureBase64) ||
            string.IsNullOrWhiteSpace(publicKeyPem))
        {
            failureReason = "Entitlement signe incomplet ou cle publique absente.";
            return false;
        }

        byte[] signature;
        try { signature = Convert.FromBase64String(envelope.SignatureBase64); }
        catch (FormatException) { failureReason = "Signature commerciale invalide."; return false; }

        try
        {
            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            byte[] payload = Encoding.UTF8.GetBytes(envelope.PayloadJson);
            // This overload expects the signature as the fixed-length r||s concatenation rather
            // than DER encoding.
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            {
                failureReason = "Signature commerciale non valide.";
                return false;
            }
        }
        catch (CryptographicException)
        {
            failureReason = "Cle publique commerciale invalide.";
            return false;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(envelope.PayloadJson);
            JsonElement root = document.RootElement;
            // schemaVersion must be a JSON number that fits Int32 and equals 1. The string fields
            // must be present and non-blank. The dates must use round-trip "O" format, and
            // validUntilUtc must be strictly later than validFromUtc.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("schemaVersion", out JsonElement schemaElement) ||
                !schemaElement.TryGetInt32(out int schemaVersion) ||
                schemaVersion != 1 ||
                !TryReadRequiredString(root, "licenseId", out string licenseId) ||
                !TryReadRequiredString(root, "kind", out string kindText) ||
                !TryReadRequiredDateTimeOffset(root, "validFromUtc", out DateTimeOffset validFrom) ||
                !TryReadRequiredDateTimeOffset(root, "validUntilUtc", out DateTimeOffset validUntil) ||
                validUntil <= validFrom)
            {
                failureReason = "Payload commercial signe invalide.";
                return false;
            }

            // The kind is matched case-insensitively, so "Trial" and "TRIAL" are both accepted;
            // anything else is rejected as unsupported.
            CommercialLicenseKind kind = kindText.ToLowerInvariant() switch
            {
                "trial" => CommercialLicenseKind.Trial,
                "subscription" => CommercialLicenseKind.Subscription,
                _ => CommercialLicenseKind.None
            };
            if (kind == CommercialLicenseKind.None)
            {
                failureReason = "Type de licence signe non pris en charge.";
                return false;
            }

            license = new CommercialLicenseSnapshot
            {
                Kind = kind,
                VerificationStatus = CommercialLicenseVerificationStatus.ServerVerified,
                ValidFromUtc = validFrom,
                ValidUntilUtc = validUntil,
                LicenseId = licenseId
            };
            return true;
        }
        catch (JsonException)
        {
            failureReason = "Payload commercial signe illisible.";
            return false;
        }
    }

    /// <summary>
    /// Fails when the property is missing, is not a JSON string, or is blank after reading.
    /// </summary>
    private static bool TryReadRequiredString(JsonElement root, string propertyName, out string value)
    {
        value = string.Empty;
        if (!root.TryGetProperty(propertyName, out JsonElement element) || element.ValueKind != JsonValueKind.String)
            return false;
        value = element.GetString() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(value);
    }

    private static bool TryReadRequiredDateTimeOffset(JsonElement root, string propertyName, out DateTimeOffset value)
    {
        value = default;
        if (!TryReadRequiredString(root, propertyName, out string text))
            return false;
        // Only the exact round-trip "O" layout parses; RoundtripKind keeps the offset written in
        // the text.
        return DateTimeOffset.TryParseExact(
            text,
            "O",
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out value);
    }
}

/// <summary>
/// Registre des clés publiques approuvées, actuellement vide : aucune licence ne
/// peut être activée sans clé approuvée.
/// </summary>
public sealed class EmbeddedCommercialTrustedPublicKeyStore : ICommercialTrustedPublicKeyStore
{
    /// <summary>
    /// Keys are matched by exact, case-sensitive id. The dictionary is empty, so every lookup
    /// fails.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TrustedKeys =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public bool TryGetTrustedPublicKeyPem(string keyId, out string publicKeyPem)
    {
        publicKeyPem = string.Empty;
        // Blank ids and ids longer than 128 characters are rejected before the lookup.
        if (string.IsNullOrWhiteSpace(keyId) || keyId.Length > 128) return false;
        return TrustedKeys.TryGetValue(keyId, out publicKeyPem!);
    }
}
