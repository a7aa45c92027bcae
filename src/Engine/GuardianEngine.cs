/*
 * Scores a position from 0 to 100 by adding and subtracting fixed points for range state, fees,
 * performance against HODL, PnL and, when supplied, closeness to a range boundary. Each signal
 * counts only when its matching data flag is set. The score and flags are then mapped, in a fixed
 * order of checks, to a recommendation, a risk level and texts. The class keeps no state, so
 * Evaluate has no call-order requirements.
 */
using LPGuardians.Models;

namespace LPGuardians.Engine;

/// <summary>
/// Décision déterministe du Guardian.
///
/// Règles intentionnellement conservatrices :
/// - Le Guardian n'effectue jamais de transaction.
/// - Un rééquilibrage n'est proposé à l'étude que si la position est hors
///   range et que le score Guardian est insuffisant.
/// </summary>
public sealed class GuardianEngine
{
    public GuardianDecision Evaluate(PortfolioSnapshot snapshot, PositionRangeAnalysisSnapshot? rangeAnalysis = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Scoring starts from a neutral 50, and each signal moves it up or down from there.
        int score = 50;

        if (snapshot.HasRangeStateData)
        {
            if (snapshot.Position.IsInRange)
                score += 20;
            else
                score -= 20;
        }

        if (snapshot.HasTotalFeesGeneratedData && snapshot.TotalFeesGenerated > 0m)
            score += 8;

        if (snapshot.HasUnclaimedFeesData && snapshot.UnclaimedFees > 0m)
            score += 4;

        // The difference is in percentage points. Example: LP 3% against HODL 6% gives -3, which
        // falls in the -5..0 band and adds 2.
        if (snapshot.HasHodlComparison && snapshot.HasLpPerformanceData)
        {
            decimal relativePerformance = snapshot.LpPerformancePercent - snapshot.HodlPerformancePercent;
            if (relativePerformance >= 0m)
                score += 10;
            else if (relativePerformance >= -5m)
                score += 2;
            else
                score -= 8;
        }

        // Non-negative PnL adds 6, PnL strictly between -150 and 0 subtracts 2, and anything at or
        // below -150 subtracts 8.
        if (snapshot.HasLpPnlData && snapshot.LpPnl >= 0m)
            score += 6;
        else if (snapshot.HasLpPnlData && snapshot.LpPnl > -150m)
            score -= 2;
        else if (snapshot.HasLpPnlData)
            score -= 8;

        // The proximity penalty applies only to an in-range position whose analysis has pricing
        // and flags it as near a boundary.
        bool alertInRange = snapshot.HasRangeStateData
            && snapshot.Position.IsInRange
            && rangeAnalysis is not null
            && rangeAnalysis.HasRangePricing
            && rangeAnalysis.IsNearBoundary;

        if (alertInRange && rangeAnalysis is not null)
        {
            // The threshold is floored at 0.01 so the ratio never divides by zero. Example: a
            // distance of 1% against a threshold of 5% gives a ratio of 0.2, which subtracts 18.
            decimal effectiveThreshold = Math.Max(0.01m, rangeAnalysis.AlertThresholdPercent);
            decimal ratio = rangeAnalysis.NearestBoundDistancePercent / effectiveThreshold;
            if (ratio <= 0.25m)
                score -= 18;
            else if (ratio <= 0.50m)
                score -= 14;
            else
                score -= 10;
        }

        score = Math.Clamp(score, 0, 100);

        GuardianRecommendation recommendation;
        GuardianRiskLevel risk;
        string summary;
        string explanation;

        // The branches are ordered. An out-of-range position can reach at most 50 − 20 + 8 + 4 +
        // 10 + 6 = 58, so whenever range data exists it always lands in the rebalance branch. An
        // in-range position without an alert starts at 70 and needs 5 more points to reach Hold.
        if (!snapshot.HasRangeStateData)
        {
            recommendation = GuardianRecommendation.Observe;
            risk = GuardianRiskLevel.Medium;
            summary = "ÉTAT DE RANGE INDISPONIBLE";
            explanation = "La source ne fournit pas un état de range reconnu. Guardian ne transforme pas cette absence en position hors range et ne recommande aucun rééquilibrage sur cette seule base.";
        }
        else if (!snapshot.Position.IsInRange && score < 60)
        {
            recommendation = GuardianRecommendation.Rebalance;
            risk = GuardianRiskLevel.High;
            summary = "RÉÉQUILIBRAGE À ÉTUDIER";
            explanation = "La position est hors de la range active et le score Guardian est insuffisant. Une simulation de nouvelle range est recommandée avant toute décision.";
        }
        else if (alertInRange && rangeAnalysis is not null)
        {
            recommendation = GuardianRecommendation.Observe;
            risk = GuardianRiskLevel.Medium;
            summary = "SURVEILLER LA POSITION";
            explanation = $"La position reste dans la range, mais le prix n'est plus qu'à {rangeAnalysis.NearestBoundDistancePercent:0.00}% de la borne {rangeAnalysis.NearestBound.ToLowerInvariant()}, sous le seuil d'alerte configuré de {rangeAnalysis.AlertThresholdPercent:0.##}%. Guardian renforce la surveillance sans recommander de transaction.";
        }
        else if (score >= 75)
        {
            recommendation = GuardianRecommendation.Hold;
            risk = GuardianRiskLevel.Low;
            summary = "CONSERVER LA POSITION";
            explanation = snapshot.HasHodlComparison
                ? "La position reste suffisamment stable. Aucun rééquilibrage n'est actuellement justifié après prise en compte de la range, des frais et de l'écart face au HODL."
                : "La position reste suffisamment stable. Aucun rééquilibrage n'est actuellement justifié après prise en compte de la range, des frais et des données disponibles. La comparaison HODL n'est pas encore intégrée à cette décision.";
        }
        else
        {
            recommendation = GuardianRecommendation.Observe;
            risk = GuardianRiskLevel.Medium;
            summary = "SURVEILLER LA POSITION";
            explanation = "Les indicateurs ne justifient pas encore un changement de range, mais Guardian recommande de poursuivre l'observation avant toute décision.";
        }

        // When range state is missing the reported score is forced to 0, even though a score was
        // computed above.
        return new GuardianDecision
        {
            Score = snapshot.HasRangeStateData ? score : 0,
            Recommendation = recommendation,
            RiskLevel = risk,
            Summary = summary,
            Explanation = explanation,
            HasSufficientData = snapshot.HasRangeStateData
        };
    }
}
