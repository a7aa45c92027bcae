/*
 * Maps each liquidity position operation type to a French display label through one switch
 * expression, with no state.
 */
namespace LPGuardians.Models;

public static class LiquidityPositionOperationLabels
{
    /// <summary>
    /// Returns the label for the given type; any value not named in the switch, such as an integer
    /// cast to the enum, falls back to the generic "Opération" label instead of throwing.
    /// </summary>
    public static string GetLabel(LiquidityPositionOperationType operationType)
    {
        return operationType switch
        {
            LiquidityPositionOperationType.EnterLiquidityPosition => "Entrer dans la LP",
            LiquidityPositionOperationType.AddLiquidity => "Ajouter de la liquidité",
            LiquidityPositionOperationType.RemoveLiquidity => "Retirer de la liquidité",
            LiquidityPositionOperationType.RebalanceLiquidityPosition => "Rééquilibrer la position",
            LiquidityPositionOperationType.ClaimFees => "Réclamer les fees",
            LiquidityPositionOperationType.ExitLiquidityPosition => "Sortir de la LP",
            LiquidityPositionOperationType.DepositToVault => "Déposer dans le Vault",
            LiquidityPositionOperationType.WithdrawFromVault => "Retirer du Vault",
            _ => "Opération"
        };
    }
}
