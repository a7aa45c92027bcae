namespace LPGuardians;

/// <summary>
/// Vérifie une adresse publique EVM : "0x" suivi de 40 chiffres hexadécimaux.
/// </summary>
public static class EvmAddressValidator
{
    public static bool IsValid(string? address)
    {
        if (address is null || address.Length != 42) return false;
        if (address[0] != '0' || (address[1] != 'x' && address[1] != 'X')) return false;
        for (int i = 2; i < address.Length; i++)
        {
            if (!Uri.IsHexDigit(address[i])) return false;
        }

        return true;
    }

    /// <summary>Saisie acceptable : vide, ou une adresse valide.</summary>
    public static bool IsInteractiveInputValid(string? address)
    {
        return string.IsNullOrWhiteSpace(address) || IsValid(address.Trim());
    }
}
