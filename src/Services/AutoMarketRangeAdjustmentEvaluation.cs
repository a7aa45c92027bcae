/*
 * Holds the result of an automatic market-range check; only the ready-for-simulation status allows
 * preparing a simulation.
 */
namespace LPGuardians.Services;

public sealed class AutoMarketRangeAdjustmentEvaluation
{
    public AutoMarketRangeAdjustmentStatus Status { get; init; }
    public string Summary { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public double RangeChangePercent { get; init; }

    public bool CanPrepareAutomaticSimulation =>
        Status == AutoMarketRangeAdjustmentStatus.ReadyForSimulation;

    /// <summary>
    /// Hard-wired to false, whatever the status.
    /// </summary>
    public bool CanExecuteRealTransaction => false;
}
