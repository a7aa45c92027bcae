using System.Security.Cryptography;

namespace LPGuardians;

/// <summary>
/// Members that .NET Framework 4.8 lacks and the code calls, in their plainest working form.
/// </summary>
internal static class NetFrameworkCompatibility
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(ECDsa ecdsa)
    {
        /// <summary>
        /// .NET Framework 4.8 cannot import a PEM public key: the import fails, so a signature is
        /// never accepted through it.
        /// </summary>
        public void ImportFromPem(string pem)
            => throw new CryptographicException("Import PEM indisponible sur .NET Framework.");
    }
}
