/*
 * Persists per-position strategy settings as one JSON dictionary whose keys are compared ignoring
 * case. GetOrCreate looks up an entry by the requested key and then by position id, and either
 * migrates a found entry to the requested key with current identity fields or stores a copy of the
 * defaults. Save validates settings and overwrites one entry. Each operation loads the whole file,
 * changes the dictionary and rewrites it under one lock, and every snapshot this class builds has
 * SimulationOnly forced to true, which IsValid also requires.
 */
using System.Text.Json;
using LPGuardians.Models;

namespace LPGuardians.Services;

public sealed class JsonPositionStrategySettingsStore : IPositionStrategySettingsStore
{
    private readonly string _filePath;
    /// <summary>
    /// This lock guards each load-modify-save cycle, so concurrent calls on this instance cannot
    /// lose each other's entries.
    /// </summary>
    private readonly object _sync = new();
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// A null path selects position-strategy-settings.json in an LPGuardians folder under local
    /// application data.
    /// </summary>
    public JsonPositionStrategySettingsStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LPGuardians",
            "position-strategy-settings.json");
    }

    /// <summary>
    /// Returns stored settings for the position, migrating them when their key or identity fields
    /// differ from the defaults. If none are valid, a copy of the defaults is stored and returned.
    /// When the existing file cannot be read, a copy of the defaults is returned and nothing is
    /// written, so the other positions' entries are kept.
    /// </summary>
    public PositionStrategySettingsSnapshot GetOrCreate(
        string positionKey,
        PositionStrategySettingsSnapshot defaults)
    {
        if (defaults is null)
            throw new ArgumentNullException(nameof(defaults));
        // Key fallback order: positionKey, then defaults.EffectivePositionKey, then "default".
        string requestedPositionKey = NormalizePositionKey(positionKey, defaults.EffectivePositionKey);
        lock (_sync)
        {
            Dictionary<string, PositionStrategySettingsSnapshot> all;
            try
            {
                all = LoadUnsafe();
            }
            catch (IOException)
            {
                // Saving here would replace every other position's entries, so the defaults are
                // returned unsaved.
                return CopyForPosition(defaults, requestedPositionKey);
            }
            PositionStrategySettingsSnapshot? existing = null;
            string? storageKey = null;
            // The requested key is tried first, then the trimmed position id as an alternate
            // storage key. An entry that fails IsValid is treated as absent.
            if (all.TryGetValue(requestedPositionKey, out PositionStrategySettingsSnapshot? byRequestedKey) &&
                byRequestedKey is not null &&
                IsValid(byRequestedKey))
            {
                existing = byRequestedKey;
                storageKey = requestedPositionKey;
            }
            else if (!string.IsNullOrWhiteSpace(defaults.PositionId) &&
                     all.TryGetValue(defaults.PositionId.Trim(), out PositionStrategySettingsSnapshot? byPositionId) &&
                     byPositionId is not null &&
                     IsValid(byPositionId))
            {
                existing = byPositionId;
                storageKey = defaults.PositionId.Trim();
            }
            if (existing is not null)
            {
                // Non-blank token symbols from the defaults take precedence, and the stored
                // symbols are kept only when the defaults leave them blank.
                string token0Symbol = !string.IsNullOrWhiteSpace(defaults.Token0Symbol)
                    ? defaults.Token0Symbol
                    : existing.Token0Symbol;
                string token1Symbol = !string.IsNullOrWhiteSpace(defaults.Token1Symbol)
                    ? defaults.Token1Symbol
                    : existing.Token1Symbol;
                // Any identity difference triggers a rewrite. For example, an entry stored under
                // id p1 while the requested key is pool-p1 differs in storage key, so it moves to
                // pool-p1 and the p1 entry is removed. The position id is compared ordinally,
                // while keys and symbols are compared ignoring case.
                bool needsMigration =
                    !string.Equals(storageKey, requestedPositionKey, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(existing.PositionKey, requestedPositionKey, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(existing.PositionId, defaults.PositionId, StringComparison.Ordinal) ||
                    !string.Equals(existing.Token0Symbol, token0Symbol, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(existing.Token1Symbol, token1Symbol, StringComparison.OrdinalIgnoreCase);
                if (!needsMigration)
                    return existing;

                // Strategy values come from the stored entry, and identity comes from the request
                // and the defaults. The stored position id is kept only when the defaults have
                // none.
                var migrated = new PositionStrategySettingsSnapshot
                {
                    PositionId = !string.IsNullOrWhiteSpace(defaults.PositionId)
                        ? defaults.PositionId.Trim()
                        : existing.PositionId,
                    PositionKey = requestedPositionKey,
                    Token0Symbol = token0Symbol,
                    Token1Symbol = token1Symbol,
                    StrategyGoal = existing.StrategyGoal,
                    AccumulationTokenSymbol = existing.AccumulationTokenSymbol,
                    FeeTargetTokenSymbol = existing.FeeTargetTokenSymbol,
                    TargetRangeWidthPercent = existing.TargetRangeWidthPercent,
                    RangeAlertThresholdPercent = existing.RangeAlertThresholdPercent,
                    SafetyDelay = existing.SafetyDelay,
                    TargetToken0AllocationPercent = existing.TargetToken0AllocationPercent,
                    TargetToken1AllocationPercent = existing.TargetToken1AllocationPercent,
                    RebalanceWhenOutOfRange = existing.RebalanceWhenOutOfRange,
                    OutOfRangeConfirmationDelay = existing.OutOfRangeConfirmationDelay,
                    MaxEstimatedTransitionCostUsd = existing.MaxEstimatedTransitionCostUsd,
                    MaxSlippagePercent = existing.MaxSlippagePercent,
                    SimulationOnly = true
                };
                // The old entry is removed only when it lived under a different key, so one
                // position's settings are not kept under both its id and its key.
                if (!string.IsNullOrWhiteSpace(storageKey) &&
                    !string.Equals(storageKey, requestedPositionKey, StringComparison.OrdinalIgnoreCase))
                {
                    all.Remove(storageKey);
                }
                all[requestedPositionKey] = migrated;
                SaveUnsafe(all);
                return migrated;
            }
            // No valid entry was found, so a copy of the defaults is stored under the requested
            // key and replaces any invalid entry there. An invalid entry under the position id is
            // left in place.
            PositionStrategySettingsSnapshot created =
                CopyForPosition(defaults, requestedPositionKey);
            all[requestedPositionKey] = created;
            SaveUnsafe(all);
            return created;
        }
    }

    /// <summary>
    /// Stores settings under their EffectivePositionKey and replaces any earlier entry for that
    /// key. A blank key or settings failing IsValid, including SimulationOnly false, throw before
    /// the file is read or written.
    /// </summary>
    public void Save(PositionStrategySettingsSnapshot settings)
    {
        if (settings is null)
            throw new ArgumentNullException(nameof(settings));
        string positionKey = settings.EffectivePositionKey;
        if (string.IsNullOrWhiteSpace(positionKey))
            throw new ArgumentException("Une clé de position est requise.", nameof(settings));
        if (!IsValid(settings))
            throw new ArgumentException("Les réglages de stratégie de position sont invalides.", nameof(settings));

        lock (_sync)
        {
            Dictionary<string, PositionStrategySettingsSnapshot> all = LoadUnsafe();
            all[positionKey] = settings;
            SaveUnsafe(all);
        }
    }

    /// <summary>
    /// Caller must hold _sync. A missing or malformed file reads as empty; an existing file that
    /// cannot be read throws IOException rather than reading as empty. Loaded data
    /// is copied into a case-insensitive dictionary because deserialization uses the default
    /// ordinal comparer.
    /// </summary>
    private Dictionary<string, PositionStrategySettingsSnapshot> LoadUnsafe()
    {
        if (!File.Exists(_filePath))
            return new Dictionary<string, PositionStrategySettingsSnapshot>(StringComparer.OrdinalIgnoreCase);
        try
        {
            string json = File.ReadAllText(_filePath);
            var loaded =
                JsonSerializer.Deserialize<Dictionary<string, PositionStrategySettingsSnapshot>>(
                    json,
                    _jsonOptions);
            // A JSON null literal deserializes to null and is treated as an empty store.
            return loaded is null
                ? new Dictionary<string, PositionStrategySettingsSnapshot>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, PositionStrategySettingsSnapshot>(loaded, StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return new Dictionary<string, PositionStrategySettingsSnapshot>(StringComparer.OrdinalIgnoreCase);
        }
        catch (IOException) when (!File.Exists(_filePath))
        {
            // This is reached only when the file disappeared after the existence check, so it
            // counts as missing.
            return new Dictionary<string, PositionStrategySettingsSnapshot>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Caller must hold _sync. Rewrites the whole dictionary through a .tmp file moved over the
    /// target, so a failed write leaves the previous settings file intact.
    /// </summary>
    private void SaveUnsafe(Dictionary<string, PositionStrategySettingsSnapshot> all)
    {
        string? directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
        string tempFilePath = _filePath + ".tmp";
        string json = JsonSerializer.Serialize(all, _jsonOptions);
        File.WriteAllText(tempFilePath, json);
        File.Move(tempFilePath, _filePath, overwrite: true);
    }

    /// <summary>
    /// For example, a blank key with default key " pool-7 " yields pool-7, and two blank keys yield
    /// default.
    /// </summary>
    private static string NormalizePositionKey(string positionKey, string defaultPositionKey)
    {
        if (!string.IsNullOrWhiteSpace(positionKey))
            return positionKey.Trim();
        if (!string.IsNullOrWhiteSpace(defaultPositionKey))
            return defaultPositionKey.Trim();
        return "default";
    }

    /// <summary>
    /// Copies the listed settings from the source but uses the given position key and forces
    /// SimulationOnly to true. The copy therefore meets that part of IsValid even when the source
    /// does not.
    /// </summary>
    private static PositionStrategySettingsSnapshot CopyForPosition(
        PositionStrategySettingsSnapshot source,
        string positionKey)
    {
        return new PositionStrategySettingsSnapshot
        {
            PositionId = source.PositionId,
            PositionKey = positionKey,
            Token0Symbol = source.Token0Symbol,
            Token1Symbol = source.Token1Symbol,
            StrategyGoal = source.StrategyGoal,
            AccumulationTokenSymbol = source.AccumulationTokenSymbol,
            FeeTargetTokenSymbol = source.FeeTargetTokenSymbol,
            TargetRangeWidthPercent = source.TargetRangeWidthPercent,
            RangeAlertThresholdPercent = source.RangeAlertThresholdPercent,
            SafetyDelay = source.SafetyDelay,
            TargetToken0AllocationPercent = source.TargetToken0AllocationPercent,
            TargetToken1AllocationPercent = source.TargetToken1AllocationPercent,
            RebalanceWhenOutOfRange = source.RebalanceWhenOutOfRange,
            OutOfRangeConfirmationDelay = source.OutOfRangeConfirmationDelay,
            MaxEstimatedTransitionCostUsd = source.MaxEstimatedTransitionCostUsd,
            MaxSlippagePercent = source.MaxSlippagePercent,
            SimulationOnly = true
        };
    }

    /// <summary>
    /// This check is used both when reading stored entries and when saving. The accumulate goal
    /// needs an accumulation symbol equal, ignoring case, to one of the pair's symbols, and other
    /// goals skip that check. Range width must be above 0 and at most 100, the alert threshold
    /// within 0 to 50 and slippage within 0 to 100. Delays, cost and allocation percentages must be
    /// non-negative, HasValidTargetAllocation must hold, and settings with SimulationOnly false are
    /// never accepted.
    /// </summary>
    private static bool IsValid(PositionStrategySettingsSnapshot settings)
    {
        bool validGoal =
            settings.StrategyGoal != PositionStrategyGoal.AccumulateToken ||
            (!string.IsNullOrWhiteSpace(settings.AccumulationTokenSymbol) &&
             (string.Equals(settings.AccumulationTokenSymbol, settings.Token0Symbol, StringComparison.OrdinalIgnoreCase) ||
              string.Equals(settings.AccumulationTokenSymbol, settings.Token1Symbol, StringComparison.OrdinalIgnoreCase)));
        return Enum.IsDefined(settings.StrategyGoal) &&
               validGoal &&
               settings.TargetRangeWidthPercent > 0m &&
               settings.TargetRangeWidthPercent <= 100m &&
               settings.RangeAlertThresholdPercent >= 0m &&
               settings.RangeAlertThresholdPercent <= 50m &&
               settings.SafetyDelay >= TimeSpan.Zero &&
               settings.TargetToken0AllocationPercent >= 0m &&
               settings.TargetToken1AllocationPercent >= 0m &&
               settings.HasValidTargetAllocation &&
               settings.OutOfRangeConfirmationDelay >= TimeSpan.Zero &&
               settings.MaxEstimatedTransitionCostUsd >= 0m &&
               settings.MaxSlippagePercent >= 0m &&
               settings.MaxSlippagePercent <= 100m &&
               settings.SimulationOnly;
    }
}
