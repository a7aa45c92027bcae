/*
 * Read-only access to one or all liquidity positions and their snapshots, plus a boolean Refresh
 * and the data status.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public interface ILiquidityPositionReadOnlySource
{
    LiquidityPosition GetPosition();

    LiquidityPositionDataSnapshot GetSnapshot();

    IReadOnlyList<LiquidityPosition> GetPositions();

    IReadOnlyList<LiquidityPositionDataSnapshot> GetSnapshots();

    bool Refresh();

    DataSourceStatus Status { get; }
}
