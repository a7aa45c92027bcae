/*
 * Turns a base range width and a pool's regime analysis into a proposed price range around the
 * current pool price. Recommend rejects a missing price or width and weak regime data first. It
 * then adds a buffer derived from volatility and either hands a Range regime to Symmetric or
 * splits a trend width unevenly toward the trend side. Each proposal it builds is marked Direct
 * orientation and regime-aware, while Unavailable leaves the bounds unset.
 */
using LPGuardians.Models;

namespace LPGuardians.Engine;

/// <summary>
/// Conseiller CLMM prudent.
///
/// Propose une range adaptée au régime de marché observé sur la pool, sans
/// jamais prévoir un prix futur. Si l'historique n'est pas assez fiable,
/// aucune range n'est proposée.
/// </summary>
public static class FirstPositionRangeAdvisor
{
    /// <summary>
    /// A regime analysis must reach this confidence score before any range is proposed.
    /// </summary>
    private const int MinimumConfidence = 60;

    /// <summary>
    /// Trend regimes get a range 20% wider than the base width before the buffer is added.
    /// </summary>
    private const decimal TrendWidthMultiplier = 1.20m;

    /// <summary>
    /// The two side shares add up to 1, so the lower and upper distances together always equal the
    /// total trend width.
    /// </summary>
    private const decimal TrendSideShare = 0.60m;

    private const decimal OppositeSideShare = 0.40m;

    /// <summary>
    /// Tampon défensif maximal en part de la largeur, appliqué
    /// indépendamment de l'orientation du marché.
    /// </summary>
    private const decimal MaximumVolatilityBufferShare = 0.25m;

    public static MarketRegimeRangeRecommendationSnapshot Recommend(
        decimal? poolPrice,
        decimal baseRangeWidthPercent,
        PoolMarketRegimeAnalysisSnapshot regime)
    {
        ArgumentNullException.ThrowIfNull(regime);

        // The base width is clamped to 0..100, so a negative input becomes 0 and is rejected by
        // the next check.
        decimal baseWidth = Math.Clamp(baseRangeWidthPercent, 0m, 100m);
        if (poolPrice is null || poolPrice.Value <= 0m || baseWidth <= 0m)
        {
            return Unavailable(regime, baseWidth, "Prix de pool ou largeur de travail indisponible : aucune range Guardian n'est proposee.");
        }

        if (!regime.IsAvailable ||
            regime.Regime == MarketRegime.Unknown ||
            regime.ConfidenceScore < MinimumConfidence ||
            !regime.HasSufficient7dHistory)
        {
            return Unavailable(
                regime,
                baseWidth,
                "Historique specifique insuffisamment fiable : Guardian conserve seulement l'exemple pedagogique et ne propose pas de range adaptee au marche.");
        }

        decimal current = poolPrice.Value;
        // Missing or negative volatility counts as zero. Example: with volatility 3 and base 20,
        // the buffer is min(6, 5) = 5 points.
        decimal observedVolatility = Math.Max(0m, regime.Volatility7dPercent ?? 0m);
        decimal buffer = Math.Min(
            observedVolatility * 2m,
            baseWidth * MaximumVolatilityBufferShare);

        if (regime.Regime == MarketRegime.Range)
        {
            // Example: 20 + 5 gives a width of 25. The clamp keeps the result between the base and
            // 100.
            decimal totalWidth = Math.Clamp(baseWidth + buffer, baseWidth, 100m);
            return Symmetric(
                current,
                baseWidth,
                totalWidth,
                regime,
                $"Marche lateral observe sur la pool : Guardian conserve une range symetrique. Un tampon prudent de {buffer:0.##} point(s) est derive de la volatilite observee, sans prediction de prix.");
        }

        // Example: base 20 and buffer 5 give 20 × 1.2 + 5 = 29. A Bull split is then 11.6 below
        // and 17.4 above, so a price of 100 yields 88.4 to 117.4. Any regime reaching this point
        // that is not Bull gets the mirrored bear split.
        decimal totalTrendWidth = Math.Clamp(baseWidth * TrendWidthMultiplier + buffer, baseWidth, 100m);
        bool bullScenario = regime.Regime == MarketRegime.Bull;
        decimal lower = totalTrendWidth * (bullScenario ? OppositeSideShare : TrendSideShare);
        decimal upper = totalTrendWidth * (bullScenario ? TrendSideShare : OppositeSideShare);

        // With the total capped at 100, the larger side is at most 60%, so minPrice stays at or
        // above 40% of the current price.
        decimal minPrice = current * (1m - lower / 100m);
        decimal maxPrice = current * (1m + upper / 100m);
        if (minPrice <= 0m || maxPrice <= minPrice)
            return Unavailable(regime, baseWidth, "La range calculee serait invalide : aucune proposition Guardian n'est affichee.");

        string directionText = bullScenario ? "borne haute" : "borne basse";
        return new MarketRegimeRangeRecommendationSnapshot
        {
            Regime = regime.Regime,
            ConfidenceScore = regime.ConfidenceScore,
            PriceOrientation = MarketPriceOrientation.Direct,
            BaseRangeWidthPercent = baseWidth,
            ProposedTotalRangeWidthPercent = totalTrendWidth,
            LowerDistancePercent = lower,
            UpperDistancePercent = upper,
            ProposedMinPrice = minPrice,
            ProposedMaxPrice = maxPrice,
            IsRegimeAware = true,
            UsesAsymmetry = true,
            Summary =
                $"{regime.Regime.ToString().ToUpperInvariant()} specifique a la pool ({regime.ConfidenceScore}% confiance) - marge renforcee vers la {directionText}.",
            Explanation =
                $"Guardian part de {baseWidth:0.#}% de largeur, ajoute uniquement un tampon borne lie a la volatilite historique observee ({observedVolatility:0.##}%), puis reserve 60% de la marge du cote du mouvement constate. Cette etude est analytique et non predictive."
        };
    }

