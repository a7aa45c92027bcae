/*
 * Describes the input of a swap-rate observation: the operation type, chain, token pair with
 * addresses and decimals, and the source amount both as a decimal and as a raw string, plus an
 * availability flag with its reason text.
 */
namespace LPGuardians.Models;

public sealed class KrystalSwapRateObservationRequestSnapshot
{
    public bool IsAvailable { get; init; }

    public string UnavailableReason { get; init; } = string.Empty;

    public LiquidityPositionOperationType OperationType { get; init; }

    public int ChainId { get; init; }

    public string SourceTokenSymbol { get; init; } = string.Empty;

    public string DestinationTokenSymbol { get; init; } = string.Empty;

    public string SourceTokenAddress { get; init; } = string.Empty;

    public string DestinationTokenAddress { get; init; } = string.Empty;

    public int? SourceTokenDecimals { get; init; }

    public int? DestinationTokenDecimals { get; init; }

    public decimal? SourceAmount { get; init; }

    public string SourceAmountRaw { get; init; } = string.Empty;

    /// <summary>
    /// These two are fixed getters rather than init properties, so every instance reports itself as
    /// read-only and unable to change Guardian readiness.
    /// </summary>
    public bool IsReadOnlyObservation => true;

    public bool CanAffectGuardianReadiness => false;
}
