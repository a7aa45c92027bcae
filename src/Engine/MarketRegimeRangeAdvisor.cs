/*
 * Proposes a price range around the current pool price from an already computed market regime and
 * returns a recommendation snapshot. Recommend falls back to a symmetric range via Symmetric when
 * the pool price, target width, regime reliability or price orientation is missing, and also for
 * Range markets. For Bull or Bear it widens the configured width and uses DetectOrientation to
 * check whether the pool price moves with or against the reference market price. It then splits
 * the width 60/40 toward the side the market is expected to push the pool price.
 */
using LPGuardians.Models;

namespace LPGuardians.Engine;

/// <summary>
/// Produces deterministic, simulation-only range proposals based on the
/// already-computed market regime. It never mutates configured settings.
/// </summary>
public static class MarketRegimeRangeAdvisor
{
    private const decimal TrendWidthMultiplier = 1.20m;
    /// <summary>
    /// The two shares sum to 1, so the lower and upper distances always add up to the proposed
    /// width.
    /// </summary>
    private const decimal TrendSideShare = 0.60m;
    private const decimal OppositeSideShare = 0.40m;
    private const decimal AlertSafetyMultiplier = 1.10m;
    /// <summary>
    /// The same relative tolerance is used to match the pool price against both the token USD ratio
    /// and the reference price.
    /// </summary>
    private const decimal OrientationTolerance = 0.20m; // 20 %

    public static MarketRegimeRangeRecommendationSnapshot Recommend(
        PortfolioSnapshot current,
        PositionStrategySettingsSnapshot settings,
        MarketDataSnapshot marketData,
        MarketRegimeAnalysisSnapshot regime)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(marketData);
        ArgumentNullException.ThrowIfNull(regime);

        // Widths are clamped to 0–100%, and a zero configured width yields the recommendation
        // below, which carries no prices.
        var configuredWidth = Math.Clamp(settings.TargetRangeWidthPercent, 0m, 100m);
        if (current.PoolPrice is null || current.PoolPrice.Value <= 0m || configuredWidth <= 0m)
        {
            return new MarketRegimeRangeRecommendationSnapshot
            {
                Regime = regime.Regime,
                ConfidenceScore = regime.ConfidenceScore,
                BaseRangeWidthPercent = configuredWidth,
                Explanation = "Prix de pool ou largeur cible indisponible: aucune range Guardian n'est proposee."
            };
        }

        var poolPrice = current.PoolPrice.Value;
        // Unknown or unreliable regimes keep the configured width, centred on the pool price.
        if (!regime.HasReliableRegime || regime.Regime == MarketRegime.Unknown)
        {
            return Symmetric(poolPrice, configuredWidth, regime,
                "Regime marche insuffisamment fiable: range configuree conservee.");
        }

        if (regime.Regime == MarketRegime.Range)
        {
            return Symmetric(poolPrice, configuredWidth, regime,
                "Marche lateral: Guardian conserve une range symetrique et evite de sur-reagir.");
        }

        var orientation = DetectOrientation(current, poolPrice, marketData.ReferencePrice);
        if (orientation == MarketPriceOrientation.Unknown)
        {
            return Symmetric(poolPrice, configuredWidth, regime,
                "Regime directionnel detecte, mais orientation prix pool/marche non verifiee: aucune asymetrie appliquee.");
        }

        // The smaller 40% side must cover at least 110% of the alert threshold, with a floor of
        // 1%: an alert threshold of 5% gives 5.5 / 0.4 = 13.75% total width.
        var alertFloorWidth = Math.Max(
            settings.RangeAlertThresholdPercent * AlertSafetyMultiplier,
            1m) / OppositeSideShare;
        // The width grows by at least 20% and stays between the configured width and 100%: a
        // configured 10% gives max(12, 13.75) = 13.75.
        var proposedWidth = Math.Clamp(
            Math.Max(configuredWidth * TrendWidthMultiplier, alertFloorWidth),
            configuredWidth,
            100m);

        // In Inverse orientation the pool price moves opposite to the reference, so a Bear market
        // pushes it up. That case, like Bull with Direct, puts the larger share above the price.
        var favorableSide = (regime.Regime == MarketRegime.Bull && orientation == MarketPriceOrientation.Direct)
            || (regime.Regime == MarketRegime.Bear && orientation == MarketPriceOrientation.Inverse);

        var lowerDistance = proposedWidth * (favorableSide ? OppositeSideShare : TrendSideShare);
        var upperDistance = proposedWidth * (favorableSide ? TrendSideShare : OppositeSideShare);
        // With 13.75% on the favourable side and a pool price of 2000, the lower distance is 5.5%
        // and the upper 8.25%, giving 1890 to 2165.
        var minPrice = poolPrice * (1m - lowerDistance / 100m);
        var maxPrice = poolPrice * (1m + upperDistance / 100m);

