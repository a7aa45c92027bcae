/*
 * Lists the payment methods the product offers as two fixed definitions, USDC on Base and Bitcoin
 * Lightning. Selecting one carries no amount and triggers no payment.
 */
namespace LPGuardians.Services;

public sealed class CommercialPaymentMethodDefinition
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required string NetworkLabel { get; init; }
    public required string Description { get; init; }
    /// <summary>
    /// Left at its default, so both catalog entries require a server-issued invoice.
    /// </summary>
    public bool RequiresServerInvoice { get; init; } = true;
}

/// <summary>
/// Catalogue statique des moyens commerciaux pris en charge. La sélection n'achète
/// rien et ne transmet aucun montant.
/// </summary>
public static class CommercialPaymentMethodCatalog
{
    /// <summary>
    /// Built once and shared; every call to GetSupportedMethods returns this same list in this
    /// order.
    /// </summary>
    private static readonly IReadOnlyList<CommercialPaymentMethodDefinition> Methods =
    [
        new()
        {
            Id = "usdc-base",
            DisplayName = "USDC",
            NetworkLabel = "Base",
            Description = "Paiement en USDC sur le reseau Base. Une facture serveur unique fournira plus tard le montant et l adresse de paiement."
        },
        new()
        {
            Id = "bitcoin-lightning",
            DisplayName = "Bitcoin Lightning",
            NetworkLabel = "Lightning",
            Description = "Paiement en satoshis via une facture Lightning unique generee par le serveur."
        }
    ];

    public static IReadOnlyList<CommercialPaymentMethodDefinition> GetSupportedMethods() => Methods;
}
