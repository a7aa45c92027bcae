/*
 * Wallet source that is never connected, has no address, and reports its status as disconnected.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public sealed class DisconnectedWalletReadOnlySource : IWalletReadOnlySource
{
    public bool IsConnected => false;

    public string? WalletAddress => null;

    public DataSourceStatus Status => new()
    {
        SourceName = "Wallet",
        Availability = DataSourceAvailability.Disconnected,
        Message = "Aucun wallet read-only n'est configure."
    };
}
