/*
 * Asynchronous contract for commercial billing. It creates an invoice for an offer and payment
 * method, fetches an invoice by id, and fetches an entitlement envelope by reference. Each call
 * takes an optional cancellation token.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public interface ICommercialApiClient
{
    Task<CommercialInvoiceSnapshot> CreateInvoiceAsync(
        string offerId,
        string paymentMethodId,
        CancellationToken cancellationToken = default);

    Task<CommercialInvoiceSnapshot> GetInvoiceAsync(
        string invoiceId,
        CancellationToken cancellationToken = default);

    Task<CommercialEntitlementEnvelope> GetEntitlementAsync(
        string entitlementReference,
        CancellationToken cancellationToken = default);
}
