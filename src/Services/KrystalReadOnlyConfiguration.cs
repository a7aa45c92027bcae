namespace LPGuardians.Services;

/// <summary>
/// Configuration de lecture Krystal Cloud. Une seule instance est partagée par toutes les sources
/// Krystal et le formulaire, et modifiée sur place.
/// </summary>
public sealed class KrystalReadOnlyConfiguration
{
    /// <summary>Adresse de Krystal Cloud (réglage LP_GUARDIANS_KRYSTAL_API_URL).</summary>
    public static string ApiUrl =>
        Environment.GetEnvironmentVariable("LP_GUARDIANS_KRYSTAL_API_URL") ?? "https://cloud-api.krystal.app";

    public string ApiKey { get; set; } = string.Empty;

    public string WalletAddress { get; set; } = string.Empty;

    public int ChainId { get; set; } = 8453;

    public bool HasApiKey => !string.IsNullOrWhiteSpace(ApiKey);

    public bool HasWalletAddress => EvmAddressValidator.IsValid(WalletAddress);

    public static KrystalReadOnlyConfiguration FromEnvironment() => new()
    {
        ApiKey = Environment.GetEnvironmentVariable("KRYSTAL_API_KEY") ?? string.Empty,
        WalletAddress = Environment.GetEnvironmentVariable("KRYSTAL_WALLET_ADDRESS") ?? string.Empty,
        ChainId = 8453
    };
}
