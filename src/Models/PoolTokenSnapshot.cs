/*
 * Describes one pool token: address, symbol, name, logo, decimals and optional balance, USD price
 * and USD value.
 */
namespace LPGuardians.Models;

public sealed class PoolTokenSnapshot
{
    public string Address { get; init; } = string.Empty;

    public string Symbol { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string LogoUrl { get; init; } = string.Empty;

    /// <summary>
    /// Not nullable, so an unset count reads as zero.
    /// </summary>
    public int Decimals { get; init; }

    public decimal? Balance { get; init; }

    public decimal? PriceUsd { get; init; }

    public decimal? ValueUsd { get; init; }
}
