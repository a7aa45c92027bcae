/*
 * Activates a commercial entitlement in two steps. The envelope's key id must resolve to an
 * approved public key in the injected store, and then the signature verifier checks the envelope
 * and builds the license. Every failure comes back as false plus a readable reason, never as an
 * exception.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Active un entitlement commercial : la clé de signature doit être approuvée,
/// puis l'enveloppe signée est vérifiée avant de produire une licence.
/// </summary>
public sealed class CommercialEntitlementActivationService
{
    private readonly ICommercialTrustedPublicKeyStore _trustedPublicKeyStore;

    public CommercialEntitlementActivationService(ICommercialTrustedPublicKeyStore trustedPublicKeyStore)
    {
        _trustedPublicKeyStore = trustedPublicKeyStore ?? throw new ArgumentNullException(nameof(trustedPublicKeyStore));
    }

    /// <summary>
    /// On every early failure, license stays an empty snapshot; after the key lookup, the verifier
    /// sets the result, license and reason.
    /// </summary>
    public bool TryActivate(CommercialEntitlementEnvelope envelope, out CommercialLicenseSnapshot license, out string failureReason)
    {
        license = new CommercialLicenseSnapshot();
        failureReason = string.Empty;

        if (envelope is null || !envelope.IsAvailable || string.IsNullOrWhiteSpace(envelope.KeyId))
        {
            failureReason = "Entitlement commercial absent ou incomplet.";
            return false;
        }

        // An unknown key id and a stored but blank PEM are both treated as unapproved.
        if (!_trustedPublicKeyStore.TryGetTrustedPublicKeyPem(envelope.KeyId, out string publicKeyPem) ||
            string.IsNullOrWhiteSpace(publicKeyPem))
        {
            failureReason = "Cle de signature commerciale non approuvee.";
            return false;
        }

        return CommercialSignedEntitlementVerifier.TryVerify(envelope, publicKeyPem, out license, out failureReason);
    }
}
