/*
 * Measures where the pool price sits inside a position's min–max price range and whether it is
 * close enough to a bound to warrant an alert. Analyze validates the three prices and computes
 * percent distances to each bound, relative to the current price. It also computes a 0–100
 * placement within the range, and flags near-boundary when the position is out of range or the
 * nearest distance is within the configured threshold.
 */
using LPGuardians.Models;

namespace LPGuardians.Engine;

public static class PositionRangeAnalyzer
{
    public static PositionRangeAnalysisSnapshot Analyze(PortfolioSnapshot portfolio, PositionStrategySettingsSnapshot settings)
    {
        ArgumentNullException.ThrowIfNull(portfolio);
        ArgumentNullException.ThrowIfNull(settings);

        // Missing, non-positive or inverted bounds yield HasRangePricing false. The alert
        // threshold is still carried so the caller can display it.
        if (!portfolio.MinPrice.HasValue ||
            !portfolio.MaxPrice.HasValue ||
            !portfolio.PoolPrice.HasValue ||
            portfolio.MinPrice.Value <= 0 ||
            portfolio.MaxPrice.Value <= portfolio.MinPrice.Value ||
            portfolio.PoolPrice.Value <= 0)
        {
            return new PositionRangeAnalysisSnapshot
            {
                HasRangePricing = false,
                AlertThresholdPercent = settings.RangeAlertThresholdPercent
            };
        }

        var min = portfolio.MinPrice.Value;
        var max = portfolio.MaxPrice.Value;
        var current = portfolio.PoolPrice.Value;

        // Distances are relative to the current price, not to the range width. With min 90, max
        // 120 and current 100, the lower distance is 10%, the upper is 20%, the nearest bound is
        // the lower one and the placement is 33.3%.
        var distanceToLower = (current - min) / current * 100m;
        var distanceToUpper = (max - current) / current * 100m;
        // Outside the range one distance is negative and clamps to 0, which makes that side the
        // nearest. A tie goes to the lower bound.
        var positiveLower = Math.Max(0m, distanceToLower);
        var positiveUpper = Math.Max(0m, distanceToUpper);
        var nearestLower = positiveLower <= positiveUpper;
        var nearestDistance = nearestLower ? positiveLower : positiveUpper;

        var rangeWidth = max - min;
        var position = rangeWidth <= 0 ? 0m : (current - min) / rangeWidth * 100m;
        position = Math.Clamp(position, 0m, 100m);

        // Either the position's own out-of-range flag or a nearest distance at or under the
        // threshold marks the boundary alert.
        var nearBoundary = !portfolio.Position.IsInRange || nearestDistance <= settings.RangeAlertThresholdPercent;

        return new PositionRangeAnalysisSnapshot
        {
            HasRangePricing = true,
            MinPrice = min,
            MaxPrice = max,
            CurrentPoolPrice = current,
            DistanceToLowerBoundPercent = positiveLower,
            DistanceToUpperBoundPercent = positiveUpper,
            NearestBoundDistancePercent = nearestDistance,
            NearestBound = nearestLower ? "BASSE" : "HAUTE",
            PositionInsideRangePercent = position,
            AlertThresholdPercent = settings.RangeAlertThresholdPercent,
            IsNearBoundary = nearBoundary
        };
    }
}
