/*
 * Converts a position's current USD value into the token amounts a proposed price range would hold
 * at today's pool price, using the concentrated-liquidity amount formulas, and reports the swap
 * needed to reach that mix. Simulate validates its inputs and asks TryGetUnitAmounts for the token
 * amounts of one unit of liquidity. It scales that unit until its USD value equals the position's
 * value, then derives allocation percentages, swap direction and an estimated swap fee. When an
 * accumulation token is configured and the regime is Bull or Bear with a known orientation, it
 * calls TryGetUnitAmounts again at the boundary matching the regime, with the same liquidity, to
 * show how much of that token would be held there. Failed checks return an Unavailable snapshot
 * carrying a reason; only null arguments throw.
 */
using LPGuardians.Models;

namespace LPGuardians.Engine;

public static class ConcentratedLiquidityAccumulationSimulator
{
    public static ConcentratedLiquidityAccumulationSimulationSnapshot Simulate(
        PortfolioSnapshot current,
        PositionStrategySettingsSnapshot settings,
        MarketRegimeAnalysisSnapshot marketRegime,
        MarketRegimeRangeRecommendationSnapshot rangeRecommendation)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(marketRegime);
        ArgumentNullException.ThrowIfNull(rangeRecommendation);

        // Checked before anything else; the proposed bounds are read with .Value further down only
        // after this gate has passed.
        if (!rangeRecommendation.HasProposedRange)
            return Unavailable("Aucune range proposee exploitable.");
        if (current.PoolPrice is null or <= 0m)
            return Unavailable("Prix de pool indisponible.");
        // Zero token amounts are accepted, which allows a one-sided position, but zero USD prices
        // are rejected because they act as divisors and multipliers below.
        if (current.Token0Amount is null || current.Token1Amount is null ||
            current.Token0PriceUsd is null || current.Token1PriceUsd is null ||
            current.Token0Amount < 0m || current.Token1Amount < 0m ||
            current.Token0PriceUsd <= 0m || current.Token1PriceUsd <= 0m)
        {
            return Unavailable("Quantites ou prix USD des tokens indisponibles.");
        }

        decimal minPrice = rangeRecommendation.ProposedMinPrice!.Value;
        decimal maxPrice = rangeRecommendation.ProposedMaxPrice!.Value;
        decimal poolPrice = current.PoolPrice.Value;
        if (minPrice <= 0m || maxPrice <= minPrice || poolPrice <= 0m)
            return Unavailable("Bornes de prix invalides.");

        decimal price0 = current.Token0PriceUsd!.Value;
        decimal price1 = current.Token1PriceUsd!.Value;
        // The ratio of USD prices is the number of token1 one token0 is worth, and the pool price
        // must lie within 20% of it. With price0 2000 and price1 1 the ratio is 2000: a pool price
        // of 2100 deviates by 0.05 and passes, while an inverted quote of 0.0005 deviates by about
        // 1 and is rejected.
        decimal token0UsdPerToken1 = price0 / price1;
        if (token0UsdPerToken1 <= 0m ||
            Math.Abs(poolPrice / token0UsdPerToken1 - 1m) > 0.20m)
        {
            return Unavailable("Orientation du prix de pool incompatible avec l'ordre token0/token1.");
        }

        // USD values reported on the snapshot take precedence, and amount times price is used only
        // when they are missing.
        decimal value0 = current.Token0ValueUsd ?? (current.Token0Amount.Value * price0);
        decimal value1 = current.Token1ValueUsd ?? (current.Token1Amount.Value * price1);
        decimal totalValueUsd = value0 + value1;
        if (totalValueUsd <= 0m)
            return Unavailable("Valeur de position indisponible.");

        // These are the unit amounts at the current pool price, so they describe the composition
        // needed at entry.
        if (!TryGetUnitAmounts(poolPrice, minPrice, maxPrice, out decimal unit0, out decimal unit1))
            return Unavailable("La composition de la range proposee ne peut pas etre calculee.");

        decimal unitValueUsd = unit0 * price0 + unit1 * price1;
        if (unitValueUsd <= 0m)
            return Unavailable("Valeur unitaire de liquidite invalide.");

        // Example: a position worth 1000 USD and a unit worth 50 USD give 20 units. The proposed
        // amounts are 20 times the unit amounts, so the proposed total equals the current total
        // apart from rounding.
        decimal liquidityEquivalent = totalValueUsd / unitValueUsd;
        decimal proposedToken0 = liquidityEquivalent * unit0;
        decimal proposedToken1 = liquidityEquivalent * unit1;
        decimal proposedValue0 = proposedToken0 * price0;
        decimal proposedValue1 = proposedToken1 * price1;
        decimal proposedTotal = proposedValue0 + proposedValue1;
        decimal token0Allocation = proposedTotal > 0m ? proposedValue0 / proposedTotal * 100m : 0m;
        decimal token1Allocation = proposedTotal > 0m ? proposedValue1 / proposedTotal * 100m : 0m;

