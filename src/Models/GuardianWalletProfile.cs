namespace LPGuardians.Models;

/// <summary>
/// Profil visuel d'un wallet surveillé par Guardian.
/// Ne contient jamais de seed phrase, de clé privée ou de mécanisme de signature.
/// </summary>
public sealed class GuardianWalletProfile
{
    public const int MaximumNameLength = 64;

    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = "Wallet";

    public string WalletType { get; set; } = "Wallet";

    public string Address { get; set; } = string.Empty;

    public int ChainId { get; set; } = 8453;

    /// <summary>
    /// Derived on every read from Address, so reassigning Address updates validity and the short
    /// form.
    /// </summary>
    public bool HasValidAddress => EvmAddressValidator.IsValid(Address);

    public string ShortAddress
    {
        get
        {
            // An invalid address, or one under 12 characters, is returned unchanged. Otherwise it
            // keeps the first 6 and last 4 characters, e.g. "0x1234...abcd".
            if (!HasValidAddress || Address.Length < 12)
            {
                return Address;
            }

            return $"{Address[..6]}...{Address[^4..]}";
        }
    }
}
