/*
 * Drives the vacation mode policy, which decides whether an out-of-range position may have a
 * rebalance simulated automatically. One helper's defaults give a ready verdict, and each case
 * changes one input. The gates cover the global switches, simulation flags, the allowed operation,
 * the per-position switch, range pricing and state, decision quality, the confirmation delay,
 * guardrails and the simulated score. No outcome may allow a real transaction.
 */
namespace LPGuardians.Tests;

public class ServicesVacationModePolicyTests
{
    /// <summary>
    /// The default confirmation delay of 30 minutes is shorter than the default out-of-range time
    /// of one hour.
    /// </summary>
    private static readonly TimeSpan ThirtyMinutes = TimeSpan.FromMinutes(30);

    // Defaults describe a rebalance that is ready for an automatic simulation; each case changes one input.
    private static VacationModePolicyEvaluation Evaluate(
        Action<GuardianGlobalSettings>? global = null,
        bool rebalanceWhenOutOfRange = true,
        TimeSpan? confirmationDelay = null,
        TimeSpan safetyDelay = default,
        LiquidityPositionOperationType type = LiquidityPositionOperationType.RebalanceLiquidityPosition,
        bool available = true,
        bool operationSimulationOnly = true,
        LiquidityPositionOperationGuardrailStatus guardrail = LiquidityPositionOperationGuardrailStatus.Passed,
        bool hasRangePricing = true,
        bool isInRange = false,
        bool sufficientData = true,
        TimeSpan? outOfRange = null,
        bool outOfRangeUnknown = false,
        int? score = 80)
    {
        // Automatic rebalancing is switched on first, so the callback can turn it off or change
        // other settings.
        var settings = new GuardianGlobalSettings { AutoRebalanceEnabled = true };
        global?.Invoke(settings);
        // The out-of-range duration is null when it is marked unknown. Otherwise it is the given
        // value, or one hour. The operation's readiness mirrors a passed guardrail.
        return VacationModePolicyEvaluator.Evaluate(
            settings,
            new PositionStrategySettingsSnapshot
            {
                RebalanceWhenOutOfRange = rebalanceWhenOutOfRange,
                OutOfRangeConfirmationDelay = confirmationDelay ?? ThirtyMinutes,
                SafetyDelay = safetyDelay
            },
            new LiquidityPositionOperationSnapshot
            {
                OperationType = type,
                IsAvailable = available,
                SimulationOnly = operationSimulationOnly,
                GuardrailStatus = guardrail,
                IsReadyForExternalConfirmation = guardrail == LiquidityPositionOperationGuardrailStatus.Passed
            },
            new GuardianDecision { HasSufficientData = sufficientData },
            new PositionRangeAnalysisSnapshot { HasRangePricing = hasRangePricing },
            isInRange,
            outOfRangeUnknown ? null : outOfRange ?? TimeSpan.FromHours(1),
            score);
    }

    /// <summary>
    /// Every outcome is checked for the exact status and summary, and for CanExecuteRealTransaction
    /// being false.
    /// </summary>
    private static void AssertOutcome(VacationModePolicyStatus status, string summary, VacationModePolicyEvaluation evaluation)
    {
        Assert.Equal(status, evaluation.Status);
        Assert.Equal(summary, evaluation.Summary);
        Assert.False(evaluation.CanExecuteRealTransaction);
    }

    [Fact]
    public void GlobalSwitchesSimulationFlagsAndOperationGateComeFirst()
    {
        // Both switches are set, and the result is Inactive, so the disabled feature is reported
        // before the real-transaction block.
        AssertOutcome(VacationModePolicyStatus.Inactive, "MODE VACANCES INACTIF",
            Evaluate(global: g => { g.AutoRebalanceEnabled = false; g.RealTransactionsEnabled = true; }));
        AssertOutcome(VacationModePolicyStatus.Blocked, "BLOQUE - TRANSACTIONS REELLES INTERDITES",
            Evaluate(global: g => g.RealTransactionsEnabled = true));
        // An operation that is not simulation-only is blocked, even though the global settings
        // still forbid real transactions.
        AssertOutcome(VacationModePolicyStatus.Blocked, "BLOQUE - SIMULATION UNIQUEMENT REQUISE",
            Evaluate(operationSimulationOnly: false));
        // An add is not an allowed operation; an unavailable rebalance is blocked with its own
        // message.
        AssertOutcome(VacationModePolicyStatus.Blocked, "BLOQUE - OPERATION NON AUTORISEE",
            Evaluate(type: LiquidityPositionOperationType.AddLiquidity));
        AssertOutcome(VacationModePolicyStatus.Blocked, "BLOQUE - REEQUILIBRAGE INDISPONIBLE",
            Evaluate(available: false));
        // Turning off out-of-range rebalancing for the position makes it Inactive rather than
        // Blocked.
        AssertOutcome(VacationModePolicyStatus.Inactive, "MODE VACANCES DESACTIVE POUR CETTE POSITION",
            Evaluate(rebalanceWhenOutOfRange: false));
    }