        // A positive delta means more token0 value is needed, so the swap goes from token1 to
        // token0, and a negative delta means the reverse. Example: holding 700 USD of token0
        // against a target of 500 gives -200, a swap of 200 USD from token0 to token1. Because the
        // total value is kept, one leg measures the whole swap.
        decimal token0Delta = proposedValue0 - value0;
        decimal swapNotionalUsd = Math.Abs(token0Delta);
        string token0Symbol = current.Position.Token0Symbol;
        string token1Symbol = current.Position.Token1Symbol;
        string swapFrom = string.Empty;
        string swapTo = string.Empty;
        // Below this threshold the swap symbols stay empty, but the tiny notional is still
        // reported.
        const decimal negligibleSwapThresholdUsd = 0.000001m;
        if (swapNotionalUsd > negligibleSwapThresholdUsd)
        {
            if (token0Delta < 0m)
            {
                swapFrom = token0Symbol;
                swapTo = token1Symbol;
            }
            else
            {
                swapFrom = token1Symbol;
                swapTo = token0Symbol;
            }
        }

        // The fee is in percent, so 0.3 on a 200 USD swap gives 0.6 USD. The result is null when
        // the fee is unknown or negative.
        decimal? estimatedSwapFee = current.PoolSwapFeePercent is null or < 0m
            ? null
            : swapNotionalUsd * current.PoolSwapFeePercent.Value / 100m;

        // The configured symbol is matched against both pair symbols, ignoring case. If both
        // match, the ternaries below pick token0.
        bool token0IsTarget = settings.HasAccumulationTarget &&
                              string.Equals(settings.AccumulationTokenSymbol,
                                  token0Symbol, StringComparison.OrdinalIgnoreCase);
        bool token1IsTarget = settings.HasAccumulationTarget &&
                              string.Equals(settings.AccumulationTokenSymbol,
                                  token1Symbol, StringComparison.OrdinalIgnoreCase);
        bool hasTarget = token0IsTarget || token1IsTarget;
        // The current amount comes from the holding and the entry amount from the proposed
        // composition, so a positive entry delta means entering the range gains target tokens.
        decimal? currentTargetAmount = !hasTarget
            ? null
            : (token0IsTarget ? current.Token0Amount : current.Token1Amount)!.Value;
        decimal? entryTargetAmount = !hasTarget
            ? null
            : (token0IsTarget ? proposedToken0 : proposedToken1);
        decimal? entryTargetDelta = !hasTarget
            ? null
            : entryTargetAmount!.Value - currentTargetAmount!.Value;

        bool hasDirectionalScenario = false;
        decimal? directionalPrice = null;
        string directionalBoundaryName = string.Empty;
        decimal? directionalTargetAmount = null;
        decimal? directionalTargetDelta = null;
        bool? favoursTarget = null;
        // A directional scenario needs all four conditions: a target, a regime-aware range, a
        // known orientation, and a Bull or Bear regime.
        if (hasTarget &&
            rangeRecommendation.IsRegimeAware &&
            rangeRecommendation.PriceOrientation != MarketPriceOrientation.Unknown &&
            (marketRegime.Regime == MarketRegime.Bull || marketRegime.Regime == MarketRegime.Bear))
        {
            bool bullScenario = marketRegime.Regime == MarketRegime.Bull;
            // With Direct orientation a Bull regime maps to the upper bound and Bear to the lower
            // bound; any other orientation flips this mapping.
            bool usesUpperBoundary = rangeRecommendation.PriceOrientation == MarketPriceOrientation.Direct
                ? bullScenario
                : !bullScenario;
            directionalPrice = usesUpperBoundary ? maxPrice : minPrice;
            directionalBoundaryName = usesUpperBoundary ? "HAUTE" : "BASSE";
            // At the upper bound the formula puts all liquidity in token1, and at the lower bound
            // all of it in token0. So a Bull scenario under Direct orientation always shows zero
            // token0.
            if (TryGetUnitAmounts(directionalPrice.Value, minPrice, maxPrice, out decimal scenarioUnit0, out decimal scenarioUnit1))
            {
                decimal scenarioToken0 = liquidityEquivalent * scenarioUnit0;
                decimal scenarioToken1 = liquidityEquivalent * scenarioUnit1;
                directionalTargetAmount = token0IsTarget ? scenarioToken0 : scenarioToken1;
                directionalTargetDelta = directionalTargetAmount.Value - currentTargetAmount!.Value;
                // The comparison is against the current holding, not the entry amount, and a zero
                // delta counts as not favouring the target.
                favoursTarget = directionalTargetDelta.Value > 0m;
                hasDirectionalScenario = true;
            }
        }

