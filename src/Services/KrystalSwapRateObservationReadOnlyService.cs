using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Observes the Krystal swap rates for one exact amount of one of the operation's tokens. Purely
/// informative: the result never counts toward Guardian readiness and no transaction is built.
/// Never throws except when the caller cancels.
/// </summary>
public sealed class KrystalSwapRateObservationReadOnlyService
{
    /// <summary>
    /// Each service instance owns its own client.
    /// </summary>
    private readonly IKrystalSwapRateReadOnlyClient _client = new KrystalSwapRateReadOnlyClient();

    public async Task<KrystalSwapRateObservationSnapshot> ObserveExplicitAsync(
        LiquidityPositionOperationSnapshot operation,
        bool token0ToToken1,
        decimal amount,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // An unusable request returns before any call to Krystal.
        KrystalSwapRateObservationRequestSnapshot request = BuildRequest(operation, token0ToToken1, amount);
        if (!request.IsAvailable)
            return new() { IsAvailable = false, UnavailableReason = request.UnavailableReason, Request = request };

        KrystalSwapRateReadOnlySnapshot rates = await _client.GetExpectedRatesAsync(
            request.ChainId,
            request.SourceTokenAddress,
            request.DestinationTokenAddress,
            request.SourceAmountRaw,
            cancellationToken).ConfigureAwait(false);
        // The request is attached even on failure, so the caller can still show what was asked.
        return new()
        {
            IsAvailable = rates.IsAvailable,
            UnavailableReason = rates.IsAvailable ? string.Empty : rates.UnavailableReason,
            Request = request,
            RateSnapshot = rates
        };
    }

    private static KrystalSwapRateObservationRequestSnapshot BuildRequest(
        LiquidityPositionOperationSnapshot operation,
        bool token0ToToken1,
        decimal amount)
    {
        string sourceSymbol = token0ToToken1 ? operation.Token0Symbol : operation.Token1Symbol;
        string destinationSymbol = token0ToToken1 ? operation.Token1Symbol : operation.Token0Symbol;
        // A null address becomes empty and then fails the address check below.
        string sourceAddress = (token0ToToken1 ? operation.Token0Address : operation.Token1Address)?.Trim() ?? string.Empty;
        string destinationAddress = (token0ToToken1 ? operation.Token1Address : operation.Token0Address)?.Trim() ?? string.Empty;
        // With token0ToToken1 false the roles swap: token1 is the source and token0 the
        // destination.
        int? sourceDecimals = token0ToToken1 ? operation.Token0Decimals : operation.Token1Decimals;
        int? destinationDecimals = token0ToToken1 ? operation.Token1Decimals : operation.Token0Decimals;

        string reason = string.Empty;
        string sourceAmountRaw = string.Empty;
        // Checks run in order and only the first failing reason is kept.
        if (operation.ChainId <= 0)
            reason = "Reseau de l'operation inconnu : observation swap impossible.";
        else if (!EvmAddressValidator.IsValid(sourceAddress) || !EvmAddressValidator.IsValid(destinationAddress))
            reason = "Adresses des tokens de l'operation inconnues : observation swap impossible.";
        else if (sourceDecimals is null || destinationDecimals is null)
            reason = "Decimales des tokens de l'operation inconnues : observation swap impossible.";
        else if (!TokenAmountRawConverter.TryToRawAmount(amount, sourceDecimals.Value, out sourceAmountRaw))
            reason = $"Montant invalide : {sourceSymbol} accepte au plus {sourceDecimals.Value} decimale(s) et un montant strictement positif.";

        // Every field is filled even when unavailable. SourceAmountRaw is only meaningful when
        // IsAvailable is true.
        return new()
        {
            IsAvailable = reason.Length == 0,
            UnavailableReason = reason,
            OperationType = operation.OperationType,
            ChainId = operation.ChainId,
            SourceTokenSymbol = sourceSymbol,
            DestinationTokenSymbol = destinationSymbol,
            SourceTokenAddress = sourceAddress,
            DestinationTokenAddress = destinationAddress,
            SourceTokenDecimals = sourceDecimals,
            DestinationTokenDecimals = destinationDecimals,
            SourceAmount = amount,
            SourceAmountRaw = sourceAmountRaw
        };
    }
}
