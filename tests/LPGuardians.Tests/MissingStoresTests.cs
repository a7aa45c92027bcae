/*
 * Round-trips the global settings and the entitlement cache through JSON files, using a fresh
 * temporary folder for each test. A missing or damaged file gives defaults or null rather than an
 * exception. Editing a wallet profile keeps the active wallet in step with the edit.
 */
namespace LPGuardians.Tests;

public class MissingStoresTests
{
    [Fact]
    public void GlobalSettingsRoundTripAcrossInstancesAndFallBackToDefaultsOnADamagedFile()
    {
        string dir = Path.Combine(Path.GetTempPath(), "lpg-" + Guid.NewGuid().ToString("N"));
        string file = Path.Combine(dir, "guardian-global-settings.json");
        try
        {
            var writer = new JsonGuardianGlobalSettingsStore(file);
            // With no file yet, Load gives the defaults, where the wallet chain is Base, 8453.
            Assert.Equal(8453, writer.Load().WalletChainId);
            var settings = writer.Load();
            // A null id creates a new profile, and it becomes the active one, as the reread on
            // chain 42161 shows.
            settings.UpsertWalletProfile(null, "Principal", "Wallet", "0x" + new string('b', 40), 42161);
            settings.TelegramChatId = "123";
            // Save has to create the folder itself, because the test never creates it.
            writer.Save(settings);

            // A second instance on the same file sees the save: there is no cache.
            var reread = new JsonGuardianGlobalSettingsStore(file).Load();
            Assert.Equal("123", reread.TelegramChatId);
            Assert.Equal(42161, reread.GetActiveWalletProfile()!.ChainId);

            // Corrupt JSON falls back to the defaults, where the chat id is empty.
            File.WriteAllText(file, "{ not json");
            Assert.Equal(string.Empty, writer.Load().TelegramChatId);
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void AnEditOfTheActiveProfileWithoutActivatingItIsKeptByTheNextNormalization()
    {
        var settings = new GuardianGlobalSettings();
        var profile = settings.UpsertWalletProfile(null, "Principal", "Wallet", "0x" + new string('a', 40), 8453);
        // Reusing the profile's id edits it in place. With activate false, the edited profile is
        // still the active one and carries the new address.
        settings.UpsertWalletProfile(profile.Id, "Principal", "Wallet", "0x" + new string('b', 40), 8453, activate: false);

        Assert.Equal("0x" + new string('b', 40), settings.GetActiveWalletProfile()!.Address);
    }

    [Fact]
    public void EntitlementCacheKeepsTheSignedEnvelopeAndDropsADamagedOne()
    {
        string dir = Path.Combine(Path.GetTempPath(), "lpg-" + Guid.NewGuid().ToString("N"));
        string file = Path.Combine(dir, "commercial-entitlement-cache.json");
        try
        {
            var cache = new JsonCommercialEntitlementCacheStore(file);
            // Load gives null when no cache file exists.
            Assert.Null(cache.Load());
            Assert.True(cache.TrySave(new CommercialEntitlementEnvelope
            {
                IsAvailable = true, PayloadJson = "{\"a\":1}", SignatureBase64 = "c2ln", KeyId = "k1"
            }));
            CommercialEntitlementEnvelope loaded = new JsonCommercialEntitlementCacheStore(file).Load()!;
            Assert.Equal(("{\"a\":1}", "c2ln", "k1"), (loaded.PayloadJson, loaded.SignatureBase64, loaded.KeyId));

            // Truncated JSON also reads as null, and Clear deletes the file itself.
            File.WriteAllText(file, "[1,");
            Assert.Null(cache.Load());
            cache.Clear();
            Assert.False(File.Exists(file));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
