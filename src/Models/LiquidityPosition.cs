/*
 * Holds one liquidity position: its chain, pool and id, token pair, allocation split, range status
 * and auto-rebalance settings, all fixed once the object is initialized. Two derived properties
 * build what callers compare and display: a composite position key and a pair label. The obsolete
 * Usdc/CbBtc allocation properties share backing fields with the Token0/Token1 ones.
 */
namespace LPGuardians.Models;

public sealed class LiquidityPosition
{
    /// <summary>
    /// Each field backs two public names, so values set through either name are read back through
    /// both; in one initializer the later assignment wins.
    /// </summary>
    private decimal _token0AllocationPercent;
    private decimal _token1AllocationPercent;

    public int ChainId { get; init; }

    public string Id { get; init; } = string.Empty;

    public string PoolAddress { get; init; } = string.Empty;

    public string EffectivePositionKey
    {
        get
        {
            // The composite key needs a positive chain, a pool and an id, e.g. 1, "0xAbC", " 7 "
            // gives "1:0xabc:7"; the pool is lowercased but the id keeps its case. Otherwise the
            // key is only the trimmed Id.
            if (ChainId > 0 && !string.IsNullOrWhiteSpace(PoolAddress) && !string.IsNullOrWhiteSpace(Id))
            {
                return $"{ChainId}:{PoolAddress.Trim().ToLowerInvariant()}:{Id.Trim()}";
            }

            return Id.Trim();
        }
    }

    public string Pair { get; init; } = string.Empty;

    public string Protocol { get; init; } = string.Empty;

    public string Token0Symbol { get; init; } = string.Empty;

    public string Token1Symbol { get; init; } = string.Empty;

    public string Token0Address { get; init; } = string.Empty;

    public string Token1Address { get; init; } = string.Empty;

    public int? Token0Decimals { get; init; }

    public int? Token1Decimals { get; init; }

    public decimal Token0AllocationPercent
    {
        get => _token0AllocationPercent;
        init => _token0AllocationPercent = value;
    }

    public decimal Token1AllocationPercent
    {
        get => _token1AllocationPercent;
        init => _token1AllocationPercent = value;
    }

    [Obsolete("Utiliser Token0AllocationPercent.")]
    public decimal UsdcAllocationPercent
    {
        get => _token0AllocationPercent;
        init => _token0AllocationPercent = value;
    }

    [Obsolete("Utiliser Token1AllocationPercent.")]
    public decimal CbBtcAllocationPercent
    {
        get => _token1AllocationPercent;
        init => _token1AllocationPercent = value;
    }

    public bool IsInRange { get; init; }

    public TimeSpan SafetyDelay { get; init; }

    public bool AutoRebalanceEnabled { get; init; }

    public string AutoRebalanceProvider { get; init; } = string.Empty;

    public string EffectivePair
    {
        get
        {
            // Both symbols must be set, else the raw Pair is returned, which may be empty.
            if (!string.IsNullOrWhiteSpace(Token0Symbol) && !string.IsNullOrWhiteSpace(Token1Symbol))
            {
                return $"{Token0Symbol} / {Token1Symbol}";
            }

            return Pair;
        }
    }
}
