/*
 * Reports one data source's availability, with a message and the time of its last successful
 * update.
 */
namespace LPGuardians.Models;

public sealed class DataSourceStatus
{
    public string SourceName { get; init; } = string.Empty;
    public DataSourceAvailability Availability { get; init; }
    public string Message { get; init; } = string.Empty;
    public DateTimeOffset? LastSuccessfulUpdateUtc { get; init; }

    /// <summary>
    /// Any availability other than the three named values, Disconnected included, falls through to
    /// the last label.
    /// </summary>
    public string DisplayStatus => Availability switch
    {
        DataSourceAvailability.Available => "Disponible",
        DataSourceAvailability.Unavailable => "Indisponible",
        DataSourceAvailability.Error => "Erreur",
        _ => "Déconnectée"
    };

    /// <summary>
    /// Only Available counts as usable.
    /// </summary>
    public bool IsUsable => Availability == DataSourceAvailability.Available;
}
