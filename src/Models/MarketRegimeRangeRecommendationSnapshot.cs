/*
 * Describes a proposed price range derived from a market regime: a base and proposed total width,
 * lower and upper distances, optional concrete bounds, and flags for whether the regime and
 * asymmetry were applied. The default texts describe a cautious symmetric range.
 */
namespace LPGuardians.Models;

public sealed class MarketRegimeRangeRecommendationSnapshot
{
    public MarketRegime Regime { get; init; }

    public int ConfidenceScore { get; init; }

    public MarketPriceOrientation PriceOrientation { get; init; }

    public decimal BaseRangeWidthPercent { get; init; }

    public decimal ProposedTotalRangeWidthPercent { get; init; }

    public decimal LowerDistancePercent { get; init; }

    public decimal UpperDistancePercent { get; init; }

    public decimal? ProposedMinPrice { get; init; }

    public decimal? ProposedMaxPrice { get; init; }

    public bool IsRegimeAware { get; init; }

    public bool UsesAsymmetry { get; init; }

    public string Summary { get; init; } = "Range symetrique prudente.";

    public string Explanation { get; init; } = "Guardian conserve la largeur configuree tant que le regime ou l'orientation du prix ne sont pas assez fiables.";

    /// <summary>
    /// Requires both bounds, a strictly positive minimum and a maximum strictly above it; for
    /// example 0 to 10 and 5 to 5 fail, while 4 to 6 passes.
    /// </summary>
    public bool HasProposedRange =>
        ProposedMinPrice.HasValue &&
        ProposedMaxPrice.HasValue &&
        ProposedMinPrice.Value > 0m &&
        ProposedMaxPrice.Value > ProposedMinPrice.Value;

    /// <summary>
    /// Unknown or unlisted orientations show as "INCONNUE".
    /// </summary>
    public string OrientationDisplayName =>
        PriceOrientation switch
        {
            MarketPriceOrientation.Direct => "DIRECT",
            MarketPriceOrientation.Inverse => "INVERSE",
            _ => "INCONNUE"
        };
}
