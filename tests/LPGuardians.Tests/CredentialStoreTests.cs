/*
 * Round-trips a key through the store against a throwaway temp file: saving trims whitespace,
 * presence is reported before and after, and deleting twice does not throw.
 */
namespace LPGuardians.Tests;

// The credentials file is set through a process-wide variable; tests that use it share this collection.
[Collection("CredentialsFile")]
public class CredentialStoreTests
{
    [Fact]
    public void KrystalKeyIsSavedTrimmedReadBackAndDeleted()
    {
        var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Environment.SetEnvironmentVariable("LP_GUARDIANS_CREDENTIALS_FILE", file);
        try
        {
            var store = new WindowsCredentialKrystalApiKeyStore();
            Assert.False(store.HasStoredKey);
            store.Save("  kc-key-1  ");
            Assert.True(store.HasStoredKey);
            Assert.Equal("kc-key-1", store.Load());
            store.Delete();
            Assert.False(store.HasStoredKey);
            // A second delete on a key that is already gone must finish without an exception.
            store.Delete();
        }
        finally
        {
            Environment.SetEnvironmentVariable("LP_GUARDIANS_CREDENTIALS_FILE", null);
            File.Delete(file);
        }
    }
}
