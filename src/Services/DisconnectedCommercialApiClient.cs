/*
 * Implements the commercial API contract without any network access: every call completes at once
 * with a result marked unavailable that carries the same fixed reason, so callers go down the same
 * path they take when the HTTP client fails.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public sealed class DisconnectedCommercialApiClient : ICommercialApiClient
{
    /// <summary>
    /// Shared by all three methods, so every result from this class reports one identical reason.
    /// </summary>
    private const string Reason = "Serveur commercial LP Guardians non configure.";

    /// <summary>
    /// Keeps the requested payment method id in the unavailable snapshot, with null turned into an
    /// empty string, so the caller can still show which method was chosen.
    /// </summary>
    public Task<CommercialInvoiceSnapshot> CreateInvoiceAsync(string offerId, string paymentMethodId, CancellationToken cancellationToken = default)
        => Task.FromResult(new CommercialInvoiceSnapshot
        {
            IsAvailable = false,
            PaymentMethodId = paymentMethodId ?? string.Empty,
            Status = CommercialInvoiceStatus.Unavailable,
            UnavailableReason = Reason
        });

    /// <summary>
    /// Echoes the requested invoice id, with null turned into an empty string.
    /// </summary>
    public Task<CommercialInvoiceSnapshot> GetInvoiceAsync(string invoiceId, CancellationToken cancellationToken = default)
        => Task.FromResult(new CommercialInvoiceSnapshot
        {
            IsAvailable = false,
            InvoiceId = invoiceId ?? string.Empty,
            Status = CommercialInvoiceStatus.Unavailable,
            UnavailableReason = Reason
        });

    public Task<CommercialEntitlementEnvelope> GetEntitlementAsync(string entitlementReference, CancellationToken cancellationToken = default)
        => Task.FromResult(new CommercialEntitlementEnvelope
        {
            IsAvailable = false,
            UnavailableReason = Reason
        });
}
