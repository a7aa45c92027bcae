using System.Globalization;
using LPGuardians.Models;

namespace LPGuardians.Engine;

/// <summary>
/// Explains, for the candidate the accumulation optimizer kept, the smallest range the guardrails
/// allow and how its known minimum transition cost (the pool fee on the entry swap) compares with
/// the configured cap. Gas, slippage and price impact are never invented: they stay unquoted.
/// </summary>
public static class AccumulationRangeViabilityEvaluator
{
    /// <summary>
    /// Same margin as AccumulationRangeOptimizer: each side sits at least 10% further from the
    /// price than the alert threshold, and never under 1%.
    /// </summary>
    private const decimal AlertSafetyMultiplier = 1.10m;

    /// <summary>
    /// Same threshold as the optimizer: a swap of 0.000001 USD or less counts as no swap.
    /// </summary>
    private const decimal NegligibleSwapUsd = 0.000001m;

    /// <summary>
    /// Null when the cap does not apply: no accumulation target, or a negative (invalid) cap. The
    /// ratio is the candidate's lower distance over its upper distance, e.g. -4% / +6% gives 0.667.
    /// </summary>
    public static AccumulationRangeViabilityDetail? BuildMinimumTransitionCostDetail(
        ConcentratedLiquidityAccumulationSimulationSnapshot simulation,
        PositionStrategySettingsSnapshot settings,
        decimal lowerToUpperRatio)
    {
        ArgumentNullException.ThrowIfNull(simulation);
        ArgumentNullException.ThrowIfNull(settings);
        decimal cap = settings.MaxEstimatedTransitionCostUsd;
        if (!settings.HasAccumulationTarget || cap < 0m)
            return null;

        CultureInfo invariant = CultureInfo.InvariantCulture;
        decimal minimumSide = Math.Max(settings.RangeAlertThresholdPercent * AlertSafetyMultiplier, 1.0m);
        var lines = new List<string>
        {
            string.Format(invariant, "Marge minimale par borne : max({0:0.##} % x 1,10 ; 1 %) = {1:0.##} %", settings.RangeAlertThresholdPercent, minimumSide)
        };
        // The narrower side takes the minimum margin and the other keeps the candidate's ratio.
        if (lowerToUpperRatio > 0m)
        {
            decimal lower = lowerToUpperRatio >= 1m ? minimumSide * lowerToUpperRatio : minimumSide;
            decimal upper = lowerToUpperRatio >= 1m ? minimumSide : minimumSide / lowerToUpperRatio;
            lines.Add(lower < 100m
                ? string.Format(invariant, "Rapport bas/haut {0:0.###} : plus petite plage -{1:0.##} % / +{2:0.##} % = {3:0.##} %", lowerToUpperRatio, lower, upper, lower + upper)
                : string.Format(invariant, "Rapport bas/haut {0:0.###} : la borne basse atteindrait {1:0.##} %, aucune plage autorisée.", lowerToUpperRatio, lower));
        }
        else
        {
            lines.Add("Rapport bas/haut invalide : plus petite plage non calculable.");
        }

        if (!simulation.IsAvailable)
        {
            lines.Add(simulation.UnavailableReason);
            return new("COÛT MINIMAL DE TRANSITION — INDISPONIBLE (simulation impossible)", lines);
        }

        bool noSwap = simulation.SwapNotionalUsd <= NegligibleSwapUsd;
        decimal? knownMinimumCost = noSwap ? 0m : simulation.EstimatedSwapFeeUsd;
        lines.Add(noSwap
            ? "Swap d'entrée : aucun swap significatif"
            : string.Format(invariant, "Swap d'entrée : ~${0:N2} {1} → {2}", simulation.SwapNotionalUsd, simulation.SwapFromTokenSymbol, simulation.SwapToTokenSymbol));
        lines.Add(knownMinimumCost is decimal fee
            ? string.Format(invariant, "Coût minimal connu (fee pool) : ~${0:N3}", fee)
            : "Coût minimal connu (fee pool) : non résolu, fee pool inconnue");
        lines.Add(string.Format(invariant, "Plafond de coût de transition : ${0:N2}", cap));
        lines.Add("Gas, slippage et impact prix : non cotés");

        if (knownMinimumCost is not decimal knownCost)
            return new("COÛT MINIMAL DE TRANSITION — NON RÉSOLU", lines);
        if (knownCost > cap)
        {
            lines.Add(string.Format(invariant, "Dépassement avant gas : ${0:N3}", knownCost - cap));
            return new("COÛT MINIMAL DE TRANSITION — DÉPASSE LE PLAFOND", lines);
        }

        lines.Add(string.Format(invariant, "Reste sous le plafond pour gas, slippage et impact : ${0:N3}", cap - knownCost));
        return new("COÛT MINIMAL DE TRANSITION — SOUS LE PLAFOND (coût total encore inconnu)", lines);
    }
}

public sealed class AccumulationRangeViabilityDetail
{
    public AccumulationRangeViabilityDetail(string status, IReadOnlyList<string> lines)
    {
        Status = status;
        Lines = lines;
    }

    public string Status { get; }

    public IReadOnlyList<string> Lines { get; }
}
