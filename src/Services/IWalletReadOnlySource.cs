/*
 * Wallet connection state: whether connected, the nullable address, and the data status.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public interface IWalletReadOnlySource
{
    bool IsConnected { get; }

    string? WalletAddress { get; }

    DataSourceStatus Status { get; }
}
