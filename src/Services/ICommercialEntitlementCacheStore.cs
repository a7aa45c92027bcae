/*
 * Two contracts. One caches a single entitlement envelope: Load may return null, TrySave reports
 * success as a bool, and Clear empties the cache. The other looks up a trusted public key PEM by
 * key id.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public interface ICommercialEntitlementCacheStore
{
    CommercialEntitlementEnvelope? Load();
    bool TrySave(CommercialEntitlementEnvelope envelope);
    void Clear();
}

public interface ICommercialTrustedPublicKeyStore
{
    bool TryGetTrustedPublicKeyPem(string keyId, out string publicKeyPem);
}
