/*
 * Stores one API key: load, save, delete, and whether one is stored.
 */
namespace LPGuardians.Services;

public interface IKrystalApiKeyStore
{
    string? Load();
    void Save(string apiKey);
    void Delete();

    bool HasStoredKey { get; }
}
