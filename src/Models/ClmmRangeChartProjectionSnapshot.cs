/*
 * Plain data holder for a range chart: the bounds of its price domain plus optional ratio values
 * for the current range, the proposed range and the current price. Nothing here computes or checks
 * them.
 */
namespace LPGuardians.Models;

public sealed class ClmmRangeChartProjectionSnapshot
{
    public decimal DomainMin { get; init; }

    public decimal DomainMax { get; init; }

    public decimal? CurrentRangeStartRatio { get; init; }

    public decimal? CurrentRangeEndRatio { get; init; }

    public decimal? ProposedRangeStartRatio { get; init; }

    public decimal? ProposedRangeEndRatio { get; init; }

    public decimal? CurrentPriceRatio { get; init; }
}
