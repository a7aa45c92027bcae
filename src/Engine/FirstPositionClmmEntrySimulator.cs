/*
 * Builds a symmetric range around the pool's current price for a given USD capital and splits that
 * capital into token0 and token1 amounts. It relies on
 * ConcentratedLiquidityAccumulationSimulator.TryGetUnitAmounts for the unit composition and scales
 * that unit so its USD value matches the capital. Any failed check returns an Unavailable snapshot
 * with a reason; only a null pool throws.
 */
using LPGuardians.Models;

namespace LPGuardians.Engine;

/// <summary>
/// Simule l'entrée d'un premier capital dans une paire sélectionnée, sans
/// transaction, sans allocation wallet et sans projection de prix futur.
/// </summary>
public static class FirstPositionClmmEntrySimulator
{
    public static FirstPositionClmmEntrySimulationSnapshot Simulate(
        PoolDiscoverySnapshot pool,
        decimal capitalUsd,
        decimal rangeWidthPercent)
    {
        ArgumentNullException.ThrowIfNull(pool);
        if (capitalUsd <= 0m)
            return Unavailable("Capital invalide.");
        if (pool.PoolPrice is null or <= 0m)
            return Unavailable("Prix de pool indisponible.");
        if (pool.Token0.PriceUsd is null || pool.Token1.PriceUsd is null ||
            pool.Token0.PriceUsd <= 0m || pool.Token1.PriceUsd <= 0m)
        {
            return Unavailable("Prix USD des deux tokens indispensables pour calculer la composition d'entree.");
        }
        // The width is split evenly across both sides, so keeping it below 200 keeps each side
        // below 100% and the lower bound positive. Example: a width of 20 around a price of 2000
        // gives 10% per side, a range of 1800 to 2200.
        if (rangeWidthPercent <= 0m || rangeWidthPercent >= 200m)
            return Unavailable("Largeur de range invalide.");

        decimal lowerDistance = rangeWidthPercent / 2m;
        decimal upperDistance = rangeWidthPercent / 2m;
        decimal current = pool.PoolPrice.Value;
        decimal minPrice = current * (1m - lowerDistance / 100m);
        decimal maxPrice = current * (1m + upperDistance / 100m);
        if (minPrice <= 0m || maxPrice <= minPrice)
            return Unavailable("Bornes de range invalides.");

        // The current price sits strictly inside this range, so both unit amounts are expected to
        // be positive.
        if (!ConcentratedLiquidityAccumulationSimulator.TryGetUnitAmounts(
                current, minPrice, maxPrice, out decimal unit0, out decimal unit1))
        {
            return Unavailable("La composition CLMM ne peut pas etre calculee pour cette range.");
        }

        decimal price0 = pool.Token0.PriceUsd.Value;
        decimal price1 = pool.Token1.PriceUsd.Value;
        decimal unitValue = unit0 * price0 + unit1 * price1;
        if (unitValue <= 0m)
            return Unavailable("Valeur unitaire CLMM invalide.");

        // Example: 1000 USD of capital and a unit worth 40 USD give 25 units, and each token
        // amount is 25 times its unit amount.
        decimal liquidityEquivalent = capitalUsd / unitValue;
        decimal token0 = unit0 * liquidityEquivalent;
        decimal token1 = unit1 * liquidityEquivalent;
        decimal value0 = token0 * price0;
        decimal value1 = token1 * price1;
        decimal total = value0 + value1;
        if (total <= 0m)
            return Unavailable("Composition d'entree sans valeur exploitable.");

        // The two percentages add up to 100 apart from rounding, since total is their shared
        // denominator.
        decimal allocation0 = value0 / total * 100m;
        decimal allocation1 = value1 / total * 100m;
        // A blank pair symbol is replaced by a generic label so the summary text always reads
        // correctly.
        string pair = string.IsNullOrWhiteSpace(pool.PairSymbol)
            ? "la paire selectionnee"
            : pool.PairSymbol;

        return new FirstPositionClmmEntrySimulationSnapshot
        {
            IsAvailable = true,
            CapitalUsd = capitalUsd,
            RangeWidthPercent = rangeWidthPercent,
            LowerDistancePercent = lowerDistance,
            UpperDistancePercent = upperDistance,
            MinPrice = minPrice,
            CurrentPoolPrice = current,
            MaxPrice = maxPrice,
            Token0Amount = token0,
            Token1Amount = token1,
            Token0ValueUsd = value0,
            Token1ValueUsd = value1,
            Token0AllocationPercent = allocation0,
            Token1AllocationPercent = allocation1,
            Summary = $"Composition d'entree CLMM calculee pour {pair}.",
            Explanation =
                $"Range symetrique de {rangeWidthPercent:0.##}% autour du prix de pool observe. " +
                $"Le capital de ${capitalUsd:0.##} est uniquement mis a l'echelle selon la formule CLMM. " +
                "Aucun prix futur, rendement, gas, slippage ou impact prix n'est suppose."
        };
    }

    private static FirstPositionClmmEntrySimulationSnapshot Unavailable(string reason) => new()
    {
        IsAvailable = false,
        UnavailableReason = reason,
        Summary = "Simulation d'entree CLMM indisponible.",
        Explanation = reason
    };
}
