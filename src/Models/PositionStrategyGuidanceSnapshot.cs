/*
 * Holds strategy guidance for a position: its goal and target tokens, the expected LP conversion
 * direction, an alignment verdict, and summary, explanation and advice texts.
 */
namespace LPGuardians.Models;

public sealed class PositionStrategyGuidanceSnapshot
{
    public PositionStrategyGoal StrategyGoal { get; init; }

    public string ObjectiveDisplayName { get; init; } = string.Empty;

    public string TargetTokenSymbol { get; init; } = string.Empty;

    public string FeeTargetTokenSymbol { get; init; } = string.Empty;

    public string ExpectedLpConversionTowardSymbol { get; init; } = string.Empty;

    public bool HasDirectionalAssessment { get; init; }

    public PositionStrategyAlignment Alignment { get; init; } = PositionStrategyAlignment.Neutral;

    public string Summary { get; init; } = string.Empty;

    public string Explanation { get; init; } = string.Empty;

    public string Guidance { get; init; } = string.Empty;

    /// <summary>
    /// Only Conflict sets this; Neutral, the default, and every other alignment leave it false.
    /// </summary>
    public bool NeedsAttention => Alignment == PositionStrategyAlignment.Conflict;
}
