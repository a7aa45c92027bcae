/*
 * Checks which liquidity operations the planner offers for a position, an optional wallet and
 * optional strategy settings. Each result carries availability, a reason when unavailable, the
 * requested amount or percentage, estimated values, the position's token amounts and the guardrail
 * outcome. Entering depends on the wallet. Adding needs a position plus a readable wallet.
 * Removing, rebalancing and exiting need a position. Claiming needs positive known fees. Vault
 * operations are unavailable in every case shown.
 */
namespace LPGuardians.Tests;

public class ServicesOperationPlannerTests
{
    /// <summary>
    /// One planner instance is shared by all tests.
    /// </summary>
    private static readonly LiquidityPositionOperationPlanner Planner = new();

    /// <summary>
    /// The default position has an id and is worth $2,000 on chain 8453 in an ETH / USDC pool.
    /// Value, fees and whether fees are known vary.
    /// </summary>
    private static LiquidityPositionDataSnapshot Position(string id = "42", decimal value = 2000m, decimal fees = 0m, bool hasFees = true) => new()
    {
        Position = new LiquidityPosition { Id = id, ChainId = 8453, PoolAddress = "0xpool", Token0Symbol = "ETH", Token1Symbol = "USDC" },
        PortfolioValue = value,
        UnclaimedFees = fees,
        HasUnclaimedFeesData = hasFees
    };

    /// <summary>
    /// Wallet tokens are given as symbol, amount text and optional USD value.
    /// </summary>
    private static WalletBalanceSnapshot Wallet(bool available, params (string Symbol, string Amount, decimal? Usd)[] tokens) => new()
    {
        IsAvailable = available,
        Tokens = tokens.Select(t => new WalletTokenBalanceSnapshot { Symbol = t.Symbol, AmountText = t.Amount, ValueUsd = t.Usd }).ToArray()
    };

    /// <summary>
    /// Single expects each operation type exactly once in the planner's list and throws otherwise.
    /// </summary>
    private static LiquidityPositionOperationSnapshot Op(IReadOnlyList<LiquidityPositionOperationSnapshot> ops, LiquidityPositionOperationType type) =>
        ops.Single(o => o.OperationType == type);

    [Fact]
    public void EnterNeedsBothTokensWhileAddNeedsPositionReadableWalletAndOneToken()
    {
        var both = Planner.GetAvailableOperations(Position(), Wallet(true, ("ETH", "1", 600m), ("USDC", "300", 300m)));
        Assert.True(Op(both, LiquidityPositionOperationType.EnterLiquidityPosition).IsAvailable);
        var add = Op(both, LiquidityPositionOperationType.AddLiquidity);
        Assert.True(add.IsAvailable);
        // $900 of pair tokens against a $2,000 position: capped at max($50, 10 %) = $200.
        Assert.Equal(200m, add.RequestedAmountUsd);

        // An amount of "0.000" does not count as holding USDC, so only ETH is held. Add is allowed
        // with one token, but no amount is requested because no USD value is known.
        var one = Planner.GetAvailableOperations(Position(), Wallet(true, ("ETH", "1", null), ("USDC", "0.000", null)));
        Assert.False(Op(one, LiquidityPositionOperationType.EnterLiquidityPosition).IsAvailable);
        Assert.True(Op(one, LiquidityPositionOperationType.AddLiquidity).IsAvailable);
        Assert.Null(Op(one, LiquidityPositionOperationType.AddLiquidity).RequestedAmountUsd);

        // A wallet holding only a token outside the pair cannot fund an add.
        var neither = Op(Planner.GetAvailableOperations(Position(), Wallet(true, ("AERO", "5", 5m))), LiquidityPositionOperationType.AddLiquidity);
        Assert.False(neither.IsAvailable);
        Assert.Equal("Wallet insuffisant : ETH ou USDC doit être détecté avant de préparer un ajout de liquidité.", neither.UnavailableReason);

        // An unreadable wallet disables both enter and add, even if it lists both tokens.
        var unreadable = Planner.GetAvailableOperations(Position(), Wallet(false, ("ETH", "1", 1m), ("USDC", "1", 1m)));
        Assert.False(Op(unreadable, LiquidityPositionOperationType.EnterLiquidityPosition).IsAvailable);
        Assert.False(Op(unreadable, LiquidityPositionOperationType.AddLiquidity).IsAvailable);

        // No id and zero value mean no position. Entering stays available, but adding has nothing
        // to add to.
        var noPosition = Planner.GetAvailableOperations(Position(id: "", value: 0m), Wallet(true, ("ETH", "1", 1m), ("USDC", "1", 1m)));
        Assert.True(Op(noPosition, LiquidityPositionOperationType.EnterLiquidityPosition).IsAvailable);
        var addWithoutPosition = Op(noPosition, LiquidityPositionOperationType.AddLiquidity);
        Assert.False(addWithoutPosition.IsAvailable);
        Assert.Equal("Aucune position exploitable détectée.", addWithoutPosition.UnavailableReason);
    }

