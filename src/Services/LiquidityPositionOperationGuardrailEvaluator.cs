/*
 * Checks a proposed liquidity operation's transition cost and slippage against the caps in the
 * strategy settings and returns a status with a summary. The checks run in a fixed order, and the
 * first match wins. First come negative caps, negative inputs, and a total below the known
 * minimum, all Unresolved. Next come a known minimum above the cost cap, a total above it, and
 * slippage above its cap, all Blocked. Only when both total cost and slippage are given and within
 * their caps is the result Passed; a missing figure leaves it Unresolved.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public sealed class LiquidityPositionOperationGuardrailEvaluation
{
    public LiquidityPositionOperationGuardrailStatus Status { get; init; }
    public string Summary { get; init; } = string.Empty;
    /// <summary>
    /// Unresolved and Blocked both give false, so callers must not treat "not blocked" as ready.
    /// </summary>
    public bool IsReadyForExternalConfirmation => Status == LiquidityPositionOperationGuardrailStatus.Passed;
}

public static class LiquidityPositionOperationGuardrailEvaluator
{
    public static LiquidityPositionOperationGuardrailEvaluation Evaluate(
        PositionStrategySettingsSnapshot settings,
        decimal? knownMinimumTransitionCostUsd = null,
        decimal? estimatedTotalTransitionCostUsd = null,
        decimal? estimatedSlippagePercent = null)
    {
        // A null settings object throws at once instead of being reported as Unresolved.
        ArgumentNullException.ThrowIfNull(settings);

        decimal maxCost = settings.MaxEstimatedTransitionCostUsd;
        decimal maxSlippage = settings.MaxSlippagePercent;
        if (maxCost < 0m || maxSlippage < 0m)
        {
            return new()
            {
                Status = LiquidityPositionOperationGuardrailStatus.Unresolved,
                Summary = "Contrôle Guardian invalide : un plafond de coût ou de slippage négatif est configuré. Corrigez les paramètres avant toute préparation d'opération."
            };
        }

        // Any negative input, such as a slippage of -0.1, rejects the whole quote before any cap
        // is compared.
        if ((knownMinimumTransitionCostUsd.HasValue && knownMinimumTransitionCostUsd.Value < 0m)
            || (estimatedTotalTransitionCostUsd.HasValue && estimatedTotalTransitionCostUsd.Value < 0m)
            || (estimatedSlippagePercent.HasValue && estimatedSlippagePercent.Value < 0m))
        {
            return new()
            {
                Status = LiquidityPositionOperationGuardrailStatus.Unresolved,
                Summary = "Contrôle Guardian invalide : une donnée de coût ou de slippage négative a été reçue. La quote est rejetée et doit être recalculée depuis une source fiable."
            };
        }

        // A quoted total of 3 against a known minimum of 4 is contradictory, so the result is
        // Unresolved, not a pass.
        if (knownMinimumTransitionCostUsd.HasValue
            && estimatedTotalTransitionCostUsd.HasValue
            && estimatedTotalTransitionCostUsd.Value < knownMinimumTransitionCostUsd.Value)
        {
            return new()
            {
                Status = LiquidityPositionOperationGuardrailStatus.Unresolved,
                Summary = $"Contrôle Guardian incohérent : coût total coté ~${estimatedTotalTransitionCostUsd.Value:0.###} inférieur au coût minimum read-only déjà connu ~${knownMinimumTransitionCostUsd.Value:0.###}. La quote est rejetée."
            };
        }

        // The known minimum alone can block: with a minimum of 12 and a cap of 10, the result is
        // Blocked even with no total quoted.
        if (knownMinimumTransitionCostUsd.HasValue && maxCost >= 0m && knownMinimumTransitionCostUsd.Value > maxCost)
        {
            return new()
            {
                Status = LiquidityPositionOperationGuardrailStatus.Blocked,
                Summary = $"BLOQUÉ : coût minimum read-only ~${knownMinimumTransitionCostUsd.Value:0.###} dépasse déjà le plafond ${maxCost:0.00}. Coût total et slippage réel non encore quantifiés."
            };
        }

        // The comparison is strict, so a total exactly equal to the cap is not blocked.
        if (estimatedTotalTransitionCostUsd.HasValue && maxCost >= 0m && estimatedTotalTransitionCostUsd.Value > maxCost)
        {
            return new()
            {
                Status = LiquidityPositionOperationGuardrailStatus.Blocked,
                Summary = $"BLOQUÉ : coût total coté ~${estimatedTotalTransitionCostUsd.Value:0.###} dépasse le plafond ${maxCost:0.00}."
            };
        }

        // With a cap of 0.5 and a quoted slippage of 0.8, the result is Blocked.
        if (maxSlippage >= 0m && estimatedSlippagePercent.HasValue && estimatedSlippagePercent.Value > maxSlippage)
        {
            return new()
            {
                Status = LiquidityPositionOperationGuardrailStatus.Blocked,
                Summary = $"BLOQUÉ : slippage coté ~{estimatedSlippagePercent.Value:0.###}% dépasse le plafond {maxSlippage:0.###}%."
            };
        }

        // A known minimum under the cap is never enough by itself; both the total and the slippage
        // must be quantified to pass.
        bool canPass = estimatedTotalTransitionCostUsd.HasValue && estimatedSlippagePercent.HasValue;
        if (!canPass)
        {
            string knownPart = knownMinimumTransitionCostUsd.HasValue
                ? $"Coût minimum read-only ~${knownMinimumTransitionCostUsd.Value:0.###} sous le plafond ${maxCost:0.00}, mais "
                : "Contrôle Guardian incomplet : ";
            // The missing part names whichever of total cost and slippage is absent, or both.
            string missing = !estimatedTotalTransitionCostUsd.HasValue && !estimatedSlippagePercent.HasValue
                ? "coût total et slippage réel restent non quantifiés."
                : !estimatedTotalTransitionCostUsd.HasValue
                    ? "coût total réel non quantifié."
                    : "slippage réel non quantifié.";
            string configuredLimits = $" Plafonds configurés : ${maxCost:0.00} coût max" + (maxSlippage >= 0m ? $" • {maxSlippage:0.00}% slippage max." : ".");
            return new()
            {
                Status = LiquidityPositionOperationGuardrailStatus.Unresolved,
                Summary = knownPart + missing + configuredLimits
            };
        }

        // Costs are shown with up to three decimals and the cost cap with two.
        return new()
        {
            Status = LiquidityPositionOperationGuardrailStatus.Passed,
            Summary = $"Guardian validé : coût total coté ~${estimatedTotalTransitionCostUsd!.Value:0.###} sous le plafond ${maxCost:0.00}" + (maxSlippage >= 0m ? $" et slippage coté ~{estimatedSlippagePercent!.Value:0.###}% sous le plafond {maxSlippage:0.###}%." : ".")
        };
    }
}
