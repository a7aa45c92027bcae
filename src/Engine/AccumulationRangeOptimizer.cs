/*
 * Picks a price range that favours building up the configured accumulation token, or returns an
 * unavailable snapshot that carries a reason. Optimize first checks the target token, the pool
 * price, a reliable Bull or Bear regime and a usable Guardian range. It then collects candidate
 * widths and side distances through the local AddRaw filter. Each surviving candidate becomes a
 * range snapshot, is run through ConcentratedLiquidityAccumulationSimulator.Simulate, and has its
 * known swap fee compared with the configured cost ceiling. A three-tier ordering picks the best
 * candidate, and the same tier flags choose the summary and explanation texts.
 */
using LPGuardians.Models;

namespace LPGuardians.Engine;

/// <summary>
/// Optimises an accumulation target over a bounded set of range candidates.
///
/// The search space is deliberately small and deterministic: reuse the Guardian
/// market-regime recommendation, then test symmetric ranges from the configured and
/// Guardian widths and safety-biased ranges derived from the same guardrails. Each
/// candidate still goes through the accumulation simulator and fee-cost guard before
/// it can be recommended.
/// </summary>
public static class AccumulationRangeOptimizer
{
    /// <summary>
    /// Widens the range alert threshold by 10% to get the minimum distance each bound must keep
    /// from the current price, so a candidate cannot start right at the alert line.
    /// </summary>
    private const decimal AlertSafetyMultiplier = 1.10m;