    [Fact]
    public void RemoveRebalanceAndExitNeedAPositionAndVaultsAreNeverAvailable()
    {
        LiquidityPositionOperationType[] positionOps =
        [
            LiquidityPositionOperationType.RemoveLiquidity,
            LiquidityPositionOperationType.RebalanceLiquidityPosition,
            LiquidityPositionOperationType.ExitLiquidityPosition
        ];
        LiquidityPositionOperationType[] vaultOps = [LiquidityPositionOperationType.DepositToVault, LiquidityPositionOperationType.WithdrawFromVault];

        // No wallet is passed here, since these operations depend only on the position.
        var withPosition = Planner.GetAvailableOperations(Position());
        Assert.All(positionOps, t => Assert.True(Op(withPosition, t).IsAvailable));
        Assert.All(vaultOps, t => Assert.False(Op(withPosition, t).IsAvailable));
        // A remove requests 25 % of $2,000, which is $500. An exit is estimated at the full
        // $2,000.
        Assert.Equal(25m, Op(withPosition, LiquidityPositionOperationType.RemoveLiquidity).RequestedPercentage);
        Assert.Equal(500m, Op(withPosition, LiquidityPositionOperationType.RemoveLiquidity).EstimatedValueUsd);
        Assert.Equal(2000m, Op(withPosition, LiquidityPositionOperationType.ExitLiquidityPosition).EstimatedValueUsd);
        // None of the operations is ready for external confirmation.
        Assert.All(withPosition, o => Assert.False(o.IsReadyForExternalConfirmation));

        // An id-less position still counts when it holds a token amount.
        var idLess = Planner.GetAvailableOperations(new LiquidityPositionDataSnapshot { Token0Amount = 1m });
        Assert.All(positionOps, t => Assert.True(Op(idLess, t).IsAvailable));

        // Without a position, none of the position operations or vault operations is available.
        var none = Planner.GetAvailableOperations(Position(id: "", value: 0m));
        Assert.All(positionOps, t => Assert.False(Op(none, t).IsAvailable));
        Assert.All(vaultOps, t => Assert.False(Op(none, t).IsAvailable));
    }

    [Fact]
    public void EveryOperationCarriesThePositionsObservedAmounts()
    {
        var position = new LiquidityPositionDataSnapshot { Position = new LiquidityPosition { Id = "1001" }, Token0Amount = 1.5m, Token1Amount = 4400m };

        // Every operation carries the position's amounts, whether or not it is available.
        Assert.All(Planner.GetAvailableOperations(position), o => Assert.Equal((1.5m, 4400m), (o.Token0Amount, o.Token1Amount)));
    }

    [Fact]
    public void ClaimFeesNeedsStrictlyPositiveKnownFees()
    {
        // Positive known fees of $5 are requested in full.
        var positive = Op(Planner.GetAvailableOperations(Position(fees: 5m)), LiquidityPositionOperationType.ClaimFees);
        Assert.True(positive.IsAvailable);
        Assert.Equal(5m, positive.RequestedAmountUsd);

        // Zero fees and fees that are not known are refused with different reasons.
        var zero = Op(Planner.GetAvailableOperations(Position(fees: 0m)), LiquidityPositionOperationType.ClaimFees);
        Assert.False(zero.IsAvailable);
        Assert.Equal("Aucun frais non réclamé positif n'est actuellement observé.", zero.UnavailableReason);

        var unknown = Op(Planner.GetAvailableOperations(Position(fees: 5m, hasFees: false)), LiquidityPositionOperationType.ClaimFees);
        Assert.False(unknown.IsAvailable);
        Assert.StartsWith("Frais non réclamés indisponibles", unknown.UnavailableReason);
    }

    [Fact]
    public void RebalanceIsBlockedWhenTheKnownSwapFeeExceedsTheCostCeiling()
    {
        // The whole $3,000 sits in token0, and the pool charges a 1 % swap fee.
        var position = new LiquidityPositionDataSnapshot
        {
            Position = new LiquidityPosition { Id = "7", Token0Symbol = "ETH", Token1Symbol = "USDC" },
            PortfolioValue = 3000m,
            Token0ValueUsd = 3000m,
            Token1ValueUsd = 0m,
            PoolSwapFeePercent = 1m
        };
        // A 50 / 50 target on $3,000 means $1,500 must be swapped into token1.
        var settings = new PositionStrategySettingsSnapshot
        {
            PositionId = "7", TargetRangeWidthPercent = 18, TargetToken0AllocationPercent = 50, TargetToken1AllocationPercent = 50,
            MaxEstimatedTransitionCostUsd = 10, MaxSlippagePercent = 0.5m
        };

        // There is no wallet; the settings enable the cost check on the rebalance.
        var rebalance = Op(Planner.GetAvailableOperations(position, null, settings), LiquidityPositionOperationType.RebalanceLiquidityPosition);

        // A $1,500 swap at 1 % costs $15, above the $10 ceiling.
        Assert.True(rebalance.IsAvailable);
        Assert.Equal(15m, rebalance.KnownMinimumTransitionCostUsd);
        Assert.Equal(LiquidityPositionOperationGuardrailStatus.Blocked, rebalance.GuardrailStatus);
        Assert.False(rebalance.IsReadyForExternalConfirmation);
    }
}
