/*
 * Builds a fixed list of eight candidate operations for one liquidity position, always in the same
 * order: enter, add, remove, rebalance, claim fees, exit, and the two vault operations.
 * Availability and proposed amounts come from the position snapshot, the optional wallet balances
 * and the strategy settings. Guardrails are evaluated once from the settings alone and shared by
 * most entries; rebalancing gets its own evaluation that includes the estimated swap fee. Every
 * entry goes through Create, which marks it simulation-only and as needing external wallet
 * confirmation, so nothing here moves funds.
 */
using System;
using System.Collections.Generic;
using LPGuardians.Engine;
using LPGuardians.Models;

namespace LPGuardians.Services;

public sealed class LiquidityPositionOperationPlanner : ILiquidityPositionOperationPlanner
{
    /// <summary>
    /// A null position throws ArgumentNullException; null wallet balances count as unavailable, and
    /// null settings fall back to the defaults built below.
    /// </summary>
    public IReadOnlyList<LiquidityPositionOperationSnapshot> GetAvailableOperations(
        LiquidityPositionDataSnapshot position,
        WalletBalanceSnapshot? walletBalances = null,
        PositionStrategySettingsSnapshot? strategySettings = null)
    {
        ArgumentNullException.ThrowIfNull(position);
        var lp = position.Position;
        // Fallback settings: an 18 % range, a $10 cost cap, 0.50 % maximum slippage and simulation
        // only; allocation percents are not set, so they keep the snapshot type's defaults.
        var settings = strategySettings ?? new PositionStrategySettingsSnapshot
        {
            PositionId = lp.Id,
            PositionKey = lp.EffectivePositionKey,
            Token0Symbol = lp.Token0Symbol,
            Token1Symbol = lp.Token1Symbol,
            TargetRangeWidthPercent = 18,
            MaxEstimatedTransitionCostUsd = 10,
            MaxSlippagePercent = 0.50m,
            SimulationOnly = true
        };
        var operations = new List<LiquidityPositionOperationSnapshot>();
        // Blank symbols become placeholder labels, and these labels feed both the wallet lookups
        // and the user-facing messages.
        var t0 = string.IsNullOrWhiteSpace(lp.Token0Symbol) ? "TOKEN 0" : lp.Token0Symbol;
        var t1 = string.IsNullOrWhiteSpace(lp.Token1Symbol) ? "TOKEN 1" : lp.Token1Symbol;
        // Any one signal is enough: for example an empty id, zero portfolio value and a
        // Token0Amount of 0.5 still count as a position.
        var hasPosition = !string.IsNullOrWhiteSpace(lp.Id) || position.PortfolioValue > 0 || position.Token0Amount > 0 || position.Token1Amount > 0;
        // Comparing with true also covers a null walletBalances, so the block below runs only with
        // a non-null, available snapshot.
        var walletAvailable = walletBalances?.IsAvailable == true;
        var hasToken0InWallet = false;
        var hasToken1InWallet = false;
        decimal? aggregateAddLiquidityUsd = null;
        if (walletAvailable)
        {
            var trackedToken0 = walletBalances!.FindByTokenIdentity(lp.Token0Address, t0);
            var trackedToken1 = walletBalances.FindByTokenIdentity(lp.Token1Address, t1);
            hasToken0InWallet = trackedToken0?.HasPositiveAmount == true;
            hasToken1InWallet = trackedToken1?.HasPositiveAmount == true;
            // USD value the wallet holds across both pair tokens; it may stay null when no value
            // is known.
            aggregateAddLiquidityUsd = walletBalances.GetKnownValueUsdForTokenPair(
                lp.Token0Address,
                t0,
                lp.Token1Address,
                t1);
        }
        // Proposed add amount is the known pair value capped at the larger of $50 and 10 % of the
        // position, rounded to cents. With $1200 known and a $3000 position: max(50, 300) = 300,
        // so 300.00. With $30 known and a $200 position: max(50, 20) = 50, so 30.00. A null or
        // non-positive known value gives null, and no amount is proposed.
        var safeAddLiquidityUsd = aggregateAddLiquidityUsd is > 0
            ? Math.Round(
                Math.Min(
                    aggregateAddLiquidityUsd.Value,
                    Math.Max(50m, position.PortfolioValue * 0.10m)),
                2)
            : (decimal?)null;

        // Evaluated with no cost or slippage data, so it reflects only the settings; every entry
        // except rebalancing and the vault operations reuses its summary.
        var settingsOnlyGuardrails = LiquidityPositionOperationGuardrailEvaluator.Evaluate(
            settings);
        // Entering needs both tokens detected in an available wallet. The capped USD amount is
        // attached even when the entry is unavailable.
        operations.Add(Create(
            LiquidityPositionOperationType.EnterLiquidityPosition,
            position,
            t0,
            t1,
            walletAvailable && hasToken0InWallet && hasToken1InWallet,
            walletAvailable && hasToken0InWallet && hasToken1InWallet
                ? "Les deux tokens nécessaires sont détectés dans le wallet. Entrée proposée uniquement en simulation."
                : $"Wallet insuffisant ou incomplet : {t0} et {t1} doivent être détectés avant de préparer une entrée.",
            safeAddLiquidityUsd,
            requestedToken0Amount: null,
            requestedToken1Amount: null,
            requestedPercentage: null,
            estimatedValueUsd: null,
            targetRangeWidthPercent: settings.TargetRangeWidthPercent <= 0
                ? null
                : settings.TargetRangeWidthPercent,
            targetToken0AllocationPercent: settings.TargetToken0AllocationPercent,
            targetToken1AllocationPercent: settings.TargetToken1AllocationPercent,
            maxEstimatedTransitionCostUsd: settings.MaxEstimatedTransitionCostUsd,
            knownMinimumTransitionCostUsd: null,
            estimatedTotalTransitionCostUsd: null,
            estimatedSlippagePercent: null,
            maxSlippagePercent: settings.MaxSlippagePercent,
            guardrailSummary: settingsOnlyGuardrails.Summary));

        // Adding liquidity needs an existing position and at least one of the two tokens in the
        // wallet.
        var increaseLiquidityAvailable = hasPosition && walletAvailable && (hasToken0InWallet || hasToken1InWallet);
        operations.Add(Create(
            LiquidityPositionOperationType.AddLiquidity,
            position,
            t0,
            t1,
            increaseLiquidityAvailable,
            !hasPosition
                ? "Aucune position exploitable détectée."
                : !walletAvailable
                    ? "Avoirs wallet indisponibles : impossible de confirmer les fonds pour un ajout de liquidité."
                    : !increaseLiquidityAvailable
                        ? $"Wallet insuffisant : {t0} ou {t1} doit être détecté avant de préparer un ajout de liquidité."
                        : safeAddLiquidityUsd.HasValue
                            ? $"Ajout de liquidité simulable. Montant proposé basé uniquement sur la valeur USD connue des tokens de la paire : ${safeAddLiquidityUsd.Value:0.##} maximum à confirmer par l'utilisateur."
                            : "Ajout de liquidité simulable. Les tokens de la paire sont détectés, mais leur valorisation USD exploitable est indisponible : aucun montant USD n'est proposé automatiquement.",
            safeAddLiquidityUsd,
            maxEstimatedTransitionCostUsd: settings.MaxEstimatedTransitionCostUsd,
            maxSlippagePercent: settings.MaxSlippagePercent,
            guardrailSummary: settingsOnlyGuardrails.Summary));

        // Partial withdrawal is fixed at 25 %, or 0 % without a position. The USD value needs
        // portfolio data: a $2000 position gives 500.00, and missing data gives null.
        var demoPartialWithdrawPercent = hasPosition ? 25m : 0m;
        decimal? demoPartialWithdrawUsd =
            hasPosition && position.HasPortfolioValueData
                ? Math.Round(position.PortfolioValue * demoPartialWithdrawPercent / 100m, 2)
                : null;
        operations.Add(Create(
            LiquidityPositionOperationType.RemoveLiquidity,
            position,
            t0,
            t1,
            hasPosition,
            hasPosition
                ? "Retrait partiel proposé uniquement pour simulation, plafonné à 25 % de la position détectée."
                : "Aucune position exploitable détectée.",
            requestedPercentage: demoPartialWithdrawPercent,
            estimatedValueUsd: demoPartialWithdrawUsd,
            maxEstimatedTransitionCostUsd: settings.MaxEstimatedTransitionCostUsd,
            maxSlippagePercent: settings.MaxSlippagePercent,
            guardrailSummary: settingsOnlyGuardrails.Summary));

        // The swap fee is estimated only for an existing position. Its value is used only when the
        // estimate reports HasSwapFeeEstimate, otherwise it stays null.
        var swapFeeEstimate = hasPosition
            ? RebalancingTransitionCostEstimator.Estimate(position, settings)
            : null;
        decimal? plannedSwapFeeUsd = swapFeeEstimate?.HasSwapFeeEstimate == true
            ? swapFeeEstimate.EstimatedSwapFeeUsd
            : null;
        // Passing the swap fee as the known minimum cost lets the guardrails compare it with the
        // cost cap. Rebalancing is the only entry that passes a guardrail status to Create, so it
        // is the only one here that can become ready for external confirmation.
        var rebalancingGuardrails = LiquidityPositionOperationGuardrailEvaluator.Evaluate(
            settings,
            knownMinimumTransitionCostUsd: plannedSwapFeeUsd);
        operations.Add(Create(
            LiquidityPositionOperationType.RebalanceLiquidityPosition,
            position,
            t0,
            t1,
            hasPosition,
            hasPosition
                ? $"Rééquilibrage préparé selon la stratégie : range cible {settings.TargetRangeWidthPercent:0.##} %, allocations {settings.TargetToken0AllocationPercent:0.#} % / {settings.TargetToken1AllocationPercent:0.#} % et slippage maximal {settings.MaxSlippagePercent:0.##} %."
                : "Aucune position exploitable détectée pour préparer un rééquilibrage.",
            targetRangeWidthPercent: settings.TargetRangeWidthPercent <= 0
                ? null
                : settings.TargetRangeWidthPercent,
            targetToken0AllocationPercent: settings.TargetToken0AllocationPercent,
            targetToken1AllocationPercent: settings.TargetToken1AllocationPercent,
            maxEstimatedTransitionCostUsd: settings.MaxEstimatedTransitionCostUsd,
            knownMinimumTransitionCostUsd: plannedSwapFeeUsd,
            maxSlippagePercent: settings.MaxSlippagePercent,
            guardrailStatus: rebalancingGuardrails.Status,
            guardrailSummary: rebalancingGuardrails.Summary));

        // Fee collection needs both the data flag and a positive amount; the message tells missing
        // data apart from a zero or negative value.
        var hasCollectableFees = position.HasUnclaimedFeesData && position.UnclaimedFees > 0;
        operations.Add(Create(
            LiquidityPositionOperationType.ClaimFees,
            position,
            t0,
            t1,
            hasCollectableFees,
            !position.HasUnclaimedFeesData
                ? "Frais non réclamés indisponibles dans la source actuelle : aucune récupération n'est proposée sur une valeur absente."
                : hasCollectableFees
                    ? $"Frais non réclamés détectés : ${position.UnclaimedFees:0.##}. Préparation de récupération uniquement en simulation."
                    : "Aucun frais non réclamé positif n'est actuellement observé.",
            hasCollectableFees ? position.UnclaimedFees : null,
            maxEstimatedTransitionCostUsd: settings.MaxEstimatedTransitionCostUsd,
            guardrailSummary: settingsOnlyGuardrails.Summary));

        // Full exit asks for 100 % and estimates the whole portfolio value, or null when no value
        // data exists.
        decimal? closePositionUsd =
            hasPosition && position.HasPortfolioValueData
                ? position.PortfolioValue
                : null;
        operations.Add(Create(
            LiquidityPositionOperationType.ExitLiquidityPosition,
            position,
            t0,
            t1,
            hasPosition,
            hasPosition
                ? "Sortie complète proposée en simulation. Aucun fonds n'est déplacé automatiquement."
                : "Aucune position exploitable détectée.",
            requestedPercentage: hasPosition ? 100m : 0m,
            estimatedValueUsd: closePositionUsd,
            maxEstimatedTransitionCostUsd: settings.MaxEstimatedTransitionCostUsd,
            maxSlippagePercent: settings.MaxSlippagePercent,
            guardrailSummary: settingsOnlyGuardrails.Summary));

        // Both vault operations are always unavailable. Their guardrail summary states that no
        // evaluation took place instead of reusing the settings-only one.
        operations.Add(Create(
            LiquidityPositionOperationType.DepositToVault,
            position,
            t0,
            t1,
            false,
            "Aucune source Vault réelle n'est encore branchée.",
            maxEstimatedTransitionCostUsd: settings.MaxEstimatedTransitionCostUsd,
            guardrailSummary: "Garde-fous non évalués : opération Vault indisponible."));
        operations.Add(Create(
            LiquidityPositionOperationType.WithdrawFromVault,
            position,
            t0,
            t1,
            false,
            "Aucune source Vault réelle n'est encore branchée.",
            maxEstimatedTransitionCostUsd: settings.MaxEstimatedTransitionCostUsd,
            guardrailSummary: "Garde-fous non évalués : opération Vault indisponible."));

        return operations;
    }

