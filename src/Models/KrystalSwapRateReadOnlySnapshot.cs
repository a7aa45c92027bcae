/*
 * Holds a read-only swap-rate reading: the quoted token pair and raw source amount, a list of
 * candidate routes, and per-token USD prices, all settable only at construction.
 */
namespace LPGuardians.Models;

public sealed class KrystalSwapTokenPriceSnapshot
{
    public string TokenAddress { get; init; } = string.Empty;

    public decimal? PriceUsd { get; init; }
}

public sealed class KrystalSwapRateRouteSnapshot
{
    public string Platform { get; init; } = string.Empty;

    public string PlatformShort { get; init; } = string.Empty;

    /// <summary>
    /// Destination amount, rate and price impact are kept as unparsed strings, so any caller that
    /// needs numbers must parse and scale them itself.
    /// </summary>
    public string DestinationAmountRaw { get; init; } = string.Empty;

    public string RateRaw { get; init; } = string.Empty;

    public string PriceImpactRaw { get; init; } = string.Empty;

    /// <summary>
    /// Gas figures are nullable so a route can leave them out.
    /// </summary>
    public long? EstimatedGas { get; init; }

    public long? EstimatedGasConsumed { get; init; }
}

/// <summary>
/// Snapshot immuable et read-only d'une lecture de taux de swap.
/// </summary>
public sealed class KrystalSwapRateReadOnlySnapshot
{
    public bool IsAvailable { get; init; }

    public string UnavailableReason { get; init; } = string.Empty;

    public int ChainId { get; init; }

    public string SourceName { get; init; } = string.Empty;

    public string SourceTokenAddress { get; init; } = string.Empty;

    public string DestinationTokenAddress { get; init; } = string.Empty;

    public string SourceAmountRaw { get; init; } = string.Empty;

    public DateTimeOffset? QuotedAtUtc { get; init; }

    /// <summary>
    /// Both lists default to empty collections, so enumerating them needs no null check unless null
    /// is set explicitly.
    /// </summary>
    public IReadOnlyList<KrystalSwapRateRouteSnapshot> Routes { get; init; } = [];

    public IReadOnlyList<KrystalSwapTokenPriceSnapshot> TokenPrices { get; init; } = [];
}
