/*
 * Holds per-token wallet balances for one chain and answers lookups against them.
 * WalletTokenBalanceSnapshot decides whether an amount is positive and how to display it,
 * preferring the exact AmountText over the decimal Amount. WalletBalanceSnapshot finds tokens by
 * address or symbol and adds up the USD values that are known, returning null rather than zero
 * when none are known.
 */
namespace LPGuardians.Models;

public sealed class WalletTokenBalanceSnapshot
{
    public int ChainId { get; init; }
    public string TokenAddress { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public int Decimals { get; init; }
    public string RawBalanceText { get; init; } = string.Empty;
    public string AmountText { get; init; } = string.Empty;
    public decimal? RawBalance { get; init; }
    public decimal? Amount { get; init; }
    public decimal? PriceUsd { get; init; }
    public decimal? ValueUsd { get; init; }

    /// <summary>
    /// Reads AmountText first so that values too small or too long to trust as a decimal are still
    /// judged exactly. Example: "0.000" is false and "0.0001" is true. Text that is not plain
    /// digits with at most one dot, such as "1e-5" or "-3", falls back to Amount, where null counts
    /// as not positive.
    /// </summary>
    public bool HasPositiveAmount
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(AmountText))
            {
                string trimmed = AmountText.Trim();
                bool isDecimalText = true;
                bool hasSeparator = false;
                bool hasNonZero = false;

                foreach (char character in trimmed)
                {
                    // Only the first dot is accepted. A second dot fails the digit check and sends
                    // the text to the Amount fallback.
                    if (character == '.' && !hasSeparator)
                    {
                        hasSeparator = true;
                        continue;
                    }

                    if (character is < '0' or > '9')
                    {
                        isDecimalText = false;
                        break;
                    }

                    if (character != '0')
                    {
                        hasNonZero = true;
                    }
                }

                if (isDecimalText)
                {
                    return hasNonZero;
                }
            }

            return Amount.GetValueOrDefault() > 0m;
        }
    }

    /// <summary>
    /// Shows AmountText verbatim when present. Otherwise it formats Amount with up to eight
    /// decimals in invariant culture, or shows "indisponible" when both are missing.
    /// </summary>
    public string DisplayAmount => string.IsNullOrWhiteSpace(AmountText)
        ? Amount is null ? "indisponible" : Amount.Value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture)
        : AmountText;
}

public sealed class WalletBalanceSnapshot
{
    public bool IsAvailable { get; init; }
    public int ChainId { get; init; }
    public string UnavailableReason { get; init; } = string.Empty;
    public IReadOnlyList<WalletTokenBalanceSnapshot> Tokens { get; init; } = Array.Empty<WalletTokenBalanceSnapshot>();

    /// <summary>
    /// Tokens without a USD value are skipped rather than counted as zero, and the result is null
    /// only when no token has a value.
    /// </summary>
    public decimal? TotalKnownValueUsd => Tokens.Any(token => token.ValueUsd.HasValue)
        ? Tokens.Where(token => token.ValueUsd.HasValue).Sum(token => token.ValueUsd!.Value)
        : null;

    public WalletTokenBalanceSnapshot? FindByAddress(string? address)
    {
        return string.IsNullOrWhiteSpace(address)
            ? null
            : Tokens.FirstOrDefault(token => string.Equals(token.TokenAddress, address, StringComparison.OrdinalIgnoreCase));
    }

    public WalletTokenBalanceSnapshot? FindBySymbol(string? symbol)
    {
        return string.IsNullOrWhiteSpace(symbol)
            ? null
            : Tokens.FirstOrDefault(token => string.Equals(token.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An address, when present, is the only key used. A non-blank address that matches nothing
    /// returns null without trying the symbol.
    /// </summary>
    public WalletTokenBalanceSnapshot? FindByTokenIdentity(string? address, string? symbol)
    {
        return string.IsNullOrWhiteSpace(address)
            ? FindBySymbol(symbol)
            : FindByAddress(address);
    }

    public decimal? GetKnownValueUsdForTokenPair(string? token0Address, string? token0Symbol, string? token1Address, string? token1Symbol)
    {
        WalletTokenBalanceSnapshot? token0 = FindByTokenIdentity(token0Address, token0Symbol);
        WalletTokenBalanceSnapshot? token1 = FindByTokenIdentity(token1Address, token1Symbol);
        decimal total = 0m;
        bool hasAnyValue = false;

        if (token0?.ValueUsd is decimal token0Value)
        {
            total += token0Value;
            hasAnyValue = true;
        }

        // ReferenceEquals keeps a single entry from being counted twice when both identities
        // resolve to the same token.
        if (token1?.ValueUsd is decimal token1Value && !ReferenceEquals(token0, token1))
        {
            total += token1Value;
            hasAnyValue = true;
        }

        return hasAnyValue ? total : null;
    }
}
