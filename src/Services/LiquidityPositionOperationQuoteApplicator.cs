/*
 * Applies a cost quote to an already prepared operation and returns a new snapshot with quote
 * costs and re-evaluated guardrails. Every other field is copied from the operation. The outcome
 * depends on the quote: a mismatched operation type leaves the guardrails unresolved, an
 * unavailable quote re-evaluates them without cost or slippage, and an available quote supplies
 * its costs, source and timestamp to the evaluation. Readiness for external confirmation still
 * depends on the operation itself being available.
 */
using System;
using LPGuardians.Models;

namespace LPGuardians.Services;

public sealed class LiquidityPositionOperationQuoteApplicator
{
    public LiquidityPositionOperationSnapshot Apply(
        LiquidityPositionOperationSnapshot operation,
        LiquidityPositionOperationQuoteSnapshot quote,
        PositionStrategySettingsSnapshot settings)
    {
        // All three arguments are required; a null for any of them throws before anything is
        // built.
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentNullException.ThrowIfNull(quote);
        ArgumentNullException.ThrowIfNull(settings);

        // Total cost, slippage, source and timestamp start empty and stay empty unless the quote
        // is used. Network and protocol fees start from the operation, so they survive a rejected
        // or unavailable quote.
        decimal? totalCost = null;
        decimal? slippage = null;
        decimal? networkFeeUsd = operation.EstimatedNetworkFeeUsd;
        decimal? protocolFeeUsd = operation.EstimatedProtocolFeeUsd;
        var sourceName = string.Empty;
        DateTimeOffset? quoteTimestamp = null;
        LiquidityPositionOperationGuardrailEvaluation guardrails;

        // A quote for another operation type is ignored completely and no evaluation is run. The
        // unresolved status keeps the result from being ready for confirmation.
        if (quote.OperationType != operation.OperationType)
        {
            guardrails = new LiquidityPositionOperationGuardrailEvaluation
            {
                Status = LiquidityPositionOperationGuardrailStatus.Unresolved,
                Summary = "Contrôle Guardian impossible : la quote reçue ne correspond pas au type de l'opération préparée."
            };
        }
        else if (!quote.IsAvailable)
        {
            // The operation's known minimum cost is still checked, but with null total cost and
            // slippage, and the operation's own fees are kept.
            guardrails = LiquidityPositionOperationGuardrailEvaluator.Evaluate(
                settings,
                operation.KnownMinimumTransitionCostUsd,
                null,
                null);
        }
        else
        {
            // Every quote value replaces the operation's value, even when null, so a quote without
            // a network or protocol fee clears the earlier one.
            totalCost = quote.EstimatedTotalTransitionCostUsd;
            slippage = quote.EstimatedSlippagePercent;
            networkFeeUsd = quote.EstimatedNetworkFeeUsd;
            protocolFeeUsd = quote.EstimatedProtocolFeeUsd;
            sourceName = quote.SourceName;
            quoteTimestamp = quote.QuotedAtUtc;
            guardrails = LiquidityPositionOperationGuardrailEvaluator.Evaluate(
                settings,
                operation.KnownMinimumTransitionCostUsd,
                totalCost,
                slippage);
        }

        // The operation's earlier total cost and slippage are not carried over; they come only
        // from an applied quote. Readiness needs both the operation's availability and the
        // evaluation's own ready flag.
        return new LiquidityPositionOperationSnapshot
        {
            OperationType = operation.OperationType,
            IsAvailable = operation.IsAvailable,
            UnavailableReason = operation.UnavailableReason,
            ChainId = operation.ChainId,
            Protocol = operation.Protocol,
            PoolAddress = operation.PoolAddress,
            PositionId = operation.PositionId,
            PositionKey = operation.PositionKey,
            Token0Symbol = operation.Token0Symbol,
            Token1Symbol = operation.Token1Symbol,
            Token0Address = operation.Token0Address,
            Token1Address = operation.Token1Address,
            Token0Decimals = operation.Token0Decimals,
            Token1Decimals = operation.Token1Decimals,
            Token0Amount = operation.Token0Amount,
            Token1Amount = operation.Token1Amount,
            EstimatedValueUsd = operation.EstimatedValueUsd,
            EstimatedNetworkFeeUsd = networkFeeUsd,
            EstimatedProtocolFeeUsd = protocolFeeUsd,
            RequestedAmountUsd = operation.RequestedAmountUsd,
            RequestedToken0Amount = operation.RequestedToken0Amount,
            RequestedToken1Amount = operation.RequestedToken1Amount,
            RequestedPercentage = operation.RequestedPercentage,
            TargetRangeWidthPercent = operation.TargetRangeWidthPercent,
            TargetToken0AllocationPercent = operation.TargetToken0AllocationPercent,
            TargetToken1AllocationPercent = operation.TargetToken1AllocationPercent,
            MaxSlippagePercent = operation.MaxSlippagePercent,
            MaxEstimatedTransitionCostUsd = operation.MaxEstimatedTransitionCostUsd,
            KnownMinimumTransitionCostUsd = operation.KnownMinimumTransitionCostUsd,
            EstimatedTotalTransitionCostUsd = totalCost,
            EstimatedSlippagePercent = slippage,
            QuoteSourceName = sourceName,
            QuoteTimestampUtc = quoteTimestamp,
            GuardrailStatus = guardrails.Status,
            GuardrailSummary = guardrails.Summary,
            IsReadyForExternalConfirmation = operation.IsAvailable &&
                guardrails.IsReadyForExternalConfirmation,
            SimulationOnly = operation.SimulationOnly,
            RequiresExternalWalletConfirmation = operation.RequiresExternalWalletConfirmation,
            IsNonCustodial = operation.IsNonCustodial,
            Summary = operation.Summary
        };
    }
}
