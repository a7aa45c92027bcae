using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Vault = LPGuardians.Services.WindowsCredentialKrystalApiKeyStore;

namespace LPGuardians.Services;

/// <summary>
/// Stores the Telegram bot token as one generic credential under its own target name, encoded as
/// UTF-16 without a terminator, through the same Credential Manager calls as the Krystal key store.
/// </summary>
public sealed class WindowsCredentialTelegramBotTokenStore : ITelegramBotTokenStore
{
    private const string TargetName = "LPGuardians/TelegramBotToken";

    /// <summary>
    /// Performs a full vault read on each access, and can throw on vault errors other than
    /// not-found.
    /// </summary>
    public bool HasStoredKey => !string.IsNullOrWhiteSpace(Load());

    public string Load()
    {
        if (!Vault.CredRead(TargetName, Vault.CredTypeGeneric, 0, out var credentialPtr))
        {
            var win32Error = Marshal.GetLastWin32Error();
            // A missing credential means no token and is not an error.
            if (win32Error == Vault.ErrorNotFound)
            {
                return string.Empty;
            }

            throw new Win32Exception(win32Error, "Impossible de lire le jeton du bot Telegram dans le Gestionnaire d'identifiants Windows.");
        }

        try
        {
            var credential = Marshal.PtrToStructure<Vault.CREDENTIAL>(credentialPtr);
            if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0)
            {
                return string.Empty;
            }

            var bytes = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
            try
            {
                return Encoding.Unicode.GetString(bytes).TrimEnd('\0');
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
        }
        finally
        {
            Vault.CredFree(credentialPtr);
        }
    }

    public void Save(string botToken)
    {
        if (string.IsNullOrWhiteSpace(botToken))
        {
            throw new ArgumentException("Le jeton du bot Telegram ne peut pas etre vide.", nameof(botToken));
        }

        var bytes = Encoding.Unicode.GetBytes(botToken.Trim());
        var blob = Marshal.AllocCoTaskMem(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var credential = new Vault.CREDENTIAL
            {
                Type = Vault.CredTypeGeneric,
                TargetName = TargetName,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = Vault.CredPersistLocalMachine,
                UserName = Environment.UserName
            };

            if (!Vault.CredWrite(ref credential, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Impossible d'enregistrer le jeton du bot Telegram dans le Gestionnaire d'identifiants Windows.");
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(blob);
            Array.Clear(bytes, 0, bytes.Length);
        }
    }

    public void Delete()
    {
        if (Vault.CredDelete(TargetName, Vault.CredTypeGeneric, 0))
        {
            return;
        }

        var win32Error = Marshal.GetLastWin32Error();
        // Deleting a token that is absent is treated as success.
        if (win32Error is not Vault.ErrorNotFound)
        {
            throw new Win32Exception(win32Error, "Impossible de supprimer le jeton du bot Telegram du Gestionnaire d'identifiants Windows.");
        }
    }
}
