/*
 * Holds a pool's price history over a time window, with an availability flag, a reason when
 * unavailable and summary texts.
 */
namespace LPGuardians.Models;

public sealed class PoolHistoricalSnapshot
{
    public bool IsAvailable { get; init; }

    public string UnavailableReason { get; init; } = string.Empty;

    public int ChainId { get; init; }

    public string PoolAddress { get; init; } = string.Empty;

    public string PairSymbol { get; init; } = string.Empty;

    public DateTimeOffset? StartUtc { get; init; }

    public DateTimeOffset? EndUtc { get; init; }

    /// <summary>
    /// Stored separately from Points, so nothing here keeps it equal to Points.Count.
    /// </summary>
    public int PointCount { get; init; }

    /// <summary>
    /// Defaults to an empty array, so it can be enumerated when unset.
    /// </summary>
    public IReadOnlyList<PoolHistoricalPricePointSnapshot> Points { get; init; } = Array.Empty<PoolHistoricalPricePointSnapshot>();

    public string Summary { get; init; } = string.Empty;

    public string Explanation { get; init; } = string.Empty;
}
