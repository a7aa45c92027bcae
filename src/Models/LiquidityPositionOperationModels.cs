/*
 * Eight operation types and four guardrail outcomes for liquidity positions. They are explicitly
 * numbered, so reordering members does not change their integer values.
 */
namespace LPGuardians.Models;

public enum LiquidityPositionOperationType
{
    EnterLiquidityPosition = 0,
    AddLiquidity = 1,
    RemoveLiquidity = 2,
    RebalanceLiquidityPosition = 3,
    ClaimFees = 4,
    ExitLiquidityPosition = 5,
    DepositToVault = 6,
    WithdrawFromVault = 7
}

public enum LiquidityPositionOperationGuardrailStatus
{
    NotRequired = 0,
    Passed = 1,
    Blocked = 2,
    Unresolved = 3
}
