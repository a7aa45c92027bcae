namespace LPGuardians.Services;

/// <summary>
/// Stores the Telegram bot token as one generic credential under its own target name, encoded as
/// UTF-16 without a terminator, through the same Credential Manager calls as the Krystal key store.
/// </summary>
public sealed class WindowsCredentialTelegramBotTokenStore : ITelegramBotTokenStore
{
    private readonly WindowsCredentialKrystalApiKeyStore _vault =
        new("LPGuardians/TelegramBotToken", "le jeton du bot Telegram");

    /// <summary>
    /// Performs a full vault read on each access, and can throw on vault errors other than
    /// not-found.
    /// </summary>
    public bool HasStoredKey => _vault.HasStoredKey;

    public string Load() => _vault.Load();

    public void Save(string botToken) => _vault.Save(botToken);

    public void Delete() => _vault.Delete();
}