    public static AccumulationRangeOptimizationSnapshot Optimize(
        PortfolioSnapshot current,
        PositionStrategySettingsSnapshot settings,
        MarketRegimeAnalysisSnapshot marketRegime,
        MarketRegimeRangeRecommendationSnapshot guardianRange)
    {
        // Missing inputs are programming errors and throw, while the data problems below return an
        // unavailable snapshot instead.
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(marketRegime);
        ArgumentNullException.ThrowIfNull(guardianRange);

        if (!settings.HasAccumulationTarget)
        {
            return Unavailable("Aucun token d'accumulation n'est configure.");
        }

        string token0 = current.Position.Token0Symbol;
        string token1 = current.Position.Token1Symbol;
        // The symbol match ignores case. If both pool tokens match, the token0 branch wins in the
        // bias loop below.
        bool targetIsToken0 = string.Equals(settings.AccumulationTokenSymbol, token0, StringComparison.OrdinalIgnoreCase);
        bool targetIsToken1 = string.Equals(settings.AccumulationTokenSymbol, token1, StringComparison.OrdinalIgnoreCase);
        if (!targetIsToken0 && !targetIsToken1)
        {
            return Unavailable("Le token d'accumulation ne correspond pas a la paire active.");
        }

        // The price must be positive because it scales every candidate bound. A zero or negative
        // price would give meaningless or inverted bounds.
        if (current.PoolPrice is null || current.PoolPrice <= 0m)
        {
            return Unavailable("Prix de pool indisponible.");
        }

        // Only a reliable Bull or Bear regime passes; any other regime value stops the
        // optimisation.
        if (!marketRegime.HasReliableRegime ||
            marketRegime.Regime is not (MarketRegime.Bull or MarketRegime.Bear))
        {
            return Unavailable("Guardian attend un regime directionnel fiable avant d'optimiser une accumulation.");
        }

        if (!guardianRange.HasProposedRange || guardianRange.PriceOrientation == MarketPriceOrientation.Unknown)
        {
            return Unavailable("Orientation pool/marche insuffisamment fiable pour optimiser l'accumulation.");
        }

        decimal price = current.PoolPrice.Value;
        // Example: a 5% alert threshold gives 5.5% per side, and a 0.5% threshold gives 0.55%,
        // which is raised to the 1% floor.
        decimal minimumSideDistance = Math.Max(settings.RangeAlertThresholdPercent * AlertSafetyMultiplier, 1.0m);

        var rawCandidates = new List<(string Name, decimal TotalWidthPercent, decimal LowerDistancePercent, decimal UpperDistancePercent)>();

        // Gatekeeper for every candidate. It requires positive values, lower plus upper equal to
        // the width within 0.01, both sides at or above the safety margin, and a lower distance
        // under 100% so the minimum price stays positive. Near-duplicates within 0.01 on all three
        // values are dropped, so the first name added wins and the order of the calls below
        // matters.
        void AddRaw(string name, decimal width, decimal lower, decimal upper)
        {
            if (width <= 0m || lower <= 0m || upper <= 0m)
            {
                return;
            }

            if (Math.Abs(lower + upper - width) > 0.01m)
            {
                return;
            }

            if (lower < minimumSideDistance || upper < minimumSideDistance)
            {
                return;
            }

            if (lower >= 100m)
            {
                return;
            }

            if (!rawCandidates.Any(existing =>
                    Math.Abs(existing.TotalWidthPercent - width) <= 0.01m &&
                    Math.Abs(existing.LowerDistancePercent - lower) <= 0.01m &&
                    Math.Abs(existing.UpperDistancePercent - upper) <= 0.01m))
            {
                rawCandidates.Add((name, width, lower, upper));
            }
        }

        // Both widths are clamped to 0–100. A Guardian proposal wider than 100 is clamped while
        // its side distances are not, so that candidate then fails the sum check in AddRaw.
        decimal configuredWidth = Math.Clamp(settings.TargetRangeWidthPercent, 0m, 100m);
        decimal guardianWidth = Math.Clamp(guardianRange.ProposedTotalRangeWidthPercent, 0m, 100m);

        AddRaw(
            name: "Guardian regime",
            width: guardianWidth,
            lower: guardianRange.LowerDistancePercent,
            upper: guardianRange.UpperDistancePercent);

        // Splitting the width in half only gives sides at or above the margin when the width is at
        // least twice the margin, so narrower widths are skipped here.
        if (configuredWidth >= minimumSideDistance * 2m)
        {
            AddRaw(
                name: "Configuree symetrique",
                width: configuredWidth,
                lower: configuredWidth / 2m,
                upper: configuredWidth / 2m);
        }

        if (guardianWidth >= minimumSideDistance * 2m)
        {
            AddRaw(
                name: "Guardian symetrique",
                width: guardianWidth,
                lower: guardianWidth / 2m,
                upper: guardianWidth / 2m);
        }

        // Distinct avoids building the same bias candidate twice when the configured and Guardian
        // widths are equal.
        foreach (decimal width in new[] { configuredWidth, guardianWidth }.Distinct())
        {
            if (width < minimumSideDistance * 2m)
            {
                continue;
            }

            // Example: width 20 and margin 5.5 give an opposite side of 14.5. A token0 target puts
            // the 5.5 margin below the price (lower 5.5, upper 14.5), and a token1 target mirrors
            // this.
            decimal oppositeSide = width - minimumSideDistance;
            if (targetIsToken0)
            {
                AddRaw("Biais exposition cible", width, minimumSideDistance, oppositeSide);
            }
            else
            {
                AddRaw("Biais exposition cible", width, oppositeSide, minimumSideDistance);
            }
        }

        if (rawCandidates.Count == 0)
        {
            return Unavailable("Aucune range candidate ne respecte la marge de securite autour du prix courant.");
        }

        var candidates = new List<AccumulationRangeOptimizationCandidateSnapshot>(rawCandidates.Count);
        foreach ((string name, decimal totalWidthPercent, decimal lowerDistancePercent, decimal upperDistancePercent) in rawCandidates)
        {
            // Example: price 2000 with lower 5.5 and upper 14.5 gives a minimum of 1890 and a
            // maximum of 2290.
            decimal minPrice = price * (1m - lowerDistancePercent / 100m);
            decimal maxPrice = price * (1m + upperDistancePercent / 100m);
            if (minPrice <= 0m || maxPrice <= minPrice)
            {
                continue;
            }

            // The regime, confidence and orientation are copied from the inputs, so the simulator
            // sees the candidate as if Guardian had proposed it. BaseRangeWidthPercent is set to
            // the configured width.
            var rangeSnapshot = new MarketRegimeRangeRecommendationSnapshot
            {
                Regime = marketRegime.Regime,
                ConfidenceScore = marketRegime.ConfidenceScore,
                PriceOrientation = guardianRange.PriceOrientation,
                BaseRangeWidthPercent = configuredWidth,
                ProposedTotalRangeWidthPercent = totalWidthPercent,
                LowerDistancePercent = lowerDistancePercent,
                UpperDistancePercent = upperDistancePercent,
                ProposedMinPrice = minPrice,
                ProposedMaxPrice = maxPrice,
                IsRegimeAware = true,
                UsesAsymmetry = Math.Abs(lowerDistancePercent - upperDistancePercent) > 0.01m,
                Summary = name,
                Explanation = "Candidate analytique derivee des garde-fous Guardian."
            };

            ConcentratedLiquidityAccumulationSimulationSnapshot simulation =
                ConcentratedLiquidityAccumulationSimulator.Simulate(current, settings, marketRegime, rangeSnapshot);
            // Candidates the simulator cannot evaluate are dropped silently; only when all are
            // dropped does the method report unavailability.
            if (!simulation.IsAvailable)
            {
                continue;
            }

            // A swap notional at or below 0.000001 USD counts as no swap, so its minimum cost is
            // known to be zero. Otherwise the cost is known only when the pool fee estimate
            // exists.
            bool hasKnownMinimumTransitionCost = simulation.SwapNotionalUsd <= 0.000001m ||
                                                 simulation.EstimatedSwapFeeUsd is not null;
            decimal? knownMinimumTransitionCostUsd = simulation.SwapNotionalUsd <= 0.000001m
                ? 0m
                : simulation.EstimatedSwapFeeUsd;
            // The limit is flagged only when a known cost is strictly above the configured
            // ceiling. An unknown cost is never flagged here.
            bool knownMinimumTransitionCostExceedsLimit = knownMinimumTransitionCostUsd is decimal knownCost &&
                                                          knownCost > settings.MaxEstimatedTransitionCostUsd;

            candidates.Add(new AccumulationRangeOptimizationCandidateSnapshot
            {
                Name = name,
                TotalWidthPercent = totalWidthPercent,
                LowerDistancePercent = lowerDistancePercent,
                UpperDistancePercent = upperDistancePercent,
                MinPrice = minPrice,
                MaxPrice = maxPrice,
                MeetsRangeGuardrails = true,
                HasKnownMinimumTransitionCost = hasKnownMinimumTransitionCost,
                KnownMinimumTransitionCostExceedsLimit = knownMinimumTransitionCostExceedsLimit,
                Simulation = simulation
            });
        }

        if (candidates.Count == 0)
        {
            return Unavailable("Les ranges candidates n'ont pas pu etre simulees avec les donnees disponibles.");
        }

        var mechanicallyFavorable = candidates
            .Where(c => c.IsMechanicallyFavorable)
            .ToList();
        var costEligible = mechanicallyFavorable
            .Where(c => c.IsEligibleForAccumulationRecommendation)
            .ToList();

        bool hasMechanicallyFavorableCandidate = mechanicallyFavorable.Count > 0;
        bool hasCostEligibleFavorableCandidate = costEligible.Count > 0;
        AccumulationRangeOptimizationCandidateSnapshot best;

        // First tier: among favourable, cost-eligible candidates, take the highest ranking target
        // amount, breaking ties with the smaller swap notional.
        if (hasCostEligibleFavorableCandidate)
        {
            best = costEligible
                .OrderByDescending(c => c.RankingTargetAmount)
                .ThenBy(c => c.Simulation.SwapNotionalUsd)
                .First();
        }
        else if (hasMechanicallyFavorableCandidate)
        {
            // Second tier: favourable candidates with an unknown cost sort first (0 before 1),
            // then the lowest known cost with null treated as the maximum, then the highest
            // ranking amount.
            best = mechanicallyFavorable
                .OrderBy(c => c.HasKnownMinimumTransitionCost ? 1 : 0)
                .ThenBy(c => c.KnownMinimumTransitionCostUsd ?? decimal.MaxValue)
                .ThenByDescending(c => c.RankingTargetAmount)
                .First();
        }
        else
        {
            // Third tier: no favourable candidate exists, so the candidate that retains the most
            // is reported purely for comparison, using the same ordering as the first tier.
            best = candidates
                .OrderByDescending(c => c.RankingTargetAmount)
                .ThenBy(c => c.Simulation.SwapNotionalUsd)
                .First();
        }

        // The texts follow the same three tiers. In the second tier, the branch depends on whether
        // the chosen candidate's minimum cost is known.
        string accumulationSummary = hasCostEligibleFavorableCandidate
            ? "Une range sure testee favorise mecaniquement " + settings.AccumulationTokenSymbol + "."
            : hasMechanicallyFavorableCandidate && best.HasKnownMinimumTransitionCost
                ? "Une range favorise mecaniquement " + settings.AccumulationTokenSymbol + ", mais son cout minimum connu depasse deja la limite configuree."
                : hasMechanicallyFavorableCandidate
                    ? "Une range favorise mecaniquement " + settings.AccumulationTokenSymbol + ", mais le garde-fou de cout minimum est non resolu."
                : "Aucune range sure testee ne transforme le regime actuel en accumulation de " + settings.AccumulationTokenSymbol + ".";
        string accumulationExplanation = hasCostEligibleFavorableCandidate
            ? $"Parmi {candidates.Count} candidates derivees des garde-fous Guardian, '{best.Name}' conserve au moins {minimumSideDistance:0.##}% de marge de chaque cote et donne la meilleure quantite de {settings.AccumulationTokenSymbol} dans le scenario mecanique du regime. Le cout minimum connu ne depasse pas a lui seul le plafond configure, mais le cout total reste inconnu tant que gas, slippage et impact prix ne sont pas quotes."
            : hasMechanicallyFavorableCandidate
                ? best.HasKnownMinimumTransitionCost
                    ? best.KnownMinimumTransitionCostUsd is decimal knownMinimumCost
                        ? "La meilleure candidate mecaniquement favorable est bloquee : fee connue ~$" + knownMinimumCost.ToString("0.###") +
                          " > plafond $" + settings.MaxEstimatedTransitionCostUsd.ToString("0.00") + ". Le cout total est necessairement au moins aussi eleve et reste incomplet tant que gas, slippage et impact prix ne sont pas quotes."
                        : "Les candidates mecaniquement favorables ne sont pas recommandables avec les garde-fous de cout disponibles."
                    : "La candidate '" + best.Name + "' exige un swap d'entree, mais sa fee pool n'est pas disponible. " +
                      "Guardian refuse de la presenter comme recommandable tant que ce cout minimum n'est pas quantifiable. " +
                      "Le cout total reste egalement inconnu."
                : $"Guardian a compare {candidates.Count} candidates sans violer la marge minimale de {minimumSideDistance:0.##}% par borne. '{best.Name}' est seulement la meilleure retention parmi les candidates testees ; elle ne doit pas etre presentee comme une recommandation d'accumulation.";

        // Every candidate that was simulated is returned, not only the best one, so callers can
        // show the full comparison.
        return new AccumulationRangeOptimizationSnapshot
        {
            IsAvailable = true,
            TargetTokenSymbol = settings.AccumulationTokenSymbol,
            MinimumSideDistancePercent = minimumSideDistance,
            Candidates = candidates,
            BestCandidate = best,
            HasMechanicallyFavorableCandidate = hasMechanicallyFavorableCandidate,
            HasCostEligibleFavorableCandidate = hasCostEligibleFavorableCandidate,
            Summary = accumulationSummary,
            Explanation = accumulationExplanation
        };
    }

    /// <summary>
    /// Builds the result for every rejection path. Summary stays fixed, and the specific reason
    /// appears in both UnavailableReason and Explanation.
    /// </summary>
    private static AccumulationRangeOptimizationSnapshot Unavailable(string reason) => new()
    {
        IsAvailable = false,
        UnavailableReason = reason,
        Summary = "Optimisation d'accumulation indisponible.",
        Explanation = reason
    };
}
