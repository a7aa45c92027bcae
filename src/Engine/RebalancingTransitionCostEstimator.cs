/*
 * Estimates the one-off swap cost of moving a position's token values to the configured target
 * allocation. The first overload copies the fields the estimate needs from a
 * LiquidityPositionDataSnapshot into a PortfolioSnapshot and delegates to the second. The second
 * overload does all the validation and arithmetic, returning null when an input is missing or
 * negative, the target allocation is invalid or the total value is zero.
 */
using LPGuardians.Models;

namespace LPGuardians.Engine;

public static class RebalancingTransitionCostEstimator
{
    public static RebalancingTransitionCostEstimate? Estimate(
        LiquidityPositionDataSnapshot current,
        PositionStrategySettingsSnapshot settings)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(settings);

        return Estimate(new PortfolioSnapshot
        {
            PortfolioValue = current.PortfolioValue,
            Token0ValueUsd = current.Token0ValueUsd,
            Token1ValueUsd = current.Token1ValueUsd,
            Token0Amount = current.Token0Amount,
            Token1Amount = current.Token1Amount,
            Token0PriceUsd = current.Token0PriceUsd,
            Token1PriceUsd = current.Token1PriceUsd,
            PoolSwapFeePercent = current.PoolSwapFeePercent,
            Position = current.Position
        }, settings);
    }

    public static RebalancingTransitionCostEstimate? Estimate(
        PortfolioSnapshot current,
        PositionStrategySettingsSnapshot settings)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(settings);

        // Both token USD values and the pool fee must be present and non-negative, and the
        // settings must report a valid target allocation.
        if (!current.Token0ValueUsd.HasValue ||
            !current.Token1ValueUsd.HasValue ||
            !current.PoolSwapFeePercent.HasValue ||
            current.Token0ValueUsd.Value < 0 ||
            current.Token1ValueUsd.Value < 0 ||
            current.PoolSwapFeePercent.Value < 0 ||
            !settings.HasValidTargetAllocation)
        {
            return null;
        }

        var token0Value = current.Token0ValueUsd.Value;
        var token1Value = current.Token1ValueUsd.Value;
        var totalValue = token0Value + token1Value;
        if (totalValue <= 0) return null;

        // Only the token0 side is needed, since whatever token0 gains token1 loses. With $600 /
        // $400 and a 50% target, the target is 500 and the delta is -100. The swap is then $100,
        // and a 0.3% fee gives an estimated $0.30, paid converting token0 to token1.
        var targetToken0Value = totalValue * settings.TargetToken0AllocationPercent / 100m;
        var token0Delta = targetToken0Value - token0Value;
        var swapNotional = Math.Abs(token0Delta);
        var feePercent = current.PoolSwapFeePercent.Value;
        var estimatedFee = swapNotional * feePercent / 100m;
        // Settings symbols take precedence, and the position's symbols fill in when those are
        // blank.
        var token0Symbol = string.IsNullOrWhiteSpace(settings.Token0Symbol) ? current.Position.Token0Symbol : settings.Token0Symbol;
        var token1Symbol = string.IsNullOrWhiteSpace(settings.Token1Symbol) ? current.Position.Token1Symbol : settings.Token1Symbol;

        return new RebalancingTransitionCostEstimate
        {
            SwapNotionalUsd = swapNotional,
            PoolSwapFeePercent = feePercent,
            EstimatedSwapFeeUsd = estimatedFee,
            FromTokenSymbol = token0Delta <= 0 ? token0Symbol : token1Symbol,
            ToTokenSymbol = token0Delta <= 0 ? token1Symbol : token0Symbol
        };
    }
}
