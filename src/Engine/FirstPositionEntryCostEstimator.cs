/*
 * Turns a pool's raw fee tier into a percentage and packages it with cost fields whose USD amounts
 * are all left null. The entry simulation only decides which status and wording are used; its
 * token amounts are never read.
 */
using LPGuardians.Models;

namespace LPGuardians.Engine;

/// <summary>
/// Prépare la section coûts sans inventer une conversion wallet ou un devis de
/// swap. Les frais DEX connus sont exposés en pourcentage seulement.
/// </summary>
public static class FirstPositionEntryCostEstimator
{
    public static FirstPositionEntryCostEstimateSnapshot Estimate(
        PoolDiscoverySnapshot pool,
        FirstPositionClmmEntrySimulationSnapshot entrySimulation)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(entrySimulation);

        decimal? poolFeePercent = TryResolvePoolFeePercent(pool);
        // Even when the entry simulation is unavailable, the resolved fee is still reported.
        if (!entrySimulation.IsAvailable)
        {
            return new FirstPositionEntryCostEstimateSnapshot
            {
                PoolFeePercent = poolFeePercent,
                Status = "COUTS NON QUANTIFIABLES",
                Summary = poolFeePercent is null
                    ? "Fee de pool et cout d'entree non quantifiables."
                    : $"Fee de pool observee : {poolFeePercent.Value:0.####}% ; cout d'entree non quantifiable.",
                Explanation = "La composition CLMM d'entree n'est pas disponible. Guardian ne fabrique aucun montant de swap, gas, slippage ou impact prix."
            };
        }

        string feeText = poolFeePercent is null
            ? "fee de pool non resolue"
            : $"fee de pool {poolFeePercent.Value:0.####}% connue";
        return new FirstPositionEntryCostEstimateSnapshot
        {
            PoolFeePercent = poolFeePercent,
            SwapNotionalUsd = null,
            EstimatedSwapFeeUsd = null,
            GasUsd = null,
            SlippageUsd = null,
            PriceImpactUsd = null,
            Status = "COUT TOTAL INCONNU",
            Summary = $"{feeText} ; montant a reallouer inconnu tant que la composition initiale du wallet n'est pas fournie.",
            Explanation = "Le capital USD et la composition CLMM cible ne suffisent pas a connaitre le swap necessaire. Gas, slippage et impact prix restent non cotes. Aucun cout total n'est invente."
        };
    }

    /// <summary>
    /// The fee is resolved only when the protocol key or name contains "uniswap" or "pancake" after
    /// lowercasing; a null part concatenates as empty text. The raw tier is read in hundredths of a
    /// basis point, so 3000 becomes 0.3% and 500 becomes 0.05%. A value above 1,000,000, which
    /// would exceed 100%, is rejected.
    /// </summary>
    private static decimal? TryResolvePoolFeePercent(PoolDiscoverySnapshot pool)
    {
        if (pool.FeeTierRaw is null || pool.FeeTierRaw < 0m) return null;
        string source = (pool.ProtocolKey + " " + pool.ProtocolName).ToLowerInvariant();
        bool isUniswapFamily =
            source.Contains("uniswap") ||
            source.Contains("pancake");
        if (!isUniswapFamily) return null;

        decimal raw = pool.FeeTierRaw.Value;
        if (raw > 1_000_000m) return null;
        return raw / 10_000m;
    }
}
