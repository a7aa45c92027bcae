/*
 * Turns wallet-sync settings into a polling interval. It fails when the settings are null, syncing
 * is off or no wallet address is set.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public static class WalletSyncScheduleCalculator
{
    public static bool TryGetInterval(
        GuardianGlobalSettings settings,
        out TimeSpan interval)
    {
        interval = TimeSpan.Zero;
        if (settings is null || !settings.WalletSyncEnabled || !settings.HasWalletAddress)
        {
            return false;
        }

        // Minutes are clamped to 1–60, so 0 becomes 1 minute and 90 becomes 60.
        var minutes = Math.Clamp(settings.WalletSyncIntervalMinutes, 1, 60);
        interval = TimeSpan.FromMinutes(minutes);
        return true;
    }
}