        string summary;
        string explanation;
        if (!hasTarget)
        {
            summary = "Composition CLMM de la range proposee calculee.";
            explanation = "Guardian peut mesurer la composition et le swap d'entree, mais aucun token d'accumulation n'est configure pour cette position.";
        }
        else if (hasDirectionalScenario)
        {
            summary = favoursTarget!.Value
                ? $"Le scenario de regime favorise mecaniquement {settings.AccumulationTokenSymbol}."
                : $"Le scenario de regime ne favorise pas mecaniquement {settings.AccumulationTokenSymbol}.";
            explanation =
                $"A la borne {directionalBoundaryName.ToLowerInvariant()} correspondant a la direction du regime, la formule CLMM donne {directionalTargetAmount:0.########} {settings.AccumulationTokenSymbol}. " +
                "Ce chiffre decrit uniquement la conversion mecanique si cette borne etait atteinte ; ce n'est ni une prediction de prix ni un rendement attendu.";
        }
        else
        {
            summary = $"Composition d'entree calculee pour l'objectif {settings.AccumulationTokenSymbol}.";
            explanation = "La composition de la range proposee est calculable, mais Guardian ne transforme pas un regime incertain ou sans orientation fiable en scenario directionnel.";
        }

        return new ConcentratedLiquidityAccumulationSimulationSnapshot
        {
            IsAvailable = true,
            ProposedToken0Amount = proposedToken0,
            ProposedToken1Amount = proposedToken1,
            ProposedToken0ValueUsd = proposedValue0,
            ProposedToken1ValueUsd = proposedValue1,
            ProposedToken0AllocationPercent = token0Allocation,
            ProposedToken1AllocationPercent = token1Allocation,
            SwapNotionalUsd = swapNotionalUsd,
            EstimatedSwapFeeUsd = estimatedSwapFee,
            SwapFromTokenSymbol = swapFrom,
            SwapToTokenSymbol = swapTo,
            HasAccumulationTarget = hasTarget,
            TargetTokenSymbol = hasTarget ? settings.AccumulationTokenSymbol : string.Empty,
            CurrentTargetAmount = currentTargetAmount,
            ProposedEntryTargetAmount = entryTargetAmount,
            ProposedEntryTargetDelta = entryTargetDelta,
            HasDirectionalScenario = hasDirectionalScenario,
            DirectionalPoolPrice = directionalPrice,
            DirectionalBoundaryName = directionalBoundaryName,
            DirectionalTargetAmount = directionalTargetAmount,
            DirectionalTargetDeltaFromCurrent = directionalTargetDelta,
            DirectionalFavorsTargetAccumulation = favoursTarget,
            Summary = summary,
            Explanation = explanation
        };
    }

    /// <summary>
    /// Returns the token amounts held by one unit of liquidity at a given price, using square-root
    /// prices. Below the range everything is token0, (√b−√a)/(√a·√b). Above it everything is
    /// token1, √b−√a. Inside the range token0 is (√b−√p)/(√p·√b) and token1 is √p−√a. Example with
    /// a=1, p=4, b=9: token0 is 1/6 and token1 is 1, worth 0.667 and 1 in token1 terms.
    /// </summary>
    internal static bool TryGetUnitAmounts(
        decimal price,
        decimal minPrice,
        decimal maxPrice,
        out decimal token0Amount,
        out decimal token1Amount)
    {
        token0Amount = 0m;
        token1Amount = 0m;
        if (price <= 0m || minPrice <= 0m || maxPrice <= minPrice) return false;

        // The work is done in double because decimal has no square root, so results carry double
        // precision rather than decimal precision.
        double p = (double)price;
        double a = (double)minPrice;
        double b = (double)maxPrice;
        double sp = Math.Sqrt(p), sa = Math.Sqrt(a), sb = Math.Sqrt(b);
        if (!double.IsFinite(sp) || !double.IsFinite(sa) || !double.IsFinite(sb) || sa <= 0d || sb <= sa) return false;

        double t0, t1;
        // At p equal to a the interior formula gives the same amounts, so sending the boundary
        // into this branch changes nothing.
        if (p <= a)
        {
            t0 = (sb - sa) / (sa * sb);
            t1 = 0d;
        }
        else if (p >= b)
        {
            t0 = 0d;
            t1 = sb - sa;
        }
        else
        {
            t0 = (sb - sp) / (sp * sb);
            t1 = sp - sa;
        }

        // Casting back to decimal can throw OverflowException on very large values, which is
        // caught and reported as failure. A result where both amounts are zero also returns false.
        if (!double.IsFinite(t0) || !double.IsFinite(t1) || t0 < 0d || t1 < 0d) return false;
        try
        {
            token0Amount = (decimal)t0;
            token1Amount = (decimal)t1;
            return token0Amount > 0m || token1Amount > 0m;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only the availability flag, the reason and the texts are set; every numeric field keeps its
    /// default.
    /// </summary>
    private static ConcentratedLiquidityAccumulationSimulationSnapshot Unavailable(string reason) => new()
    {
        IsAvailable = false,
        UnavailableReason = reason,
        Summary = "Simulation d'accumulation indisponible.",
        Explanation = reason
    };
}
