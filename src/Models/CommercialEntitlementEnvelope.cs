/*
 * Carries a signed entitlement payload as JSON text with its Base64 signature and key id, or a
 * text for why it is unavailable.
 */
namespace LPGuardians.Models;

public sealed class CommercialEntitlementEnvelope
{
    public bool IsAvailable { get; init; }
    public string PayloadJson { get; init; } = string.Empty;
    public string SignatureBase64 { get; init; } = string.Empty;
    public string KeyId { get; init; } = string.Empty;
    public string UnavailableReason { get; init; } = string.Empty;
}
