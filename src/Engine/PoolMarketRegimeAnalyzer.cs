/*
 * Classifies a pool's own price history as a bull, bear or range regime. Analyze drops invalid
 * points, sorts the rest by time and measures the percent change over 24-hour, 7-day and 30-day
 * lookbacks through ChangeFromWindow. It keeps only the windows that the covered span supports,
 * and calls a direction only when every kept change passes the same ±1.5% threshold.
 * BuildConfidence scores directional calls, BuildDirectionExplanation formats the figures and
 * CalculateReturnVolatility adds the spread of point-to-point returns. Insufficient-data cases
 * return through Unavailable with IsAvailable false, while a null history throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LPGuardians.Models;

namespace LPGuardians.Engine;

public static class PoolMarketRegimeAnalyzer
{
    /// <summary>
    /// The message on the insufficient-history path repeats this 8 as literal text, so changing the
    /// constant means changing that message too.
    /// </summary>
    private const int MinimumPoints = 8;
    /// <summary>
    /// A change at or above +1.5% counts as bullish and one at or below -1.5% as bearish. Anything
    /// strictly between counts as range.
    /// </summary>
    private static readonly decimal DirectionThresholdPercent = 1.5m;
    /// <summary>
    /// Only BuildConfidence uses this: an average absolute change of at least 6% across the kept
    /// windows adds 15 points.
    /// </summary>
    private static readonly decimal StrongDirectionThresholdPercent = 6.0m;
    /// <summary>
    /// These coverage minimums gate which windows are kept: 20 hours for the 24h change, 5 days
    /// (120 hours) for 7d and 20 days (480 hours) for 30d.
    /// </summary>
    private const int MinimumHoursFor24h = 20;
    private const int MinimumDaysFor7d = 5;
    private const int MinimumDaysFor30d = 20;

    public static PoolMarketRegimeAnalysisSnapshot Analyze(PoolHistoricalSnapshot history)
    {
        ArgumentNullException.ThrowIfNull(history);
        // The ascending sort makes points[0] the earliest and points[^1] the latest observation.
        // ChangeFromWindow and CalculateReturnVolatility both depend on that order.
        var points = history.Points
            .Where(p => p.PoolPrice is > 0 && p.TimestampUtc > DateTimeOffset.MinValue)
            .OrderBy(p => p.TimestampUtc)
            .ToList();

        // Both checks must pass: the source's own availability flag, and at least 8 points left
        // after filtering.
        if (!history.IsAvailable || points.Count < MinimumPoints)
        {
            return Unavailable("Historique specifique insuffisant : au moins 8 observations de prix valides sont necessaires.");
        }

        var first = points[0];
        var last = points[^1];
        var coverageHours = Math.Max(0, (last.TimestampUtc - first.TimestampUtc).TotalHours);

        var change24h = ChangeFromWindow(points, TimeSpan.FromHours(24));
        var change7d = ChangeFromWindow(points, TimeSpan.FromDays(7));
        var change30d = ChangeFromWindow(points, TimeSpan.FromDays(30));

        // A window is used only when the span is long enough and a reference point old enough
        // exists. With 6 days of data, no point lies 7 days back, so only the 24h change survives.
        var has24hWindow = coverageHours >= MinimumHoursFor24h && change24h.HasValue;
        var has7dWindow = coverageHours >= MinimumDaysFor7d * 24.0 && change7d.HasValue;
        var has30dWindow = coverageHours >= MinimumDaysFor30d * 24.0 && change30d.HasValue;

        if (!has24hWindow && !has7dWindow)
        {
            return Unavailable("Couverture historique insuffisante pour determiner une direction fiable sur la pool.");
        }

        var changes = new List<decimal>();
        if (has24hWindow) changes.Add(change24h!.Value);
        if (has7dWindow) changes.Add(change7d!.Value);
        if (has30dWindow) changes.Add(change30d!.Value);

        var bullishCount = changes.Count(c => c >= DirectionThresholdPercent);
        var bearishCount = changes.Count(c => c <= -DirectionThresholdPercent);
        var rangeCount = changes.Count(c => Math.Abs(c) < DirectionThresholdPercent);

        // Every kept window must agree. For example, 24h +2% with 7d +8% is Bull, but 24h +2% with
        // 7d -0.5% matches none of the three all-same cases.
        var isBullish = bullishCount == changes.Count && changes.Count > 0;
        var isBearish = bearishCount == changes.Count && changes.Count > 0;
        var isRange = rangeCount == changes.Count && changes.Count > 0;

        MarketRegime regime;
        int confidence;
        string summary;
        string explanation;

        if (isBullish)
        {
            regime = MarketRegime.Bull;
            confidence = BuildConfidence(changes, true);
            summary = $"BULL specifique a la pool ({confidence}% confiance)";
            explanation = BuildDirectionExplanation("haussiere", change24h, change7d, change30d);
        }
        else if (isBearish)
        {
            regime = MarketRegime.Bear;
            confidence = BuildConfidence(changes, false);
            summary = $"BEAR specifique a la pool ({confidence}% confiance)";
            explanation = BuildDirectionExplanation("baissiere", change24h, change7d, change30d);
        }
        else if (isRange || HasMixedDirections(changes))
        {
            regime = MarketRegime.Range;
            confidence = HasMixedDirections(changes) ? 55 : 75;
            summary = $"RANGE specifique a la pool ({confidence}% confiance)";
            explanation = "Les fenetres historiques disponibles ne montrent pas une direction suffisamment coherente pour classer la pool comme franchement haussiere ou baissiere.";
        }
        else
        {
            regime = MarketRegime.Unknown;
            confidence = 0;
            summary = "REGIME INCONNU";
            explanation = "Les observations historiques disponibles ne permettent pas une classification fiable.";
        }

        // The value is computed from every consecutive pair of the filtered points, whatever span
        // they cover.
        var volatility7d = CalculateReturnVolatility(points);

        var coverage = last.TimestampUtc - first.TimestampUtc;
        // These flags use the same day thresholds as the window gating, but they depend only on
        // the time span, not on whether a change was computed.
        var hasSufficient7d = coverage >= TimeSpan.FromDays(MinimumDaysFor7d);
        var hasSufficient30d = coverage >= TimeSpan.FromDays(MinimumDaysFor30d);

        return new PoolMarketRegimeAnalysisSnapshot
        {
            IsAvailable = true,
            Regime = regime,
            ConfidenceScore = confidence,
            Change24hPercent = change24h,
            Change7dPercent = change7d,
            Change30dPercent = change30d,
            Volatility7dPercent = volatility7d,
            ValidPricePointCount = points.Count,
            Coverage = coverage,
            HasSufficient7dHistory = hasSufficient7d,
            HasSufficient30dHistory = hasSufficient30d,
            Summary = summary,
            Explanation = explanation
        };
    }

    /// <summary>
    /// Returns the percent change from the newest point at or before (latest time − window) to the
    /// latest price, or null when no point is that old. For example, a reference of 100 and a
    /// latest price of 110 give 10.
    /// </summary>
    private static decimal? ChangeFromWindow(IReadOnlyList<PoolHistoricalPricePointSnapshot> points, TimeSpan window)
    {
        var latest = points[^1].PoolPrice;
        if (latest is not > 0) return null;

        var targetTime = points[^1].TimestampUtc - window;
        // Ordering newest-first picks the eligible point closest to exactly one window back.
        var reference = points
            .Where(p => p.TimestampUtc <= targetTime)
            .OrderByDescending(p => p.TimestampUtc)
            .FirstOrDefault()?.PoolPrice;

        if (reference is not > 0 || latest is not > 0) return null;

        return ((latest.Value / reference.Value) - 1m) * 100m;
    }

    /// <summary>
    /// True only when at least one window is at or above +1.5% and another is at or below -1.5%.
    /// </summary>
    private static bool HasMixedDirections(IReadOnlyList<decimal> changes)
    {
        var hasPositive = changes.Any(c => c >= DirectionThresholdPercent);
        var hasNegative = changes.Any(c => c <= -DirectionThresholdPercent);
        return hasPositive && hasNegative;
    }

    /// <summary>
    /// Starts at 70 when every change is coherent with the direction, otherwise 50. It adds 15 for
    /// an average magnitude of at least 6% and 10 for three windows, capped at 95. For example, +2,
    /// +8 and +12 give 70 + 15 (average 7.33) + 10 = 95.
    /// </summary>
    private static int BuildConfidence(IReadOnlyList<decimal> changes, bool bullish)
    {
        if (changes.Count == 0) return 0;
        var coherent = bullish
            ? changes.Count(c => c >= DirectionThresholdPercent)
            : changes.Count(c => c <= -DirectionThresholdPercent);
        var averageAbsolute = changes.Average(c => Math.Abs(c));
        var confidence = coherent == changes.Count ? 70 : 50;
        if (averageAbsolute >= StrongDirectionThresholdPercent) confidence += 15;
        if (changes.Count >= 3) confidence += 10;
        return Math.Clamp(confidence, 0, 95);
    }

    private static string BuildDirectionExplanation(string direction, decimal? change24h, decimal? change7d, decimal? change30d)
    {
        // The three format sections cover positive, negative and zero values, so 2.5 becomes
        // "+2.5%", -0.3 becomes "-0.3%" and 0 becomes "0%". A null becomes "n/d".
        static string Format(decimal? value)
            => value.HasValue ? $"{value.Value:+0.##;-0.##;0.##}%" : "n/d";

        return $"La dynamique observee est {direction}. Variations observees : 24h {Format(change24h)}, 7j {Format(change7d)}, 30j {Format(change30d)}. Ces valeurs decrivent l'historique fourni par Krystal et ne constituent pas une prediction.";
    }

    /// <summary>
    /// Population standard deviation of consecutive percent returns. Prices 100, 110, 99 give
    /// returns +10 and -10, a mean of 0, a variance of 100 and a result of 10. Fewer than two
    /// returns give 0.
    /// </summary>
    private static decimal CalculateReturnVolatility(IReadOnlyList<PoolHistoricalPricePointSnapshot> points)
    {
        var returns = new List<decimal>();
        for (var index = 1; index < points.Count; index++)
        {
            var previous = points[index - 1].PoolPrice.GetValueOrDefault();
            var current = points[index].PoolPrice.GetValueOrDefault();
            if (previous <= 0 || current <= 0) continue;
            returns.Add((current / previous - 1m) * 100m);
        }

        if (returns.Count < 2) return 0m;
        var average = returns.Average();
        var variance = returns.Average(value => (value - average) * (value - average));
        // decimal has no square root, so the variance goes through double and back.
        return (decimal)Math.Sqrt((double)variance);
    }

    /// <summary>
    /// The same reason string fills both UnavailableReason and Explanation.
    /// </summary>
    private static PoolMarketRegimeAnalysisSnapshot Unavailable(string reason)
    {
        return new PoolMarketRegimeAnalysisSnapshot
        {
            IsAvailable = false,
            Regime = MarketRegime.Unknown,
            ConfidenceScore = 0,
            UnavailableReason = reason,
            Summary = "Analyse specifique de pool indisponible.",
            Explanation = reason
        };
    }
}
