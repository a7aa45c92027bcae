/*
 * Exercises the JSON file stores for position strategy settings, guardian history and Telegram
 * alert state. Each test works in its own temporary directory. Each store is written through one
 * instance and read back through a new one, so persistence is proven on disk. Damaged files read
 * as empty or as defaults and are replaced on the next write. A file that cannot be opened is
 * never overwritten.
 */
namespace LPGuardians.Tests;

public class ServicesJsonStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own unique
    /// directory. Dispose removes that directory afterwards.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "lpg-services-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // A test may finish without writing anything, so the directory may not exist.
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, recursive: true);
    }

    private string FilePath(string name) => Path.Combine(_directory, name);

    /// <summary>
    /// Damaged creates the directory first, because the store only receives a file path. It then
    /// writes text that is not valid JSON.
    /// </summary>
    private string Damaged(string name)
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(FilePath(name), "{ not json");
        return FilePath(name);
    }

    /// <summary>
    /// Settings builds a complete, valid snapshot; width and the simulation flag are the inputs the
    /// tests vary.
    /// </summary>
    private static PositionStrategySettingsSnapshot Settings(string key, decimal width, bool simulationOnly = true) => new()
    {
        PositionId = "42",
        PositionKey = key,
        Token0Symbol = "ETH",
        Token1Symbol = "USDC",
        StrategyGoal = PositionStrategyGoal.AccumulateToken,
        AccumulationTokenSymbol = "eth",
        TargetRangeWidthPercent = width,
        RangeAlertThresholdPercent = 5m,
        SafetyDelay = TimeSpan.FromHours(2),
        TargetToken0AllocationPercent = 60m,
        TargetToken1AllocationPercent = 40m,
        MaxEstimatedTransitionCostUsd = 10m,
        MaxSlippagePercent = 0.5m,
        SimulationOnly = simulationOnly
    };

    [Fact]
    public void PositionStrategySettingsRoundTripAndRefuseInvalidSettings()
    {
        const string key = "8453:0xpool:42";
        new JsonPositionStrategySettingsStore(FilePath("settings.json")).Save(Settings(key, 25m));

        // Looking up the upper-cased key finds the saved entry, so keys match case-insensitively.
        // The stored width 25 wins over the default 18.
        var loaded = new JsonPositionStrategySettingsStore(FilePath("settings.json")).GetOrCreate(key.ToUpperInvariant(), Settings(key, 18m));
        Assert.Equal(25m, loaded.TargetRangeWidthPercent);
        Assert.Equal(60m, loaded.TargetToken0AllocationPercent);
        Assert.Equal(40m, loaded.TargetToken1AllocationPercent);
        Assert.Equal(TimeSpan.FromHours(2), loaded.SafetyDelay);
        Assert.Equal(PositionStrategyGoal.AccumulateToken, loaded.StrategyGoal);

        var store = new JsonPositionStrategySettingsStore(FilePath("settings.json"));
        // Saves are refused when the simulation flag is off, when the width is 101 %, or when the
        // snapshot is otherwise empty.
        Assert.Throws<ArgumentException>(() => store.Save(Settings(key, 25m, simulationOnly: false)));
        Assert.Throws<ArgumentException>(() => store.Save(Settings(key, 101m)));
        Assert.Throws<ArgumentException>(() => store.Save(new PositionStrategySettingsSnapshot { TargetRangeWidthPercent = 25m }));
    }

    [Fact]
    public void PositionStrategySettingsDamagedFileGivesTheDefaultsBack()
    {
        var store = new JsonPositionStrategySettingsStore(Damaged("settings.json"));

        // The default passed in has SimulationOnly false, yet the created settings come back with
        // it true.
        var created = store.GetOrCreate("8453:0xpool:42", Settings("8453:0xpool:42", 18m, simulationOnly: false));

        Assert.Equal(18m, created.TargetRangeWidthPercent);
        Assert.True(created.SimulationOnly);
        // A new store reads 18, not its own default of 30. The defaults created over the damaged
        // file were therefore written to disk.
        Assert.Equal(18m, new JsonPositionStrategySettingsStore(FilePath("settings.json")).GetOrCreate("8453:0xpool:42", Settings("8453:0xpool:42", 30m)).TargetRangeWidthPercent);
    }

    [Fact]
    public void PositionStrategySettingsFileThatCannotBeReadIsNotOverwritten()
    {
        var store = new JsonPositionStrategySettingsStore(FilePath("settings.json"));
        store.Save(Settings("a", 25m));

        // Held open by another writer: the defaults are shown, and a save fails rather than replacing the file.
        using (new FileStream(FilePath("settings.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // Key "b" was never saved, so the 18 shown is the default passed in.
            Assert.Equal(18m, store.GetOrCreate("b", Settings("b", 18m)).TargetRangeWidthPercent);
            Assert.Throws<IOException>(() => store.Save(Settings("b", 30m)));
        }

        // After the lock is released the saved 25 is still there, so the blocked read and the
        // failed save left the file untouched.
        Assert.Equal(25m, store.GetOrCreate("a", Settings("a", 18m)).TargetRangeWidthPercent);
    }

    [Fact]
    public void GuardianHistoryRecordsStateChangesOnceAndSurvivesReopening()
    {
        // The history store records decisions, range states and simulations per position key.
        var store = new JsonGuardianHistoryStore(FilePath("history.json"));
        // A score change alone is no new state.
        store.RecordDecision("pos", "ETH / USDC", new GuardianDecision { Summary = "Conserver", RiskLevel = GuardianRiskLevel.Low, Score = 80 });
        store.RecordDecision("pos", "ETH / USDC", new GuardianDecision { Summary = "Conserver", RiskLevel = GuardianRiskLevel.Low, Score = 60 });
        // Recording an out-of-range state counts one range alert and starts an out-of-range
        // period.
        store.RecordRangeState("pos", "ETH / USDC", new PositionRangeAnalysisSnapshot { HasRangePricing = true }, isInRange: false);
        store.RecordAutomaticSimulation("pos", "ETH / USDC", "state-1", "prepared");
        // Recording the same automatic simulation state twice in a row counts it once.
        store.RecordAutomaticSimulation("pos", "ETH / USDC", "state-1", "prepared");

        var reopened = new JsonGuardianHistoryStore(FilePath("history.json"));
        var snapshot = reopened.GetSnapshot();
        Assert.True(snapshot.HasHistoryData);
        Assert.Equal(1, snapshot.DecisionCount);
        Assert.Equal(1, snapshot.RangeAlertCount);
        Assert.Equal(1, snapshot.SimulationCount);
        // A single out-of-range record is enough for a confirmed duration to exist.
        Assert.NotNull(reopened.GetConfirmedOutOfRangeDuration("pos"));

        // Back in range: a recovery ends the confirmed out-of-range period.
        reopened.RecordRangeState("pos", "ETH / USDC", new PositionRangeAnalysisSnapshot { HasRangePricing = true }, isInRange: true);
        Assert.Null(reopened.GetConfirmedOutOfRangeDuration("pos"));
    }

    [Fact]
    public void GuardianHistoryDamagedFileReadsEmptyAndIsReplacedOnNextRecord()
    {
        var store = new JsonGuardianHistoryStore(Damaged("history.json"));

        // A damaged history reads as empty, with no out-of-range duration.
        Assert.False(store.GetSnapshot().HasHistoryData);
        Assert.Null(store.GetConfirmedOutOfRangeDuration("pos"));

        store.RecordSimulation("pos", "ETH / USDC", "manual");
        // The next record replaces the damaged file, so a new store reads exactly one simulation.
        Assert.Equal(1, new JsonGuardianHistoryStore(FilePath("history.json")).GetSnapshot().SimulationCount);
    }

    [Fact]
    public void TelegramAlertStateRoundTripsPerTrimmedCaseInsensitiveKey()
    {
        // The key and the state are saved with surrounding spaces and mixed case. Reading with the
        // trimmed lower-case key returns the trimmed state.
        new JsonTelegramAlertStateStore(FilePath("telegram.json")).SaveLastState(" Pos-1 ", " out-of-range ");

        var store = new JsonTelegramAlertStateStore(FilePath("telegram.json"));
        Assert.Equal("out-of-range", store.GetLastState("pos-1"));
        store.ClearLastState("POS-1");
        // Clearing with the upper-case key removes the entry on disk, as a new store shows.
        Assert.Null(new JsonTelegramAlertStateStore(FilePath("telegram.json")).GetLastState("pos-1"));
    }

    [Fact]
    public void TelegramAlertStateDamagedFileReadsEmptyAndIsReplacedOnSave()
    {
        var store = new JsonTelegramAlertStateStore(Damaged("telegram.json"));

        // A damaged alert file reads as no state, and the next save writes a valid file.
        Assert.Null(store.GetLastState("pos-1"));
        store.SaveLastState("pos-1", "near-bound");
        Assert.Equal("near-bound", new JsonTelegramAlertStateStore(FilePath("telegram.json")).GetLastState("pos-1"));
    }
}
