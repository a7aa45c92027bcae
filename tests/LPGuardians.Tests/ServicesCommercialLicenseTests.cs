/*
 * Tests the commercial licence path in three layers. A policy maps a licence snapshot and a fixed
 * clock to an access state. A verifier checks a signed entitlement envelope. An activation service
 * first accepts the envelope's key id only if the embedded trusted store approves it. The cases
 * cover refusal messages, the validity window's bounds and the development mode that skips
 * enforcement.
 */
namespace LPGuardians.Tests;

// Only refusals and the policy's own date branches: no key and no valid signature are made here.
public class ServicesCommercialLicenseTests
{
    /// <summary>
    /// A fixed instant lets every validity window be built relative to it without reading the
    /// clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Policy always evaluates with enforcement on. Only the development case calls the evaluator
    /// directly with it off.
    /// </summary>
    private static CommercialAccessEvaluation Policy(CommercialLicenseSnapshot license) =>
        CommercialLicensePolicyEvaluator.Evaluate(license, Now, commercialEnforcementEnabled: true);

    /// <summary>
    /// Verified builds a snapshot already marked ServerVerified, with Trial as the default kind, so
    /// that only the window or kind varies.
    /// </summary>
    private static CommercialLicenseSnapshot Verified(DateTimeOffset? from, DateTimeOffset? until, CommercialLicenseKind kind = CommercialLicenseKind.Trial) => new()
    {
        Kind = kind,
        VerificationStatus = CommercialLicenseVerificationStatus.ServerVerified,
        ValidFromUtc = from,
        ValidUntilUtc = until
    };

    /// <summary>
    /// The defaults are non-empty, so a test blanks or spoils exactly one field.
    /// </summary>
    private static CommercialEntitlementEnvelope Envelope(string signature = "AAAA", string keyId = "key-1") => new()
    {
        IsAvailable = true,
        PayloadJson = "{\"schemaVersion\":1}",
        SignatureBase64 = signature,
        KeyId = keyId
    };

    [Fact]
    public void PolicyRefusesMissingUnverifiedOrOutOfWindowLicences()
    {
        // A null licence asks for activation instead of throwing.
        Assert.Equal(CommercialAccessState.ActivationRequired, Policy(null!).State);
        // A Subscription whose window covers Now still needs activation when its verification
        // status is left at the default.
        Assert.Equal(CommercialAccessState.ActivationRequired,
            Policy(new CommercialLicenseSnapshot { Kind = CommercialLicenseKind.Subscription, ValidFromUtc = Now.AddDays(-1), ValidUntilUtc = Now.AddDays(1) }).State);
        // A verified licence of kind None grants nothing.
        Assert.Equal(CommercialAccessState.ActivationRequired, Policy(Verified(Now.AddDays(-1), Now.AddDays(1), CommercialLicenseKind.None)).State);
        // A window whose start equals its end is invalid, not expired.
        Assert.Equal("Licence invalide - nouvelle validation serveur necessaire.", Policy(Verified(Now, Now)).Message);
        // Starting one tick after Now is not active yet, so the start bound is compared exactly.
        Assert.Equal("Licence pas encore active - validation serveur necessaire.", Policy(Verified(Now.AddTicks(1), Now.AddDays(1))).Message);

        // The end bound is exclusive: access stops at exactly ValidUntilUtc.
        var expired = Policy(Verified(Now.AddDays(-14), Now));
        // An expired licence loses full access and asks for a new server check.
        Assert.Equal(CommercialAccessState.Expired, expired.State);
        Assert.False(expired.HasFullProductAccess);
        Assert.True(expired.RequiresServerVerification);
    }

    [Fact]
    public void PolicyGrantsOnlyInsideTheWindowOrWithoutEnforcement()
    {
        // Ending one tick after Now still grants access, which is the other side of the exclusive
        // end bound.
        var trial = Policy(Verified(Now.AddDays(-1), Now.AddTicks(1)));
        Assert.Equal(CommercialAccessState.TrialActive, trial.State);
        Assert.True(trial.HasFullProductAccess);

        // With enforcement off, even a null licence gives Development with full access.
        var development = CommercialLicensePolicyEvaluator.Evaluate(null!, Now, commercialEnforcementEnabled: false);
        Assert.Equal(CommercialAccessState.Development, development.State);
        Assert.True(development.HasFullProductAccess);
    }

    [Fact]
    public void VerifierRefusesIncompleteEnvelopesAndMalformedSignatures()
    {
        // A null envelope and an empty signature share the incompleteness message. A signature
        // that is not valid base64 gets its own message, so its format is checked only after the
        // envelope is found complete.
        Assert.False(CommercialSignedEntitlementVerifier.TryVerify(null!, "pem", out _, out string noEnvelope));
        Assert.Equal("Entitlement signe incomplet ou cle publique absente.", noEnvelope);
        Assert.False(CommercialSignedEntitlementVerifier.TryVerify(Envelope(signature: ""), "pem", out _, out string unsigned));
        Assert.Equal("Entitlement signe incomplet ou cle publique absente.", unsigned);
        Assert.False(CommercialSignedEntitlementVerifier.TryVerify(Envelope(signature: "not base64!"), "pem", out _, out string badSignature));
        Assert.Equal("Signature commerciale invalide.", badSignature);
        // A well-formed signature with a key is not tried here: under Mono ECDsa.Create() throws
        // NotImplementedException before any key import.
    }

    [Fact]
    public void ActivationRefusesMissingEntitlementAndKeysOutsideTheTrustedStore()
    {
        // The service checks key ids against the embedded trusted public key store.
        var service = new CommercialEntitlementActivationService(new EmbeddedCommercialTrustedPublicKeyStore());

        // An unavailable envelope and an empty key id are both refused with the same
        // incompleteness message.
        Assert.False(service.TryActivate(new CommercialEntitlementEnvelope { IsAvailable = false }, out _, out string missing));
        Assert.Equal("Entitlement commercial absent ou incomplet.", missing);
        Assert.False(service.TryActivate(Envelope(keyId: ""), out _, out string noKeyId));
        Assert.Equal("Entitlement commercial absent ou incomplet.", noKeyId);

        // The test expects "key-1" not to be a trusted key. The refused activation still returns a
        // licence that is not server-verified and that the policy sends back to activation.
        Assert.False(service.TryActivate(Envelope(), out var license, out string untrusted));
        Assert.Equal("Cle de signature commerciale non approuvee.", untrusted);
        Assert.False(license.IsServerVerified);
        Assert.Equal(CommercialAccessState.ActivationRequired, Policy(license).State);
    }
}
