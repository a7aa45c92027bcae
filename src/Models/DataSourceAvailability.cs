/*
 * Four states a data source can report; an unset value is Disconnected.
 */
namespace LPGuardians.Models;

public enum DataSourceAvailability
{
    Disconnected = 0,
    Available = 1,
    Unavailable = 2,
    Error = 3
}
