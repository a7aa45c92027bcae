/*
 * Decides whether the last successful LP snapshot still belongs to the wallet and chain being
 * requested now. ShouldRetain requires at least one stored snapshot and a known last chain, then
 * delegates to IsCurrentRequest. IsCurrentRequest rejects blank addresses and then relies on
 * IsSameRequestIdentity for positive, matching chain IDs and a case-insensitive address match.
 */
#nullable enable

using System;

namespace LPGuardians.Services;

/// <summary>
/// Keeps the last successful LP snapshot across a temporary RPC failure only
/// when the original and requested wallet+network identities are still the same.
/// </summary>
public static class PositionSnapshotRetentionPolicy
{
    public static bool IsSameRequestIdentity(
        int requestedChainId,
        string? requestedWalletAddress,
        int currentChainId,
        string? currentWalletAddress)
    {
        // On its own this accepts two null addresses as equal; IsCurrentRequest adds the
        // blank-address guard. Chain 1 vs 1 with "ABC" vs "abc" returns true, while chain 0 on
        // either side returns false.
        return requestedChainId > 0
            && currentChainId > 0
            && requestedChainId == currentChainId
            && string.Equals(requestedWalletAddress, currentWalletAddress, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsCurrentRequest(
        int requestedChainId,
        string? requestedWalletAddress,
        int currentChainId,
        string? currentWalletAddress)
    {
        return !string.IsNullOrWhiteSpace(requestedWalletAddress)
            && !string.IsNullOrWhiteSpace(currentWalletAddress)
            && IsSameRequestIdentity(
                requestedChainId,
                requestedWalletAddress,
                currentChainId,
                currentWalletAddress);
    }

    public static bool ShouldRetain(
        int? lastSuccessfulChainId,
        string? lastSuccessfulWalletAddress,
        int requestedChainId,
        string? requestedWalletAddress,
        int snapshotCount)
    {
        // A null last wallet is turned into an empty string, which the blank check inside
        // IsCurrentRequest then rejects, so nothing is retained.
        return snapshotCount > 0
            && lastSuccessfulChainId.HasValue
            && IsCurrentRequest(
                lastSuccessfulChainId.Value,
                lastSuccessfulWalletAddress ?? string.Empty,
                requestedChainId,
                requestedWalletAddress);
    }
}
