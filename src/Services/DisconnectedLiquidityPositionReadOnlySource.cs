/*
 * Reports that no LP position exists. Single getters return null, list getters return empty lists,
 * and Refresh returns false, so callers must handle every absent-data path.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public sealed class DisconnectedLiquidityPositionReadOnlySource : ILiquidityPositionReadOnlySource
{
    public LiquidityPosition? GetPosition() => null;

    public LiquidityPositionDataSnapshot? GetSnapshot() => null;
    public IReadOnlyList<LiquidityPosition> GetPositions() => [];
    public IReadOnlyList<LiquidityPositionDataSnapshot> GetSnapshots() => [];
    /// <summary>
    /// False signals that nothing could be reloaded.
    /// </summary>
    public bool Refresh() => false;

    public DataSourceStatus Status => new()
    {
        SourceName = "Position LP",
        Availability = DataSourceAvailability.Disconnected,
        Message = "Aucune source de position LP read-only n'est configuree."
    };
}
