/*
 * Decides whether a position's rebalance toward a market-derived range may go ahead in simulation
 * by running a fixed chain of gates and returning the verdict of the first one that fails. The
 * checks run in this order: feature switch, simulation-only flags, operation kind, range data,
 * regime confidence, size of the range change, guardrails and quote, and finally the simulated
 * score. Every outcome, including success, comes from Result, so each verdict carries a status, a
 * short summary, a detail text and the range change once it has been measured. Nothing here signs,
 * sends or stores anything.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Apprécie strictement si une position peut être simulée après un nouveau
/// range calculé depuis le marché. Cette classe ne prépare ni signature ni
/// transaction : elle produit seulement un verdict de simulation.
/// </summary>
public static class AutoMarketRangeAdjustmentPolicyEvaluator
{
    /// <summary>
    /// All six snapshot arguments are required and throw when null; simulatedScore may be null and
    /// then yields an Incomplete verdict, but only after the earlier gates have passed.
    /// </summary>
    public static AutoMarketRangeAdjustmentEvaluation Evaluate(
        GuardianGlobalSettings global,
        PositionStrategySettingsSnapshot settings,
        LiquidityPositionOperationSnapshot operation,
        PositionRangeAnalysisSnapshot currentRange,
        MarketRegimeAnalysisSnapshot regime,
        MarketRegimeRangeRecommendationSnapshot proposed,
        int? simulatedScore)
    {
        ArgumentNullException.ThrowIfNull(global);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(currentRange);
        ArgumentNullException.ThrowIfNull(regime);
        ArgumentNullException.ThrowIfNull(proposed);

        if (!global.AutoMarketRangeAdjustmentEnabled)
        {
            return Result(AutoMarketRangeAdjustmentStatus.Inactive, "AJUSTEMENT MARCHE INACTIF", "Le recalcul automatique des ranges selon le marche est desactive.");
        }

        // Any one of these four flags blocks the evaluation: real transactions enabled globally,
        // or simulation-only off in the global settings, the position settings or the operation.
        if (global.RealTransactionsEnabled || !global.AutoMarketRangeSimulationOnly || !settings.SimulationOnly || !operation.SimulationOnly)
        {
            return Result(AutoMarketRangeAdjustmentStatus.Blocked, "BLOQUE - SIMULATION UNIQUEMENT", "Ce mode reste strictement read-only et ne peut executer aucune transaction.");
        }

        if (operation.OperationType != LiquidityPositionOperationType.RebalanceLiquidityPosition || !operation.IsAvailable)
        {
            return Result(AutoMarketRangeAdjustmentStatus.Blocked, "BLOQUE - REEQUILIBRAGE INDISPONIBLE", "Seul un reequilibrage existant disponible peut etre prepare.");
        }

        if (!currentRange.HasRangePricing || !proposed.HasProposedRange)
        {
            return Result(AutoMarketRangeAdjustmentStatus.Incomplete, "INCOMPLET - RANGE INDISPONIBLE", "Guardian ne dispose pas de ranges actuelle et cible suffisamment fiables.");
        }

        // The configured confidence is forced into 60–95, so a setting of 40 still demands 60 and
        // a setting of 99 demands only 95.
        int requiredConfidence = Math.Clamp(global.MinimumMarketRegimeConfidence, 60, 95);
        if (!regime.HasReliableRegime || regime.ConfidenceScore < requiredConfidence)
        {
            return Result(AutoMarketRangeAdjustmentStatus.Waiting, "SURVEILLANCE - MARCHE NON CONFIRME", $"Confiance marche {regime.ConfidenceScore}% ; minimum requis {requiredConfidence}%.");
        }

        // Each bound's change is measured relative to the current bound, and a non-positive
        // current bound counts as 0% change. The ! relies on the HasProposedRange check above.
        // Example: current 100–200 and proposed 90–210 give 10% and 5%, so change is 10.
        double minChange = currentRange.MinPrice <= 0
            ? 0
            : (double)(Math.Abs(proposed.ProposedMinPrice!.Value - currentRange.MinPrice) / currentRange.MinPrice * 100m);
        double maxChange = currentRange.MaxPrice <= 0
            ? 0
            : (double)(Math.Abs(proposed.ProposedMaxPrice!.Value - currentRange.MaxPrice) / currentRange.MaxPrice * 100m);
        double change = Math.Max(minChange, maxChange);
        // The threshold is held in 0.5–25%. With change 10 and a threshold of 12, the result is
        // Waiting, because the current range is still considered adequate.
        double required = Math.Clamp(global.MinimumMarketRangeChangePercent, 0.5, 25.0);

        if (change < required)
        {
            return Result(AutoMarketRangeAdjustmentStatus.Waiting, "SURVEILLANCE - RANGE ENCORE ADAPTEE", $"Ecart maximal {change:0.00}% ; seuil de recalcul {required:0.00}%.", change);
        }

        // A Blocked guardrail status gives Blocked, while any other status that is not Passed, or
        // an operation not ready for external confirmation, falls through to Incomplete below.
        if (operation.GuardrailStatus == LiquidityPositionOperationGuardrailStatus.Blocked)
        {
            return Result(AutoMarketRangeAdjustmentStatus.Blocked, "BLOQUE - GARDE-FOUS GUARDIAN", operation.GuardrailSummary, change);
        }

        if (operation.GuardrailStatus != LiquidityPositionOperationGuardrailStatus.Passed || !operation.IsReadyForExternalConfirmation)
        {
            return Result(AutoMarketRangeAdjustmentStatus.Incomplete, "INCOMPLET - QUOTE / GARDE-FOUS", "Le cout et le slippage doivent etre quantifies avant toute simulation automatique.", change);
        }

        if (simulatedScore is null)
        {
            return Result(AutoMarketRangeAdjustmentStatus.Incomplete, "INCOMPLET - SCORE SIMULE", "Le score Guardian de la range cible est indisponible.", change);
        }

        // The threshold is clamped to 0–100 and compared as a double, so with a minimum of 70 a
        // score of 69 is blocked and 70 passes.
        double requiredScore = Math.Clamp(global.MinimumGuardianScore, 0d, 100d);
        if (simulatedScore.Value < requiredScore)
        {
            return Result(AutoMarketRangeAdjustmentStatus.Blocked, "BLOQUE - SCORE CIBLE INSUFFISANT", $"Score simule {simulatedScore.Value}/100 ; minimum {requiredScore:0.#}/100.", change);
        }

        return Result(
            AutoMarketRangeAdjustmentStatus.ReadyForSimulation,
            "NOUVELLE RANGE PRETE EN SIMULATION",
            $"Marche {regime.DisplayName} confiance {regime.ConfidenceScore}% ; ecart {change:0.00}% ; score cible {simulatedScore.Value}/100. Aucune transaction executee.",
            change);
    }

    /// <summary>
    /// change defaults to 0 for the verdicts returned before the range change has been computed.
    /// </summary>
    private static AutoMarketRangeAdjustmentEvaluation Result(AutoMarketRangeAdjustmentStatus status, string summary, string detail, double change = 0) => new()
    {
        Status = status,
        Summary = summary,
        Detail = detail,
        RangeChangePercent = change
    };
}
