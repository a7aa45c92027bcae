/*
 * Holds one invoice's state: its id, status, optional expiry, payment method and payload, display
 * amount and entitlement reference, plus a text for why it is unavailable.
 */
namespace LPGuardians.Models;

public sealed class CommercialInvoiceSnapshot
{
    public bool IsAvailable { get; init; }
    public string InvoiceId { get; init; } = string.Empty;
    public CommercialInvoiceStatus Status { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public string PaymentMethodId { get; init; } = string.Empty;
    public string PaymentPayload { get; init; } = string.Empty;
    public string AmountDisplay { get; init; } = string.Empty;
    public string EntitlementReference { get; init; } = string.Empty;
    public string UnavailableReason { get; init; } = string.Empty;
    /// <summary>
    /// True only for an available invoice whose payload has a non-whitespace character, so a
    /// payload on an unavailable invoice still gives false.
    /// </summary>
    public bool HasPaymentPayload => IsAvailable && !string.IsNullOrWhiteSpace(PaymentPayload);
}
