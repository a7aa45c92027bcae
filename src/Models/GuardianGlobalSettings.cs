/*
 * Holds the user's global guardian settings, including a list of wallet profiles kept in step with
 * the single WalletAddress and WalletChainId pair. Each profile method first calls
 * NormalizeWalletProfiles. That call drops profiles with invalid addresses, reissues missing or
 * duplicate ids, and fills in default names, types and chain ids. It then makes the active profile
 * and the flat address fields agree. Activation, upsert and removal then change the list and copy
 * the chosen profile's address and chain id into the flat fields, so those fields follow the
 * active profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LPGuardians.Models;

public sealed class GuardianGlobalSettings
{
    public string WalletAddress { get; set; } = string.Empty;
    /// <summary>
    /// Default chain id; the profile methods also fall back to 8453 whenever a chain id is zero or
    /// negative.
    /// </summary>
    public int WalletChainId { get; set; } = 8453;
    /// <summary>
    /// If this is set to null, normalization replaces it with an empty list before reading it.
    /// </summary>
    public List<GuardianWalletProfile> WalletProfiles { get; set; } = new();
    /// <summary>
    /// Empty when no profile is active; matched against profile ids with ordinal, case-sensitive
    /// comparison.
    /// </summary>
    public string ActiveWalletProfileId { get; set; } = string.Empty;
    public bool WalletSyncEnabled { get; set; } = true;
    public int WalletSyncIntervalMinutes { get; set; } = 5;
    public bool TelegramNotificationsEnabled { get; set; } = false;
    public string TelegramChatId { get; set; } = string.Empty;
    public bool AutoRebalanceEnabled { get; set; } = false;
    public bool AutoRebalanceSimulationOnly { get; set; } = true;
    public bool AutoMarketRangeAdjustmentEnabled { get; set; } = false;
    public bool AutoMarketRangeSimulationOnly { get; set; } = true;
    public int MinimumMarketRegimeConfidence { get; set; } = 70;
    public double MinimumMarketRangeChangePercent { get; set; } = 2.0;
    public int SafetyDelayHours { get; set; } = 1;
    public double MinimumGuardianScore { get; set; } = 75;
    public double MaximumTransitionCostUsd { get; set; } = 10;
    public double MaximumSlippagePercent { get; set; } = 0.5;
    public bool RequireOutOfRangeConfirmation { get; set; } = true;
    public bool RealTransactionsEnabled { get; set; } = false;
    public string OperatingMode { get; set; } = "Observation";
    public string BetaTesterId { get; set; } = string.Empty;
    public List<GuardianPositionRule> PositionRules { get; set; } = new();

    /// <summary>
    /// Checks only the flat address field, not whether a matching profile exists.
    /// </summary>
    public bool HasWalletAddress => EvmAddressValidator.IsValid(WalletAddress);

    /// <summary>
    /// Normalizes first, so the returned profile agrees with WalletAddress and WalletChainId;
    /// returns null only when no valid profile remains.
    /// </summary>
    public GuardianWalletProfile? GetActiveWalletProfile()
    {
        NormalizeWalletProfiles();
        return WalletProfiles.FirstOrDefault(p =>
            string.Equals(p.Id, ActiveWalletProfileId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns false when the id is unknown, but the normalization has already run; ids compare
    /// ordinally, so case must match.
    /// </summary>
    public bool ActivateWalletProfile(string profileId)
    {
        NormalizeWalletProfiles();
        GuardianWalletProfile? profile = WalletProfiles.FirstOrDefault(p =>
            string.Equals(p.Id, profileId, StringComparison.Ordinal));
        if (profile is null)
        {
            return false;
        }

        ActiveWalletProfileId = profile.Id;
        WalletAddress = profile.Address;
        WalletChainId = profile.ChainId;
        return true;
    }

    /// <summary>
    /// Throws before any change when the address is invalid. A blank or unknown id creates a
    /// profile with a fresh id, so a stale id adds a new entry rather than failing.
    /// </summary>
    public GuardianWalletProfile UpsertWalletProfile(
        string? profileId,
        string? name,
        string? walletType,
        string? address,
        int chainId,
        bool activate = true)
    {
        if (!EvmAddressValidator.IsValid(address))
        {
            throw new ArgumentException("Adresse publique EVM invalide.", nameof(address));
        }

        NormalizeWalletProfiles();
        GuardianWalletProfile? profile = string.IsNullOrWhiteSpace(profileId)
            ? null
            : WalletProfiles.FirstOrDefault(p => string.Equals(p.Id, profileId, StringComparison.Ordinal));
        if (profile is null)
        {
            profile = new GuardianWalletProfile
            {
                Id = Guid.NewGuid().ToString("N")
            };
            WalletProfiles.Add(profile);
        }

        // IndexOf is taken after the add, so a nameless new profile in a list of two becomes
        // Compte 3.
        profile.Name = string.IsNullOrWhiteSpace(name)
            ? $"Compte {WalletProfiles.IndexOf(profile) + 1}"
            : name.Trim();
        profile.WalletType = string.IsNullOrWhiteSpace(walletType) ? "Wallet" : walletType.Trim();
        profile.Address = address!.Trim();
        profile.ChainId = chainId > 0 ? chainId : 8453;

        // An edit of the active profile is mirrored even without activate, so a later
        // normalization does not write the old address back onto it.
        if (activate || string.Equals(profile.Id, ActiveWalletProfileId, StringComparison.Ordinal))
        {
            ActiveWalletProfileId = profile.Id;
            WalletAddress = profile.Address;
            WalletChainId = profile.ChainId;
        }

        return profile;
    }

    /// <summary>
    /// Removing the active profile promotes the first remaining one. If none remains, the id and
    /// address clear and the chain id resets to 8453. Removing any other profile leaves the active
    /// fields alone.
    /// </summary>
    public bool RemoveWalletProfile(string profileId)
    {
        NormalizeWalletProfiles();
        GuardianWalletProfile? profile = WalletProfiles.FirstOrDefault(p =>
            string.Equals(p.Id, profileId, StringComparison.Ordinal));
        if (profile is null)
        {
            return false;
        }

        bool removedActive = string.Equals(profile.Id, ActiveWalletProfileId, StringComparison.Ordinal);
        WalletProfiles.Remove(profile);
        if (removedActive)
        {
            GuardianWalletProfile? next = WalletProfiles.FirstOrDefault();
            ActiveWalletProfileId = next?.Id ?? string.Empty;
            WalletAddress = next?.Address ?? string.Empty;
            WalletChainId = next?.ChainId ?? 8453;
        }

        return true;
    }

    /// <summary>
    /// Rebuilds the list with new profile objects, so profile references held before the call are
    /// no longer in WalletProfiles afterwards.
    /// </summary>
    public void NormalizeWalletProfiles()
    {
        WalletProfiles ??= new List<GuardianWalletProfile>();
        var normalized = new List<GuardianWalletProfile>();
        var usedIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (GuardianWalletProfile profile in WalletProfiles)
        {
            if (profile is null)
            {
                continue;
            }

            string address = profile.Address?.Trim() ?? string.Empty;
            // A profile whose trimmed address is invalid is dropped entirely, not repaired.
            if (!EvmAddressValidator.IsValid(address))
            {
                continue;
            }

            string id = profile.Id?.Trim() ?? string.Empty;
            // An empty or already-seen id gets a new GUID, and the loop retries on a collision.
            // The first profile holding an id keeps it.
            if (id.Length == 0 || !usedIds.Add(id))
            {
                do
                {
                    id = Guid.NewGuid().ToString("N");
                }
                while (!usedIds.Add(id));
            }

            normalized.Add(new GuardianWalletProfile
            {
                Id = id,
                Name = string.IsNullOrWhiteSpace(profile.Name) ? $"Compte {normalized.Count + 1}" : profile.Name.Trim(),
                WalletType = string.IsNullOrWhiteSpace(profile.WalletType) ? "Wallet" : profile.WalletType.Trim(),
                Address = address,
                ChainId = profile.ChainId > 0 ? profile.ChainId : 8453
            });
        }

        WalletProfiles = normalized;
        // The stored active id may match nothing here, for example when that profile was dropped
        // or its id was reissued.
        GuardianWalletProfile? active = WalletProfiles.FirstOrDefault(p =>
            string.Equals(p.Id, ActiveWalletProfileId, StringComparison.Ordinal));

        // A valid flat address takes precedence over the list. It overwrites the matched active
        // profile. Otherwise it selects a profile with the same chain and a case-insensitively
        // equal address, or it is added as a new profile.
        if (HasWalletAddress)
        {
            string legacyAddress = WalletAddress.Trim();
            int legacyChainId = WalletChainId > 0 ? WalletChainId : 8453;
            if (active is not null)
            {
                active.Address = legacyAddress;
                active.ChainId = legacyChainId;
            }
            else
            {
                active = WalletProfiles.FirstOrDefault(p =>
                    p.ChainId == legacyChainId &&
                    string.Equals(p.Address, legacyAddress, StringComparison.OrdinalIgnoreCase));
                if (active is null)
                {
                    active = new GuardianWalletProfile
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Name = WalletProfiles.Count == 0 ? "Wallet principal" : $"Compte {WalletProfiles.Count + 1}",
                        WalletType = "Wallet",
                        Address = legacyAddress,
                        ChainId = legacyChainId
                    };
                    WalletProfiles.Add(active);
                }
            }
        }

        // Falls back to the first profile when the flat address is invalid and no stored id
        // matches.
        if (active is null)
        {
            active = WalletProfiles.FirstOrDefault();
        }

        // With no profiles left, the address clears but a positive chain id is kept.
        if (active is null)
        {
            ActiveWalletProfileId = string.Empty;
            WalletAddress = string.Empty;
            WalletChainId = WalletChainId > 0 ? WalletChainId : 8453;
        }
        else
        {
            ActiveWalletProfileId = active.Id;
            WalletAddress = active.Address;
            WalletChainId = active.ChainId;
        }
    }
}
