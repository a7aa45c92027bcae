/*
 * Builds the one-line status text of the Balances tab from an optional wallet snapshot and the
 * data source status, joining the parts with bullet separators. An available snapshot gives a
 * valuation part; otherwise the source's availability state is described. Both paths end with the
 * trimmed source name and the time of the last valid read.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Formate le résumé d'état affiché par l'onglet Balances.
///
/// Ce service est strictement read-only : il n'effectue ni lecture réseau,
/// ni dépendance WPF, ni écriture de cache.
/// </summary>
public static class WalletBalanceStatusDisplayFormatter
{
    public static string Format(
        WalletBalanceSnapshot? snapshot,
        DataSourceStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        var sourceName = string.IsNullOrWhiteSpace(status.SourceName)
            ? "source inconnue"
            : status.SourceName.Trim();
        // The last successful update is converted to local time and shown as HH:mm:ss only,
        // without its date.
        var updateLabel = status.LastSuccessfulUpdateUtc is null
            ? "aucune lecture valide"
            : $"lecture valide {status.LastSuccessfulUpdateUtc.Value.ToLocalTime():HH:mm:ss}";

        // A null snapshot, or one that is not available, falls through to the text based on the
        // status.
        if (snapshot?.IsAvailable == true)
        {
            var valuation = snapshot.TotalKnownValueUsd is null
                ? $"Balances lues • {snapshot.Tokens.Count} token(s)"
                : $"Valeur connue : ${snapshot.TotalKnownValueUsd.Value:0.00} • {snapshot.Tokens.Count} token(s)";
            return $"{valuation} • {sourceName} • {updateLabel}";
        }

        // Any availability other than Disconnected or Error reads as unavailable, including a
        // source that has no usable snapshot.
        var state = status.Availability switch
        {
            DataSourceAvailability.Disconnected => "Balances : deconnectees",
            DataSourceAvailability.Error => "Balances : erreur de lecture",
            _ => "Balances : indisponibles"
        };

        return $"{state} • {sourceName} • {updateLabel}";
    }
}
