using System.Globalization;
using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Neutral text of a swap-rate observation: it describes the routes read and recommends none.
/// Numbers use the invariant culture.
/// </summary>
public static class KrystalSwapRateObservationDisplayFormatter
{
    /// <summary>
    /// Names the number of routes, then the route that returns the largest amount with its amount,
    /// effective rate, price impact and gas. Missing figures show as "inconnu", never as zero.
    /// </summary>
    public static string FormatNeutralSummary(KrystalSwapRateObservationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A snapshot with zero routes shows the reason text, so First below always has an element.
        if (!snapshot.IsAvailable || snapshot.RateSnapshot is not { IsAvailable: true } rates || rates.Routes.Count == 0)
        {
            return string.IsNullOrWhiteSpace(snapshot.UnavailableReason)
                ? "Observation swap indisponible."
                : snapshot.UnavailableReason;
        }

        KrystalSwapRateObservationRequestSnapshot request = snapshot.Request;
        var amounts = rates.Routes
            .Select(route => (Route: route, Amount: ToHuman(route.DestinationAmountRaw, request.DestinationTokenDecimals)))
            .ToList();
        // Routes with an unknown amount sort last. If every amount is unknown, the first route in
        // the list is kept, because the sort is stable.
        var top = amounts.OrderByDescending(entry => entry.Amount ?? decimal.MinValue).First();
        // The full platform name is preferred, with the short name as fallback.
        string platform = string.IsNullOrWhiteSpace(top.Route.Platform) ? top.Route.PlatformShort : top.Route.Platform;
        string source = $"{Format(request.SourceAmount)} {request.SourceTokenSymbol}";
        string received = top.Amount is decimal amount
            ? $"{Format(amount)} {request.DestinationTokenSymbol}"
            : "montant inconnu";
        // The check above rules out division by zero. For example, 2 ETH giving 5000 USDC shows "1
        // ETH = 2500 USDC".
        string rate = top.Amount is decimal destination && request.SourceAmount is > 0m
            ? $"1 {request.SourceTokenSymbol} = {Format(destination / request.SourceAmount.Value)} {request.DestinationTokenSymbol}"
            : "inconnu";
        // The raw impact is printed with at most four decimals: "0.123456" becomes "0.1235 %".
        string impact = decimal.TryParse(top.Route.PriceImpactRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal priceImpact)
            ? priceImpact.ToString("0.####", CultureInfo.InvariantCulture) + " %"
            : "inconnu";
        // The invariant culture always groups with commas: 150000 becomes "150,000 unites".
        string gas = top.Route.EstimatedGas is long estimatedGas
            ? estimatedGas.ToString("N0", CultureInfo.InvariantCulture) + " unites"
            : "inconnu";

        return $"{rates.Routes.Count} route(s) Krystal observee(s) pour {source} → {request.DestinationTokenSymbol} • " +
               $"montant le plus eleve : {received} via {(string.IsNullOrWhiteSpace(platform) ? "route sans nom" : platform)} • " +
               $"taux {rate} • impact prix {impact} • gas estime {gas}. " +
               "Observation informative uniquement : aucune route n'est recommandee et aucune transaction n'est construite.";
    }

    /// <summary>
    /// The amount is null when the decimals are unknown or the raw value does not convert, so it
    /// shows as unknown, not zero.
    /// </summary>
    private static decimal? ToHuman(string raw, int? decimals) =>
        decimals is int value &&
        TokenAmountRawConverter.TryFromRawAmount(raw, value, out string human) &&
        decimal.TryParse(human, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal amount)
            ? amount
            : null;

    /// <summary>
    /// Trailing zeros are dropped and at most eight decimals are kept: 1.50 becomes "1.5". A null
    /// value shows "?".
    /// </summary>
    private static string Format(decimal? value) =>
        value?.ToString("0.########", CultureInfo.InvariantCulture) ?? "?";
}
