/*
 * Builds and runs a modal dialog that edits the shared global settings object: beta identifier,
 * public wallet and network, Krystal API key, Telegram alerts, sync and vacation-mode automation,
 * and default safety limits. Without a wallet name it edits the active wallet profile; with one it
 * opens a watch-only view that adds a profile of that wallet type and drops the Telegram card once
 * shown. Every card is built in this one method, and its event handlers share captured locals such
 * as the chosen chain id, the key-removal flag and the edited profile. Save copies the controls
 * into the settings and runs its checks. It may then raise strict position limits, writes typed
 * secrets to their stores, and calls SaveGlobalSettingsAndRefreshAsync with a callback that
 * upserts the wallet profile. The dialog closes only when that call reports success.
 */
using System.Runtime.InteropServices;
using LPGuardians.Models;
using LPGuardians.Services;

namespace LPGuardians;

public partial class Form1 : Form
{
    /// <summary>
    /// The optional wallet name selects the view: null or blank edits global settings and the
    /// active profile, anything else opens the watch-only view for that wallet type.
    /// </summary>
    private void ShowGlobalSettingsEditor(string? selectedWalletName = null)
    {
        // Controls read from and write back to this settings instance directly;
        // NormalizeWalletProfiles runs before any profile is read below.
        var settings = GlobalSettings;
        settings.NormalizeWalletProfiles();
        // A missing beta identifier is generated and stored right away, before the dialog appears,
        // so it persists even if the user then clicks Annuler.
        if (string.IsNullOrWhiteSpace(settings.BetaTesterId))
        {
            // Takes the first 8 hex characters of a GUID in "N" format (32 hex digits, no dashes),
            // uppercased, for example "TORLATOR-3F9A01BC".
            settings.BetaTesterId = "TORLATOR-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
            _globalSettingsStore.Save(settings);
        }
        // Any non-blank wallet name switches to the watch-only view, which changes titles, the
        // default profile name and the save target.
        var watchOnlyWalletView = !string.IsNullOrWhiteSpace(selectedWalletName);
        var activeWallet = settings.GetActiveWalletProfile();
        // A name starting with "Ajouter" (any case) is treated as an add entry, not a wallet type:
        // "MetaMask" gives type "MetaMask", while "Ajouter un wallet" falls back to the active
        // profile's type, or "Wallet" if there is none.
        var selectedWalletType = watchOnlyWalletView && !selectedWalletName!.StartsWith("Ajouter", StringComparison.OrdinalIgnoreCase)
            ? selectedWalletName!.Trim()
            : activeWallet?.WalletType ?? "Wallet";
        // In watch-only view no profile is edited, so the save callback creates a new profile
        // instead of overwriting the active one.
        var editingWalletProfile = watchOnlyWalletView ? null : activeWallet;
        // The dialog is disposed when the method returns, which happens only after ShowDialog
        // below ends.
        using var dialog = new Form
        {
            Text = watchOnlyWalletView ? selectedWalletName + " - lecture seule | LP Guardians" : "Configuration globale Guardian",
            StartPosition = FormStartPosition.CenterScreen,
            Size = new Size(760, 760),
            MinimumSize = new Size(700, 680),
            BackColor = Bg,
            ForeColor = TextMain,
            Font = new("Segoe UI", 10.5f),
            FormBorderStyle = FormBorderStyle.FixedDialog
        };
        // Three rows: a fixed header, a stretching middle for the scrolling cards, and a fixed
        // button bar.
        var page = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Bg,
            Padding = new(22)
        };
        // Row heights in order: 70 px header, remaining height for content, 58 px for the buttons.
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        dialog.Controls.Add(page);

        var header = new Panel { Dock = DockStyle.Fill, BackColor = Bg };
        header.Controls.Add(new Label { Text = watchOnlyWalletView ? selectedWalletName + " en lecture seule" : "Configuration globale", AutoSize = true, Location = new(0, 0), ForeColor = TextMain, Font = new("Segoe UI Semibold", 20, FontStyle.Bold) });
        header.Controls.Add(new Label { Text = watchOnlyWalletView ? "Collez uniquement l'adresse publique EVM 0x... de ce wallet. Aucune connexion, seed ou signature n'est demandée." : "Wallet public, synchronisation, automatisation et règles de sécurité", AutoSize = true, Location = new(2, 38), ForeColor = TextMuted, Font = new("Segoe UI", 10.5f) });
        page.Controls.Add(header, 0, 0);

