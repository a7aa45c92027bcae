/*
 * Loads and saves the single set of global guardian settings.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public interface IGuardianGlobalSettingsStore
{
    GuardianGlobalSettings Load();
    void Save(GuardianGlobalSettings settings);
}
