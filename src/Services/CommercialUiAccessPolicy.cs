/*
 * Maps the commercial access verdict to what the portal may show. Full access opens every page and
 * feature, and without it only the page keyed "subscription" stays reachable, with ResolvePage
 * redirecting every other request there.
 */
namespace LPGuardians.Services;

/// <summary>
/// Centralise la présentation du portail selon l'accès commercial : sans accès
/// complet, seule la page d'activation reste accessible.
/// </summary>
public static class CommercialUiAccessPolicy
{
    public const string ActivationPageKey = "subscription";

    public static bool CanUseProductFeatures(CommercialAccessEvaluation access)
    {
        ArgumentNullException.ThrowIfNull(access);
        return access.HasFullProductAccess;
    }

    /// <summary>
    /// The comparison is ordinal, so "Subscription" in another case is not the activation page.
    /// </summary>
    public static bool CanAccessPage(string? pageKey, CommercialAccessEvaluation access)
    {
        ArgumentNullException.ThrowIfNull(access);
        return access.HasFullProductAccess ||
               string.Equals(pageKey, ActivationPageKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// A blank request defaults to "dashboard". Without full access, a null request becomes
    /// "dashboard" and then redirects to "subscription".
    /// </summary>
    public static string ResolvePage(string? requestedPageKey, CommercialAccessEvaluation access)
    {
        ArgumentNullException.ThrowIfNull(access);
        string requested = string.IsNullOrWhiteSpace(requestedPageKey)
            ? "dashboard"
            : requestedPageKey;
        return CanAccessPage(requested, access) ? requested : ActivationPageKey;
    }
}
