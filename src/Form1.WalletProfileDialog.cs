/*
 * Shows a modal profile and settings dialog built from the loaded global settings, and writes them
 * back only in the Save button's handler. The network list starts with the saved chain and is
 * completed on Shown by LoadWalletNetworksAsync, which shares the label-to-chain map with the
 * selection handler that sets selectedWalletChainId. Sliders and the confirmation box write into
 * the loaded settings object as they change. Save then checks the address, hands secrets to
 * TryStoreTypedSecrets, updates or adds the profile of the active wallet type and stores the
 * settings. UpdateWalletStatus and VerifyWalletAddress run the same local address check, one in a
 * label and one in a message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LPGuardians.Models;
using LPGuardians.Services;

namespace LPGuardians
{
    public partial class Form1
    {
        private void ShowSettingsDialog()
        {
            // Loaded again each time the dialog opens, so edits start from the stored state.
            GuardianGlobalSettings settings = _globalSettingsStore.Load();
            // With no active profile, the wallet type "Wallet" is used both for matching and for a
            // profile created on Save.
            string selectedWalletType = settings.GetActiveWalletProfile()?.WalletType ?? "Wallet";
            // Matched case-insensitively. No match leaves this null, and Save then creates and
            // adds a new profile.
            GuardianWalletProfile? editingWalletProfile = settings.WalletProfiles.FirstOrDefault(p => string.Equals(p.WalletType, selectedWalletType, StringComparison.OrdinalIgnoreCase));
            // The using disposes the dialog after ShowDialog returns. AutoScroll is needed because
            // many controls sit below the 690-pixel height.
            using var dialog = new Form { Text = "Guardian Wallet • Profil", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Width = 560, Height = 690, BackColor = Bg, AutoScroll = true };
            // Local factory for the bold section titles, also used by AddSlider for its value
            // labels.
            Label Title(string text, int y) => new() { Text = text, Left = 24, Top = y, Width = 500, Height = 24, Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold), ForeColor = TextMain };
            var walletProfileName = new TextBox { Left = 24, Top = 76, Width = 500, Text = editingWalletProfile?.Name ?? string.Empty, BackColor = Panel, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle };
            var betaTesterId = new TextBox { Left = 24, Top = 136, Width = 500, Text = settings.BetaTesterId, BackColor = Panel, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle };

            var walletNetwork = new ComboBox { Left = 24, Top = 210, Width = 500, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Panel, ForeColor = TextMain };
            // Combo items are these keys, so each label must be unique, and the selection handler
            // turns a label back into a chain id.
            var walletNetworkIds = new Dictionary<string, int>();
            // A saved chain of zero or less adds no entry, so the list stays empty and
            // SelectedIndex stays -1 until networks load.
            if (settings.WalletChainId > 0)
            {
                string preservedLabel = $"Réseau configuré (chain {settings.WalletChainId})";
                // The saved chain gets an entry until the discovery source names it, so that
                // opening and saving the dialog does not silently change the stored chain.
                if (!walletNetworkIds.ContainsValue(settings.WalletChainId))
                {
                    walletNetwork.Items.Add(preservedLabel);
                    walletNetworkIds[preservedLabel] = settings.WalletChainId;
                }
            }
            // Starts as the saved chain and changes only through the handler below, so Save keeps
            // the saved chain if the user never picks a mapped entry.
            int selectedWalletChainId = settings.WalletChainId;
            foreach (KeyValuePair<string, int> network in walletNetworkIds)
            {
                if (network.Value != selectedWalletChainId)
                    continue;
                walletNetwork.SelectedItem = network.Key;
                break;
            }
            // If the saved chain has no entry, the first item is selected when one exists.
            if (walletNetwork.SelectedIndex < 0 && walletNetwork.Items.Count > 0)
                walletNetwork.SelectedIndex = 0;
            walletNetwork.SelectedIndexChanged += (_, __) =>
            {
                // Labels missing from the map are ignored, leaving the previously chosen chain.
                if (walletNetwork.SelectedItem is not string label || !walletNetworkIds.TryGetValue(label, out int chainId))
                    return;
                selectedWalletChainId = chainId;
            };
            // Loading starts only once the dialog is visible, so the source call does not hold up
            // its display, and entries arrive while it is open.
            dialog.Shown += async (_, __) => await LoadWalletNetworksAsync(dialog, walletNetwork, walletNetworkIds);

            // The 42-character limit matches the length the Save warning requires.
            var walletAddress = new TextBox { Left = 24, Top = 278, Width = 500, MaxLength = 42, Text = settings.WalletAddress, BackColor = Panel, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle };
            var walletStatus = new Label { Left = 24, Top = 310, Width = 320, Height = 20, ForeColor = TextMuted };
            // The status is recomputed on every keystroke, and once explicitly after the controls
            // are built.
            walletAddress.TextChanged += (_, __) => UpdateWalletStatus(walletAddress, walletStatus);
            var checkWalletAddress = new Button { Left = 350, Top = 306, Width = 174, Height = 26, Text = "Vérifier l'adresse", FlatStyle = FlatStyle.Flat, ForeColor = TextMain, BackColor = Panel };
            checkWalletAddress.FlatAppearance.BorderColor = Border;
            checkWalletAddress.Click += (_, __) => VerifyWalletAddress(dialog, walletAddress);

            // The key box is masked and never prefilled. The placeholder only says whether a key
            // is already stored.
            var krystalApiKey = new TextBox { Left = 24, Top = 370, Width = 500, MaxLength = 256, UseSystemPasswordChar = true, PlaceholderText = !_krystalApiKeyStore.HasStoredKey ? "Aucune clé personnelle enregistrée" : "Clé Krystal enregistrée — saisissez une nouvelle clé pour remplacer", BackColor = Panel, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle };
            var krystalStatus = new Label { Left = 24, Top = 400, Width = 320, Height = 22, ForeColor = !_krystalApiKeyStore.HasStoredKey ? TextMuted : Accent, Text = !_krystalApiKeyStore.HasStoredKey ? "Aucune clé Krystal configurée" : "Clé Krystal enregistrée" };
            var testKrystalKey = new Button { Left = 350, Top = 366, Width = 174, Height = 32, Text = "Tester la clé", FlatStyle = FlatStyle.Flat, ForeColor = TextMain, BackColor = Panel };
            testKrystalKey.FlatAppearance.BorderColor = Border;
            // Set by the remove button and cleared by typing a non-blank key. Save and the test
            // button both read it.
            var removeKrystalApiKey = false;
            var removeKeyButton = new Button { Left = 350, Top = 398, Width = 174, Height = 26, Text = "Retirer la clé", FlatStyle = FlatStyle.Flat, ForeColor = Warning, BackColor = Panel };
            removeKeyButton.FlatAppearance.BorderColor = Border;
            removeKeyButton.Click += (_, __) =>
            {
                // The flag is set before Clear, so the TextChanged raised by Clear sees it and
                // keeps the removal status instead of the stored-key text.
                removeKrystalApiKey = true;
                krystalApiKey.Clear();
                krystalStatus.Text = "Retrait de la clé au prochain enregistrement";
                krystalStatus.ForeColor = Warning;
                testKrystalKey.Enabled = false;
            };
            krystalApiKey.TextChanged += (_, __) =>
            {
                // Typing a new key cancels a pending removal, because the new key will replace the
                // stored one anyway.
                if (!string.IsNullOrWhiteSpace(krystalApiKey.Text))
                    removeKrystalApiKey = false;
                if (removeKrystalApiKey)
                {
                    krystalStatus.Text = "Retrait de la clé au prochain enregistrement";
                    krystalStatus.ForeColor = Warning;
                    testKrystalKey.Enabled = false;
                    return;
                }

                bool hasValue = !string.IsNullOrWhiteSpace(krystalApiKey.Text);
                testKrystalKey.Enabled = hasValue;
                krystalStatus.Text = hasValue ? "Clé non testée • cliquez sur Tester la clé" : !_krystalApiKeyStore.HasStoredKey ? "Aucune clé Krystal configurée" : "Clé Krystal enregistrée";
                // Accent only when a key is stored and the box is empty. A typed but untested key,
                // or no key at all, is muted.
                krystalStatus.ForeColor = !_krystalApiKeyStore.HasStoredKey || hasValue ? TextMuted : Accent;
            };
            // The box starts empty, so there is nothing to test until a key is typed.
            testKrystalKey.Enabled = false;
            // The lambda reads the flag, address and chain at click time, so the test uses the
            // values current at that moment rather than those at dialog creation.
            testKrystalKey.Click += async (_, __) => await TestKrystalConnectionAsync(dialog, krystalApiKey, removeKrystalApiKey, krystalStatus, testKrystalKey, walletAddress.Text, selectedWalletChainId);

            // The token box is masked and never prefilled. A blank box leaves the stored token in
            // place on Save.
            var telegramBotToken = new TextBox { Left = 24, Top = 466, Width = 500, MaxLength = 256, UseSystemPasswordChar = true, BackColor = Panel, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle };
            var telegramChatId = new TextBox { Left = 24, Top = 516, Width = 500, MaxLength = 64, Text = settings.TelegramChatId, BackColor = Panel, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle };
            // Starts checked only when both a bot token and a chat id are stored; Save does not
            // read this box.
            var telegramEnabled = new CheckBox { Left = 24, Top = 1150, Width = 500, Height = 24, Checked = _telegramBotTokenStore.HasStoredKey && !string.IsNullOrWhiteSpace(settings.TelegramChatId), Text = "Alertes Telegram activées", ForeColor = TextMain, BackColor = Panel };
            // Clamped because NumericUpDown throws when Value is outside Minimum–Maximum. For
            // example, a stored 30 shows as 60.
            var syncInterval = new NumericUpDown { Left = 24, Top = 1190, Width = 500, Minimum = 60, Maximum = 1440, Value = Math.Clamp(settings.WalletSyncIntervalMinutes, 60, 1440), BackColor = Panel, ForeColor = TextMain };
            // A checked automation box is drawn in the warning colour, both here and in its
            // CheckedChanged handler.
            var autoRebalance = new CheckBox { Left = 24, Top = 566, Width = 500, Height = 24, Checked = settings.AutoRebalanceEnabled, Text = "Auto-rebalance (execution CLMM future seulement)", ForeColor = settings.AutoRebalanceEnabled ? Warning : TextMain, BackColor = Panel };
            var autoMarketRange = new CheckBox { Left = 24, Top = 598, Width = 500, Height = 24, Checked = settings.AutoMarketRangeAdjustmentEnabled, Text = "Ajustement auto range par confirmation marché complet", ForeColor = settings.AutoMarketRangeAdjustmentEnabled ? Warning : TextMain, BackColor = Panel };
            var save = new Button { Left = 24, Top = 632, Width = 210, Height = 34, Text = "Enregistrer", FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = System.Drawing.Color.Black, Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold) };
            save.FlatAppearance.BorderSize = 0;
            UpdateWalletStatus(walletAddress, walletStatus);
            save.Click += (_, __) =>
            {
                // These fields go into the settings object before validation. Only the store Save
                // call below persists them.
                settings.WalletAddress = walletAddress.Text;
                settings.WalletChainId = selectedWalletChainId;
                settings.BetaTesterId = betaTesterId.Text;
                settings.AutoRebalanceEnabled = autoRebalance.Checked;
                settings.AutoMarketRangeAdjustmentEnabled = autoMarketRange.Checked;
                // The mode label is derived from the two automation flags just read, so it cannot
                // disagree with them.
                settings.OperatingMode = OperatingModeLabel(settings.AutoRebalanceEnabled, settings.AutoMarketRangeAdjustmentEnabled);
                // Uses the interactive check, which the warning text describes as accepting an
                // empty address or a 42-character 0x address.
                bool validWalletAddress = EvmAddressValidator.IsInteractiveInputValid(settings.WalletAddress);
                if (!validWalletAddress)
                {
                    MessageBox.Show(dialog, "L’adresse wallet par défaut doit être vide ou une adresse publique EVM valide de 42 caractères commençant par 0x.", "Wallet Guardian", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The Krystal key and the Telegram token go to their credential stores, never to
                // the settings file; an empty box keeps the stored one.
                if (!TryStoreTypedSecrets(dialog, krystalApiKey.Text.Trim(), removeKrystalApiKey, telegramBotToken.Text.Trim())) return;
                // The chat id is assigned only after the secrets were stored successfully.
                settings.TelegramChatId = telegramChatId.Text;
                // A profile is created only when none of the active wallet type existed at open,
                // and is added once, because editingWalletProfile then holds it.
                if (editingWalletProfile == null)
                {
                    editingWalletProfile = new GuardianWalletProfile();
                    settings.WalletProfiles.Add(editingWalletProfile);
                }

                // The profile keeps the wallet type chosen at open, so saving updates that profile
                // rather than moving it to another type.
                editingWalletProfile.WalletType = selectedWalletType;
                editingWalletProfile.ChainId = settings.WalletChainId;
                // The profile gets the trimmed address, while settings.WalletAddress keeps the
                // text as typed.
                editingWalletProfile.Address = settings.WalletAddress.Trim();
                editingWalletProfile.Name = walletProfileName.Text.Trim();
                // Store the settings, then close with OK. Validation failures above return before
                // this, leaving the dialog open.
                _globalSettingsStore.Save(settings); dialog.DialogResult = DialogResult.OK; dialog.Close();
            };
            // Sliders hold scaled integers, and labels show value / scale. For example, slippage
            // 150 with scale 100 displays "1.5 %".
            void AddSlider(string title, int y, int min, int max, int value, int scale, string unit, Action<NumericUpDown> set, out NumericUpDown control)
            {
                Label status = Title(title + " : " + (value / (decimal)scale) + " " + unit, y);
                var slider = new NumericUpDown { Left = 24, Top = y + 28, Width = 500, Minimum = min, Maximum = max, Value = value, DecimalPlaces = scale == 1 ? 0 : 1, Increment = 1, BackColor = Panel, ForeColor = TextMain };
                // The setting is written first, then the label is refreshed with the decimal
                // quotient.
                slider.ValueChanged += (_, __) => { set(slider); status.Text = title + " : " + (slider.Value / scale) + " " + unit; };
                // Only the label is added here. The slider goes back through control and is added
                // by the later AddRange.
                dialog.Controls.Add(status);
                control = slider;
            }
            // The delay is set in whole units; the label says "min" while the settings field is
            // in hours. Stored values are clamped into each slider's range.
            AddSlider("Délai de confirmation maximum", 752, 3, 10, Math.Clamp(settings.SafetyDelayHours, 3, 10), 1, "min", v => settings.SafetyDelayHours = (int)v.Value, out var delay);
            // A stored score outside 40–55 is clamped. For example, 62.5 opens at 55, and saving
            // writes 55 back.
            AddSlider("Score minimum observation", 832, 40, 55, (int)Math.Clamp(settings.MinimumGuardianScore, 40, 55), 1, "/100", v => settings.MinimumGuardianScore = (double)v.Value, out var score);
            // Stored percent × 100. For example, 1.2 opens at 120, shows "1.2 %" and writes 1.2
            // back.
            AddSlider("Slippage maximum", 992, 50, 200, (int)Math.Clamp(settings.MaximumSlippagePercent * 100, 50, 200), 100, "%", v => settings.MaximumSlippagePercent = (double)(v.Value / 100m), out var slippage);
            var confirmation = new CheckBox { Left = 24, Top = 1072, Width = 500, ForeColor = TextMain, BackColor = Panel, Text = "Confirmation de transaction obligatoire", Checked = settings.RequireOutOfRangeConfirmation, Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold) };
            // Stored value × 10, clamped to 4–20. For example, a stored 1 opens at 10 and shows "1
            // %".
            AddSlider("Confirmation change seuil +/- %", 1032, 4, 20, Math.Clamp(settings.MinimumMarketRegimeConfidence * 10, 4, 20), 10, "%", v => settings.MinimumMarketRegimeConfidence = (int)(v.Value / 10m), out var marketConfidence);
            // Stored value × 10. For example, 1.5 opens at 15 and shows "1.5 %".
            AddSlider("Range change seuil +/- %", 1100, 5, 30, (int)Math.Clamp(settings.MinimumMarketRangeChangePercent * 10, 5, 30), 10, "%", v => settings.MinimumMarketRangeChangePercent = (double)(v.Value / 10m), out var marketRangeChange);
            // Written into settings immediately, like the sliders, and persisted only when Save
            // runs.
            confirmation.CheckedChanged += (_, __) => settings.RequireOutOfRangeConfirmation = confirmation.Checked;
            autoRebalance.CheckedChanged += (_, __) => autoRebalance.ForeColor = autoRebalance.Checked ? Warning : TextMain;
            autoMarketRange.CheckedChanged += (_, __) => autoMarketRange.ForeColor = autoMarketRange.Checked ? Warning : TextMain;

            // Right-to-left flow places the first-added Save button at the right edge and the
            // Telegram test to its left.
            var actions = new FlowLayoutPanel { Left = 24, Top = 1240, Width = 500, Height = 42, FlowDirection = FlowDirection.RightToLeft };
            actions.Controls.Add(save);
            var testTelegram = new Button { Left = 8, Top = 4, Width = 126, Height = 34, Text = "Tester Telegram", FlatStyle = FlatStyle.Flat, ForeColor = TextMain, BackColor = Panel };
            testTelegram.FlatAppearance.BorderColor = Border;
            actions.Controls.Add(testTelegram);
            // The test reads the token and chat id boxes at click time.
            testTelegram.Click += async (_, __) => await TestTelegramAsync(dialog, telegramBotToken, telegramChatId);
            // Several controls are placed far below the dialog height of 690; the dialog scrolls to
            // them, and AddRange follows the listed order.
            dialog.Controls.AddRange(new Control[] { Title("Nom du profil", 54), walletProfileName, Title("Testeur bêta", 114), betaTesterId, Title("Réseau wallet par défaut", 188), walletNetwork, Title("Adresse wallet par défaut (publique, read-only)", 256), walletAddress, walletStatus, checkWalletAddress, Title("Clé Krystal personnelle (optionnelle, jamais journalisée)", 348), krystalApiKey, krystalStatus, testKrystalKey, removeKeyButton, new Label { Left = 24, Top = 420, Width = 500, Height = 38, Text = "Alerte proactive : actualise à la réouverture puis au premier plan (60–1440 min) sans ajouter d’appel automatique.", ForeColor = TextMuted }, Title("Telegram optionnel (destinataire public, jamais journalisé)", 448), telegramBotToken, telegramChatId, autoRebalance, autoMarketRange, delay, score, slippage, confirmation, marketConfidence, marketRangeChange, telegramEnabled, syncInterval, actions });
            // Blocks until the dialog closes. The network load started on Shown can still finish
            // while the dialog is open.
            dialog.ShowDialog(this);
        }

        /// <summary>
        /// After a configuration dialog opens, chains from the discovery source are merged into its
        /// network list; every failure is swallowed, so the dialog still works offline.
        /// </summary>
        private async Task LoadWalletNetworksAsync(Control dialog, ComboBox walletNetwork, Dictionary<string, int> walletNetworkIds)
        {
            // Any exception, from the fetch or from the list updates, ends the merge and leaves
            // the entries added so far.
            try
            {
                IReadOnlyList<SupportedChainSnapshot> supportedChains =
                    await _poolDiscoverySource.GetSupportedChainsAsync(CancellationToken.None);

                // The dialog may have closed during the fetch. Touching a disposed combo would
                // throw.
                if (dialog.IsDisposed || dialog.Disposing || walletNetwork.IsDisposed)
                    return;

                foreach (SupportedChainSnapshot chain in supportedChains)
                {
                    // Checked again on every entry, since changing items can run event handlers
                    // while the loop runs.
                    if (dialog.IsDisposed || dialog.Disposing || walletNetwork.IsDisposed)
                        return;
                    // Chains with a non-positive id or a blank name are skipped, so every entry
                    // added can be mapped back to a usable chain.
                    if (chain.ChainId <= 0 || string.IsNullOrWhiteSpace(chain.Name))
                        continue;

                    string label = chain.Name.Trim();
                    // A chain already listed is not added twice. If it is the selected placeholder
                    // for the saved chain, it is only renamed.
                    if (walletNetworkIds.Values.Contains(chain.ChainId))
                    {
                        if (walletNetwork.SelectedItem is string selectedLabel &&
                            selectedLabel.StartsWith("Réseau configuré", StringComparison.Ordinal) &&
                            walletNetworkIds.TryGetValue(selectedLabel, out int selectedChainId) && selectedChainId == chain.ChainId)
                        {
                            // The item is replaced at its index, so the selection stays on the
                            // same chain. For example, "Réseau configuré (chain 10)" becomes the
                            // source's name for chain 10, and the map key moves with it.
                            int selectedIndex = walletNetwork.SelectedIndex;
                            walletNetworkIds.Remove(selectedLabel);
                            walletNetwork.Items[selectedIndex] = label;
                            walletNetworkIds[label] = chain.ChainId;
                        }
                        continue;
                    }

                    // A name already used by another chain gets its id appended. For example, two
                    // chains both named "Foo" with ids 1 and 2 give "Foo" and "Foo (chain 2)".
                    string duplicateAwareLabel = label;
                    if (walletNetworkIds.ContainsKey(duplicateAwareLabel))
                        duplicateAwareLabel = $"{label} (chain {chain.ChainId})";

                    walletNetwork.Items.Add(duplicateAwareLabel);
                    walletNetworkIds[duplicateAwareLabel] = chain.ChainId;
                }
            }
            catch
            {
            }
        }

        private void UpdateWalletStatus(TextBox walletAddress, Label walletStatus)
        {
            // Normalises the text before the strict check, so the label can differ from the
            // interactive check that Save runs on the raw text.
            bool valid = EvmAddressValidator.IsValid(NormalizeInteractiveWalletAddress(walletAddress.Text));
            walletStatus.Text = valid ? "Adresse valide • observation read-only" : "Adresse EVM invalide ou incomplète";
            walletStatus.ForeColor = valid ? Accent : Warning;
        }

        private void VerifyWalletAddress(Form dialog, TextBox walletAddress)
        {
            // Same normalise-and-check as the status label, shown in a message box. Nothing is
            // stored.
            bool valid = EvmAddressValidator.IsValid(NormalizeInteractiveWalletAddress(walletAddress.Text));
            MessageBox.Show(dialog, valid
                ? "Adresse publique EVM valide. Cette vérification est locale et ne contacte pas le wallet. Cliquez sur Enregistrer pour appliquer l’adresse et lancer ensuite l’actualisation read-only des positions LP et balances publiques."
                : "Adresse EVM invalide. Utilisez une adresse publique 0x... de 42 caractères. Aucune connexion au wallet n’est effectuée.",
                "Wallet Guardian", MessageBoxButtons.OK, valid ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
    }
}
