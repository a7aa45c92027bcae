/*
 * Holds the result of a range analysis: the price bounds, the current pool price, percentage
 * distances to each bound and to the nearest one, where the price sits inside the range, and an
 * alert threshold with a near-boundary flag.
 */
namespace LPGuardians.Models;

public sealed class PositionRangeAnalysisSnapshot
{
    public bool HasRangePricing { get; init; }

    public decimal MinPrice { get; init; }

    public decimal MaxPrice { get; init; }

    public decimal CurrentPoolPrice { get; init; }

    public decimal DistanceToLowerBoundPercent { get; init; }

    public decimal DistanceToUpperBoundPercent { get; init; }

    public decimal NearestBoundDistancePercent { get; init; }

    public string NearestBound { get; init; } = string.Empty;

    public decimal PositionInsideRangePercent { get; init; }

    public decimal AlertThresholdPercent { get; init; }

    public bool IsNearBoundary { get; init; }
}
