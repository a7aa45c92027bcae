/*
 * Checks that what the global configuration, strategy and wallet dialogs save is stored, and is
 * read again by the running form without a restart. Save clicks "Enregistrer" through the message
 * queue and polls for new windows, answering yes to questions and closing other boxes, so a test
 * continues only once the dialog has closed. The captions it returns let a test assert which
 * prompts appeared. StoreWallets writes wallet profiles and, when asked, the API key before the
 * form starts. Results are read back through the program's JSON and Windows credential stores, and
 * the typed secrets must appear in no JSON file.
 */
using System.Globalization;
using System.Windows.Forms;
using LPGuardians.Controls;

namespace LPGuardians.Tests;

// Each job of the configuration dialogs and the wallet page reaches its result: what is saved is
// what the program reads afterwards, without a restart.
[Collection("Ui")]
public class UiJobTests
{
    /// <summary>
    /// StoreWallets gives this address a profile name different from every other address, and the
    /// wallet tests find its account and its 9000 balance by it.
    /// </summary>
    private const string StandIn = "0xa11ce00000000000000000000000000000000001";

    /// <summary>
    /// The hint label is a child of its TextBox, so its parent is the box; the cast throws if a
    /// hint is placed anywhere else.
    /// </summary>
    private static TextBox BoxWithHint(Control dialog, string hint) => (TextBox)UiRunner.Find<Label>(dialog, hint).Parent;

