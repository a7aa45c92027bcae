/*
 * Holds per-position strategy settings in a form meant for JSON. Members marked JsonIgnore are
 * computed values or aliases, so they stay out of the serialized form. Allocation targets sit in
 * two backing fields: the Usdc/CbBtc names are serialized, and the Token0/Token1 names read the
 * same values. Derived members check the split, detect an accumulation target, choose a goal label
 * and format the pair.
 */
using System.Text.Json.Serialization;

namespace LPGuardians.Models;

public sealed class PositionStrategySettingsSnapshot
{
    private decimal _targetToken0AllocationPercent;
    private decimal _targetToken1AllocationPercent;

    public string PositionId { get; init; } = string.Empty;

    public string PositionKey { get; init; } = string.Empty;

    /// <summary>
    /// Uses PositionKey when it has text, else PositionId, both trimmed; e.g. PositionKey "  " with
    /// PositionId " 7 " gives "7".
    /// </summary>
    [JsonIgnore]
    public string EffectivePositionKey =>
        string.IsNullOrWhiteSpace(PositionKey)
            ? PositionId.Trim()
            : PositionKey.Trim();

    public string Token0Symbol { get; init; } = string.Empty;

    public string Token1Symbol { get; init; } = string.Empty;

    public PositionStrategyGoal StrategyGoal { get; init; }

    public string AccumulationTokenSymbol { get; init; } = string.Empty;

    public string FeeTargetTokenSymbol { get; init; } = string.Empty;

    public decimal TargetRangeWidthPercent { get; init; }

    public decimal RangeAlertThresholdPercent { get; init; }

    public TimeSpan SafetyDelay { get; init; }

    /// <summary>
    /// These serialized names write the same fields as the ignored Token0/Token1 properties, so a
    /// deserialized target can be read through either name.
    /// </summary>
    public decimal TargetUsdcAllocationPercent
    {
        get => _targetToken0AllocationPercent;
        init => _targetToken0AllocationPercent = value;
    }

    public decimal TargetCbBtcAllocationPercent
    {
        get => _targetToken1AllocationPercent;
        init => _targetToken1AllocationPercent = value;
    }

    [JsonIgnore]
    public decimal TargetToken0AllocationPercent
    {
        get => _targetToken0AllocationPercent;
        init => _targetToken0AllocationPercent = value;
    }

    [JsonIgnore]
    public decimal TargetToken1AllocationPercent
    {
        get => _targetToken1AllocationPercent;
        init => _targetToken1AllocationPercent = value;
    }

    public bool RebalanceWhenOutOfRange { get; init; }

    public TimeSpan OutOfRangeConfirmationDelay { get; init; }

    public decimal MaxEstimatedTransitionCostUsd { get; init; }

    public decimal MaxSlippagePercent { get; init; }

    /// <summary>
    /// Defaults to true, so settings built or deserialized without this value are simulation-only.
    /// </summary>
    public bool SimulationOnly { get; init; } = true;

    /// <summary>
    /// Both targets must be non-negative and sum to 100 within 0.01: 60 + 40.005 passes, 60 + 40.02
    /// fails, and the all-zero default fails.
    /// </summary>
    [JsonIgnore]
    public bool HasValidTargetAllocation =>
        TargetToken0AllocationPercent >= 0m &&
        TargetToken1AllocationPercent >= 0m &&
        Math.Abs((TargetToken0AllocationPercent + TargetToken1AllocationPercent) - 100m) <= 0.01m;

    [JsonIgnore]
    public bool HasAccumulationTarget =>
        StrategyGoal == PositionStrategyGoal.AccumulateToken &&
        !string.IsNullOrWhiteSpace(AccumulationTokenSymbol);

    /// <summary>
    /// Any goal besides the two named ones, including undefined enum values, gets the fee label.
    /// </summary>
    [JsonIgnore]
    public string StrategyGoalDisplayName =>
        StrategyGoal switch
        {
            PositionStrategyGoal.AccumulateToken => "Accumuler un token",
            PositionStrategyGoal.BalancedExposure => "Exposition equilibree",
            _ => "Maximiser les fees"
        };

    [JsonIgnore]
    public string EffectivePair
    {
        get
        {
            // Empty unless both symbols are set; there is no fallback pair string here.
            if (string.IsNullOrWhiteSpace(Token0Symbol) || string.IsNullOrWhiteSpace(Token1Symbol))
            {
                return string.Empty;
            }

            return $"{Token0Symbol} / {Token1Symbol}";
        }
    }
}
