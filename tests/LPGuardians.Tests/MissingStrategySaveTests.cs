/*
 * Saves position strategy settings through the demo data provider backed by a JSON store, then
 * reads them back the way the form does. It also checks that a target token outside the pair is
 * refused and leaves the saved entry unchanged.
 */
namespace LPGuardians.Tests;

public class MissingStrategySaveTests
{
    [Fact]
    public void SavedStrategyIsWhatTheFormReadsBackAndARefusedOneIsNotStored()
    {
        string dir = Path.Combine(Path.GetTempPath(), "lpg-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new JsonPositionStrategySettingsStore(Path.Combine(dir, "position-strategy-settings.json"));
            ILPGuardiansDataProvider provider = new DemoLPGuardiansDataProvider(store);
            // Form1's CurrentPositionStrategySettings read (Form1.SubscriptionPageAndStartup.cs).
            PositionStrategySettingsSnapshot Current()
            {
                // Global defaults are applied to the provider's snapshot first. The store then
                // returns the entry saved under the effective position key, or creates one from
                // that snapshot.
                var runtime = PositionStrategyGlobalDefaultsPolicy.Apply(
                    provider.GetPositionStrategySettingsSnapshot(), new GuardianGlobalSettings());
                return store.GetOrCreate(runtime.EffectivePositionKey, runtime);
            }

            // Only the position id is copied from the current settings, which matches this save to
            // the same stored entry.
            var edited = new PositionStrategySettingsSnapshot
            {
                PositionId = Current().PositionId,
                StrategyGoal = PositionStrategyGoal.AccumulateToken,
                AccumulationTokenSymbol = "cbBTC",
                TargetRangeWidthPercent = 30m,
                RangeAlertThresholdPercent = 5m,
                TargetToken0AllocationPercent = 40m,
                TargetToken1AllocationPercent = 60m,
                MaxEstimatedTransitionCostUsd = 3m,
                MaxSlippagePercent = 1m
            };
            // A null result means there is no error message, so the save was accepted.
            Assert.Null(provider.SavePositionStrategySettings(edited));
            var read = Current();
            Assert.Equal((PositionStrategyGoal.AccumulateToken, "cbBTC", 30m, 40m, 3m),
                (read.StrategyGoal, read.AccumulationTokenSymbol, read.TargetRangeWidthPercent, read.TargetToken0AllocationPercent, read.MaxEstimatedTransitionCostUsd));
            // The edit never set token symbols, yet they read back as USDC and cbBTC, so the pair
            // does not come from the edited snapshot.
            Assert.Equal(("USDC", "cbBTC"), (read.Token0Symbol, read.Token1Symbol));

            // A token outside the pair is refused with a message, and the saved entry stays.
            var refused = new PositionStrategySettingsSnapshot
            {
                StrategyGoal = PositionStrategyGoal.AccumulateToken,
                AccumulationTokenSymbol = "ETH",
                TargetRangeWidthPercent = 20m,
                TargetToken0AllocationPercent = 50m,
                TargetToken1AllocationPercent = 50m
            };
            // ETH is not in the USDC/cbBTC pair, so the save returns a non-empty reason. The width
            // still reading 30 shows that nothing was written.
            Assert.False(string.IsNullOrWhiteSpace(provider.SavePositionStrategySettings(refused)));
            Assert.Equal(30m, Current().TargetRangeWidthPercent);
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
