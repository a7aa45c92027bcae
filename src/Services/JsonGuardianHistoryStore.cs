/*
 * Keeps a per-position event journal in one JSON file and summarizes it for display. Each record
 * method loads the whole list under one lock, checks whether the new event differs from what is
 * already stored, appends it and rewrites the file, which keeps only the newest 500 events.
 * Decision and range events are deduplicated by a pipe-joined state key, compared with the latest
 * matching event for the same position. Manual simulations always append, while automatic ones
 * skip a key already stored. GetSnapshot and GetConfirmedOutOfRangeDuration read the same file
 * without changing it.
 */
using System.Text.Json;
using LPGuardians.Models;

namespace LPGuardians.Services;

public sealed class JsonGuardianHistoryStore : IGuardianHistoryStore
{
    /// <summary>
    /// This cap is applied on every save, and the oldest events beyond it are dropped. The journal
    /// therefore never grows past 500 entries, and every lookup below scans at most that many.
    /// </summary>
    private const int MaximumStoredEvents = 500;
    /// <summary>
    /// Case-insensitive names let the file be read back even if property casing differs from the C#
    /// names, and indentation keeps the file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    private readonly string _filePath;
    /// <summary>
    /// This lock serializes each load-modify-save cycle within this instance, so two callers cannot
    /// read the same list and overwrite each other's appended event. It does not coordinate
    /// separate instances that point at the same file.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// A null path selects guardian-history.json in an LPGuardians folder under the user's local
    /// application data, and a given path is used as is.
    /// </summary>
    public JsonGuardianHistoryStore(string? filePath = null)
    {
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LPGuardians",
            "guardian-history.json");
    }
    /// <summary>
    /// Builds the dashboard summary from the whole stored journal: counts per event type, the span
    /// of local calendar days covered and the five newest events. An empty or unreadable file
    /// yields HasHistoryData false with a French explanation instead of zero counts.
    /// </summary>
    public GuardianHistorySnapshot GetSnapshot()
    {
        lock (_sync)
        {
            // The list is sorted newest first so that Take(5) below picks the most recent events.
            List<StoredHistoryEvent> stored = LoadUnsafe()
                .OrderByDescending(item => item.TimestampUtc)
                .ToList();
            if (stored.Count == 0)
            {
                return new GuardianHistorySnapshot
                {
                    HasHistoryData = false,
                    UnavailableReason = "Le journal local Guardian ne contient encore aucun evenement reel.",
                    RecentEvents = Array.Empty<GuardianHistoryEvent>()
                };
            }
            DateTimeOffset first = stored.Min(item => item.TimestampUtc);
            DateTimeOffset last = stored.Max(item => item.TimestampUtc);
            // Calendar days are counted in local time, including both ends. An event late one
            // evening and another early two local days later give 2 + 1 = 3, and events all on one
            // day give 1; the result is never below 1.
            int observedDays = Math.Max(1, (last.LocalDateTime.Date - first.LocalDateTime.Date).Days + 1);
            return new GuardianHistorySnapshot
            {
                HasHistoryData = true,
                UnavailableReason = string.Empty,
                ObservedDays = observedDays,
                DecisionCount = stored.Count(item => item.Type == GuardianHistoryEventType.Decision),
                SimulationCount = stored.Count(item => item.Type == GuardianHistoryEventType.Simulation),
                RangeAlertCount = stored.Count(item => item.Type == GuardianHistoryEventType.RangeAlert),
                RebalanceCount = stored.Count(item => item.Type == GuardianHistoryEventType.Rebalance),
                RecentEvents = stored
                    .Take(5)
                    .Select(ToDisplayEvent)
                    .ToArray()
            };
        }
    }
    /// <summary>
    /// Records a decision only when its outcome for the position changes. The state key joins the
    /// position, data sufficiency, recommendation and risk level, so a new score or explanation
    /// alone adds no event. RecordStateChange compares the key with the latest decision event for
    /// the same position, and null decisions or blank keys are ignored.
    /// </summary>
    public void RecordDecision(string positionKey, string positionLabel, GuardianDecision decision)
    {
        if (decision is null || string.IsNullOrWhiteSpace(positionKey))
            return;
        string stateKey = string.Join(
            "|",
            "decision",
            positionKey.Trim(),
            decision.HasSufficientData,
            decision.Recommendation,
            decision.RiskLevel);
        // Missing data and high risk both show as warnings, low risk shows as positive, and any
        // other risk level shows as normal.
        GuardianHistorySeverity severity = !decision.HasSufficientData
            ? GuardianHistorySeverity.Warning
            : decision.RiskLevel == GuardianRiskLevel.Low
                ? GuardianHistorySeverity.Positive
                : decision.RiskLevel == GuardianRiskLevel.High
                    ? GuardianHistorySeverity.Warning
                    : GuardianHistorySeverity.Normal;
        // The score is shown only when the decision had enough data behind it.
        string description = decision.HasSufficientData
            ? $"{positionLabel} - score {decision.Score}/100 - {decision.Explanation}"
            : $"{positionLabel} - {decision.Explanation}";
        RecordStateChange(new StoredHistoryEvent
        {
            TimestampUtc = DateTimeOffset.UtcNow,
            PositionKey = positionKey.Trim(),
            StateKey = stateKey,
            Type = GuardianHistoryEventType.Decision,
            Severity = severity,
            Title = decision.Summary,
            Description = description
        });
    }
    public void RecordRangeState(
        string positionKey,
        string positionLabel,
        PositionRangeAnalysisSnapshot analysis,
        bool isInRange)
    {
        // Without range pricing there is no range state to classify, so no event is written.
        if (analysis is null || string.IsNullOrWhiteSpace(positionKey) || !analysis.HasRangePricing)
            return;
        string normalizedPositionKey = positionKey.Trim();
        // An alert covers both a position out of range and one still inside but near a bound.
        bool isAlert = !isInRange || analysis.IsNearBoundary;
        // Field order is relied on: TryReadIsInRange reads the third field as the in-range flag.
        // The nearest bound is part of an alert only, so a recovered position keeps one state
        // while the price crosses the range midpoint.
        string stateKey = string.Join(
            "|",
            "range",
            normalizedPositionKey,
            isInRange,
            analysis.IsNearBoundary,
            isAlert ? analysis.NearestBound?.Trim().ToLowerInvariant() ?? string.Empty : string.Empty);
        lock (_sync)
        {
            List<StoredHistoryEvent> events = LoadUnsafe();
            // Only the newest alert or recovery for this position is compared, and decision and
            // simulation events are ignored here.
            StoredHistoryEvent? latestRangeEvent = events
                .Where(item =>
                    item.PositionKey.Equals(normalizedPositionKey, StringComparison.OrdinalIgnoreCase) &&
                    (item.Type == GuardianHistoryEventType.RangeAlert ||
                     item.Type == GuardianHistoryEventType.RangeRecovery))
                .OrderByDescending(item => item.TimestampUtc)
                .FirstOrDefault();
            // The state matches the last one recorded, for example a position still out of range
            // at the same bound, so nothing is appended.
            if (latestRangeEvent is not null &&
                string.Equals(latestRangeEvent.StateKey, stateKey, StringComparison.Ordinal))
            {
                return;
            }
            // A position seen in its normal state with no earlier range event gets no recovery
            // entry, so recoveries are logged only after some alert or recovery exists.
            if (latestRangeEvent is null && !isAlert)
                return;
            GuardianHistoryEventType type = isAlert
                ? GuardianHistoryEventType.RangeAlert
                : GuardianHistoryEventType.RangeRecovery;
            string title;
            string description;
            GuardianHistorySeverity severity;
            // Title and severity follow the same precedence as the state: out of range wins over
            // near a boundary, and only the in-range, not-near case is positive.
            if (!isInRange)
            {
                title = "Position hors de la range";
                description =
                    $"{positionLabel} - le prix observe est hors de la plage active. " +
                    "Guardian reste en observation et ne declenche aucune transaction.";
                severity = GuardianHistorySeverity.Warning;
            }
            else if (analysis.IsNearBoundary)
            {
                title = "Alerte de proximite de range";
                description =
                    $"{positionLabel} - borne {(analysis.NearestBound ?? string.Empty).ToLowerInvariant()} a " +
                    $"{analysis.NearestBoundDistancePercent:0.00}% ; seuil {analysis.AlertThresholdPercent:0.##}%.";
                severity = GuardianHistorySeverity.Warning;
            }
            else
            {
                title = "Retour a une marge de range normale";
                description =
                    $"{positionLabel} - borne la plus proche a {analysis.NearestBoundDistancePercent:0.00}% ; " +
                    $"seuil {analysis.AlertThresholdPercent:0.##}%.";
                severity = GuardianHistorySeverity.Positive;
            }
            events.Add(new StoredHistoryEvent
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                PositionKey = normalizedPositionKey,
                StateKey = stateKey,
                Type = type,
                Severity = severity,
                Title = title,
                Description = description
            });
            SaveUnsafe(events);
        }
    }
    /// <summary>
    /// Returns how long the position has been out of range according to the journal, measured from
    /// its latest alert or recovery event. Null means there is no such event, the state key can't
    /// be parsed, or the latest state is in range. An out-of-range key includes the nearest bound,
    /// so a new out-of-range event with a different bound restarts the measure.
    /// </summary>
    public TimeSpan? GetConfirmedOutOfRangeDuration(string positionKey)
    {
        if (string.IsNullOrWhiteSpace(positionKey))
            return null;
        string normalizedPositionKey = positionKey.Trim();
        lock (_sync)
        {
            StoredHistoryEvent? latestRangeEvent = LoadUnsafe()
                .Where(item =>
                    item.PositionKey.Equals(normalizedPositionKey, StringComparison.OrdinalIgnoreCase) &&
                    (item.Type == GuardianHistoryEventType.RangeAlert ||
                     item.Type == GuardianHistoryEventType.RangeRecovery))
                .OrderByDescending(item => item.TimestampUtc)
                .FirstOrDefault();
            if (latestRangeEvent is null ||
                !TryReadIsInRange(latestRangeEvent.StateKey, out bool latestIsInRange) ||
                latestIsInRange)
            {
                return null;
            }

            TimeSpan duration = DateTimeOffset.UtcNow - latestRangeEvent.TimestampUtc;
            // A stored timestamp ahead of the current clock would give a negative span, so it is
            // reported as zero instead.
            return duration < TimeSpan.Zero ? TimeSpan.Zero : duration;
        }
    }

    /// <summary>
    /// Appends a manual simulation entry on every call. The state key embeds the round-trip
    /// timestamp, so calls never share a key and nothing is deduplicated.
    /// </summary>
    public void RecordSimulation(string positionKey, string positionLabel, string description)
    {
        if (string.IsNullOrWhiteSpace(positionKey))
            return;
        lock (_sync)
        {
            var events = LoadUnsafe();
            DateTimeOffset now = DateTimeOffset.UtcNow;
            events.Add(new StoredHistoryEvent
            {
                TimestampUtc = now,
                PositionKey = positionKey.Trim(),
                StateKey = $"simulation|{positionKey.Trim()}|{now:O}",
                Type = GuardianHistoryEventType.Simulation,
                Severity = GuardianHistorySeverity.Normal,
                Title = "Simulation Guardian recalculee",
                Description = string.IsNullOrWhiteSpace(description)
                    ? positionLabel
                    : $"{positionLabel} - {description}"
            });
            SaveUnsafe(events);
        }
    }

    /// <summary>
    /// Appends an automatic simulation only once per position and state key. Unlike decision and
    /// range events, the check scans every stored simulation for the position, not just the latest,
    /// so a key seen earlier is skipped even after other simulations. Once trimming drops the old
    /// entry, the same key can be recorded again.
    /// </summary>
    public void RecordAutomaticSimulation(
        string positionKey,
        string positionLabel,
        string stateKey,
        string description)
    {
        if (string.IsNullOrWhiteSpace(positionKey) || string.IsNullOrWhiteSpace(stateKey))
            return;
        string normalizedPositionKey = positionKey.Trim();
        string normalizedStateKey = stateKey.Trim();
        lock (_sync)
        {
            var events = LoadUnsafe();
            if (events.Any(item =>
                item.PositionKey.Equals(normalizedPositionKey, StringComparison.OrdinalIgnoreCase) &&
                item.Type == GuardianHistoryEventType.Simulation &&
                string.Equals(item.StateKey, normalizedStateKey, StringComparison.Ordinal)))
            {
                return;
            }

            events.Add(new StoredHistoryEvent
            {
                TimestampUtc = DateTimeOffset.UtcNow,
                PositionKey = normalizedPositionKey,
                StateKey = normalizedStateKey,
                Type = GuardianHistoryEventType.Simulation,
                Severity = GuardianHistorySeverity.Normal,
                Title = "Simulation Mode vacances preparee",
                Description = string.IsNullOrWhiteSpace(description)
                    ? positionLabel
                    : $"{positionLabel} - {description}"
            });
            SaveUnsafe(events);
        }
    }

    /// <summary>
    /// Reads the in-range flag that RecordRangeState writes as the third pipe-separated field. For
    /// example, range|pool-1|False|False|upper splits into five parts with parts[2] equal to False,
    /// so the method returns true with isInRange false. Keys from other event types fail the range
    /// prefix check and return false.
    /// </summary>
    private static bool TryReadIsInRange(string stateKey, out bool isInRange)
    {
        isInRange = false;
        if (string.IsNullOrWhiteSpace(stateKey))
            return false;

        string[] parts = stateKey.Split('|');
        return parts.Length >= 3 &&
               string.Equals(parts[0], "range", StringComparison.OrdinalIgnoreCase) &&
               bool.TryParse(parts[2], out isInRange);
    }
    /// <summary>
    /// Drops the candidate when the newest event of the same type and position, with the position
    /// compared ignoring case, has an identical state key. Only the latest event counts, so
    /// returning to an earlier state is recorded again.
    /// </summary>
    private void RecordStateChange(StoredHistoryEvent candidate)
    {
        lock (_sync)
        {
            List<StoredHistoryEvent> events = LoadUnsafe();
            StoredHistoryEvent? latest = events
                .Where(item => item.PositionKey.Equals(
                    candidate.PositionKey,
                    StringComparison.OrdinalIgnoreCase) &&
                    item.Type == candidate.Type)
                .OrderByDescending(item => item.TimestampUtc)
                .FirstOrDefault();
            if (latest is not null &&
                string.Equals(latest.StateKey, candidate.StateKey, StringComparison.Ordinal))
            {
                return;
            }
            events.Add(candidate);
            SaveUnsafe(events);
        }
    }
    /// <summary>
    /// Caller must hold _sync. A missing file, malformed JSON, a JSON null or an I/O failure all
    /// read as an empty list. In that case the next record call starts a fresh journal containing
    /// only the new event.
    /// </summary>
    private List<StoredHistoryEvent> LoadUnsafe()
    {
        try
        {
            if (!File.Exists(_filePath))
                return [];
            string json = File.ReadAllText(_filePath);
            return JsonSerializer.Deserialize<List<StoredHistoryEvent>>(json, JsonOptions) ?? [];
        }
        catch (JsonException)
        {
            // Local history is a display convenience. A damaged file must never
            // block Guardian analysis or leak infrastructure details to the UI.
            return [];
        }
        catch (IOException)
        {
            return [];
        }
    }
    /// <summary>
    /// Caller must hold _sync. Keeps the 500 newest events by timestamp and writes them back oldest
    /// first. The data goes to a .tmp file that is then moved over the target, so a failure while
    /// writing leaves the previous journal untouched. The folder is created first because the
    /// default location may not exist yet.
    /// </summary>
    private void SaveUnsafe(IEnumerable<StoredHistoryEvent> events)
    {
        string? directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
        List<StoredHistoryEvent> trimmedEvents = events
            .OrderByDescending(item => item.TimestampUtc)
            .Take(MaximumStoredEvents)
            .OrderBy(item => item.TimestampUtc)
            .ToList();
        string tempFilePath = _filePath + ".tmp";
        string json = JsonSerializer.Serialize(trimmedEvents, JsonOptions);
        File.WriteAllText(tempFilePath, json);
        File.Move(tempFilePath, _filePath, overwrite: true);
    }
    /// <summary>
    /// Converts a stored event to the UI shape, shows its timestamp in local time as day/month
    /// hours:minutes and drops the position and state keys.
    /// </summary>
    private static GuardianHistoryEvent ToDisplayEvent(StoredHistoryEvent stored)
    {
        return new GuardianHistoryEvent
        {
            DateLabel = stored.TimestampUtc.ToLocalTime().ToString("dd/MM HH:mm"),
            Title = stored.Title,
            Description = stored.Description,
            Type = stored.Type,
            Severity = stored.Severity
        };
    }
    /// <summary>
    /// This is the on-disk record. StateKey holds the pipe-joined state used for deduplication and
    /// is not copied into display events.
    /// </summary>
    private sealed class StoredHistoryEvent
    {
        public DateTimeOffset TimestampUtc { get; init; }
        public string PositionKey { get; init; } = string.Empty;
        public GuardianHistoryEventType Type { get; init; }
        public GuardianHistorySeverity Severity { get; init; }
        public string StateKey { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
    }
}
