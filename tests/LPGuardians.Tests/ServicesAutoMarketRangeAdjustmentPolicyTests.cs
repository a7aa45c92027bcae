/*
 * Drives the automatic market range adjustment policy through one helper whose defaults give a
 * ready verdict. Each case varies one input and checks the resulting status and exact summary
 * text. Together the cases show the order of gates: the global switch, real transactions,
 * operation type, a valid proposed range, market confidence, a minimum range move, guardrails and
 * the simulated score. No outcome, ready or not, may allow a real transaction.
 */
namespace LPGuardians.Tests;

public class ServicesAutoMarketRangeAdjustmentPolicyTests
{
    // Defaults: current range 100..200, proposed 104..202 (a 4 % move), a reliable bull market and
    // a passed guardrail, so the verdict is ready; each case changes one input.
    private static AutoMarketRangeAdjustmentEvaluation Evaluate(
        Action<GuardianGlobalSettings>? global = null,
        LiquidityPositionOperationType type = LiquidityPositionOperationType.RebalanceLiquidityPosition,
        LiquidityPositionOperationGuardrailStatus guardrail = LiquidityPositionOperationGuardrailStatus.Passed,
        decimal proposedMin = 104m,
        decimal proposedMax = 202m,
        int confidence = 80,
        int? score = 80)
    {
        // The feature is switched on before the callback runs, so a test can turn it off or change
        // any other global setting on top of the defaults.
        var settings = new GuardianGlobalSettings { AutoMarketRangeAdjustmentEnabled = true };
        global?.Invoke(settings);
        // The strategy settings are empty, and the operation's readiness flag mirrors a passed
        // guardrail so the two never disagree. The current range is 100..200 with pricing known.
        // The market is bull, with the given confidence.
        return AutoMarketRangeAdjustmentPolicyEvaluator.Evaluate(
            settings,
            new PositionStrategySettingsSnapshot(),
            new LiquidityPositionOperationSnapshot
            {
                OperationType = type,
                IsAvailable = true,
                GuardrailStatus = guardrail,
                IsReadyForExternalConfirmation = guardrail == LiquidityPositionOperationGuardrailStatus.Passed
            },
            new PositionRangeAnalysisSnapshot { HasRangePricing = true, MinPrice = 100m, MaxPrice = 200m },
            new MarketRegimeAnalysisSnapshot { Regime = MarketRegime.Bull, ConfidenceScore = confidence },
            new MarketRegimeRangeRecommendationSnapshot { ProposedMinPrice = proposedMin, ProposedMaxPrice = proposedMax },
            score);
    }

    /// <summary>
    /// Every outcome is checked for the exact status and French summary, and for
    /// CanExecuteRealTransaction being false.
    /// </summary>
    private static void AssertOutcome(AutoMarketRangeAdjustmentStatus status, string summary, AutoMarketRangeAdjustmentEvaluation evaluation)
    {
        Assert.Equal(status, evaluation.Status);
        Assert.Equal(summary, evaluation.Summary);
        Assert.False(evaluation.CanExecuteRealTransaction);
    }

    [Fact]
    public void SwitchesOperationAndRangesComeBeforeTheMarket()
    {
        // Both switches are set, and the result is Inactive rather than Blocked. A disabled
        // feature is therefore reported before the real-transaction check.
        AssertOutcome(AutoMarketRangeAdjustmentStatus.Inactive, "AJUSTEMENT MARCHE INACTIF",
            Evaluate(global: g => { g.AutoMarketRangeAdjustmentEnabled = false; g.RealTransactionsEnabled = true; }));
        // With the feature on, enabling real transactions alone blocks the adjustment, because it
        // only runs in simulation.
        AssertOutcome(AutoMarketRangeAdjustmentStatus.Blocked, "BLOQUE - SIMULATION UNIQUEMENT",
            Evaluate(global: g => g.RealTransactionsEnabled = true));
        // Only a rebalance can carry the new range. An exit operation is blocked.
        AssertOutcome(AutoMarketRangeAdjustmentStatus.Blocked, "BLOQUE - REEQUILIBRAGE INDISPONIBLE",
            Evaluate(type: LiquidityPositionOperationType.ExitLiquidityPosition));
        // A proposed max not above the min is no proposed range.
        AssertOutcome(AutoMarketRangeAdjustmentStatus.Incomplete, "INCOMPLET - RANGE INDISPONIBLE",
            Evaluate(proposedMin: 150m, proposedMax: 150m));
    }

    [Fact]
    public void ClampedConfidenceAndRangeChangeThresholdsKeepWatching()
    {
        // A configured confidence of 99 is clamped to 95.
        AssertOutcome(AutoMarketRangeAdjustmentStatus.Waiting, "SURVEILLANCE - MARCHE NON CONFIRME",
            Evaluate(global: g => g.MinimumMarketRegimeConfidence = 99, confidence: 94));
        // A confidence of exactly 95 passes, so the clamped minimum is inclusive.
        Assert.Equal(AutoMarketRangeAdjustmentStatus.ReadyForSimulation,
            Evaluate(global: g => g.MinimumMarketRegimeConfidence = 99, confidence: 95).Status);

        // A zero threshold is clamped to 0.5 %, so a 0.4 % move keeps the current range.
        var small = Evaluate(global: g => g.MinimumMarketRangeChangePercent = 0, proposedMin: 100.4m, proposedMax: 200m);
        AssertOutcome(AutoMarketRangeAdjustmentStatus.Waiting, "SURVEILLANCE - RANGE ENCORE ADAPTEE", small);
        // Min 100 to 100.4 is a 0.4 % move and max 200 is unchanged. The larger move, 0.4, is
        // below the 0.5 % floor.
        Assert.Equal(0.4, small.RangeChangePercent, 6);
    }

    [Fact]
    public void GuardrailsAndSimulatedScoreDecideReadiness()
    {
        // A blocked guardrail blocks the adjustment, while an unresolved one only leaves it
        // incomplete.
        AssertOutcome(AutoMarketRangeAdjustmentStatus.Blocked, "BLOQUE - GARDE-FOUS GUARDIAN",
            Evaluate(guardrail: LiquidityPositionOperationGuardrailStatus.Blocked));
        AssertOutcome(AutoMarketRangeAdjustmentStatus.Incomplete, "INCOMPLET - QUOTE / GARDE-FOUS",
            Evaluate(guardrail: LiquidityPositionOperationGuardrailStatus.Unresolved));
        // Without a simulated score the verdict cannot be reached and stays incomplete.
        AssertOutcome(AutoMarketRangeAdjustmentStatus.Incomplete, "INCOMPLET - SCORE SIMULE",
            Evaluate(score: null));
        // The int score 70 is below the 70.5 minimum, so the adjustment is blocked.
        AssertOutcome(AutoMarketRangeAdjustmentStatus.Blocked, "BLOQUE - SCORE CIBLE INSUFFISANT",
            Evaluate(global: g => g.MinimumGuardianScore = 70.5, score: 70));

        // The larger relative move decides: min 100 -> 104 is 4 %, max 200 -> 202 is 1 %.
        var ready = Evaluate(global: g => g.MinimumGuardianScore = 70.5, score: 71);
        AssertOutcome(AutoMarketRangeAdjustmentStatus.ReadyForSimulation, "NOUVELLE RANGE PRETE EN SIMULATION", ready);
        Assert.Equal(4.0, ready.RangeChangePercent, 6);
        // Ready means an automatic simulation can be prepared, while AssertOutcome has already
        // confirmed that no real transaction is allowed.
        Assert.True(ready.CanPrepareAutomaticSimulation);
    }
}
