/*
 * Remembers the last alert state key per position: get, save and clear.
 */
namespace LPGuardians.Services;

public interface ITelegramAlertStateStore
{
    string? GetLastState(string positionKey);
    void SaveLastState(string positionKey, string stateKey);
    void ClearLastState(string positionKey);
}
