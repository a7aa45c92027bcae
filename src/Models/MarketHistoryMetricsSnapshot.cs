/*
 * Groups change and volatility percentages; IsComplete checks the same three inputs as
 * HasRegimeInputs on MarketDataSnapshot and ignores the 24-hour change.
 */
namespace LPGuardians.Models;

public sealed class MarketHistoryMetricsSnapshot
{
    public decimal? Change24hPercent { get; init; }

    public decimal? Change7dPercent { get; init; }

    public decimal? Change30dPercent { get; init; }

    public decimal? Volatility7dPercent { get; init; }

    public bool IsComplete =>
        Change7dPercent.HasValue &&
        Change30dPercent.HasValue &&
        Volatility7dPercent.HasValue;
}
