/*
 * Exposes a locally configured public EVM wallet address as a read-only source. Connection state,
 * the exposed address and the reported status all depend only on the configuration's
 * HasWalletAddress flag.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Expose une adresse publique saisie localement. Cette adresse ne donne aucune permission et
/// aucune transaction ne peut être signée par cette couche.
/// </summary>
public sealed class ConfiguredWalletReadOnlySource : IWalletReadOnlySource
{
    private readonly KrystalReadOnlyConfiguration _configuration;

    public ConfiguredWalletReadOnlySource(KrystalReadOnlyConfiguration configuration)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    /// <summary>
    /// Connection here only means an address is configured; no network check is made.
    /// </summary>
    public bool IsConnected => _configuration.HasWalletAddress;

    /// <summary>
    /// Returns null instead of the stored value whenever the configuration reports no wallet
    /// address.
    /// </summary>
    public string? WalletAddress => _configuration.HasWalletAddress
        ? _configuration.WalletAddress
        : null;

    /// <summary>
    /// Builds a new status object on each read, Disconnected without an address and Available with
    /// one.
    /// </summary>
    public DataSourceStatus Status
    {
        get
        {
            if (!_configuration.HasWalletAddress)
            {
                return new DataSourceStatus
                {
                    SourceName = "Wallet public",
                    Availability = DataSourceAvailability.Disconnected,
                    Message = "Aucune adresse publique EVM valide n'est configurée."
                };
            }

            return new DataSourceStatus
            {
                SourceName = "Wallet public",
                Availability = DataSourceAvailability.Available,
                Message = "Adresse publique configurée pour l'observation read-only. Aucune signature n'est autorisée."
            };
        }
    }
}
