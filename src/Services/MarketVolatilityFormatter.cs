using System;
using System.Globalization;
using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Deterministic presentation rules for observed market volatility.
/// This formatter never invents a value and keeps the missing state explicit.
/// </summary>
public static class MarketVolatilityFormatter
{
    /// <summary>
    /// A missing value and a negative value are kept apart, so a source error never shows as a
    /// percentage.
    /// </summary>
    public static string Compact7d(MarketDataSnapshot market)
    {
        ArgumentNullException.ThrowIfNull(market);

        if (!market.Volatility7dPercent.HasValue)
        {
            return "INDISPONIBLE";
        }

        var volatility = market.Volatility7dPercent.Value;
        if (volatility < 0m)
        {
            return "ANOMALIE SOURCE";
        }

        var value = string.Format(
            CultureInfo.InvariantCulture,
            "{0:N2} %",
            volatility);

        // A null or blank symbol drops the suffix, so the output is just "4.20 %".
        var referenceSymbol = market.ReferenceSymbol?.Trim() ?? string.Empty;
        return string.IsNullOrWhiteSpace(referenceSymbol)
            ? value
            : $"{value} ({referenceSymbol})";
    }
}
