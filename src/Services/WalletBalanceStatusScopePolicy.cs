/*
 * Decides whether a balance read still belongs to the configured chain and wallet before it may
 * update the central status. The widest overload also requires the read to be the latest request.
 * The checks build on one another: address comparison, then chain-and-address identity, then
 * request recency combined with identity. Blank addresses or chain ids of zero or below always
 * give false.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Décide si une lecture de balances peut mettre à jour le statut central.
///
/// Pur et read-only : aucun accès WPF, réseau, cache ou dépendance externe.
/// </summary>
public static class WalletBalanceStatusScopePolicy
{
    /// <summary>
    /// Addresses are compared case-insensitively but without trimming, so two casings of one
    /// address match while a padded string does not.
    /// </summary>
    public static bool IsCurrentWallet(
        string? requestedWalletAddress,
        string? configuredWalletAddress)
    {
        return !string.IsNullOrWhiteSpace(requestedWalletAddress)
            && !string.IsNullOrWhiteSpace(configuredWalletAddress)
            && string.Equals(
                requestedWalletAddress,
                configuredWalletAddress,
                StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSameIdentity(
        int firstChainId,
        string? firstWalletAddress,
        int secondChainId,
        string? secondWalletAddress)
    {
        return firstChainId > 0
            && secondChainId > 0
            && firstChainId == secondChainId
            && IsCurrentWallet(firstWalletAddress, secondWalletAddress);
    }

    /// <summary>
    /// This overload ignores the wallet, so any read on the configured chain qualifies.
    /// </summary>
    public static bool ShouldPublishCentralStatus(
        int requestedChainId,
        int configuredChainId)
    {
        return requestedChainId > 0
            && configuredChainId > 0
            && requestedChainId == configuredChainId;
    }

    public static bool ShouldPublishCentralStatus(
        int requestedChainId,
        string? requestedWalletAddress,
        int configuredChainId,
        string? configuredWalletAddress)
    {
        return IsSameIdentity(
            requestedChainId,
            requestedWalletAddress,
            configuredChainId,
            configuredWalletAddress);
    }

    /// <summary>
    /// Recency is checked first through LatestReadRequestPolicy.IsLatest, so a superseded request
    /// is rejected even when chain and wallet still match.
    /// </summary>
    public static bool ShouldPublishCentralStatus(
        long requestVersion,
        long latestRequestVersion,
        int requestedChainId,
        string? requestedWalletAddress,
        int configuredChainId,
        string? configuredWalletAddress)
    {
        return LatestReadRequestPolicy.IsLatest(
                   requestVersion,
                   latestRequestVersion)
            && ShouldPublishCentralStatus(
                requestedChainId,
                requestedWalletAddress,
                configuredChainId,
                configuredWalletAddress);
    }
}