        // The outer panel scrolls; the inner table docks to the top and auto-sizes, so added cards
        // stack vertically and push the scroll range down.
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Bg, Padding = new(0, 4, 8, 8) };
        page.Controls.Add(scroll, 0, 1);
        var content = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, BackColor = Bg, Padding = new(0) };
        scroll.Controls.Add(content);

        // Every card follows this pattern: a CardPanel docked to the top and auto-sized, with
        // padding, holding a one- or two-column table.
        var betaTesterPanel = CardPanel(); betaTesterPanel.Dock = DockStyle.Top; betaTesterPanel.AutoSize = true; betaTesterPanel.Padding = new(18);
        var betaTesterLayout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, BackColor = Panel }; betaTesterPanel.Controls.Add(betaTesterLayout);
        betaTesterLayout.Controls.Add(GlobalSectionTitle("IDENTIFIANT BETA TORLATOR"));
        betaTesterLayout.Controls.Add(new Label { Text = "Identifiant anonyme de cette installation beta. Communiquez-le avec vos retours ; ne transmettez jamais de seed phrase, cle privee ou secret.", AutoSize = true, MaximumSize = new(650, 0), ForeColor = TextMuted, Margin = new(0, 0, 0, 8) });
        // Normally the identifier saved above is shown trimmed; a fresh one is only made here when
        // the setting is still blank at this point, and that one is not stored.
        var displayedBetaTesterId = string.IsNullOrWhiteSpace(settings.BetaTesterId)
            ? "TORLATOR-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant()
            : settings.BetaTesterId.Trim();
        // Read-only so the identifier can be selected and copied but not edited.
        var betaTesterId = new TextBox { Dock = DockStyle.Top, Text = displayedBetaTesterId, ReadOnly = true, BackColor = Panel2, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle, Font = new("Consolas", 11), Margin = new(0, 4, 0, 6) };
        betaTesterLayout.Controls.Add(betaTesterId);
        content.Controls.Add(betaTesterPanel);

        var walletPanel = CardPanel(); walletPanel.Dock = DockStyle.Top; walletPanel.AutoSize = true; walletPanel.Padding = new(18);
        var walletLayout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, BackColor = Panel, Padding = new(0) };
        walletPanel.Controls.Add(walletLayout);
        walletLayout.Controls.Add(GlobalSectionTitle(watchOnlyWalletView ? "WALLET PUBLIC • " + selectedWalletName : "WALLET PUBLIC"));
        walletLayout.Controls.Add(new Label { Text = "Adresse publique EVM uniquement. Jamais de seed phrase ni de clé privée.", AutoSize = true, ForeColor = TextMuted, Margin = new(0, 0, 0, 8) });
        // Initial address priority: the edited profile's address, then (plain view only) the
        // global wallet address, then the Krystal configuration's address if it is a valid EVM
        // address, otherwise empty; a watch-only view without a profile therefore starts blank.
        var initialWalletAddress = editingWalletProfile != null
            ? editingWalletProfile.Address
            : !watchOnlyWalletView && settings.HasWalletAddress ? settings.WalletAddress
            : !watchOnlyWalletView && EvmAddressValidator.IsValid(_krystalConfiguration.WalletAddress)
                ? _krystalConfiguration.WalletAddress
                : string.Empty;
        walletLayout.Controls.Add(new Label { Text = "Nom du compte / adresse", AutoSize = true, ForeColor = TextMuted, Margin = new(0, 4, 0, 0) });
        // Default name in watch-only view counts existing profiles of the same type: with two
        // "MetaMask" profiles saved, the box proposes "MetaMask 3". The plain view uses the edited
        // profile's name or "Wallet principal".
        var walletProfileName = new TextBox { Dock = DockStyle.Top, Text = editingWalletProfile?.Name ?? (watchOnlyWalletView ? $"{selectedWalletType} {settings.WalletProfiles.Count(w => w.WalletType == selectedWalletType) + 1}" : "Wallet principal"), BackColor = Panel2, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle, Font = new("Segoe UI", 10), Margin = new(0, 4, 0, 8) };
        walletLayout.Controls.Add(walletProfileName);
        walletLayout.Controls.Add(new Label { Text = "Adresse publique EVM 0x...", AutoSize = true, ForeColor = TextMuted, Margin = new(0, 4, 0, 0) });
        var walletAddress = new TextBox { Dock = DockStyle.Top, Text = initialWalletAddress, BackColor = Panel2, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle, Font = new("Consolas", 10), Margin = new(0, 4, 0, 8) };
        walletLayout.Controls.Add(walletAddress);
        // Color and text are set from the initial address only; later edits are reflected through
        // the TextChanged handler below.
        var walletStatus = new Label { AutoSize = true, ForeColor = EvmAddressValidator.IsValid(initialWalletAddress) ? Accent : Warning, Text = EvmAddressValidator.IsValid(initialWalletAddress) ? "Adresse valide - observation read-only" : "Aucune adresse publique configuree" };
        walletLayout.Controls.Add(walletStatus);
        // The saved chain, until another network is picked in the list below.
        var selectedWalletChainId = editingWalletProfile?.ChainId > 0
            ? editingWalletProfile.ChainId
            : (!watchOnlyWalletView && settings.WalletChainId > 0 ? settings.WalletChainId : 8453);
        // Maps each displayed network label to its chain id, case-insensitively; the selection
        // handler looks chosen labels up here.
        var walletNetworkIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var walletNetwork = new ComboBox
        {
            Dock = DockStyle.Top,
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Panel2,
            ForeColor = TextMain,
            FlatStyle = FlatStyle.Flat,
            Font = new("Segoe UI", 10.5f),
            Margin = new(0, 10, 0, 4)
        };
        // En attendant la réponse API, on affiche uniquement le réseau enregistré
        // pour éviter toute faute de frappe ou fausse impression de réseau natif.
        var initialNetworkLabel = GetMonitoredNetworkLabel(selectedWalletChainId);
        // The list starts with a single entry for the chosen chain, registered in the map so that
        // selecting it yields the same id.
        walletNetwork.Items.Add(initialNetworkLabel);
        walletNetworkIds[initialNetworkLabel] = selectedWalletChainId;
        // Selecting index 0 here happens before the handler below is attached, so it does not
        // fire.
        walletNetwork.SelectedIndex = 0;
        var walletNetworkLabel = new Label { Text = "Réseau observé en lecture seule", AutoSize = true, ForeColor = TextMuted, Margin = new(0, 8, 0, 0) };
        walletLayout.Controls.Add(walletNetworkLabel);
        walletLayout.Controls.Add(walletNetwork);
        // Whatever entry is picked, the label text is reset to the same read-only wording; the
        // picked network is the one saved.
        walletNetwork.SelectedIndexChanged += (_, _) =>
        {
            walletNetworkLabel.Text = "Réseau observé en lecture seule";
            // Only labels found in the map change the chain; the captured local is what the
            // Krystal test and Save read, because both lambdas read it when they run.
            if (walletNetwork.SelectedItem is string label && walletNetworkIds.TryGetValue(label, out int chainId)) selectedWalletChainId = chainId;
        };

        // Network loading starts only once the dialog is visible and receives the combo box and
        // label map to fill.
        dialog.Shown += async (_, _) =>
        {
            await LoadWalletNetworksAsync(dialog, walletNetwork, walletNetworkIds);
        };
        walletAddress.TextChanged += (_, _) => UpdateWalletStatus(walletAddress, walletStatus);
        var verify = new Button { Text = "Vérifier l’adresse publique", AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Panel2, ForeColor = TextMain, Margin = new(0, 10, 0, 4), Cursor = Cursors.Hand };
        verify.FlatAppearance.BorderSize = 0;
        // Verification gets the dialog as owner and reads the address box itself.
        verify.Click += (_, _) => VerifyWalletAddress(dialog, walletAddress);
        walletLayout.Controls.Add(verify);
        content.Controls.Add(walletPanel);

        // Captured by the clear button, the key box and the test and save handlers; true means the
        // stored key is deleted at save.
        var removeKrystalApiKey = false;
        var krystalPanel = CardPanel(); krystalPanel.Dock = DockStyle.Top; krystalPanel.AutoSize = true; krystalPanel.Padding = new(18);
        var krystalLayout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, BackColor = Panel, Padding = new(0) };
        krystalPanel.Controls.Add(krystalLayout); krystalLayout.Controls.Add(GlobalSectionTitle("KRYSTAL - DONNÉES READ-ONLY"));
        krystalLayout.Controls.Add(new Label { Text = "Saisissez votre propre clé API Krystal. Elle est stockée dans le Gestionnaire d'identifiants Windows et jamais dans les fichiers JSON de LP Guardians.", AutoSize = true, MaximumSize = new(650,0), ForeColor = TextMuted, Margin = new(0,0,0,8) });
        // The box is never prefilled with a stored key; leaving it empty keeps an existing key,
        // which the placeholder states.
        var krystalApiKey = new TextBox { Dock = DockStyle.Top, UseSystemPasswordChar = true, PlaceholderText = _krystalConfiguration.HasApiKey ? "Clé déjà configurée - laissez vide pour la conserver" : "Collez votre clé API Krystal", BackColor = Panel2, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle, Font = new("Segoe UI",10), Margin = new(0,4,0,6) };
        krystalLayout.Controls.Add(krystalApiKey);
        var krystalStatus = new Label { AutoSize = true, ForeColor = _krystalConfiguration.HasApiKey ? Accent : Warning, Text = _krystalConfiguration.HasApiKey ? "Clé API Krystal configurée - valeur masquée" : "Aucune clé API Krystal configurée", Margin = new(0,0,0,6) };
        krystalLayout.Controls.Add(krystalStatus);
        var krystalButtons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, BackColor = Panel, Margin = new(0,4,0,0) };
        var testKrystalKey = new Button { Text = "Tester la liaison Krystal", AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Panel2, ForeColor = TextMain, Cursor = Cursors.Hand };
        testKrystalKey.FlatAppearance.BorderSize = 0;
        // Address, chain id and removal flag are read when the button is clicked, not when the
        // dialog is built, so the test uses the current inputs.
        testKrystalKey.Click += async (_, _) => await TestKrystalConnectionAsync(dialog, krystalApiKey, removeKrystalApiKey, krystalStatus, testKrystalKey, walletAddress.Text, selectedWalletChainId);
        krystalButtons.Controls.Add(testKrystalKey);
        var clearKey = new Button { Text = "Supprimer la clé enregistrée", AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Panel2, ForeColor = Warning, Cursor = Cursors.Hand };
        clearKey.FlatAppearance.BorderSize = 0;
        // Clearing only marks the key for deletion and empties the box; the store itself is
        // touched at save.
        clearKey.Click += (_, _) => { removeKrystalApiKey = true; krystalApiKey.Text = ""; krystalStatus.ForeColor = Warning; krystalStatus.Text = "La clé sera supprimée à l’enregistrement"; };
        // Typing a non-blank key cancels a pending deletion, so the new key is stored instead;
        // clearing the box again does not bring the deletion back.
        krystalApiKey.TextChanged += (_, _) => { if (!string.IsNullOrWhiteSpace(krystalApiKey.Text)) removeKrystalApiKey = false; };
        krystalButtons.Controls.Add(clearKey);
        krystalLayout.Controls.Add(krystalButtons);
        content.Controls.Add(krystalPanel);

        var telegramPanel = CardPanel(); telegramPanel.Dock = DockStyle.Top; telegramPanel.AutoSize = true; telegramPanel.Padding = new(18);
        var telegramLayout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = Panel }; telegramPanel.Controls.Add(telegramLayout);
        // Two columns at 68% and 32%: labels or wide controls on the left, inputs or buttons on
        // the right.
        telegramLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68)); telegramLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
        var telegramTitle = GlobalSectionTitle("NOTIFICATIONS TELEGRAM"); telegramLayout.Controls.Add(telegramTitle, 0, 0); telegramLayout.SetColumnSpan(telegramTitle, 2);
        var telegramEnabled = new CheckBox { Text = "Envoyer les alertes Guardian sur Telegram", Checked = settings.TelegramNotificationsEnabled, AutoSize = true, ForeColor = TextMain, BackColor = Panel };
        telegramLayout.Controls.Add(telegramEnabled, 0, 1); telegramLayout.SetColumnSpan(telegramEnabled, 2);
        // The chat id is prefilled from settings and saved trimmed, unlike the bot token, which is
        // never shown.
        var telegramChatId = new TextBox { Text = settings.TelegramChatId, Dock = DockStyle.Fill, BackColor = Panel2, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle };
        AddGlobalTextRow(telegramLayout, 2, "Chat ID Telegram", telegramChatId);
        // The token box starts empty; the placeholder only reports whether a token is already
        // stored.
        var telegramBotToken = new TextBox { Dock = DockStyle.Fill, BackColor = Panel2, ForeColor = TextMain, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = true, PlaceholderText = _telegramBotTokenStore.HasStoredKey ? "Token deja enregistre" : "Token du bot Telegram" };
        AddGlobalTextRow(telegramLayout, 3, "Token du bot", telegramBotToken);
        var telegramDetect = new Button { Text = "Detecter mon Chat ID", Width = 160, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Panel2, ForeColor = TextMain, Cursor = Cursors.Hand };
        // Detection reads the typed token and writes the found chat id into the chat id box.
        telegramDetect.Click += async (_, _) => await DetectTelegramChatIdAsync(dialog, telegramBotToken, telegramChatId);
        telegramLayout.Controls.Add(telegramDetect, 0, 4);
        var telegramTest = new Button { Text = "Tester Telegram", Width = 140, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Panel2, ForeColor = TextMain, Cursor = Cursors.Hand };
        telegramTest.Click += async (_, _) => await TestTelegramAsync(dialog, telegramBotToken, telegramChatId);
        telegramLayout.Controls.Add(telegramTest, 1, 4);
        content.Controls.Add(telegramPanel);

        var automationPanel = CardPanel(); automationPanel.Dock = DockStyle.Top; automationPanel.AutoSize = true; automationPanel.Padding = new(18);
        var automationLayout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = Panel }; automationPanel.Controls.Add(automationLayout);
        automationLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68)); automationLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
        var automationTitle = GlobalSectionTitle("SYNCHRONISATION ET AUTOMATISATION"); automationLayout.Controls.Add(automationTitle, 0, 0); automationLayout.SetColumnSpan(automationTitle, 2);
        var syncEnabled = new CheckBox { Text = "Synchronisation automatique read-only (positions + balances)", Checked = settings.WalletSyncEnabled, AutoSize = true, ForeColor = TextMain, BackColor = Panel };
        // Math.Clamp keeps the saved interval within the control's 1 to 60 range, since setting
        // Value outside Minimum and Maximum throws.
        var syncInterval = new NumericUpDown { Minimum = 1, Maximum = 60, Value = Math.Clamp(settings.WalletSyncIntervalMinutes, 1, 60), Width = 90, BackColor = Panel2, ForeColor = TextMain };
        automationLayout.Controls.Add(syncEnabled, 0, 1); automationLayout.Controls.Add(syncInterval, 1, 1);
        var intervalLabel = new Label { Text = "Intervalle (minutes)", AutoSize = true, ForeColor = TextMuted }; automationLayout.Controls.Add(intervalLabel, 0, 2); automationLayout.SetColumnSpan(intervalLabel, 2);
        // A click toggles the box, then its Click handler runs RefreshAutomationFieldsEnabled.
        var autoRebalance = new CheckBox { Text = "Mode vacances - surveillance et preparation automatique de simulations", Checked = settings.AutoRebalanceEnabled, AutoSize = true, ForeColor = TextMain, BackColor = Panel, Enabled = true, ThreeState = false, FlatStyle = FlatStyle.Standard };
        var autoMarketRange = new CheckBox { Text = "Ajustement automatique des ranges selon le marche (simulation)", Checked = settings.AutoMarketRangeAdjustmentEnabled, AutoSize = true, ForeColor = TextMain, BackColor = Panel, Enabled = true, ThreeState = false, FlatStyle = FlatStyle.Standard };
        // Saved confidence is clamped to 60 to 95 for the same reason; a stored 50 shows and is
        // saved as 60.
        var marketConfidence = new NumericUpDown { Minimum = 60, Maximum = 95, Value = Math.Clamp(settings.MinimumMarketRegimeConfidence, 60, 95), Width = 90, BackColor = Panel2, ForeColor = TextMain };
        // Clamped as a double to 0.5 to 25 before the decimal conversion, with two decimals in 0.5
        // steps.
        var marketRangeChange = new NumericUpDown { Minimum = .5M, Maximum = 25M, DecimalPlaces = 2, Increment = .5M, Value = (decimal)Math.Clamp(settings.MinimumMarketRangeChangePercent, .5, 25), Width = 90, BackColor = Panel2, ForeColor = TextMain };
        // The market thresholds only apply while the market-range adjustment is on.
        void RefreshAutomationFieldsEnabled() => marketConfidence.Enabled = marketRangeChange.Enabled = autoMarketRange.Checked;
        // Called once so the initial enabled state matches the loaded checkbox before any click.
        RefreshAutomationFieldsEnabled();
        autoRebalance.Click += (_, _) => RefreshAutomationFieldsEnabled();
        autoMarketRange.Click += (_, _) => RefreshAutomationFieldsEnabled();
        // Always checked and disabled, so at save the simulation-only flag equals the market
        // checkbox state.
        var holidaySimulationOnly = new CheckBox { Text = "Simulation uniquement - aucune transaction reelle", Checked = true, AutoSize = true, ForeColor = TextMuted, BackColor = Panel, Enabled = false };
        automationLayout.Controls.Add(autoRebalance, 0, 3); automationLayout.SetColumnSpan(autoRebalance, 2);
        automationLayout.Controls.Add(autoMarketRange, 0, 4); automationLayout.SetColumnSpan(autoMarketRange, 2);
        automationLayout.Controls.Add(new Label { Text = "Confiance marche minimum (%)", AutoSize = true, ForeColor = TextMuted }, 0, 5); automationLayout.Controls.Add(marketConfidence, 1, 5);
        automationLayout.Controls.Add(new Label { Text = "Ecart minimal avant recalcul de range (%)", AutoSize = true, ForeColor = TextMuted }, 0, 6); automationLayout.Controls.Add(marketRangeChange, 1, 6);
        automationLayout.Controls.Add(holidaySimulationOnly, 0, 7); automationLayout.SetColumnSpan(holidaySimulationOnly, 2);
        content.Controls.Add(automationPanel);

        var protectionPanel = CardPanel(); protectionPanel.Dock = DockStyle.Top; protectionPanel.AutoSize = true; protectionPanel.Padding = new(18);
        var protectionLayout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, BackColor = Panel }; protectionPanel.Controls.Add(protectionLayout);
        protectionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68)); protectionLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
        var protectionTitle = GlobalSectionTitle("RÈGLES GLOBALES ET VALEURS PAR DÉFAUT");
        protectionLayout.Controls.Add(protectionTitle, 0, 0); protectionLayout.SetColumnSpan(protectionTitle, 2);
        // Hours are clamped to 0 to 168 to fit the control's range.
        var delay = new NumericUpDown { Minimum = 0, Maximum = 168, Value = Math.Clamp(settings.SafetyDelayHours, 0, 168), Width = 90, BackColor = Panel2, ForeColor = TextMain };
        var score = new NumericUpDown { Minimum = 0, Maximum = 100, Value = (decimal)Math.Clamp(settings.MinimumGuardianScore, 0, 100), Width = 90, BackColor = Panel2, ForeColor = TextMain, Enabled = true };
        // Negative saved costs show as 0; the value is only lifted, not capped.
        var cost = new NumericUpDown { Minimum = 0, Maximum = 100000, DecimalPlaces = 2, Increment = 0.50m, Value = (decimal)Math.Max(0, settings.MaximumTransitionCostUsd), Width = 110, BackColor = Panel2, ForeColor = TextMain };
        var slippage = new NumericUpDown { Minimum = 0, Maximum = 100, DecimalPlaces = 2, Increment = 0.05m, Value = (decimal)Math.Clamp(settings.MaximumSlippagePercent, 0, 100), Width = 110, BackColor = Panel2, ForeColor = TextMain };
        // Disabled, so the saved value is shown and written back unchanged at save.
        var confirmation = new CheckBox { Text = "Réservé — confirmation globale hors-range non active", Checked = settings.RequireOutOfRangeConfirmation, AutoSize = true, ForeColor = TextMuted, BackColor = Panel, Enabled = false };
        AddGlobalNumericRow(protectionLayout, 1, "Délai de sécurité par défaut (heures)", delay);
        AddGlobalNumericRow(protectionLayout, 2, "Score Guardian minimum - Mode vacances", score);
        AddGlobalNumericRow(protectionLayout, 3, "Coût max par défaut / nouvelle position (USD)", cost);
        AddGlobalNumericRow(protectionLayout, 4, "Slippage max par défaut / nouvelle position (%)", slippage);
        protectionLayout.Controls.Add(confirmation, 0, 5); protectionLayout.SetColumnSpan(confirmation, 2);
        var note = new Label { Text = "Mode vacances reste strictement en simulation/read-only : aucune signature et aucune transaction reelle. Le score minimum global sert de garde-fou. Le delai de confirmation hors-range, le cout max et le slippage restent definis par position ; les valeurs globales cout/slippage servent de defaut aux nouvelles positions.", AutoSize = true, ForeColor = Warning, Padding = new(0,10,0,4) };
        protectionLayout.Controls.Add(note, 0, 6); protectionLayout.SetColumnSpan(note, 2);
        content.Controls.Add(protectionPanel);

        // Right-to-left flow places the first added button, Enregistrer, at the far right with
        // Annuler to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, BackColor = Bg };
        var save = new Button { Text = "Enregistrer", Width = 120, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.Black, Cursor = Cursors.Hand };
        save.FlatAppearance.BorderSize = 0;
        save.Click += async (_, _) =>
        {
            // The typed wallet goes to a profile below, once the checks pass: the edited one in
            // the plain view, a new one from a wallet card.
            var allowHolidayAutomation = true;
            // The address is trimmed once here; validation, the secret steps and the profile
            // callback all use this copy.
            var typedWalletAddress = walletAddress.Text.Trim();
            // All control values are written into settings before the checks below; an early
            // return does not undo these assignments.
            settings.WalletSyncEnabled = syncEnabled.Checked;
            settings.WalletSyncIntervalMinutes = (int)syncInterval.Value;
            // With allowHolidayAutomation true, the vacation-mode flag simply follows its
            // checkbox.
            settings.AutoRebalanceEnabled = allowHolidayAutomation && autoRebalance.Checked;
            settings.AutoMarketRangeAdjustmentEnabled = autoMarketRange.Checked;
            settings.AutoMarketRangeSimulationOnly = autoMarketRange.Checked && holidaySimulationOnly.Checked;
            // The mode label is derived from the two automation flags just written.
            settings.OperatingMode = OperatingModeLabel(settings.AutoRebalanceEnabled, settings.AutoMarketRangeAdjustmentEnabled);
            settings.MinimumMarketRegimeConfidence = (int)marketConfidence.Value;
            settings.MinimumMarketRangeChangePercent = (double)marketRangeChange.Value;
            settings.TelegramNotificationsEnabled = telegramEnabled.Checked;
            settings.TelegramChatId = telegramChatId.Text.Trim();
            settings.SafetyDelayHours = (int)delay.Value;
            settings.MinimumGuardianScore = (double)score.Value;
            settings.RequireOutOfRangeConfirmation = confirmation.Checked;
            settings.MaximumTransitionCostUsd = (double)cost.Value;
            settings.MaximumSlippagePercent = (double)slippage.Value;
            // The address is rejected only when sync is on and the box is not empty: "0x12" with
            // sync on stops the save, and the same text with sync off passes but is not stored as
            // a profile.
            if (settings.WalletSyncEnabled && typedWalletAddress.Length > 0 && !EvmAddressValidator.IsValid(typedWalletAddress))
            {
                // The dark red background marks the field, and the text is selected and focused so
                // the user can correct it without retyping.
                walletAddress.BackColor = Color.FromArgb(55, 24, 28); walletStatus.ForeColor = Warning;
                walletStatus.Text = "Adresse 0x invalide : sauvegarde refusée sans effacer votre saisie";
                walletAddress.SelectAll(); walletAddress.Focus(); return;
            }
            // Les réseaux visibles sur le site Guardian et renvoyés par Krystal ne sont pas
            // forcément des chaînes EVM standards et remontables en écriture : on n'oblige plus
            // l'utilisateur à en choisir un pour enregistrer son wallet (lecture seule).
            if (settings.WalletSyncEnabled && selectedWalletChainId <= 0 && typedWalletAddress.Length > 0)
            {
                walletStatus.ForeColor = Warning;
                walletStatus.Text = "Réseau choisi ignoré : le wallet est enregistré en lecture seule";
                selectedWalletChainId = 0;
            }
            if (allowHolidayAutomation && settings.AutoRebalanceEnabled)
            {
                // Reads the rules of the settings being edited, so accepted changes are kept by the
                // Save below. A null list counts as empty.
                var unsafeManagedPositions = (settings.PositionRules ?? [])
                    .Where(rule => rule.EnableRangeGuardian && rule.AllowSimulatedRangeAdjustments
                        && (rule.MaximumTransitionCostUsd < 2 || rule.MaximumSlippagePercent < .5))
                    .ToList();
                if (unsafeManagedPositions.Count > 0)
                {
                    // Nothing changes unless the user answers Yes; No keeps the rules and still
                    // continues the save.
                    if (MessageBox.Show(dialog,
                        $"Mode vacances inclut {unsafeManagedPositions.Count} position(s) encore configurée(s) avec un coût/slippage strict de test. Passer automatiquement aux paramètres de sécurité normaux (2 USD / 0,50%) ?",
                        "Adapter les positions configurées ?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        foreach (var rule in unsafeManagedPositions)
                        {
                            // Flagged rules are set to exactly 2 USD and 0.5%, even where only one
                            // of the two values was below its limit.
                            rule.MaximumTransitionCostUsd = 2;
                            rule.MaximumSlippagePercent = .5;
                        }
                        // Raises the global defaults to at least 2 USD and 0.5%, from the values the
                        // user just entered in this form.
                        if (settings.MaximumTransitionCostUsd <= 2 || settings.MaximumSlippagePercent < .5)
                        {
                            settings.MaximumTransitionCostUsd = Math.Max(2, settings.MaximumTransitionCostUsd);
                            settings.MaximumSlippagePercent = Math.Max(.5, settings.MaximumSlippagePercent);
                        }
                    }
                }
            }
            // A typed Krystal key or Telegram token goes to its credential store, never to the
            // settings file. The key is deleted at save, not at the click, so Annuler keeps it.
            if (!TryStoreTypedSecrets(dialog, krystalApiKey.Text.Trim(), removeKrystalApiKey, telegramBotToken.Text.Trim())) return;
            // Saved as ShowGuardianSettings saves: the shared Krystal configuration, the data and
            // the sync timer follow the saved settings. A valid address is upserted as
            // ShowGuardianSettings does and made active: the plain view updates the active profile,
            // a wallet card (no profile edited) adds a profile of its type and keeps the others.
            // Without one, only the edited profile's name changes. Closes only after a save with
            // no error; a failed Save leaves the dialog open.
            if (!await SaveGlobalSettingsAndRefreshAsync(dialog, save, settings, selectedWalletChainId, () =>
            {
                // Only a valid address creates or updates a profile; the returned profile replaces
                // the captured one, passing the edited profile's id, or null for a new one, plus
                // the name, type and chosen chain.
                if (EvmAddressValidator.IsValid(typedWalletAddress))
                    editingWalletProfile = settings.UpsertWalletProfile(editingWalletProfile?.Id, walletProfileName.Text, selectedWalletType, typedWalletAddress, selectedWalletChainId);
                else if (editingWalletProfile is not null && settings.GetActiveWalletProfile() is { } walletProfile) walletProfile.Name = walletProfileName.Text.Trim();
            })) return;
            // DialogResult OK is set before closing so the caller of ShowDialog can tell a
            // successful save from a cancel.
            Log("Configuration globale enregistrée."); dialog.DialogResult = DialogResult.OK; dialog.Close();
        };
        var cancel = new Button { Text = "Annuler", Width = 100, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = Panel2, ForeColor = TextMain };
        // Annuler closes without running the save path, so no secrets are stored or deleted and no
        // profile is created.
        cancel.FlatAppearance.BorderSize = 0; cancel.Click += (_, _) => dialog.Close();
        buttons.Controls.Add(save);
        buttons.Controls.Add(cancel);
        page.Controls.Add(buttons, 0, 2);

        // In watch-only view, once the dialog is shown, the label containing "NOTIFICATIONS
        // TELEGRAM" is looked up and, when found, its card is removed from content.
        if (watchOnlyWalletView)
        {
            // This second Shown handler is attached after the network loader, so it runs after
            // that loader has started.
            dialog.Shown += (_, _) =>
            {
                // The search walks the whole dialog by label text; Contains is ordinal and
                // case-sensitive, matching the title built above.
                var firstLabel = FindLabelContaining(dialog, "NOTIFICATIONS TELEGRAM");
                if (firstLabel is not null)
                {
                    // Layout is suspended around the removal and resumed with a forced relayout in
                    // finally, even if the removal throws.
                    content.SuspendLayout();
                    try { content.Controls.Remove(telegramPanel); }
                    finally { content.ResumeLayout(true); }
                }
            };
        }

        // Messages go to System.Diagnostics.Trace only, not to any window or file handled here;
        // the label search below checks direct Label children first, then recurses into each child
        // and stops at the first match.
        static void Log(string message) => System.Diagnostics.Trace.WriteLine(message);
        // Depth-first search of a label by its text, in the given control and its children.
        static Label? FindLabelContaining(Control parent, string text)
            => parent.Controls.OfType<Label>().FirstOrDefault(label => label.Text.Contains(text))
                ?? parent.Controls.Cast<Control>().Select(child => FindLabelContaining(child, text)).FirstOrDefault(label => label is not null);

        // Modal with this form as owner; the method returns only after the dialog closes, whether
        // through Save, Annuler or the window's close box.
        dialog.ShowDialog(this);
    }
}