    /// <summary>
    /// Clicks "Enregistrer" and waits for the dialog to close, answering "Oui" to a question and
    /// closing a notice; returns the captions of the message boxes seen.
    /// </summary>
    private static async Task<string> Save(Form1 form, Form dialog)
    {
        var seen = new List<string>();
        // Windows already open are recorded, so any new visible window that appears later is taken
        // as a message box raised by the save.
        var known = Application.OpenForms.Cast<Form>().ToList();
        // BeginInvoke queues the click instead of running it here, so a modal box it opens does
        // not block this method, which has to answer that box.
        form.BeginInvoke(new Action(() => UiRunner.Find<Button>(dialog, "Enregistrer").PerformClick()));
        // At most 300 polls of 50 ms, about 15 seconds, ending as soon as the dialog hides.
        for (int i = 0; i < 300 && dialog.Visible; i++)
        {
            await Task.Delay(50);
            Form? box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !known.Contains(f) && f.Visible);
            if (box is null) continue;
            known.Add(box);
            seen.Add(box.Text);
            // Accelerator ampersands are stripped before matching either language's yes caption; a
            // box with no such button is closed instead.
            Button? yes = UiRunner.All(box).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") is "Yes" or "Oui");
            if (yes is null) await UiRunner.Close(box);
            else yes.PerformClick();
        }
        Assert.False(dialog.Visible, "the dialog did not close on save; message boxes: " + string.Join(", ", seen));
        await UiRunner.Settle();
        return string.Join(", ", seen);
    }

    private static void StoreWallets(bool withKey, params string[] addresses)
    {
        // The key comes from KRYSTAL_API_KEY, or an empty string when that variable is unset.
        if (withKey) new WindowsCredentialKrystalApiKeyStore().Save(Environment.GetEnvironmentVariable("KRYSTAL_API_KEY") ?? "");
        var settings = new GuardianGlobalSettings();
        foreach (string address in addresses)
            settings.UpsertWalletProfile(null, address == StandIn ? "Stand-in" : "Autre", "Rabby", address, 8453);
        new JsonGuardianGlobalSettingsStore().Save(settings);
    }

    [Fact]
    public void GlobalConfigurationStoresTheSecretsAndTheKrystalReadsFollowWithoutARestart()
    {
        string key = Environment.GetEnvironmentVariable("KRYSTAL_API_KEY") ?? "", token = "123456:ui-typed-token";
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Positions");
            // Before a key is typed no position is read, so the position appearing later proves
            // that the typed key is used.
            Assert.DoesNotContain("Position #1001", UiRunner.Texts(form));
            await UiRunner.Open(form, "Paramètres");
            Form dialog = await UiRunner.OpenDialog(form, UiRunner.Find<Button>(form, "Configuration globale"));
            BoxWithHint(dialog, "Collez votre clé API Krystal").Text = key;
            BoxWithHint(dialog, "Token du bot Telegram").Text = token;
            // A user's click toggles the box only when it checks itself.
            CheckBox vacation = UiRunner.Find<CheckBox>(dialog, "Mode vacances - surveillance et preparation automatique de simulations");
            // Both automation boxes must toggle themselves on a click, and the vacation box must
            // be enabled before it is set.
            Assert.True(vacation.AutoCheck && vacation.Enabled && UiRunner.Find<CheckBox>(dialog, "Ajustement automatique des ranges selon le marche (simulation)").AutoCheck);
            vacation.Checked = true;
            await Save(form, dialog);

            Assert.Equal(key, new WindowsCredentialKrystalApiKeyStore().Load());
            Assert.Equal(token, new WindowsCredentialTelegramBotTokenStore().Load());
            string dataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Every JSON file under the local application data folder is scanned, recursively, for
            // either secret in plain text.
            foreach (string file in Directory.GetFiles(dataDir, "*.json", SearchOption.AllDirectories))
                Assert.False(File.ReadAllText(file).Contains(key) || File.ReadAllText(file).Contains(token), file);
            Assert.True(new JsonGuardianGlobalSettingsStore().Load().AutoRebalanceEnabled);
            await UiRunner.Open(form, "Positions");
            // The same form reads positions with the key just saved; no new form is created.
            await UiRunner.Until(() => UiRunner.Texts(form).Contains("Position #1001"), "the stand-in's positions read with the typed key");

            // With the key known the network list offers the stand-in's chains; the one picked is saved.
            await UiRunner.Open(form, "Paramètres");
            dialog = await UiRunner.OpenDialog(form, UiRunner.Find<Button>(form, "Configuration globale"));
            ComboBox network = UiRunner.All(dialog).OfType<ComboBox>().Single();
            await UiRunner.Until(() => network.Items.Contains("Ethereum"), "the network list");
            network.SelectedItem = "Ethereum";
            await Save(form, dialog);
            GuardianGlobalSettings saved = new JsonGuardianGlobalSettingsStore().Load();
            // Picking Ethereum saves chain id 1 and keeps the wallet address stored by setup.
            Assert.Equal((1, StandIn), (saved.WalletChainId, saved.WalletAddress));
        }, () => StoreWallets(false, StandIn), readOnly: true);
    }

    [Fact]
    public void SavedAutomationsSetTheOperatingModeThatThePagesShow()
    {
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Paramètres");
            Form dialog = await UiRunner.OpenDialog(form, UiRunner.Find<Button>(form, "Configuration globale"));
            UiRunner.Find<CheckBox>(dialog, "Mode vacances - surveillance et preparation automatique de simulations").Checked = true;
            UiRunner.Find<CheckBox>(dialog, "Ajustement automatique des ranges selon le marche (simulation)").Checked = true;
            await Save(form, dialog);
            Assert.Equal("Vacances + range marche (simulation)", new JsonGuardianGlobalSettingsStore().Load().OperatingMode);
            // The sidebar and the Paramètres page's card.
            Assert.Contains("Mode actuel : Vacances + range marche (simulation)", UiRunner.Texts(form));
            // The settings card shows the same mode upper-cased under its title.
            Assert.Contains("MODE\nVACANCES + RANGE MARCHE (SIMULATION)", UiRunner.Texts(form));
        });
    }

    [Fact]
    public void WalletCardsAddAProfileOfTheirTypeEachAndTheActiveAccountSwitchesTheBalance()
    {
        // Formatted with the machine's current culture, so the expected text follows that
        // culture's currency format rather than a fixed one.
        string balance = "Solde actuel : " + 9000d.ToString("C2", CultureInfo.CurrentCulture);
        UiRunner.Run(async form =>
        {
            // Two rounds add one profile each: the first card's type with StandIn, then the second
            // type with Wallet.
            foreach ((string card, string address) in new[] { ("Rabby", StandIn), ("MetaMask", UiPageTests.Wallet) })
            {
                await UiRunner.Open(form, "Wallet");
                // The add button may carry either caption; setup stores no profile, so the first
                // round starts from an empty list.
                Button add = UiRunner.All(form).OfType<Button>().Single(b => b.Text is "Configurer l’adresse" or "Ajouter une adresse");
                Form selector = await UiRunner.OpenDialog(form, add);
                Control chosen = UiRunner.Find<Label>(selector, card);
                while (chosen is not SelectableWalletCardPanel)
                    chosen = chosen.Parent;
                Form dialog = await UiRunner.OpenDialog(form, chosen);
                // The third free-text field is the address, after the beta tester id and the
                // profile name, the same order UiDialogTests shows.
                UiRunner.All(dialog).OfType<TextBox>().Where(t => t.Parent is not UpDownBase).ElementAt(2).Text = address;
                await Save(form, dialog);
            }
            GuardianGlobalSettings saved = new JsonGuardianGlobalSettingsStore().Load();
            // Names are numbered from 1 within each wallet type, so each of the two types gets a
            // "1".
            Assert.Equal(new[] { ("Rabby 1", "Rabby", StandIn), ("MetaMask 1", "MetaMask", UiPageTests.Wallet) },
                saved.WalletProfiles.Select(p => (p.Name, p.WalletType, p.Address)));
            Assert.Equal(UiPageTests.Wallet, saved.GetActiveWalletProfile()?.Address);

            await UiRunner.Open(form, "Wallet");
            // With Wallet active the 9000 balance is absent; it appears only once the StandIn
            // account is chosen.
            Assert.DoesNotContain(balance, UiRunner.Texts(form));
            ComboBox accounts = UiRunner.All(form).OfType<ComboBox>().Single(c => c.AccessibleName == "Compte wallet actif");
            accounts.SelectedItem = accounts.Items.Cast<string>().Single(item => item.StartsWith("Rabby 1 | Rabby"));
            await UiRunner.Until(() => UiRunner.Texts(form).Contains(balance), "the Rabby wallet's balance");
            // Choosing in the list writes the active profile to the store at once, with no save
            // button clicked.
            Assert.Equal(StandIn, new JsonGuardianGlobalSettingsStore().Load().GetActiveWalletProfile()?.Address);
        }, () => StoreWallets(true), readOnly: true);
    }

    [Fact]
    public void VacationModeAnsweredYesRaisesTheStrictRulesAndTheTypedDefaults()
    {
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Paramètres");
            Form dialog = await UiRunner.OpenDialog(form, UiRunner.Find<Button>(form, "Configuration globale"));
            // Sync interval, market confidence and range change, safety delay, score, then the cost cap typed here.
            UiRunner.All(dialog).OfType<NumericUpDown>().ElementAt(5).Value = 1;
            // The save raises exactly one message box, the question about adapting configured
            // positions, which Save answers yes.
            Assert.Equal("Adapter les positions configurées ?", await Save(form, dialog));
            GuardianGlobalSettings saved = new JsonGuardianGlobalSettingsStore().Load();
            // After yes, the rule stored with a cap of 1 and slippage of .1 holds 2 and .5, and
            // the typed global cap of 1 is saved as 2.
            Assert.Equal((2d, .5d), (saved.PositionRules.Single().MaximumTransitionCostUsd, saved.PositionRules.Single().MaximumSlippagePercent));
            Assert.Equal(2d, saved.MaximumTransitionCostUsd);
        }, () => new JsonGuardianGlobalSettingsStore().Save(new GuardianGlobalSettings
        {
            AutoRebalanceEnabled = true,
            MaximumTransitionCostUsd = 25,
            PositionRules = [new GuardianPositionRule { EnableRangeGuardian = true, AllowSimulatedRangeAdjustments = true, MaximumTransitionCostUsd = 1, MaximumSlippagePercent = .1 }],
        }));
    }

    [Fact]
    public void PositionStrategySavedIsWhatTheSettingsPageAndTheStoreHold()
    {
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Paramètres");
            Form dialog = await UiRunner.OpenDialog(form, UiRunner.Find<Button>(form, "Modifier les réglages"));
            // The first numeric field is the range width, 24 from StoreStrategy, now set to 30.
            UiRunner.All(dialog).OfType<NumericUpDown>().First().Value = 30;
            await Save(form, dialog);
            Assert.Contains("Largeur de range cible\nLargeur des scénarios.\n30%", UiRunner.Texts(form));
            // The demo provider supplies the position key under which the dialog stored the
            // strategy.
            PositionStrategySettingsSnapshot demo = new DemoLPGuardiansDataProvider().GetPositionStrategySettingsSnapshot();
            Assert.Equal(30m, new JsonPositionStrategySettingsStore().GetOrCreate(demo.EffectivePositionKey, demo).TargetRangeWidthPercent);
        }, UiPageTests.StoreStrategy);
    }

    [Fact]
    public void WalletPageSwitchesTheActiveProfileAndShowsItsBalanceAndHistoryKeepsItsTitle()
    {
        UiRunner.Run(async form =>
        {
            // ReadOnly mode has no history source: the notice takes the rows under the title.
            await UiRunner.Open(form, "Historique");
            Label unavailable = UiRunner.All(form).OfType<Label>().Single(l => l.Text.StartsWith("Historique reel indisponible"));
            var table = (TableLayoutPanel)unavailable.Parent;
            Assert.Equal((1, 5), (table.GetRow(unavailable), table.GetRowSpan(unavailable)));

            await UiRunner.Open(form, "Wallet");
            ComboBox accounts = UiRunner.All(form).OfType<ComboBox>().Single(c => c.AccessibleName == "Compte wallet actif");
            // Setup stores StandIn and then Wallet, and the list starts on Wallet's profile, the
            // one named Autre.
            Assert.StartsWith("Autre", accounts.Text);
            accounts.SelectedItem = accounts.Items.Cast<string>().Single(item => item.StartsWith("Stand-in"));
            string balance = "Solde actuel : " + 9000d.ToString("C2", CultureInfo.CurrentCulture);
            await UiRunner.Until(() => UiRunner.Texts(form).Contains(balance), "the stand-in wallet's balance");
            Assert.Equal(StandIn, new JsonGuardianGlobalSettingsStore().Load().GetActiveWalletProfile()?.Address);
        }, () => StoreWallets(true, StandIn, UiPageTests.Wallet), readOnly: true);
    }
}
