/*
 * Stores one secret string in the Windows Credential Manager as a generic credential under a fixed
 * target name, through P/Invoke into advapi32. Load reads the blob, decodes it as UTF-16 and frees
 * the native buffer. Save trims the text, copies it into unmanaged memory and writes it with
 * local-machine persistence, and Delete removes it. A missing credential reads as empty and
 * deletes without error, while other Win32 failures throw Win32Exception naming the secret.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace LPGuardians.Services;

public sealed class WindowsCredentialKrystalApiKeyStore : IKrystalApiKeyStore
{
    private readonly string TargetName;
    private readonly string _secretName;
    private const uint CredTypeGeneric = 1;
    private const uint CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    public WindowsCredentialKrystalApiKeyStore()
        : this("LPGuardians/KrystalApiKey", "la cle API Krystal")
    {
    }

    /// <summary>
    /// The same vault calls for another secret (the Telegram bot token), under its own target name;
    /// the name of the secret goes into the error messages.
    /// </summary>
    internal WindowsCredentialKrystalApiKeyStore(string targetName, string secretName)
    {
        TargetName = targetName;
        _secretName = secretName;
    }

    /// <summary>
    /// Calls Load each time, so it reads the vault and can throw the same Win32Exception; a blank
    /// stored value counts as no key.
    /// </summary>
    public bool HasStoredKey => !string.IsNullOrWhiteSpace(Load());

    public string Load()
    {
        if (!CredRead(TargetName, CredTypeGeneric, 0, out var credentialPtr))
        {
            // SetLastError = true on the import lets the error code be read here right after the
            // failed call.
            var win32Error = Marshal.GetLastWin32Error();
            if (win32Error == ErrorNotFound)
            {
                return string.Empty;
            }

            throw new Win32Exception(win32Error, $"Impossible de lire {_secretName} dans le Gestionnaire d'identifiants Windows.");
        }

        try
        {
            var credential = Marshal.PtrToStructure<CREDENTIAL>(credentialPtr);
            // A credential with no blob reads as empty, the same as no credential at all.
            if (credential.CredentialBlob == IntPtr.Zero || credential.CredentialBlobSize == 0)
            {
                return string.Empty;
            }

            var bytes = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
            try
            {
                // Save writes the UTF-16 bytes without a terminator; any trailing NUL characters
                // are stripped here.
                return Encoding.Unicode.GetString(bytes).TrimEnd('\0');
            }
            finally
            {
                // The byte copy is zeroed after decoding; the returned string itself stays in
                // managed memory.
                Array.Clear(bytes, 0, bytes.Length);
            }
        }
        finally
        {
            // CredRead allocated this buffer natively, so it is released with CredFree even when
            // decoding throws.
            CredFree(credentialPtr);
        }
    }

    public void Save(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            // The message capitalises the first letter of the secret name.
            throw new ArgumentException($"{char.ToUpperInvariant(_secretName[0])}{_secretName.Substring(1)} ne peut pas etre vide.", nameof(apiKey));
        }

        // Because of this trim, Load returns the trimmed key rather than exactly what was passed.
        var normalizedKey = apiKey.Trim();
        var bytes = Encoding.Unicode.GetBytes(normalizedKey);
        // CredentialBlob needs unmanaged memory; it is freed in finally whether or not the write
        // succeeds.
        var blob = Marshal.AllocCoTaskMem(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            // Persist uses the local-machine mode so the secret outlives the logon session;
            // UserName is the current Windows account name.
            var credential = new CREDENTIAL
            {
                Type = CredTypeGeneric,
                TargetName = TargetName,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = CredPersistLocalMachine,
                UserName = Environment.UserName
            };

            // Flags 0 writes unconditionally, replacing any existing credential with the same
            // target and type.
            if (!CredWrite(ref credential, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Impossible d'enregistrer {_secretName} dans le Gestionnaire d'identifiants Windows.");
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(blob);
            // The managed copy of the key bytes is cleared as well.
            Array.Clear(bytes, 0, bytes.Length);
        }
    }

    public void Delete()
    {
        // Returns quietly when the credential is already absent, so Delete can be called more than
        // once.
        if (CredDelete(TargetName, CredTypeGeneric, 0))
        {
            return;
        }

        var win32Error = Marshal.GetLastWin32Error();
        if (win32Error is not ErrorNotFound)
        {
            throw new Win32Exception(win32Error, $"Impossible de supprimer {_secretName} du Gestionnaire d'identifiants Windows.");
        }
    }

    /// <summary>
    /// CharSet.Unicode together with the W entry points keeps the strings UTF-16, matching the
    /// CREDENTIAL struct.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(
        string target,
        uint type,
        int reservedFlag,
        out IntPtr credentialPtr);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(
        ref CREDENTIAL credential,
        uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(
        string target,
        uint type,
        uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr credentialPtr);

    /// <summary>
    /// Field order and types follow the native CREDENTIAL layout, which Marshal.PtrToStructure and
    /// CredWrite read by position; reordering the fields would misread the data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }
}
