namespace LPGuardians.Models;

/// <summary>
/// Résultat lecture et préparation uniquement pour une recherche mécanique d'élargissement de range.
///
/// Sécurité : aucune propriété de cet objet ne signe ni n'envoie de transaction.
/// </summary>
public sealed class AccumulationRangeOptimizationSnapshot
{
    public bool IsAvailable { get; init; }

    public string UnavailableReason { get; init; } = string.Empty;

    public string TargetTokenSymbol { get; init; } = string.Empty;

    public decimal MinimumSideDistancePercent { get; init; }

    public AccumulationRangeOptimizationCandidateSnapshot? BestCandidate { get; init; }

    /// <summary>
    /// The cost-blocked and cost-unknown flags below both require this flag and the absence of a
    /// cost-eligible candidate; they look only at BestCandidate.
    /// </summary>
    public bool HasMechanicallyFavorableCandidate { get; init; }

    /// <summary>
    /// Candidat avantageux par mécanique LP ET dont le coût minimum connu ne dépasse
    /// pas le plafond. Il peut être recommandé pour le pilotage automatique.
    /// </summary>
    public bool HasCostEligibleFavorableCandidate { get; init; }

    /// <summary>
    /// Candidat avantageux estimé par la simulation, mais dont le coût minimum connu
    /// dépasse le plafond de frais LP. Il ne peut ni être recommandé ni rebalancé.
    /// </summary>
    public bool HasMechanicallyFavorableButCostBlockedCandidate =>
        HasMechanicallyFavorableCandidate &&
        !HasCostEligibleFavorableCandidate &&
        BestCandidate?.KnownMinimumTransitionCostExceedsLimit == true;

    /// <summary>
    /// Candidat avantageux par mécanique LP, mais dont aucun coût minimum n'est encore
    /// connu. Le bot reste en attente de quote/coût complet et ne peut pas conclure seul.
    /// </summary>
    public bool HasMechanicallyFavorableButCostUnknownCandidate =>
        HasMechanicallyFavorableCandidate &&
        !HasCostEligibleFavorableCandidate &&
        BestCandidate?.HasKnownMinimumTransitionCost == false;

    /// <summary>
    /// A recommendation needs an available result, a cost-eligible favorable candidate and a
    /// BestCandidate that is not null.
    /// </summary>
    public bool CanRecommendForAccumulation => IsAvailable && HasCostEligibleFavorableCandidate && BestCandidate is not null;

    public IReadOnlyList<AccumulationRangeOptimizationCandidateSnapshot> Candidates { get; init; } =
        Array.Empty<AccumulationRangeOptimizationCandidateSnapshot>();

    public string Summary { get; init; } = string.Empty;

    public string Explanation { get; init; } = string.Empty;
}

public sealed class AccumulationRangeOptimizationCandidateSnapshot
{
    public string Name { get; init; } = string.Empty;

    public decimal TotalWidthPercent { get; init; }

    public decimal LowerDistancePercent { get; init; }

    public decimal UpperDistancePercent { get; init; }

    public decimal MinPrice { get; init; }

    public decimal MaxPrice { get; init; }

    public bool MeetsRangeGuardrails { get; init; }

    public bool KnownMinimumTransitionCostExceedsLimit { get; init; }

    public bool HasKnownMinimumTransitionCost { get; init; }

    /// <summary>
    /// A null DirectionalFavorsTargetAccumulation counts as not favorable.
    /// </summary>
    public bool IsMechanicallyFavorable =>
        Simulation.HasDirectionalScenario &&
        Simulation.DirectionalFavorsTargetAccumulation == true;

    /// <summary>
    /// An unknown cost is never eligible; the cost must be known and within the limit.
    /// </summary>
    public bool IsEligibleForAccumulationRecommendation =>
        IsMechanicallyFavorable &&
        HasKnownMinimumTransitionCost &&
        !KnownMinimumTransitionCostExceedsLimit;

    public decimal? KnownMinimumTransitionCostUsd
    {
        get
        {
            if (!HasKnownMinimumTransitionCost)
            {
                return null;
            }

            // A swap notional of 0.000001 USD or less counts as no swap, so the known cost is 0
            // whatever fee estimate is stored.
            return Simulation.SwapNotionalUsd <= 0.000001m
                ? 0m
                : Simulation.EstimatedSwapFeeUsd;
        }
    }

    /// <summary>
    /// Missing amounts rank as decimal.MinValue, so those candidates sort last in a descending
    /// ranking. The directional amount is used whenever that scenario exists.
    /// </summary>
    public decimal RankingTargetAmount =>
        Simulation.HasDirectionalScenario
            ? Simulation.DirectionalTargetAmount ?? decimal.MinValue
            : Simulation.ProposedEntryTargetAmount ?? decimal.MinValue;

    public ConcentratedLiquidityAccumulationSimulationSnapshot Simulation { get; init; } = new();
}
