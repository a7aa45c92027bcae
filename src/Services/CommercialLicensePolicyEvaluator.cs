/*
 * Turns a license snapshot and a caller-supplied current time into an access verdict. The checks
 * run in order: enforcement switch, server verification and kind, validity window shape, then
 * whether the time falls inside that window. Because the clock is passed in, the same inputs
 * always give the same verdict.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public sealed class CommercialAccessEvaluation
{
    public CommercialAccessState State { get; init; }
    public bool HasFullProductAccess { get; init; }
    public bool RequiresServerVerification { get; init; }
    public DateTimeOffset? ValidUntilUtc { get; init; }
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// Évaluation déterministe de l'accès commercial. Sans enforcement, l'accès
/// complet est accordé en mode développement.
/// </summary>
public static class CommercialLicensePolicyEvaluator
{
    /// <summary>
    /// When enforcement is off, full access is granted before the license is looked at, so even a
    /// null license passes.
    /// </summary>
    public static CommercialAccessEvaluation Evaluate(
        CommercialLicenseSnapshot license,
        DateTimeOffset nowUtc,
        bool commercialEnforcementEnabled)
    {
        if (!commercialEnforcementEnabled)
        {
            return new CommercialAccessEvaluation
            {
                State = CommercialAccessState.Development,
                HasFullProductAccess = true,
                RequiresServerVerification = false,
                Message = "Mode developpement - licence commerciale non imposee."
            };
        }

        if (license is null ||
            !license.IsServerVerified ||
            license.Kind == CommercialLicenseKind.None)
        {
            return new CommercialAccessEvaluation
            {
                State = CommercialAccessState.ActivationRequired,
                HasFullProductAccess = false,
                RequiresServerVerification = true,
                Message = "Activation requise - validation serveur necessaire."
            };
        }

        // A window with a missing bound, or one whose end is not after its start, is treated as
        // invalid and asks for a new server validation.
        if (license.ValidFromUtc is null ||
            license.ValidUntilUtc is null ||
            license.ValidUntilUtc <= license.ValidFromUtc)
        {
            return new CommercialAccessEvaluation
            {
                State = CommercialAccessState.ActivationRequired,
                HasFullProductAccess = false,
                RequiresServerVerification = true,
                Message = "Licence invalide - nouvelle validation serveur necessaire."
            };
        }

        // The window is half-open: the start instant itself is already active.
        if (nowUtc < license.ValidFromUtc.Value)
        {
            return new CommercialAccessEvaluation
            {
                State = CommercialAccessState.ActivationRequired,
                HasFullProductAccess = false,
                RequiresServerVerification = true,
                ValidUntilUtc = license.ValidUntilUtc,
                Message = "Licence pas encore active - validation serveur necessaire."
            };
        }

        // Access ends exactly at ValidUntilUtc; only this case reports Expired, while the earlier
        // failures report ActivationRequired.
        if (nowUtc >= license.ValidUntilUtc.Value)
        {
            return new CommercialAccessEvaluation
            {
                State = CommercialAccessState.Expired,
                HasFullProductAccess = false,
                RequiresServerVerification = true,
                ValidUntilUtc = license.ValidUntilUtc,
                Message = "Essai ou abonnement expire."
            };
        }

        // Any verified kind other than Trial is reported as an active subscription.
        return new CommercialAccessEvaluation
        {
            State = license.Kind == CommercialLicenseKind.Trial
                ? CommercialAccessState.TrialActive
                : CommercialAccessState.SubscriptionActive,
            HasFullProductAccess = true,
            RequiresServerVerification = false,
            ValidUntilUtc = license.ValidUntilUtc,
            Message = license.Kind == CommercialLicenseKind.Trial
                ? "Essai LP Guardians actif."
                : "Abonnement LP Guardians actif."
        };
    }
}
