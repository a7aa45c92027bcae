/*
 * Drives the settings, strategy, wallet-choice, removal and swap-observation dialogs through the
 * buttons a user clicks, and checks each field against values saved before the form starts. Each
 * test gives UiRunner.Run a callback that opens a sidebar page and then a dialog, plus a setup
 * delegate from UiPageTests that writes settings, a strategy, or a key and wallet first. Numbers
 * and Boxes flatten a dialog's fields into arrays in control order, so every expected array
 * follows the dialog's layout.
 */
using System.Windows.Forms;
using LPGuardians.Controls;

namespace LPGuardians.Tests;

// Each dialog job, opened by the button a user clicks, over values stored before the form starts.
[Collection("Ui")]
public class UiDialogTests
{
    /// <summary>
    /// Values come in the order UiRunner.All yields the controls, so moving one numeric field
    /// shifts every later value in the expected arrays.
    /// </summary>
    private static decimal[] Numbers(Control dialog) => UiRunner.All(dialog).OfType<NumericUpDown>().Select(n => n.Value).ToArray();

    /// <summary>
    /// A NumericUpDown holds an inner TextBox whose parent is an UpDownBase; dropping those keeps
    /// only free-text fields, so no numeric field is counted twice.
    /// </summary>
    private static string[] Boxes(Control dialog) => UiRunner.All(dialog).OfType<TextBox>().Where(t => t.Parent is not UpDownBase).Select(t => t.Text).ToArray();

