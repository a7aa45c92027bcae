/*
 * Holds a guardian score with its recommendation, risk level and explanatory texts.
 */
namespace LPGuardians.Models;

public sealed class GuardianDecision
{
    public int Score { get; init; }
    public GuardianRecommendation Recommendation { get; init; }
    public GuardianRiskLevel RiskLevel { get; init; }
    public string Summary { get; init; } = string.Empty;
    public string Explanation { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a decision built without setting it claims sufficient data.
    /// </summary>
    public bool HasSufficientData { get; init; } = true;
    public bool IsRebalanceRecommended => Recommendation == GuardianRecommendation.Rebalance;
}
