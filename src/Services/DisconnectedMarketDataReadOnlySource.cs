/*
 * Market source with no data. Every price lookup returns null whatever the symbol, no update time
 * is given, and it never claims to be live.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public sealed class DisconnectedMarketDataReadOnlySource : IMarketDataReadOnlySource
{
    public bool IsLive => false;

    public DateTimeOffset? LastUpdatedUtc => null;

    public decimal? GetReferencePrice(string symbol) => null;

    public DataSourceStatus Status => new()
    {
        SourceName = "Donnees marche",
        Availability = DataSourceAvailability.Disconnected,
        Message = "Aucune source de donnees marche read-only n'est configuree."
    };
}
