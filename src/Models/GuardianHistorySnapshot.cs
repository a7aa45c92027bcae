/*
 * Summarizes guardian activity counts over the observed days, with recent events, or a reason text
 * when no history data exists.
 */
using System;
using System.Collections.Generic;

namespace LPGuardians.Models;

public sealed class GuardianHistorySnapshot
{
    public bool HasHistoryData { get; init; }
    public string UnavailableReason { get; init; } = string.Empty;
    public int ObservedDays { get; init; }
    public int DecisionCount { get; init; }
    public int SimulationCount { get; init; }
    public int RangeAlertCount { get; init; }
    public int RebalanceCount { get; init; }
    /// <summary>
    /// Defaults to an empty array, so the list is non-null unless an initializer sets null.
    /// </summary>
    public IReadOnlyList<GuardianHistoryEvent> RecentEvents { get; init; } = Array.Empty<GuardianHistoryEvent>();
}
