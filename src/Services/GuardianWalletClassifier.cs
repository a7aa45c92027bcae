namespace LPGuardians.Services;

/// <summary>
/// Wallet type of a profile from its public address. An address alone does not tell which wallet
/// application holds it, so every address is a plain "Wallet".
/// </summary>
public static class GuardianWalletClassifier
{
    public static string Classify(string? address, int chainId) => "Wallet";
}