    /// <summary>
    /// The message always becomes Summary but is copied to UnavailableReason only for unavailable
    /// entries. Symbols come from the caller's placeholders, while addresses, decimals and amounts
    /// come from the position. IsReadyForExternalConfirmation is true only when the entry is
    /// available and the status is Passed; the default Unresolved keeps it false. External wallet
    /// confirmation and non-custodial flags are set to true unconditionally.
    /// </summary>
    private static LiquidityPositionOperationSnapshot Create(
        LiquidityPositionOperationType operationType,
        LiquidityPositionDataSnapshot position,
        string token0,
        string token1,
        bool available,
        string message,
        decimal? requestedAmountUsd = null,
        decimal? requestedToken0Amount = null,
        decimal? requestedToken1Amount = null,
        decimal? requestedPercentage = null,
        decimal? estimatedValueUsd = null,
        decimal? targetRangeWidthPercent = null,
        decimal? targetToken0AllocationPercent = null,
        decimal? targetToken1AllocationPercent = null,
        decimal? maxEstimatedTransitionCostUsd = null,
        decimal? knownMinimumTransitionCostUsd = null,
        decimal? estimatedTotalTransitionCostUsd = null,
        decimal? estimatedSlippagePercent = null,
        decimal? maxSlippagePercent = null,
        LiquidityPositionOperationGuardrailStatus guardrailStatus =
            LiquidityPositionOperationGuardrailStatus.Unresolved,
        string guardrailSummary = "",
        bool simulationOnly = true)
    {
        var lp = position.Position;
        return new()
        {
            OperationType = operationType,
            IsAvailable = available,
            UnavailableReason = available ? string.Empty : message,
            ChainId = lp.ChainId,
            Protocol = lp.Protocol,
            PoolAddress = lp.PoolAddress,
            PositionId = lp.Id,
            PositionKey = lp.EffectivePositionKey,
            Token0Symbol = token0,
            Token1Symbol = token1,
            Token0Address = lp.Token0Address,
            Token1Address = lp.Token1Address,
            Token0Decimals = lp.Token0Decimals,
            Token1Decimals = lp.Token1Decimals,
            Token0Amount = position.Token0Amount,
            Token1Amount = position.Token1Amount,
            RequestedAmountUsd = requestedAmountUsd,
            RequestedToken0Amount = requestedToken0Amount,
            RequestedToken1Amount = requestedToken1Amount,
            RequestedPercentage = requestedPercentage,
            EstimatedValueUsd = estimatedValueUsd,
            TargetRangeWidthPercent = targetRangeWidthPercent,
            TargetToken0AllocationPercent = targetToken0AllocationPercent,
            TargetToken1AllocationPercent = targetToken1AllocationPercent,
            MaxEstimatedTransitionCostUsd = maxEstimatedTransitionCostUsd,
            KnownMinimumTransitionCostUsd = knownMinimumTransitionCostUsd,
            EstimatedTotalTransitionCostUsd = estimatedTotalTransitionCostUsd,
            EstimatedSlippagePercent = estimatedSlippagePercent,
            MaxSlippagePercent = maxSlippagePercent,
            GuardrailStatus = guardrailStatus,
            GuardrailSummary = guardrailSummary,
            IsReadyForExternalConfirmation = available &&
                guardrailStatus == LiquidityPositionOperationGuardrailStatus.Passed,
            SimulationOnly = simulationOnly,
            RequiresExternalWalletConfirmation = true,
            IsNonCustodial = true,
            Summary = message
        };
    }
}
