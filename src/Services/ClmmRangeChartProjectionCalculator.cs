/*
 * Projects a position's current range, a proposed range and the current price onto one shared
 * linear axis from 0 to 1, for drawing them side by side. TryCreate builds the price domain from
 * whichever valid ranges exist plus a positive price, pads it, and maps each bound through
 * MapToUnit. Absent or invalid inputs produce null ratios rather than failures, as long as at
 * least one range is valid.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Construit une projection commune des ranges actuelle, cible et du prix courant
/// sur un axe linéaire normalisé [0; 1], avec une marge autour du domaine de prix.
/// Ce projecteur ne vérifie ni ticks ni liquidité : il ne sert que d'axe visuel.
/// </summary>
public static class ClmmRangeChartProjectionCalculator
{
    /// <summary>
    /// Returns false, leaving projection as an empty snapshot, when neither range is valid or the
    /// padded domain has no width.
    /// </summary>
    public static bool TryCreate(
        decimal? currentMinPrice,
        decimal? currentMaxPrice,
        decimal? proposedMinPrice,
        decimal? proposedMaxPrice,
        decimal? currentPrice,
        out ClmmRangeChartProjectionSnapshot projection)
    {
        bool hasCurrent = IsValidRange(currentMinPrice, currentMaxPrice);
        bool hasProposed = IsValidRange(proposedMinPrice, proposedMaxPrice);
        projection = new ClmmRangeChartProjectionSnapshot();
        if (!hasCurrent && !hasProposed) return false;

        decimal domainMin = decimal.MaxValue;
        decimal domainMax = decimal.MinValue;
        if (hasCurrent) IncludeRange(ref domainMin, ref domainMax, currentMinPrice!.Value, currentMaxPrice!.Value);
        if (hasProposed) IncludeRange(ref domainMin, ref domainMax, proposedMinPrice!.Value, proposedMaxPrice!.Value);
        // The price only widens the domain and gets a ratio when it is strictly positive; a null
        // or non-positive price is ignored.
        if (currentPrice is > 0)
        {
            domainMin = Math.Min(domainMin, currentPrice.Value);
            domainMax = Math.Max(domainMax, currentPrice.Value);
        }
        if (domainMin == decimal.MaxValue || domainMax <= domainMin) return false;

        // The domain is padded by 8% of its width on each side. For a domain of 100–200 the
        // padding is 8, giving 92–208, so a price of 150 maps to 58/116 = 0.5.
        decimal padding = (domainMax - domainMin) * 0.08m;
        if (padding <= 0) padding = Math.Max(Math.Abs(domainMin) * 0.01m, 0.00000001m);
        // The lower edge never drops below 0. For a domain of 1–100 the padding is 7.92, and the
        // minimum becomes 0 instead of -6.92.
        domainMin = Math.Max(0m, domainMin - padding);
        domainMax += padding;
        if (domainMax <= domainMin) return false;

        projection = new ClmmRangeChartProjectionSnapshot
        {
            DomainMin = domainMin,
            DomainMax = domainMax,
            CurrentRangeStartRatio = hasCurrent ? MapToUnit(currentMinPrice!.Value, domainMin, domainMax) : null,
            CurrentRangeEndRatio = hasCurrent ? MapToUnit(currentMaxPrice!.Value, domainMin, domainMax) : null,
            ProposedRangeStartRatio = hasProposed ? MapToUnit(proposedMinPrice!.Value, domainMin, domainMax) : null,
            ProposedRangeEndRatio = hasProposed ? MapToUnit(proposedMaxPrice!.Value, domainMin, domainMax) : null,
            CurrentPriceRatio = currentPrice is > 0 ? MapToUnit(currentPrice.Value, domainMin, domainMax) : null
        };
        return true;
    }

    /// <summary>
    /// A range is valid only when both bounds are present and positive and the maximum is strictly
    /// above the minimum.
    /// </summary>
    private static bool IsValidRange(decimal? minPrice, decimal? maxPrice) =>
        minPrice is > 0 &&
        maxPrice is > 0 &&
        maxPrice.Value > minPrice.Value;

    private static void IncludeRange(ref decimal domainMin, ref decimal domainMax, decimal minPrice, decimal maxPrice)
    {
        domainMin = Math.Min(domainMin, minPrice);
        domainMax = Math.Max(domainMax, maxPrice);
    }

    private static decimal MapToUnit(decimal value, decimal domainMin, decimal domainMax)
    {
        if (domainMax <= domainMin) return 0m;
        // Ratios are clamped into 0–1, and a zero-width domain maps everything to 0 rather than
        // dividing by zero.
        return Math.Clamp((value - domainMin) / (domainMax - domainMin), 0m, 1m);
    }
}
