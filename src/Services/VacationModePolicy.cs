/*
 * Decides whether an automatic rebalance simulation may be prepared for a position. It takes
 * global settings, position settings, a prepared operation, Guardian's current decision and range
 * data. Evaluate runs an ordered chain of checks and returns at the first one that fails, so an
 * earlier check hides the later ones: a disabled global switch reports Inactive even when other
 * inputs would block. Every path returns a status, an uppercase French summary and a detail text.
 * Only the final path yields ReadyForSimulation.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Évaluation sûre du Mode vacances.
///
/// Cette couche détermine seulement si Guardian peut préparer une simulation
/// automatique. Elle n'envoie, ne prépare et ne signe jamais de transaction.
/// </summary>
public sealed class VacationModePolicyEvaluation
{
    public VacationModePolicyStatus Status { get; init; }
    public string Summary { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    /// <summary>
    /// True only for ReadyForSimulation. Inactive, Blocked, Waiting and Incomplete all leave it
    /// false.
    /// </summary>
    public bool CanPrepareAutomaticSimulation => Status == VacationModePolicyStatus.ReadyForSimulation;
    /// <summary>
    /// Constant false, independent of Status, so no evaluation from this policy authorises a real
    /// transaction.
    /// </summary>
    public bool CanExecuteRealTransaction => false;
}

public static class VacationModePolicyEvaluator
{
    /// <summary>
    /// Throws ArgumentNullException for the five reference arguments. A null duration or score is
    /// allowed: it means the value is not known yet and leads to Waiting or Incomplete instead.
    /// </summary>
    public static VacationModePolicyEvaluation Evaluate(
        GuardianGlobalSettings globalSettings,
        PositionStrategySettingsSnapshot positionSettings,
        LiquidityPositionOperationSnapshot operation,
        GuardianDecision currentDecision,
        PositionRangeAnalysisSnapshot rangeAnalysis,
        bool isInRange,
        TimeSpan? confirmedOutOfRangeDuration,
        int? simulatedGuardianScore)
    {
        ArgumentNullException.ThrowIfNull(globalSettings);
        ArgumentNullException.ThrowIfNull(positionSettings);
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(currentDecision);
        ArgumentNullException.ThrowIfNull(rangeAnalysis);

        if (!globalSettings.AutoRebalanceEnabled)
        {
            return Result(
                VacationModePolicyStatus.Inactive,
                "MODE VACANCES INACTIF",
                "Le pilotage automatique global n'est pas active. LP Guardians reste en observation/read-only.");
        }

        // Real transactions enabled globally block the mode outright, even when every
        // simulation-only flag below is set.
        if (globalSettings.RealTransactionsEnabled)
        {
            return Result(
                VacationModePolicyStatus.Blocked,
                "BLOQUE - TRANSACTIONS REELLES INTERDITES",
                "Cette version de LP Guardians interdit l'execution reelle depuis le Mode vacances.");
        }

        // All three simulation-only flags (global, position and operation) must be set; clearing
        // any one of them blocks.
        if (!globalSettings.AutoRebalanceSimulationOnly ||
            !positionSettings.SimulationOnly ||
            !operation.SimulationOnly)
        {
            return Result(
                VacationModePolicyStatus.Blocked,
                "BLOQUE - SIMULATION UNIQUEMENT REQUISE",
                "Le Mode vacances de cette version ne peut fonctionner qu'en simulation. Toute demande d'execution est rejetee.");
        }

        // Only a rebalance operation qualifies. Any other operation type is blocked before its
        // availability is looked at.
        if (operation.OperationType != LiquidityPositionOperationType.RebalanceLiquidityPosition)
        {
            return Result(
                VacationModePolicyStatus.Blocked,
                "BLOQUE - OPERATION NON AUTORISEE",
                "La politique initiale du Mode vacances autorise uniquement la preparation d'un reequilibrage en simulation. Aucun ajout de capital, retrait, claim, sortie complete ou Vault n'est automatise.");
        }

        if (!operation.IsAvailable)
        {
            return Result(
                VacationModePolicyStatus.Blocked,
                "BLOQUE - REEQUILIBRAGE INDISPONIBLE",
                string.IsNullOrWhiteSpace(operation.UnavailableReason)
                    ? "La position ne permet pas de preparer un reequilibrage fiable."
                    : operation.UnavailableReason);
        }

        // This check comes after the operation checks, so a blocked operation reports Blocked even
        // when this position has opted out.
        if (!positionSettings.RebalanceWhenOutOfRange)
        {
            return Result(
                VacationModePolicyStatus.Inactive,
                "MODE VACANCES DESACTIVE POUR CETTE POSITION",
                "Le recalcul automatique apres sortie de range est desactive dans les reglages de cette position.");
        }

        // Without range pricing the in-range flag cannot be confirmed, so the result is Incomplete
        // before isInRange is read.
        if (!rangeAnalysis.HasRangePricing)
        {
            return Result(
                VacationModePolicyStatus.Incomplete,
                "INCOMPLET - PRIX DE RANGE INDISPONIBLE",
                "Guardian ne peut pas confirmer l'etat de la range. Aucune simulation automatique n'est preparee.");
        }

        // In range always yields Waiting; being near a bound only changes the detail text. The
        // leading space in each text is removed by Trim.
        if (isInRange)
        {
            var boundaryDetail = rangeAnalysis.IsNearBoundary
                ? $" La position reste dans la range, proche de la borne {rangeAnalysis.NearestBound} a {rangeAnalysis.NearestBoundDistancePercent:0.00}%. Guardian surveille mais ne declenche pas de reequilibrage automatique."
                : " La position reste dans sa range active. Aucun reequilibrage automatique n'est necessaire.";
            return Result(VacationModePolicyStatus.Waiting, "SURVEILLANCE - POSITION DANS LA RANGE", boundaryDetail.Trim());
        }

        // Sufficient decision data is required only once the position is out of range.
        if (!currentDecision.HasSufficientData)
        {
            return Result(
                VacationModePolicyStatus.Incomplete,
                "INCOMPLET - DECISION GUARDIAN NON FIABLE",
                "Les donnees disponibles ne suffisent pas pour autoriser une simulation automatique de reequilibrage.");
        }

        // A positive confirmation delay takes precedence; zero or negative falls back to
        // SafetyDelay. Example: confirmation 0 and safety 15 minutes requires 15 minutes. If both
        // are zero, any non-negative duration passes.
        var requiredConfirmation = positionSettings.OutOfRangeConfirmationDelay > TimeSpan.Zero
            ? positionSettings.OutOfRangeConfirmationDelay
            : positionSettings.SafetyDelay;

        // This can only be true when the fallback SafetyDelay is negative, because a chosen
        // confirmation delay is already positive.
        if (requiredConfirmation < TimeSpan.Zero)
        {
            return Result(
                VacationModePolicyStatus.Blocked,
                "BLOQUE - DELAI DE SECURITE INVALIDE",
                "Le delai hors-range configure est invalide.");
        }

        // Null means the time out of range has not been measured yet, so the result waits instead
        // of failing.
        if (confirmedOutOfRangeDuration is null)
        {
            return Result(
                VacationModePolicyStatus.Waiting,
                "EN ATTENTE - CONFIRMATION HORS RANGE",
                $"La sortie de range doit etre observee pendant {FormatDuration(requiredConfirmation)} avant toute simulation automatique. La duree confirmee n'est pas encore disponible.");
        }

        if (confirmedOutOfRangeDuration.Value < TimeSpan.Zero)
        {
            return Result(
                VacationModePolicyStatus.Blocked,
                "BLOQUE - DUREE HORS RANGE INVALIDE",
                "La duree hors-range recue est invalide.");
        }

        // Example: a required 30 minutes with 12 minutes confirmed gives Waiting, with 18 minutes
        // remaining.
        if (confirmedOutOfRangeDuration.Value < requiredConfirmation)
        {
            var remaining = requiredConfirmation - confirmedOutOfRangeDuration.Value;
            return Result(
                VacationModePolicyStatus.Waiting,
                "EN ATTENTE - DELAI DE SECURITE",
                $"Sortie de range confirmee depuis {FormatDuration(confirmedOutOfRangeDuration.Value)}. Guardian attend encore {FormatDuration(remaining)} avant de pouvoir preparer une simulation automatique.");
        }

        // Guardrails are checked after timing, so a position still inside its delay reports
        // Waiting even when its guardrails are blocked.
        if (operation.GuardrailStatus == LiquidityPositionOperationGuardrailStatus.Blocked)
        {
            return Result(
                VacationModePolicyStatus.Blocked,
                "BLOQUE - GARDE-FOUS GUARDIAN",
                string.IsNullOrWhiteSpace(operation.GuardrailSummary)
                    ? "Un garde-fou de cout ou de slippage bloque l'operation."
                    : operation.GuardrailSummary);
        }

        // Any guardrail status other than Passed, or an operation not ready for external
        // confirmation, gives Incomplete rather than Blocked.
        if (operation.GuardrailStatus != LiquidityPositionOperationGuardrailStatus.Passed ||
            !operation.IsReadyForExternalConfirmation)
        {
            return Result(
                VacationModePolicyStatus.Incomplete,
                "INCOMPLET - QUOTE / GARDE-FOUS NON RESOLUS",
                string.IsNullOrWhiteSpace(operation.GuardrailSummary)
                    ? "Le cout total et le slippage doivent etre quantifies avant toute simulation automatique consideree comme sure."
                    : operation.GuardrailSummary);
        }

        if (simulatedGuardianScore is null)
        {
            return Result(
                VacationModePolicyStatus.Incomplete,
                "INCOMPLET - SCORE SIMULE INDISPONIBLE",
                "Guardian ne dispose pas d'un score simule fiable pour la range cible.");
        }

        // The configured minimum is clamped to 0–100, so 120 demands 100 and a negative setting
        // becomes 0. The int score is compared as a double: with a minimum of 70, a score of 69
        // blocks and 70 passes.
        var minimumScore = Math.Clamp(globalSettings.MinimumGuardianScore, 0d, 100d);
        if (simulatedGuardianScore.Value < minimumScore)
        {
            return Result(
                VacationModePolicyStatus.Blocked,
                "BLOQUE - SCORE CIBLE INSUFFISANT",
                $"Score simule {simulatedGuardianScore.Value}/100 inferieur au minimum configure {minimumScore:0.#}/100.");
        }

        // Reached only when every earlier check passed, so the duration and the score are both
        // non-null here.
        return Result(
            VacationModePolicyStatus.ReadyForSimulation,
            "PRET POUR SIMULATION AUTOMATIQUE",
            $"Sortie de range confirmee depuis {FormatDuration(confirmedOutOfRangeDuration.Value)} ; garde-fous complets et valides ; score simule {simulatedGuardianScore.Value}/100 >= {minimumScore:0.#}/100. Aucune transaction reelle n'est autorisee.");
    }

    private static VacationModePolicyEvaluation Result(
        VacationModePolicyStatus status,
        string summary,
        string detail)
    {
        return new VacationModePolicyEvaluation
        {
            Status = status,
            Summary = summary,
            Detail = detail
        };
    }

    /// <summary>
    /// Formats durations of one hour or more in hours and shorter ones in minutes, each with at
    /// most one decimal in the current culture. Examples: 90 minutes prints 1.5 heures, 45 minutes
    /// prints 45 minutes, and zero or negative prints 0 minute. The singular word is used only for
    /// exactly 1.
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero)
        {
            return "0 minute";
        }

        if (duration.TotalHours >= 1)
        {
            return $"{duration.TotalHours:0.#} {(duration.TotalHours == 1 ? "heure" : "heures")}";
        }

        return $"{duration.TotalMinutes:0.#} {(duration.TotalMinutes == 1 ? "minute" : "minutes")}";
    }
}