        // A non-positive or inverted result returns the symmetric range instead.
        if (minPrice <= 0m || maxPrice <= minPrice)
        {
            return Symmetric(poolPrice, configuredWidth, regime,
                "La proposition asymetrique serait invalide: fallback symetrique applique.");
        }

        var side = favorableSide ? "borne haute" : "borne basse";
        return new MarketRegimeRangeRecommendationSnapshot
        {
            Regime = regime.Regime,
            ConfidenceScore = regime.ConfidenceScore,
            PriceOrientation = orientation,
            BaseRangeWidthPercent = configuredWidth,
            ProposedTotalRangeWidthPercent = proposedWidth,
            LowerDistancePercent = lowerDistance,
            UpperDistancePercent = upperDistance,
            ProposedMinPrice = minPrice,
            ProposedMaxPrice = maxPrice,
            IsRegimeAware = true,
            UsesAsymmetry = true,
            Summary = $"{regime.DisplayName} {regime.ConfidenceScore}% - marge renforcee vers la {side}.",
            Explanation = $"Guardian elargit prudemment la largeur de {configuredWidth:0.#}% a {proposedWidth:0.#}% et place 60% de la marge du cote du mouvement de marche attendu. Orientation de prix verifiee: {orientation}. Simulation uniquement."
        };
    }

    private static MarketRegimeRangeRecommendationSnapshot Symmetric(
        decimal poolPrice,
        decimal width,
        MarketRegimeAnalysisSnapshot regime,
        string explanation)
    {
        // Half the width goes on each side: width 10 at pool price 2000 gives 1900 to 2100.
        var halfWidth = width / 2m;
        var minPrice = poolPrice * (1m - halfWidth / 100m);
        var maxPrice = poolPrice * (1m + halfWidth / 100m);

        // Orientation is always reported as Unknown here. A non-positive minimum, or a maximum not
        // above the minimum, is reported as null instead of a price.
        return new MarketRegimeRangeRecommendationSnapshot
        {
            Regime = regime.Regime,
            ConfidenceScore = regime.ConfidenceScore,
            PriceOrientation = MarketPriceOrientation.Unknown,
            BaseRangeWidthPercent = width,
            ProposedTotalRangeWidthPercent = width,
            LowerDistancePercent = halfWidth,
            UpperDistancePercent = halfWidth,
            ProposedMinPrice = minPrice > 0m ? minPrice : null,
            ProposedMaxPrice = maxPrice > minPrice ? maxPrice : null,
            IsRegimeAware = regime.HasReliableRegime,
            UsesAsymmetry = false,
            Summary = regime.Regime == MarketRegime.Unknown
                ? "Regime inconnu - range symetrique conservee."
                : $"{regime.DisplayName} {regime.ConfidenceScore}% - range symetrique conservee.",
            Explanation = explanation
        };
    }

    private static MarketPriceOrientation DetectOrientation(
        PortfolioSnapshot current,
        decimal poolPrice,
        decimal? referencePrice)
    {
        if (referencePrice is null || referencePrice.Value <= 0m || poolPrice <= 0m)
        {
            return MarketPriceOrientation.Unknown;
        }

        // Both token USD prices are needed to confirm how the pool price is quoted.
        if (current.Token0PriceUsd is null || current.Token0PriceUsd.Value <= 0m
            || current.Token1PriceUsd is null || current.Token1PriceUsd.Value <= 0m)
        {
            return MarketPriceOrientation.Unknown;
        }

        // The pool price must lie within 20% of token0's USD price divided by token1's, meaning it
        // is quoted as token1 per token0; otherwise the orientation stays unverified.
        var usdRatio = current.Token0PriceUsd.Value / current.Token1PriceUsd.Value;
        if (usdRatio <= 0m || Math.Abs(poolPrice / usdRatio - 1m) > OrientationTolerance)
        {
            return MarketPriceOrientation.Unknown;
        }

        var reference = referencePrice.Value;
        // Direct means the pool price tracks the reference and Inverse means it tracks its
        // reciprocal. Pool 2000 against reference 2000 is Direct (ratio 1), while pool 0.0005
        // against reference 2000 is Inverse (product 1).
        var directRatio = poolPrice / reference;
        var inverseRatio = poolPrice * reference;
        var directDistance = Math.Abs(directRatio - 1m);
        var inverseDistance = Math.Abs(inverseRatio - 1m);
        var directMatches = directDistance <= OrientationTolerance;
        var inverseMatches = inverseDistance <= OrientationTolerance;

        // When both match, the smaller distance wins, and an exact tie goes to Inverse because
        // Direct needs a strictly smaller distance.
        if (directMatches && (!inverseMatches || directDistance < inverseDistance))
        {
            return MarketPriceOrientation.Direct;
        }

        return inverseMatches ? MarketPriceOrientation.Inverse : MarketPriceOrientation.Unknown;
    }
}
