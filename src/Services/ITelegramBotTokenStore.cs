/*
 * Stores one bot token: load, save, delete, and whether one is stored.
 */
namespace LPGuardians.Services;

public interface ITelegramBotTokenStore
{
    string? Load();
    void Save(string botToken);
    void Delete();

    bool HasStoredKey { get; }
}
