/*
 * Turns the strategy goal, the market regime and the range recommendation's price orientation into
 * guidance. Its Alignment says whether the LP's natural conversion matches an accumulation target.
 * Analyze is a chain of early returns: balanced exposure first, then any other non-accumulation
 * goal, then an accumulation target that matches neither token, then three no-direction cases
 * handled by NoDirectionalAssessment. Only past all of them does it derive the token the position
 * drifts toward and report Aligned or Conflict. The fee note built first is appended to every
 * guidance text.
 */
using LPGuardians.Models;

namespace LPGuardians.Engine;

public static class PositionStrategyAdvisor
{
    public static PositionStrategyGuidanceSnapshot Analyze(
        PositionStrategySettingsSnapshot settings,
        MarketRegimeAnalysisSnapshot regime,
        MarketRegimeRangeRecommendationSnapshot rangeRecommendation)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(regime);
        ArgumentNullException.ThrowIfNull(rangeRecommendation);

        // Blank symbols fall back to fixed labels, so the token names are never empty. They are
        // also what the accumulation target is matched against below.
        var token0 = string.IsNullOrWhiteSpace(settings.Token0Symbol) ? "TOKEN 0" : settings.Token0Symbol.Trim();
        var token1 = string.IsNullOrWhiteSpace(settings.Token1Symbol) ? "TOKEN 1" : settings.Token1Symbol.Trim();
        var feeTarget = string.IsNullOrWhiteSpace(settings.FeeTargetTokenSymbol) ? string.Empty : settings.FeeTargetTokenSymbol.Trim();
        var feeNote = string.IsNullOrWhiteSpace(feeTarget)
            ? "Cible des fees non configurée."
            : $"Cible des fees : {feeTarget} (préférence analytique, aucun swap automatique).";

        if (settings.StrategyGoal == PositionStrategyGoal.BalancedExposure)
        {
            return new PositionStrategyGuidanceSnapshot
            {
                StrategyGoal = settings.StrategyGoal,
                Alignment = PositionStrategyAlignment.Neutral,
                ObjectiveDisplayName = settings.StrategyGoalDisplayName,
                FeeTargetTokenSymbol = feeTarget,
                Summary = $"{settings.StrategyGoalDisplayName} - cible {token0} {settings.TargetToken0AllocationPercent:0.#}% / {token1} {settings.TargetToken1AllocationPercent:0.#}%.",
                Explanation = "L'objectif est de préserver une exposition proche de l'allocation configurée plutot que de favoriser un seul token.",
                Guidance = "Guardian doit comparer toute proposition a l'allocation cible et éviter un biais inutile. " + feeNote
            };
        }

        // Every goal other than BalancedExposure and AccumulateToken lands here. It is reported as
        // MaximizeFees whatever the configured value, while ObjectiveDisplayName still comes from
        // settings.
        if (settings.StrategyGoal != PositionStrategyGoal.AccumulateToken)
        {
            return new PositionStrategyGuidanceSnapshot
            {
                StrategyGoal = PositionStrategyGoal.MaximizeFees,
                Alignment = PositionStrategyAlignment.Neutral,
                ObjectiveDisplayName = settings.StrategyGoalDisplayName,
                FeeTargetTokenSymbol = feeTarget,
                Summary = settings.StrategyGoalDisplayName + " - priorité aux fees sans token d'accumulation impose.",
                Explanation = "Le regime peut adapter la range mais l'objectif neutre ne force aucune conversion ni allocation.",
                Guidance = "Objectif configure : maximiser les fees. Guardian adapte la range avec les garde-fous de coût, de borne et d'anti-sur-rééquilibrage, sans projeter les fees futurs. " + feeNote
            };
        }

        // Matching is case-insensitive on trimmed symbols. A blank target becomes empty and
        // matches neither token, which gives the Unknown result below.
        var target = string.IsNullOrWhiteSpace(settings.AccumulationTokenSymbol) ? string.Empty : settings.AccumulationTokenSymbol.Trim();
        var matchesToken0 = string.Equals(target, token0, StringComparison.OrdinalIgnoreCase);
        var matchesToken1 = string.Equals(target, token1, StringComparison.OrdinalIgnoreCase);

        if (!matchesToken0 && !matchesToken1)
        {
            return new PositionStrategyGuidanceSnapshot
            {
                StrategyGoal = settings.StrategyGoal,
                Alignment = PositionStrategyAlignment.Unknown,
                ObjectiveDisplayName = settings.StrategyGoalDisplayName,
                TargetTokenSymbol = target,
                FeeTargetTokenSymbol = feeTarget,
                Summary = "Objectif d'accumulation incomplet - token cible non valide pour cette paire.",
                Explanation = $"Le token d'accumulation doit correspondre a {token0} ou {token1}.",
                Guidance = "Guardian n'applique aucun biais stratégique tant que la cible n'est pas valide. " + feeNote
            };
        }

