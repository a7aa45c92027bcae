/*
 * Turns an optional APR percent into invariant text with two decimals, else INDISPONIBLE.
 */
namespace LPGuardians.Services;

public static class AprDisplayFormatter
{
    public static string Format(decimal? aprPercent) => aprPercent.HasValue ? aprPercent.Value.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) + "%" : "INDISPONIBLE";
}
