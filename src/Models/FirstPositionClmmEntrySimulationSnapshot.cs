/*
 * Holds a simulated first concentrated-liquidity entry: the capital, the range width and its
 * distances below and above, the min, current and max prices, and the resulting token amounts, USD
 * values and allocation shares, with summary and explanation text and a reason field for when it
 * is unavailable.
 */
namespace LPGuardians.Models;

public sealed class FirstPositionClmmEntrySimulationSnapshot
{
    public bool IsAvailable { get; init; }
    public decimal CapitalUsd { get; init; }
    public decimal RangeWidthPercent { get; init; }
    public decimal LowerDistancePercent { get; init; }
    public decimal UpperDistancePercent { get; init; }
    public decimal MinPrice { get; init; }
    public decimal CurrentPoolPrice { get; init; }
    public decimal MaxPrice { get; init; }
    public decimal Token0Amount { get; init; }
    public decimal Token1Amount { get; init; }
    public decimal Token0ValueUsd { get; init; }
    public decimal Token1ValueUsd { get; init; }
    public decimal Token0AllocationPercent { get; init; }
    public decimal Token1AllocationPercent { get; init; }
    public string UnavailableReason { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string Explanation { get; init; } = string.Empty;
}