        // These three checks run in order: reliability first, then a sideways regime, then an
        // unverified orientation. Each returns Unknown without naming an expected token.
        if (!regime.HasReliableRegime || regime.Regime == MarketRegime.Unknown)
        {
            return NoDirectionalAssessment(settings, target, feeTarget, feeNote,
                "Régime insuffisamment fiable : le sens de conversion probable de la LP ne peut pas être déterminé proprement.");
        }

        if (regime.Regime == MarketRegime.Range)
        {
            return NoDirectionalAssessment(settings, target, feeTarget, feeNote,
                "Marché latéral : aucune direction durable n'est supposée. L'objectif d'accumulation reste une préférence, pas un signal de rééquilibrage.");
        }

        var orientation = rangeRecommendation.PriceOrientation;
        if (orientation == MarketPriceOrientation.Unknown)
        {
            return NoDirectionalAssessment(settings, target, feeTarget, feeNote,
                "Orientation prix pool/marché non vérifiée : Guardian refuse d'inferer le sens de conversion de la LP.");
        }

        // A rising pool price converts a concentrated position toward token1. With Direct
        // orientation, Bull expects token1 and Bear expects token0. Any other known orientation
        // flips this, so non-Direct plus Bull expects token0.
        var bull = regime.Regime == MarketRegime.Bull;
        var expectedToken = (orientation == MarketPriceOrientation.Direct ? bull : !bull)
            ? token1
            : token0;

        // Aligned only states that the drift matches the target. The guidance text explicitly says
        // this alone does not justify a rebalance.
        if (string.Equals(expectedToken, target, StringComparison.OrdinalIgnoreCase))
        {
            return new PositionStrategyGuidanceSnapshot
            {
                StrategyGoal = settings.StrategyGoal,
                Alignment = PositionStrategyAlignment.Aligned,
                ObjectiveDisplayName = settings.StrategyGoalDisplayName,
                TargetTokenSymbol = target,
                FeeTargetTokenSymbol = feeTarget,
                ExpectedLpConversionTowardSymbol = expectedToken,
                HasDirectionalAssessment = true,
                Summary = $"Accumuler {target} - mécanique LP alignée avec le regime {regime.DisplayName}.",
                Explanation = $"Orientation {orientation} + regime {regime.DisplayName} : le mouvement attendu du prix de pool tend progressivement la position vers {expectedToken}.",
                Guidance = "L'objectif est cohérent avec la conversion naturelle de la LP, mais cela ne suffit pas a justifier un rééquilibrage. Guardian conserve tous les garde-fous et n'ajoute aucun capital automatiquement. " + feeNote
            };
        }

        // Conflict means the expected drift is toward the other token of the pair. It still
        // carries the expected token and a directional assessment.
        return new PositionStrategyGuidanceSnapshot
        {
            StrategyGoal = settings.StrategyGoal,
            Alignment = PositionStrategyAlignment.Conflict,
            ObjectiveDisplayName = settings.StrategyGoalDisplayName,
            TargetTokenSymbol = target,
            FeeTargetTokenSymbol = feeTarget,
            ExpectedLpConversionTowardSymbol = expectedToken,
            HasDirectionalAssessment = true,
            Summary = $"Accumuler {target} - attention : la mecanique LP tend actuellement vers {expectedToken}.",
            Explanation = $"Orientation {orientation} + regime {regime.DisplayName} : le mouvement attendu du prix de pool tend progressivement la position vers {expectedToken}, pas vers {target}.",
            Guidance = "Guardian ne doit pas presenter un simple elargissement de range comme une strategie d'accumulation de " + target + ". Une future simulation dediee du centre de range et/ou de l'allocation sera nécessaire avant toute recommandation de ce type. " + feeNote
        };
    }

    /// <summary>
    /// Shared result for the cases with no usable direction. Alignment is Unknown, and
    /// HasDirectionalAssessment and ExpectedLpConversionTowardSymbol keep their defaults.
    /// </summary>
    private static PositionStrategyGuidanceSnapshot NoDirectionalAssessment(
        PositionStrategySettingsSnapshot settings,
        string target,
        string feeTarget,
        string feeNote,
        string reason)
    {
        return new PositionStrategyGuidanceSnapshot
        {
            StrategyGoal = settings.StrategyGoal,
            Alignment = PositionStrategyAlignment.Unknown,
            ObjectiveDisplayName = settings.StrategyGoalDisplayName,
            TargetTokenSymbol = target,
            FeeTargetTokenSymbol = feeTarget,
            Summary = "Accumuler " + target + " - aucune direction de conversion fiable actuellement.",
            Explanation = reason,
            Guidance = "Guardian conserve l'objectif comme préférence stratégique sans modifier automatiquement range ou allocation. " + feeNote
        };
    }
}
