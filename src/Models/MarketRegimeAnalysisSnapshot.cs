/*
 * Holds a classified market regime with its confidence score, French texts and the inputs used;
 * the default texts describe the case where data is insufficient.
 */
namespace LPGuardians.Models;

public sealed class MarketRegimeAnalysisSnapshot
{
    public MarketRegime Regime { get; init; }

    public int ConfidenceScore { get; init; }

    public string Summary { get; init; } = "Donnees marche insuffisantes.";

    public string Explanation { get; init; } = "Guardian attend davantage de donnees avant de classer le marche.";

    public string StrategyGuidance { get; init; } = "Conserver les reglages actuels et eviter les changements agressifs.";

    public decimal? Change24hPercent { get; init; }

    public decimal? Change7dPercent { get; init; }

    public decimal? Change30dPercent { get; init; }

    public decimal? Volatility7dPercent { get; init; }

    /// <summary>
    /// Reliable only when the regime is known and confidence is at least 60; for example Bull at 59
    /// is not reliable, Bull at 60 is.
    /// </summary>
    public bool HasReliableRegime => Regime != MarketRegime.Unknown && ConfidenceScore >= 60;

    /// <summary>
    /// Any regime not listed, including Unknown, shows as "INCONNU".
    /// </summary>
    public string DisplayName =>
        Regime switch
        {
            MarketRegime.Bear => "BEAR",
            MarketRegime.Range => "RANGE",
            MarketRegime.Bull => "BULL",
            _ => "INCONNU"
        };
}
