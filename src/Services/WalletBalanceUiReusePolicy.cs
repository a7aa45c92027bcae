using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Autorise la réutilisation d'un snapshot de balances déjà validé par l'interface.
///
/// Règle de sécurité :
/// - source déjà validée par le caller ;
/// - chaîne demandée exactement identique ;
/// - wallet lu identique au wallet configuré actuel ;
/// - âge borné de manière explicite et déterministe.
///
/// Ce service applique une politique stricte et n'élargit jamais la portée
/// des balances à une autre chaîne ou un autre wallet.
/// </summary>
public static class WalletBalanceUiReusePolicy
{
    /// <summary>
    /// A cached snapshot is reused only for the same chain and a valid, case-insensitively equal
    /// wallet, and only within maxAge.
    /// </summary>
    public static bool CanReuse(
        WalletBalanceSnapshot? snapshot,
        string? cachedWalletAddress,
        DateTimeOffset? cachedAtUtc,
        int requestedChainId,
        string? requestedWalletAddress,
        DateTimeOffset nowUtc,
        TimeSpan maxAge)
    {
        // A maxAge of zero or less turns reuse off completely.
        if (snapshot is null ||
            requestedChainId <= 0 ||
            snapshot.ChainId != requestedChainId ||
            cachedAtUtc is null ||
            maxAge <= TimeSpan.Zero ||
            !EvmAddressValidator.IsValid(cachedWalletAddress ?? string.Empty) ||
            !EvmAddressValidator.IsValid(requestedWalletAddress) ||
            !string.Equals(
                cachedWalletAddress,
                requestedWalletAddress,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var age = nowUtc - cachedAtUtc.Value;
        // A negative age, meaning the cache time is in the future, is refused. The age limit
        // includes maxAge itself.
        return age >= TimeSpan.Zero && age <= maxAge;
    }
}