    [Fact]
    public void GlobalSettingsShowTheStoredValuesAndSaveAnEdit()
    {
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Paramètres");
            Form dialog = await UiRunner.OpenDialog(form, UiRunner.Find<Button>(form, "Configuration globale"));
            Assert.Equal("Configuration globale Guardian", dialog.Text);
            // Beta tester id, profile name, wallet address and chat id come from
            // StoreGlobalSettings; the two empty strings are fields that setup leaves unset.
            Assert.Equal(new[] { "TORLATOR-UITEST01", "Mon Rabby", UiPageTests.Wallet, "", "424242", "" }, Boxes(dialog));
            // In the order UiJobTests names them: sync interval 15, market confidence 70, range
            // change 2, safety delay 6, score 75, then the 25 cost cap stored by
            // StoreGlobalSettings.
            Assert.Equal(new[] { 15m, 70m, 2m, 6m, 75m, 25m, 0.5m }, Numbers(dialog));
            // The chat id box is picked by its stored text rather than its position, and set to a
            // different value so the reload below proves the edit was written.
            UiRunner.All(dialog).OfType<TextBox>().Single(t => t.Text == "424242").Text = "777";
            // Demo mode reads no wallet balance: the save ends on a notice saying so, then the dialog closes.
            Form notice = await UiRunner.OpenDialog(form, UiRunner.Find<Button>(dialog, "Enregistrer"));
            Assert.Equal("Synchronisation Guardian", notice.Text);
            await UiRunner.Close(notice);
            // The dialog hides only after the notice is dismissed, so this polls instead of
            // checking at once.
            await UiRunner.Until(() => !dialog.Visible, "the dialog to close on save");
            GuardianGlobalSettings saved = new JsonGuardianGlobalSettingsStore().Load();
            // Only the chat id changed; the safety delay of 6 and the wallet address must come
            // back unchanged from the saved file.
            Assert.Equal(("777", 6, UiPageTests.Wallet), (saved.TelegramChatId, saved.SafetyDelayHours, saved.WalletAddress));
        }, UiPageTests.StoreGlobalSettings);
    }

    [Fact]
    public void PositionStrategyShowsTheStoredStrategy()
    {
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Paramètres");
            Form dialog = await UiRunner.OpenDialog(form, UiRunner.Find<Button>(form, "Modifier les réglages"));
            Assert.Contains("Position #75208246", UiRunner.Texts(dialog));
            Assert.Equal(new[] { "Accumuler un token", "cbBTC", "Aucun objectif" }, UiRunner.All(dialog).OfType<ComboBox>().Select(c => c.Text));
            // Range width, alert threshold, safety delay, USDC and cbBTC allocation, confirmation delay, cost cap, slippage.
            Assert.Equal(new[] { 24m, 5m, 0m, 40m, 60m, 0m, 7m, 1m }, Numbers(dialog));
        }, UiPageTests.StoreStrategy);
    }

    [Fact]
    public void WalletChoiceOpensTheChosenWalletsAddressForm()
    {
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Wallet");
            Form selector = await UiRunner.OpenDialog(form, UiRunner.Find<Button>(form, "Ajouter une adresse"));
            Assert.Equal("Choisir un wallet | LP Guardians", selector.Text);
            Control rabby = UiRunner.Find<Label>(selector, "Rabby");
            // OpenDialog is handed the card itself, so the loop climbs from the label found by its
            // text up to the enclosing SelectableWalletCardPanel.
            while (rabby is not SelectableWalletCardPanel)
                rabby = rabby.Parent;
            // Choosing a card closes the selector and opens the address form of that wallet type.
            Form address = await UiRunner.OpenDialog(form, rabby);
            Assert.Equal("Rabby - lecture seule | LP Guardians", address.Text);
            // One Rabby profile is stored, so the new one is proposed as the second, with no address yet.
            Assert.Equal(new[] { "TORLATOR-UITEST01", "Rabby 2", "" }, Boxes(address).Take(3));
            Assert.False(selector.Visible);
        }, UiPageTests.StoreGlobalSettings);
    }

    [Fact]
    public void WalletCardLetsTabMoveOnAndAnswersSpaceWithOneClick()
    {
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Wallet");
            Form selector = await UiRunner.OpenDialog(form, UiRunner.Find<Button>(form, "Ajouter une adresse"));
            var cards = UiRunner.All(selector).OfType<SelectableWalletCardPanel>().ToList();
            cards[0].Focus();
            // A raw key message carrying Tab, addressed to the first card's handle; true means it
            // was consumed before dispatch, and the next assert checks that focus reached the
            // second card.
            var tab = Message.Create(cards[0].Handle, 0x100, (IntPtr)Keys.Tab, IntPtr.Zero);
            Assert.True(cards[0].PreProcessMessage(ref tab));
            Assert.Same(cards[1], selector.ActiveControl);

            int clicks = 0;
            cards[1].Click += (_, _) => clicks++;
            // OnKeyDown and OnKeyUp are protected on Control, so reflection calls them in
            // key-press order; the pair must raise exactly one Click, not one per event.
            foreach (string key in new[] { "OnKeyDown", "OnKeyUp" })
                typeof(Control).GetMethod(key, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                    .Invoke(cards[1], [new KeyEventArgs(Keys.Space)]);
            Assert.Equal(1, clicks);
        }, UiPageTests.StoreGlobalSettings);
    }

    [Fact]
    public void PreparedOperationShowsThePlannedRemovalUnderTheStoredCostCap()
    {
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Positions");
            Form dialog = await UiRunner.OpenDialog(form, UiRunner.Find<Button>(form, "− Retirer"));
            string shown = UiRunner.Texts(dialog);
            Assert.Contains("Retirer de la liquidité\nDISPONIBLE", shown);
            Assert.Contains("Position : #75208246\nPaire : USDC / cbBTC", shown);
            Assert.Contains("Part de position simulée : 25%", shown);
            Assert.Contains("Plafond de coût Guardian : $7.00", shown);
            Assert.DoesNotContain("OBSERVATION SWAP", shown);
        }, UiPageTests.StoreStrategy);
    }

    [Fact]
    public void SwapRateObservationReadsTheStandInsRatesForAnExactAmount()
    {
        UiRunner.Run(async form =>
        {
            await UiRunner.Open(form, "Positions");
            // The add button appears only once the planned operations are read, so the test waits
            // for it; its caption uses a full-width plus sign.
            await UiRunner.Until(() => UiRunner.All(form).OfType<Button>().Any(b => b.Text == "＋ Ajouter"), "the planned operations");
            Form dialog = await UiRunner.OpenDialog(form, UiRunner.Find<Button>(form, "＋ Ajouter"));
            TextBox amount = UiRunner.All(dialog).OfType<TextBox>().Single();
            Button observe = UiRunner.Find<Button>(dialog, "Observer le taux");
            amount.Text = "0";
            observe.PerformClick();
            Assert.Contains("Montant invalide", UiRunner.Texts(dialog));
            amount.Text = "100";
            observe.PerformClick();
            // A valid amount starts a read that completes later, so the result is polled for.
            await UiRunner.Until(() => UiRunner.Texts(dialog).Contains("route(s) Krystal"), "the swap rates");
            Assert.Contains("2 route(s) Krystal observee(s) pour 100 WETH → USDC", UiRunner.Texts(dialog));
            Assert.Contains("taux 1 WETH = 2962.86273282 USDC", UiRunner.Texts(dialog));
        }, UiPageTests.StoreStandInAccess, readOnly: true);
    }
}
