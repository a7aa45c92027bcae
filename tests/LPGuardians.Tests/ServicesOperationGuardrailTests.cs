/*
 * Checks the guardrail that compares estimated transition cost and slippage with the strategy's
 * ceilings. Any value over a ceiling blocks. Passing needs both a total cost and a slippage
 * estimate within the limits. Invalid or missing data stays unresolved.
 */
namespace LPGuardians.Tests;

public class ServicesOperationGuardrailTests
{
    /// <summary>
    /// The ceilings are $10 of transition cost and 0.5 % of slippage.
    /// </summary>
    private static readonly PositionStrategySettingsSnapshot Limits = new() { MaxEstimatedTransitionCostUsd = 10m, MaxSlippagePercent = 0.5m };

    /// <summary>
    /// The arguments are the known minimum cost, the quoted total cost and the slippage, against
    /// Limits unless other settings are given.
    /// </summary>
    private static LiquidityPositionOperationGuardrailStatus Status(decimal? minimum, decimal? total, decimal? slippage, PositionStrategySettingsSnapshot? settings = null) =>
        LiquidityPositionOperationGuardrailEvaluator.Evaluate(settings ?? Limits, minimum, total, slippage).Status;

    [Fact]
    public void CostOrSlippageAboveTheCeilingBlocks()
    {
        // A known minimum of $12 already exceeds the $10 ceiling, so the operation is blocked
        // without a total or a slippage.
        Assert.Equal(LiquidityPositionOperationGuardrailStatus.Blocked, Status(12m, null, null));
        Assert.Equal(LiquidityPositionOperationGuardrailStatus.Blocked, Status(null, 10.01m, 0.1m));
        // A cost within the ceiling does not save a slippage of 0.51 %.
        Assert.Equal(LiquidityPositionOperationGuardrailStatus.Blocked, Status(null, 5m, 0.51m));
    }

    [Fact]
    public void PassesOnlyWithBothEstimatesWithinLimitsInclusive()
    {
        // Both estimates sit exactly on their limits and pass, which makes the operation ready for
        // external confirmation.
        var evaluation = LiquidityPositionOperationGuardrailEvaluator.Evaluate(Limits, 4m, 10m, 0.5m);
        Assert.Equal(LiquidityPositionOperationGuardrailStatus.Passed, evaluation.Status);
        Assert.True(evaluation.IsReadyForExternalConfirmation);
    }

    [Fact]
    public void InvalidOrMissingDataStaysUnresolved()
    {
        // A negative ceiling or a negative total cannot be compared and is left unresolved.
        Assert.Equal(LiquidityPositionOperationGuardrailStatus.Unresolved, Status(null, 1m, 0.1m, new PositionStrategySettingsSnapshot { MaxEstimatedTransitionCostUsd = -1m }));
        Assert.Equal(LiquidityPositionOperationGuardrailStatus.Unresolved, Status(null, -1m, 0.1m));
        // A quoted total below the known minimum is rejected, not compared with the ceiling.
        Assert.Equal(LiquidityPositionOperationGuardrailStatus.Unresolved, Status(5m, 4m, 0.1m));
        // A minimum and a total within the ceiling still need a slippage estimate.
        Assert.Equal(LiquidityPositionOperationGuardrailStatus.Unresolved, Status(2m, 5m, null));
        Assert.Equal(LiquidityPositionOperationGuardrailStatus.Unresolved, Status(null, null, null));
    }
}
