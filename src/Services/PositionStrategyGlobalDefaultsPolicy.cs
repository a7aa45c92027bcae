/*
 * Builds the strategy settings for a position by copying every provider field and then overriding
 * three of them from the global settings. The safety delay is clamped to 0–168 hours, the
 * transition-cost cap to 0–100,000 USD, and slippage to 0–100 percent. The double-valued globals
 * pass through ToSafeDecimal: non-finite input falls back to the provider value, and values too
 * large for decimal saturate at a bound. SimulationOnly is forced to true regardless of the
 * provider's value.
 */
using System;
using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Applies only the global defaults that are already exposed for guardrails.
/// Position economics such as target range and allocation stay provider-owned.
/// </summary>
public static class PositionStrategyGlobalDefaultsPolicy
{
    public static PositionStrategySettingsSnapshot Apply(
        PositionStrategySettingsSnapshot providerDefaults,
        GuardianGlobalSettings globalSettings)
    {
        ArgumentNullException.ThrowIfNull(providerDefaults);
        ArgumentNullException.ThrowIfNull(globalSettings);

        // Out-of-range integer hours are clamped rather than rejected: 200 becomes 168 hours and
        // -3 becomes 0.
        var safetyDelayHours = Math.Clamp(globalSettings.SafetyDelayHours, 0, 168);

        return new PositionStrategySettingsSnapshot
        {
            PositionId = providerDefaults.PositionId,
            PositionKey = providerDefaults.PositionKey,
            Token0Symbol = providerDefaults.Token0Symbol,
            Token1Symbol = providerDefaults.Token1Symbol,
            StrategyGoal = providerDefaults.StrategyGoal,
            AccumulationTokenSymbol = providerDefaults.AccumulationTokenSymbol,
            FeeTargetTokenSymbol = providerDefaults.FeeTargetTokenSymbol,
            TargetRangeWidthPercent = providerDefaults.TargetRangeWidthPercent,
            RangeAlertThresholdPercent = providerDefaults.RangeAlertThresholdPercent,
            SafetyDelay = TimeSpan.FromHours(safetyDelayHours),
            TargetToken0AllocationPercent = providerDefaults.TargetToken0AllocationPercent,
            TargetToken1AllocationPercent = providerDefaults.TargetToken1AllocationPercent,
            RebalanceWhenOutOfRange = providerDefaults.RebalanceWhenOutOfRange,
            OutOfRangeConfirmationDelay = providerDefaults.OutOfRangeConfirmationDelay,
            MaxEstimatedTransitionCostUsd = ToSafeDecimal(
                globalSettings.MaximumTransitionCostUsd,
                providerDefaults.MaxEstimatedTransitionCostUsd,
                0m,
                100_000m),
            MaxSlippagePercent = ToSafeDecimal(
                globalSettings.MaximumSlippagePercent,
                providerDefaults.MaxSlippagePercent,
                0m,
                100m),
            SimulationOnly = true
        };
    }

    /// <summary>
    /// NaN or infinity falls back to the provider value, which is itself clamped, so a provider
    /// slippage of 150 becomes 100. Casting a double beyond decimal's range throws
    /// OverflowException, which saturates to the bound of matching sign: 1e30 gives maximum and
    /// -1e30 gives minimum.
    /// </summary>
    private static decimal ToSafeDecimal(double value, decimal fallback, decimal minimum, decimal maximum)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return Math.Clamp(fallback, minimum, maximum);
        }

        try
        {
            return Math.Clamp((decimal)value, minimum, maximum);
        }
        catch (OverflowException)
        {
            return value > 0d ? maximum : minimum;
        }
    }
}