    [Fact]
    public void RangeStateAndOutOfRangeDelayGateTheSimulation()
    {
        // Missing range pricing gives Incomplete even though the position is marked in range, so
        // pricing is checked before the range state.
        AssertOutcome(VacationModePolicyStatus.Incomplete, "INCOMPLET - PRIX DE RANGE INDISPONIBLE",
            Evaluate(hasRangePricing: false, isInRange: true));
        AssertOutcome(VacationModePolicyStatus.Waiting, "SURVEILLANCE - POSITION DANS LA RANGE",
            Evaluate(isInRange: true));
        // A guardian decision without sufficient data leaves the verdict incomplete.
        AssertOutcome(VacationModePolicyStatus.Incomplete, "INCOMPLET - DECISION GUARDIAN NON FIABLE",
            Evaluate(sufficientData: false));
        // A zero confirmation delay falls back to the safety delay, here invalid.
        AssertOutcome(VacationModePolicyStatus.Blocked, "BLOQUE - DELAI DE SECURITE INVALIDE",
            Evaluate(confirmationDelay: TimeSpan.Zero, safetyDelay: TimeSpan.FromMinutes(-1)));
        // An unknown out-of-range duration waits for confirmation, while a negative one is
        // blocked.
        AssertOutcome(VacationModePolicyStatus.Waiting, "EN ATTENTE - CONFIRMATION HORS RANGE",
            Evaluate(outOfRangeUnknown: true));
        AssertOutcome(VacationModePolicyStatus.Blocked, "BLOQUE - DUREE HORS RANGE INVALIDE",
            Evaluate(outOfRange: TimeSpan.FromMinutes(-5)));

        var early = Evaluate(outOfRange: TimeSpan.FromMinutes(10));
        AssertOutcome(VacationModePolicyStatus.Waiting, "EN ATTENTE - DELAI DE SECURITE", early);
        // 10 minutes out of range against the 30-minute delay leaves 20 minutes.
        Assert.Contains("attend encore 20 minutes", early.Detail);
    }

    [Fact]
    public void GuardrailsAndSimulatedScoreDecideReadiness()
    {
        // A blocked guardrail blocks, while an unresolved one only leaves the verdict incomplete.
        AssertOutcome(VacationModePolicyStatus.Blocked, "BLOQUE - GARDE-FOUS GUARDIAN",
            Evaluate(guardrail: LiquidityPositionOperationGuardrailStatus.Blocked));
        AssertOutcome(VacationModePolicyStatus.Incomplete, "INCOMPLET - QUOTE / GARDE-FOUS NON RESOLUS",
            Evaluate(guardrail: LiquidityPositionOperationGuardrailStatus.Unresolved));
        // Without a simulated score the verdict stays incomplete.
        AssertOutcome(VacationModePolicyStatus.Incomplete, "INCOMPLET - SCORE SIMULE INDISPONIBLE",
            Evaluate(score: null));
        // The int score is compared with the double minimum: 70.5 needs 71.
        AssertOutcome(VacationModePolicyStatus.Blocked, "BLOQUE - SCORE CIBLE INSUFFISANT",
            Evaluate(global: g => g.MinimumGuardianScore = 70.5, score: 70));

        // 71 reaches the 70.5 minimum.
        var ready = Evaluate(global: g => g.MinimumGuardianScore = 70.5, score: 71);
        AssertOutcome(VacationModePolicyStatus.ReadyForSimulation, "PRET POUR SIMULATION AUTOMATIQUE", ready);
        // Ready allows preparing an automatic simulation, and AssertOutcome has already checked
        // that real transactions stay forbidden.
        Assert.True(ready.CanPrepareAutomaticSimulation);
    }
}
