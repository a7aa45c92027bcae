/*
 * Per-position strategy settings. GetOrCreate takes a key together with default settings, and Save
 * stores one snapshot.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public interface IPositionStrategySettingsStore
{
    PositionStrategySettingsSnapshot GetOrCreate(
        string positionKey,
        PositionStrategySettingsSnapshot defaults);

    void Save(PositionStrategySettingsSnapshot settings);
}