    /// <summary>
    /// The width is at most 100 here, so each side is at most 50%. A bound that fails its check is
    /// left null rather than invalid.
    /// </summary>
    private static MarketRegimeRangeRecommendationSnapshot Symmetric(
        decimal poolPrice,
        decimal baseWidth,
        decimal width,
        PoolMarketRegimeAnalysisSnapshot regime,
        string explanation)
    {
        decimal side = width / 2m;
        decimal minPrice = poolPrice * (1m - side / 100m);
        decimal maxPrice = poolPrice * (1m + side / 100m);
        return new MarketRegimeRangeRecommendationSnapshot
        {
            Regime = regime.Regime,
            ConfidenceScore = regime.ConfidenceScore,
            PriceOrientation = MarketPriceOrientation.Direct,
            BaseRangeWidthPercent = baseWidth,
            ProposedTotalRangeWidthPercent = width,
            LowerDistancePercent = side,
            UpperDistancePercent = side,
            ProposedMinPrice = minPrice > 0m ? minPrice : null,
            ProposedMaxPrice = maxPrice > minPrice ? maxPrice : null,
            IsRegimeAware = true,
            UsesAsymmetry = false,
            Summary = $"RANGE specifique a la pool ({regime.ConfidenceScore}% confiance) - range symetrique prudente.",
            Explanation = explanation
        };
    }

    /// <summary>
    /// No proposed bounds or orientation are set, and IsRegimeAware is false.
    /// </summary>
    private static MarketRegimeRangeRecommendationSnapshot Unavailable(
        PoolMarketRegimeAnalysisSnapshot regime, decimal baseWidth, string reason) => new()
    {
        Regime = regime.Regime,
        ConfidenceScore = regime.ConfidenceScore,
        BaseRangeWidthPercent = baseWidth,
        IsRegimeAware = false,
        UsesAsymmetry = false,
        Summary = "Etude de range Guardian indisponible.",
        Explanation = reason
    };
}
