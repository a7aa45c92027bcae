/*
 * Builds two modal configuration dialogs over the main form. One edits a single position's
 * strategy and saves it through the position settings store; the other edits the global Guardian
 * settings, the active wallet profile and the Krystal and Telegram credentials. Both dialogs are
 * laid out in code at fixed pixel positions inside a scrolling panel, with Save and Cancel kept at
 * the bottom right by a Resize handler. In the global dialog, Save runs in a fixed order: it
 * validates the address, writes typed secrets to their credential stores, then applies the edits
 * under the refresh gate with the sync timer stopped, saves and refreshes. The helper methods test
 * a key, find or test a Telegram chat, or pick a network, and none of them writes a store; both
 * saves force the simulation flags on.
 */
using System.Net.Http;
using System.Text.Json;
using System.Runtime.CompilerServices;
using ComboBox = System.Windows.Forms.ComboBox;
using Label = System.Windows.Forms.Label;
using LPGuardians.Models;
using LPGuardians.Services;
using Timer = System.Windows.Forms.Timer;

namespace LPGuardians;

public partial class Form1 : Form
{
    /// <summary>
    /// Opens a modal editor for one position's strategy. The controls are read only in the Save
    /// handler, so closing by Cancel, Escape or the window discards every edit, and nothing is
    /// stored unless Save succeeds.
    /// </summary>
    private void ShowPositionStrategySettings()
    {
        // The snapshot is read once into a local. Its position identity and token symbols fill the
        // lists and are copied into the saved snapshot, so a change made elsewhere while the
        // dialog is open is not picked up here.
        var current = CurrentPositionStrategySettings;
        string token0Symbol = current.Token0Symbol;
        string token1Symbol = current.Token1Symbol;
        // The using statement disposes the dialog and its child controls once ShowDialog returns,
        // since a form shown modally is not disposed when it closes.
        using var dialog = new Form
        {
            Text = "LP Guardians - Stratégie",
            BackColor = Bg,
            ForeColor = TextMain,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            Size = new Size(650, 560)
        };

        // The panel fills the dialog and holds the fixed-size card; its scrollable height is set
        // only after every control has been placed, near the end of the method.
        var scroll = new Panel{Dock=DockStyle.Fill,AutoScroll=true,BackColor=Bg,Padding=new Padding(12)};
        var card = new Panel { Size = new Size(590,440), Location = new Point(18,14), BackColor = Bg, BorderStyle = BorderStyle.FixedSingle };
        card.Controls.Add(new Label { Text="Objectif principal de ce Guardian", Font=new Font(Control.DefaultFont.FontFamily,13,FontStyle.Bold), ForeColor=TextMain, BackColor=Bg, Location=new Point(18,18), AutoSize=true });

        // The item order must match the index mapping on the next lines and in the Save switch:
        // index 0 is fees, 1 is accumulate, 2 is balanced.
        var strategyGoal = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Panel2, ForeColor = TextMain, Location = new Point(238, 49), Width = 318 };
        strategyGoal.Items.AddRange(new object[] { "Maximiser les frais", "Accumuler un token", "Rester équilibré" });
        // Any goal other than AccumulateToken or BalancedExposure opens at index 0, so an
        // unexpected stored value is shown, and saved if untouched, as MaximizeFees.
        strategyGoal.SelectedIndex = current.StrategyGoal == PositionStrategyGoal.AccumulateToken ? 1 : current.StrategyGoal == PositionStrategyGoal.BalancedExposure ? 2 : 0;

        var accumulationToken = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Panel2, ForeColor = TextMain, Location = new Point(238, 79), Width = 318, Enabled = current.StrategyGoal == PositionStrategyGoal.AccumulateToken };
        accumulationToken.Items.AddRange(new object[] { token0Symbol, token1Symbol });
        // Only a case-insensitive match with token1 selects index 1. An empty or unmatched stored
        // symbol selects token0; for example, a stored "weth" with token1 "WETH" selects index 1.
        accumulationToken.SelectedIndex = string.Equals(current.AccumulationTokenSymbol, token1Symbol, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        // Keeps the token list usable only while the goal list shows index 1; the initial Enabled
        // value above applies the same rule to the stored goal.
        void UpdateAccumulationTokenEnabled() => accumulationToken.Enabled = strategyGoal.SelectedIndex == 1;
        strategyGoal.SelectedIndexChanged += (_, _) => UpdateAccumulationTokenEnabled();

        var feeTargetToken = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Panel2, ForeColor = TextMain, Location = new Point(238, 109), Width = 318 };
        // Index 0 means no preference, so token positions in this list are shifted by one compared
        // with the accumulation list.
        feeTargetToken.Items.AddRange(new object[] { "Aucune préférence", token0Symbol, token1Symbol });
        // Token0 is compared first, so if both symbols are equal a stored preference opens as
        // token0; an empty or unknown symbol opens as no preference.
        feeTargetToken.SelectedIndex = string.Equals(current.FeeTargetTokenSymbol, token0Symbol, StringComparison.OrdinalIgnoreCase) ? 1 : string.Equals(current.FeeTargetTokenSymbol, token1Symbol, StringComparison.OrdinalIgnoreCase) ? 2 : 0;

        var token0Allocation = new NumericUpDown { DecimalPlaces = 0, Minimum = 0, Maximum = 100, Value = current.TargetToken0AllocationPercent, BackColor = Panel2, ForeColor = TextMain, Location = new Point(238, 139), Width = 90 };
        var token1Allocation = new NumericUpDown { DecimalPlaces = 0, Minimum = 0, Maximum = 100, Value = current.TargetToken1AllocationPercent, BackColor = Panel2, ForeColor = TextMain, Location = new Point(238, 169), Width = 90 };
        // Only token0 edits drive the split: token1 is reset to the complement, so token0 at 70
        // sets token1 to 30. Editing token1 does not touch token0.
        token0Allocation.ValueChanged += (_, _) =>
        {
            // The clamp keeps the complement inside token1's own Minimum and Maximum, which a
            // Value assignment requires; with both controls at 0..100 the complement already falls
            // in range.
            token1Allocation.Value = Math.Clamp(100 - token0Allocation.Value, token1Allocation.Minimum, token1Allocation.Maximum);
        };

        // The stored width and alert threshold are clamped into the controls' ranges before
        // assignment. A stored width of 0 opens as 0.1 and is saved as 0.1 if left untouched.
        var rangeWidth = new NumericUpDown { DecimalPlaces = 1, Minimum = 0.1M, Maximum = 80, Value = Math.Clamp(current.TargetRangeWidthPercent, 0.1M, 80), BackColor = Panel2, ForeColor = TextMain, Location = new Point(238, 199), Width = 120};
        var alertThreshold = new NumericUpDown { DecimalPlaces = 0, Minimum = 10, Maximum = 100, Value = Math.Clamp(current.RangeAlertThresholdPercent, 10, 100), BackColor = Panel2, ForeColor = TextMain, Location = new Point(238, 229), Width = 90};
        // Each field label sits 5 px below its control's top so the texts line up, and it wraps
        // within the 210 px left column.
        card.Controls.Add(FieldLabel("Objectif", 54)); card.Controls.Add(strategyGoal);
        card.Controls.Add(FieldLabel("Token à accumuler", 84)); card.Controls.Add(accumulationToken);
        card.Controls.Add(FieldLabel("Token préféré pour frais/retraits", 114)); card.Controls.Add(feeTargetToken);
        card.Controls.Add(FieldLabel($"% cible {token0Symbol}", 144)); card.Controls.Add(token0Allocation);
        card.Controls.Add(FieldLabel($"% cible {token1Symbol}", 174)); card.Controls.Add(token1Allocation);
        card.Controls.Add(FieldLabel("Largeur ciblée autour du prix (%)", 204)); card.Controls.Add(rangeWidth);
        card.Controls.Add(FieldLabel("Surveiller si le range approche (%)", 234)); card.Controls.Add(alertThreshold);

        // Stored delays are turned into whole hours with the given default, then clamped into this
        // control's 6..168 range, since setting Value outside it throws.
        var safetyDelayHours = new NumericUpDown { DecimalPlaces = 0, Minimum = 6, Maximum = 168, Value = Math.Clamp(WholeHoursOrDefault(current.SafetyDelay, 24), 6, 168), BackColor = Panel2, ForeColor = TextMain, Location = new Point(238, 259), Width = 120 };
        // The checkbox takes a full row, so the controls after it start lower, at y 322.
        var rebalanceCheck = new CheckBox { Text = "Autoriser Guardian à recentrer le range (simulation)", Checked = current.RebalanceWhenOutOfRange, BackColor = Bg, ForeColor = TextMain, Location = new Point(18, 292), Width = 500};
        var confirmationDelayHours = new NumericUpDown { DecimalPlaces = 0, Minimum = 5, Maximum = 120, Value = Math.Clamp(WholeHoursOrDefault(current.OutOfRangeConfirmationDelay, 15), 5, 120), BackColor = Panel2, ForeColor = TextMain, Location = new Point(238, 322), Width = 120};
        // The cost and slippage values are clamped to 0..100000 USD and 0..5 % for the same reason
        // as the fields above; a value outside these ranges is saved clamped if Save is clicked.
        var maxCost = new NumericUpDown { DecimalPlaces = 2, Minimum = 0, Maximum = 100000, Value = Math.Clamp(current.MaxEstimatedTransitionCostUsd, 0, 100000), BackColor = Panel2, ForeColor = TextMain, Location = new Point(238, 352), Width = 120};
        var maxSlippage = new NumericUpDown { DecimalPlaces = 1, Minimum = 0, Maximum = 5, Value = Math.Clamp(current.MaxSlippagePercent, 0, 5), BackColor = Panel2, ForeColor = TextMain, Location = new Point(238, 382), Width = 120};
        card.Controls.Add(FieldLabel("Délai avant de penser au prochain repositionnement (h)", 264)); card.Controls.Add(safetyDelayHours);
        card.Controls.Add(rebalanceCheck);
        card.Controls.Add(FieldLabel("Hors range depuis au moins (h)", 327)); card.Controls.Add(confirmationDelayHours);
        card.Controls.Add(FieldLabel("Coût max de sortie + swap (USD)", 357)); card.Controls.Add(maxCost);
        card.Controls.Add(FieldLabel("Slippage max (%)", 387)); card.Controls.Add(maxSlippage);

        var save = new Button { Text = "Enregistrer", BackColor = Accent, ForeColor = AccentText, FlatStyle = FlatStyle.Flat, Size=new Size(120,38), Font = new Font(Control.DefaultFont.FontFamily,10,FontStyle.Bold)};
        var cancel = new Button { Text = "Annuler", DialogResult=DialogResult.Cancel, Size=new Size(100,38), BackColor=Panel2, ForeColor=TextMuted, FlatStyle=FlatStyle.Flat};
        save.FlatAppearance.BorderSize=0;cancel.FlatAppearance.BorderSize=0;

        // Each click rebuilds the whole snapshot from the controls. The position id, key and token
        // symbols come from the snapshot read at opening, and SimulationOnly is always written
        // true, whatever was stored.
        save.Click += (_, _) =>
        {
            // Mirrors the goal list's item order; any index other than 1 or 2 gives MaximizeFees.
            PositionStrategyGoal goal = strategyGoal.SelectedIndex switch
            {
                1 => PositionStrategyGoal.AccumulateToken,
                2 => PositionStrategyGoal.BalancedExposure,
                _ => PositionStrategyGoal.MaximizeFees
            };
            // The accumulation token is kept only for the accumulate goal. For the other goals an
            // empty string is saved, even though the disabled list still shows a selection.
            string accumulationSymbol = goal == PositionStrategyGoal.AccumulateToken
                ? accumulationToken.SelectedIndex == 0 ? token0Symbol : token1Symbol
                : string.Empty;
            // Indices 1 and 2 map to token0 and token1. No preference is saved as an empty string,
            // which the opening code reads back as index 0.
            string feeTargetSymbol = feeTargetToken.SelectedIndex switch
            {
                1 => token0Symbol,
                2 => token1Symbol,
                _ => string.Empty
            };
            var updated = new PositionStrategySettingsSnapshot
            {
                PositionId = current.PositionId,
                PositionKey = current.PositionKey,
                Token0Symbol = current.Token0Symbol,
                Token1Symbol = current.Token1Symbol,
                StrategyGoal = goal,
                AccumulationTokenSymbol = accumulationSymbol,
                FeeTargetTokenSymbol = feeTargetSymbol,
                TargetRangeWidthPercent = rangeWidth.Value,
                RangeAlertThresholdPercent = alertThreshold.Value,
                SafetyDelay = TimeSpan.FromHours((double)safetyDelayHours.Value),
                TargetToken0AllocationPercent = token0Allocation.Value,
                TargetToken1AllocationPercent = token1Allocation.Value,
                RebalanceWhenOutOfRange = rebalanceCheck.Checked,
                OutOfRangeConfirmationDelay = TimeSpan.FromHours((double)confirmationDelayHours.Value),
                MaxEstimatedTransitionCostUsd = maxCost.Value,
                MaxSlippagePercent = maxSlippage.Value,
                SimulationOnly = true
            };
            // The dialog closes only after the store accepts the snapshot. On any exception a
            // warning shows the message and the dialog stays open with the edits intact, so the
            // user can retry or cancel.
            try
            {
                _positionSettingsStore.Save(updated);
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Impossible d'enregistrer les réglages : " + ex.Message, "LP Guardians", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        };

        // Save and Cancel are added to the dialog before the scroll panel, so they sit in front of
        // it in z-order and float over its lower edge instead of scrolling with the card.
        scroll.Controls.Add(card);
        // Enter runs the Save handler and Escape triggers the Cancel button, whose DialogResult
        // closes the modal dialog.
        dialog.AcceptButton = save; dialog.CancelButton = cancel;
        dialog.Controls.Add(save); dialog.Controls.Add(cancel); dialog.Controls.Add(scroll);
        // The buttons are placed by hand relative to the client size. For a client width W, Save
        // spans W-250 to W-130 and Cancel starts at W-116, a 14 px gap, both 52 px above the
        // bottom.
        dialog.Resize += (_, _) => { save.Location = new Point(dialog.ClientSize.Width - 250, dialog.ClientSize.Height - 52); cancel.Location = new Point(dialog.ClientSize.Width - 116, dialog.ClientSize.Height - 52); };
        // The card height is recomputed to end 24 px below the slippage box, replacing the 440 px
        // given at creation.
        card.ClientSize = new Size(card.ClientSize.Width,maxSlippage.Bottom+24);
        // The scrollable height adds 70 px below the card, so its last row can scroll clear of the
        // buttons that overlay the panel.
        scroll.AutoScrollMinSize = new Size(0,card.Bottom + 70);
        // Places the buttons once for the initial client size; the Resize handler moves them
        // afterwards.
        save.Location = new Point(dialog.ClientSize.Width - 250, dialog.ClientSize.Height - 52); cancel.Location = new Point(dialog.ClientSize.Width - 116, dialog.ClientSize.Height - 52);

        // The result is not inspected, because the Save handler has already stored the snapshot
        // before closing the dialog.
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Opens the global configuration dialog. The loaded settings object supplies the initial
    /// values and is mutated only inside the edit callback that Save passes to
    /// SaveGlobalSettingsAndRefreshAsync, so Cancel leaves it unchanged.
    /// </summary>
    private void ShowGuardianSettings()
    {
        var settings = _globalSettingsStore.Load();
        using var dialog = new Form
        {
            Text = "LP Guardians - Configuration",
            BackColor = Bg,
            ForeColor = TextMain,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            Size = new Size(650, 560)
        };

        var scroll = new Panel{Dock=DockStyle.Fill,AutoScroll=true,BackColor=Bg,Padding=new Padding(12)};
        var card = new Panel { Size = new Size(590,760), Location = new Point(18,14), BackColor = Bg, BorderStyle = BorderStyle.FixedSingle };

        var telegramEnabled = new CheckBox
        {
            Text = "Notifications Telegram",
            Checked = settings.TelegramNotificationsEnabled,
            BackColor = Bg,
            ForeColor = TextMain,
            Location = new Point(18, 18),
            Width = 500
        };

        // The token box starts empty and never shows the stored token. On Save, an empty box keeps
        // the stored token and any text replaces it; Detect and Test also fall back to the stored
        // token when the box is empty.
        var telegramBotToken = new TextBox
        {
            PasswordChar = '*',
            BackColor = Panel2,
            ForeColor = TextMain,
            Location = new Point(338, 42),
            Width = 220
        };

        var telegramChatId = new TextBox
        {
            Text = settings.TelegramChatId,
            BackColor = Panel2,
            ForeColor = TextMain,
            Location = new Point(338, 71),
            Width = 220
        };

        var detectTelegramChatId = new Button
        {
            Text = "Détecter",
            BackColor = Panel2,
            ForeColor = TextMain,
            FlatStyle = FlatStyle.Flat,
            Location = new Point(338, 100),
            Width = 95
        };
        detectTelegramChatId.FlatAppearance.BorderColor = Border;

        var testTelegram = new Button
        {
            Text = "Tester",
            BackColor = Panel2,
            ForeColor = TextMain,
            FlatStyle = FlatStyle.Flat,
            Location = new Point(463, 100),
            Width = 95
        };
        testTelegram.FlatAppearance.BorderColor = Border;

        card.Controls.Add(telegramEnabled);
        card.Controls.Add(FieldLabel("Bot token (stock de facon securisee)", 45)); card.Controls.Add(telegramBotToken);
        card.Controls.Add(FieldLabel("Chat ID", 74)); card.Controls.Add(telegramChatId);
        // Detect and Test share the row of the connection label; their Click handlers are attached
        // further down, once all the controls they use exist.
        card.Controls.Add(FieldLabel("Connexion Telegram", 103)); card.Controls.Add(detectTelegramChatId); card.Controls.Add(testTelegram);

        var confirmation = new CheckBox { Text = "Confirmation obligatoire avant action future", BackColor = Bg, Checked = settings.RequireOutOfRangeConfirmation, ForeColor = TextMain, Location = new Point(18,137), Width=520};
        card.Controls.Add(confirmation);

        // The group holds the beta tester id and the wallet name, address and network; its
        // children use coordinates relative to the group.
        var walletSyncGroup = new GroupBox
        {
            Text = "Wallet principal",
            BackColor = Bg,
            ForeColor = TextMuted,
            Location = new Point(18, 170),
            Width = 544,
            Height = 150
        };
        var betaTestersLabel = new Label { Text = "Testeur Bêta", Location = new Point(10, 27), AutoSize = true, ForeColor = TextMuted };
        var betaTesterId = new TextBox
        {
            Text = settings.BetaTesterId,
            BackColor = Panel2,
            ForeColor = TextMain,
            Location = new Point(210, 23),
            Width = 315,
        };
        // The profile being edited is the one active at opening and may be null; the Save callback
        // replaces or clears this local after changing the settings.
        GuardianWalletProfile? editingWalletProfile = settings.GetActiveWalletProfile();
        var walletProfileLabel = new Label { Text = "Nom du wallet", Location = new Point(10, 56), AutoSize = true, ForeColor = TextMuted };
        var walletProfileName = new TextBox
        {
            Text = editingWalletProfile?.Name ?? string.Empty,
            MaxLength = GuardianWalletProfile.MaximumNameLength,
            BackColor = Panel2,
            ForeColor = TextMain,
            Location = new Point(210, 52),
            Width = 315
        };
        var walletLabel = new Label { Text = "Adresse wallet", Location = new Point(10, 85), AutoSize = true, ForeColor = TextMuted };
        var walletAddress = new TextBox
        {
            Text = editingWalletProfile?.Address ?? string.Empty,
            BackColor = Panel2,
            ForeColor = TextMain,
            Location = new Point(210, 81),
            Width = 315,
        };
        // The chain comes from the edited profile, else from the settings' own chain. The network
        // picker reassigns this local, and Test, the classifier and Save read its current value.
        var selectedWalletChainId = editingWalletProfile?.ChainId ?? settings.WalletChainId;
        var walletNetworkLabel = new Label { Text = "Réseau", Location = new Point(10, 116), AutoSize = true, ForeColor = TextMuted };
        var walletNetworkButton = new Button
        {
            Text = GetMonitoredNetworkLabel(selectedWalletChainId),
            BackColor = Panel2,
            ForeColor = TextMain,
            FlatStyle = FlatStyle.Flat,
            Location = new Point(210, 110),
            Width = 315,
            Height = 31,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        walletNetworkButton.FlatAppearance.BorderColor = Border;
        // The picker returns the old chain when it is closed without OK, so in that case only the
        // label text is refreshed.
        walletNetworkButton.Click += (_, _) =>
        {
            selectedWalletChainId = ShowMonitoredNetworkPickerDialog(dialog, selectedWalletChainId);
            walletNetworkButton.Text = GetMonitoredNetworkLabel(selectedWalletChainId);
        };
        // The wallet type is reclassified on every keystroke and again at save, so the saved type
        // follows the saved address and chain.
        var selectedWalletType = GuardianWalletClassifier.Classify(walletAddress.Text, selectedWalletChainId);
        walletAddress.TextChanged += (_, _) =>
        {
            selectedWalletType = GuardianWalletClassifier.Classify(walletAddress.Text, selectedWalletChainId);
        };
        walletSyncGroup.Controls.Add(walletLabel);
        walletSyncGroup.Controls.Add(walletNetworkLabel);
        walletSyncGroup.Controls.Add(walletProfileLabel);
        walletSyncGroup.Controls.Add(betaTestersLabel);
        walletSyncGroup.Controls.Add(betaTesterId);
        walletSyncGroup.Controls.Add(walletProfileName);
        walletSyncGroup.Controls.Add(walletAddress);
        walletSyncGroup.Controls.Add(walletNetworkButton);
        card.Controls.Add(walletSyncGroup);

        var syncEnabled = new CheckBox
        {
            Text = "Synchroniser automatiquement le wallet",
            Checked = settings.WalletSyncEnabled,
            BackColor = Bg,
            ForeColor = TextMain,
            Location = new Point(18, 332),
            Width = 520
        };
        // A stored interval outside 1..1440 minutes is shown clamped, and is saved clamped if Save
        // is clicked.
        var syncInterval = new NumericUpDown
        {
            DecimalPlaces = 0,
            Minimum = 1,
            Maximum = 1440,
            Value = Math.Clamp(settings.WalletSyncIntervalMinutes, 1, 1440),
            BackColor = Panel2,
            ForeColor = TextMain,
            Location = new Point(338, 359),
            Width = 220
        };
        card.Controls.Add(syncEnabled);
        card.Controls.Add(FieldLabel("Intervalle de synchronisation (min)", 362));
        card.Controls.Add(syncInterval);

        // This location is replaced: the button is added to the dialog rather than the card, and
        // the layout code at the end moves it to the left of Save.
        var openReadOnlyDisclosure = new Button
        {
            Text = "Source de données Krystal",
            BackColor = Panel2,
            ForeColor = TextMain,
            FlatStyle = FlatStyle.Flat,
            Location = new Point(18, 752),
            Width = 220
        };
        openReadOnlyDisclosure.FlatAppearance.BorderColor = Border;
        openReadOnlyDisclosure.Click += (_, _) => ShowReadOnlyDisclosure();

        var autoRebalance = new CheckBox
        {
            Text = "Activer le mode vacances (simulation)",
            Checked = settings.AutoRebalanceEnabled,
            BackColor = Bg,
            ForeColor = TextMain,
            Location = new Point(18, 395),
            Width = 320
        };
        card.Controls.Add(autoRebalance);
        // The hint labels are extra click targets with a hand cursor; their Click handlers further
        // down toggle the checkbox beside each label.
        var autoRebalanceHint = new Label { Text = "Recentrage simulé, aucune transaction", ForeColor = TextMuted, Location = new Point(348, 399), AutoSize = true, Cursor = Cursors.Hand };
        card.Controls.Add(autoRebalanceHint);

        var autoMarketRange = new CheckBox
        {
            Text = "Activer le range marche auto (simulation)",
            Checked = settings.AutoMarketRangeAdjustmentEnabled,
            BackColor = Bg,
            ForeColor = TextMain,
            Location = new Point(18, 420),
            Width = 320
        };
        card.Controls.Add(autoMarketRange);
        var autoMarketRangeHint = new Label { Text = "Range ajusté au marché, simulé", ForeColor = TextMuted, Location = new Point(348, 424), AutoSize = true, Cursor = Cursors.Hand };
        card.Controls.Add(autoMarketRangeHint);

        var marketConfidence = new NumericUpDown
        {
            DecimalPlaces = 0,
            Minimum = 0,
            Maximum = 100,
            Value = settings.MinimumMarketRegimeConfidence,
            BackColor = Panel2,
            ForeColor = TextMain,
            Location = new Point(338, 452),
            Width = 220
        };
        card.Controls.Add(FieldLabel("Confiance minimale (%)", 455));
        card.Controls.Add(marketConfidence);

        // The setting is a double; it is converted to decimal for the control and cast back to
        // double on save.
        var marketRangeChange = new NumericUpDown
        {
            DecimalPlaces = 1,
            Minimum = 0,
            Maximum = 50,
            Value = Convert.ToDecimal(settings.MinimumMarketRangeChangePercent),
            BackColor = Panel2,
            ForeColor = TextMain,
            Location = new Point(338, 482),
            Width = 220
        };
        card.Controls.Add(FieldLabel("Changement minimal du range (%)", 485));
        card.Controls.Add(marketRangeChange);

        // The score and slippage, which the other configuration dialog allows below these
        // controls' minimums, are clamped into their ranges, since setting Value outside throws.
        var score = new NumericUpDown { DecimalPlaces = 0, Minimum = 50, Maximum = 100, Value = (decimal)Math.Clamp(settings.MinimumGuardianScore, 50, 100), BackColor = Panel2, ForeColor = TextMain, Location = new Point(338, 512), Width = 220 };
        var cost = new NumericUpDown { DecimalPlaces = 0, Minimum = 0, Maximum = 1000000, Value = (decimal)settings.MaximumTransitionCostUsd, BackColor = Panel2, ForeColor = TextMain, Location = new Point(338, 542), Width = 220 };
        // Math.Min caps a stored delay above the control's 168 h maximum, so a stored 200 opens as
        // 168.
        var delay = new NumericUpDown { DecimalPlaces = 0, Minimum = 0, Maximum = 168, Value = Math.Min(168, settings.SafetyDelayHours), BackColor = Panel2, ForeColor = TextMain, Location = new Point(338, 572), Width = 220 };
        var slippage = new NumericUpDown { DecimalPlaces = 1, Minimum = 0.1M, Maximum = 10, Value = (decimal)Math.Clamp(settings.MaximumSlippagePercent, 0.1, 10), BackColor = Panel2, ForeColor = TextMain, Location = new Point(338, 602), Width = 220 };
        card.Controls.Add(FieldLabel("Score Guardian minimal (%)", 515)); card.Controls.Add(score);
        card.Controls.Add(FieldLabel("Coût transition max (USD)", 545)); card.Controls.Add(cost);
        card.Controls.Add(FieldLabel("Délai de sécurité (h)", 575)); card.Controls.Add(delay);
        card.Controls.Add(FieldLabel("Slippage max (%)", 605)); card.Controls.Add(slippage);

        var krystalTitle = new Label { Text = "Connexion Krystal", BackColor = Bg, ForeColor = TextMuted, Location = new Point(18, 645), AutoSize = true };
        // Like the Telegram token, the key box starts empty; the status label below says whether a
        // key is already stored.
        var krystalApiKey = new TextBox { PasswordChar = '*', BackColor = Panel2, ForeColor = TextMain, Location = new Point(338, 670), Width = 220 };
        // The credential store is read once at opening to choose the status text.
        var krystalStatus = new Label
        {
            Text = _krystalApiKeyStore.Load().Length > 0 ? "Clé enregistrée de manière sécurisée - laissez le champ vide pour la conserver" : "Aucune clé enregistrée",
            BackColor = Bg, ForeColor = TextMuted, Location = new Point(18, 733), AutoSize = false, Width = 540, Height = 44
        };
        var testKrystalKey = new Button { Text = "Tester", BackColor = Panel2, ForeColor = TextMain, FlatStyle = FlatStyle.Flat, Location = new Point(338, 699), Width = 100 };
        testKrystalKey.FlatAppearance.BorderColor = Border;
        // Remove only marks the key for deletion; the store is changed when Save calls
        // TryStoreTypedSecrets.
        var removeKrystal = new Button { Text = "Supprimer", BackColor = Panel2, ForeColor = Warning, FlatStyle = FlatStyle.Flat, Location = new Point(458, 699), Width = 100 };
        removeKrystal.FlatAppearance.BorderColor = Border;
        card.Controls.Add(krystalTitle);
        card.Controls.Add(FieldLabel("Clé API Krystal", 673));
        card.Controls.Add(krystalApiKey);
        card.Controls.Add(testKrystalKey);
        card.Controls.Add(removeKrystal);
        card.Controls.Add(krystalStatus);

        var info = new Label
        {
            Text = "Le Guardian reste en lecture seule. Aucune transaction, approbation ou swap réel n'est exécuté dans cette version.",
            ForeColor = TextMuted, Location = new Point(18, 783), Size = new Size(540, 60), TextAlign = ContentAlignment.MiddleLeft
        };
        card.Controls.Add(info);

        // The Remove, key-text, Test and Save handlers share this flag. Remove sets it, typing a
        // new key clears it, and Test and Save read its current value. Clearing the box in Remove
        // cannot reset it, because the TextChanged handler acts only on non-empty text.
        bool removeKrystalApiKey = false;
        // The lambda reads the flag, the address text and the chain when clicked, so a pending
        // removal or a newly picked network is reflected in the test.
        testKrystalKey.Click += async (_, _) => await TestKrystalConnectionAsync(dialog, krystalApiKey, removeKrystalApiKey, krystalStatus, testKrystalKey, walletAddress.Text, selectedWalletChainId);
        removeKrystal.Click += (_, _) =>
        {
            removeKrystalApiKey = true;
            krystalApiKey.Clear();
            krystalStatus.Text = "La clé sera supprimée lorsque vous cliquerez sur Enregistrer.";
            krystalStatus.ForeColor = Warning;
        };
        // Typing any text cancels a pending removal; the status then points to Test before Save.
        krystalApiKey.TextChanged += (_, _) =>
        {
            if (krystalApiKey.TextLength > 0)
            {
                removeKrystalApiKey = false;
                krystalStatus.Text="Nouvelle clé saisie - cliquez sur Tester puis Enregistrer.";
                krystalStatus.ForeColor=TextMuted;
            }
        };

        // Detection writes only into the Chat ID box; the id is stored when Save is clicked.
        detectTelegramChatId.Click += async (_, _) => await DetectTelegramChatIdAsync(dialog, telegramBotToken, telegramChatId);

        testTelegram.Click += async (_, _) => await TestTelegramAsync(dialog, telegramBotToken, telegramChatId);

        autoRebalanceHint.Click += (_, _) =>
        {
            autoRebalance.Checked = !autoRebalance.Checked;
        };

        autoMarketRangeHint.Click += (_, _) =>
        {
            autoMarketRange.Checked = !autoMarketRange.Checked;
        };

        var save = new Button { Text = "Enregistrer", BackColor = Accent, ForeColor = AccentText, FlatStyle = FlatStyle.Flat, Size=new Size(120,38), Font = new Font(Control.DefaultFont.FontFamily,10,FontStyle.Bold)};
        var cancel = new Button { Text = "Annuler", DialogResult=DialogResult.Cancel, Size=new Size(100,38), BackColor=Panel2, ForeColor=TextMuted, FlatStyle=FlatStyle.Flat};
        save.FlatAppearance.BorderSize=0;cancel.FlatAppearance.BorderSize=0;

        scroll.Controls.Add(card);
        dialog.AcceptButton = save; dialog.CancelButton = cancel;
        // Once the dialog is visible, focus moves to the address and selects it, so typing
        // replaces the current address.
        dialog.Shown += (_, _) =>
        {
            walletAddress.Focus();
            walletAddress.SelectAll();
        };
        // The order matters. An invalid address stops before anything is written, secrets are
        // stored next, and the settings come last, so a failing credential store leaves the
        // settings file untouched.
        save.Click += async (_, _) =>
        {
            // An empty address passes validation; it means the edit callback removes the edited
            // profile or clears the plain address.
            var selectedWalletAddress = NormalizeInteractiveWalletAddress(walletAddress.Text);
            selectedWalletType = GuardianWalletClassifier.Classify(walletAddress.Text, selectedWalletChainId);
            if (selectedWalletAddress.Length > 0 && !EvmAddressValidator.IsValid(selectedWalletAddress))
            {
                System.Windows.Forms.MessageBox.Show(dialog,
                    "L'adresse du wallet doit être une adresse EVM publique valide ou être vide.",
                    "Configuration Guardian",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            // The secrets are stored before the gate so a failure in a credential store aborts
            // the save before any other setting changes.
            if (!TryStoreTypedSecrets(dialog, krystalApiKey.Text.Trim(), removeKrystalApiKey, telegramBotToken.Text.Trim())) return;

            // The edits are applied under the refresh gate, then saved and refreshed.
            if (!await SaveGlobalSettingsAndRefreshAsync(dialog, save, settings, selectedWalletChainId, () =>
            {
                // There are three cases. A non-empty address upserts the edited profile with
                // activate set. An empty address with a profile being edited removes that profile.
                // An empty address with no profile clears the plain address and the active profile
                // id.
                if (selectedWalletAddress.Length > 0)
                {
                    // The edited profile's id is passed, or null when none existed, and the
                    // returned profile replaces the local.
                    editingWalletProfile = settings.UpsertWalletProfile(editingWalletProfile?.Id,
                        walletProfileName.Text, selectedWalletType, selectedWalletAddress,
                        selectedWalletChainId, activate: true);
                }
                else if (editingWalletProfile is not null)
                {
                    settings.RemoveWalletProfile(editingWalletProfile.Id);
                    editingWalletProfile = null;
                }
                else
                {
                    settings.WalletAddress = string.Empty;
                    settings.ActiveWalletProfileId = string.Empty;
                }
                // Text fields are trimmed before storing, and the numeric controls' decimals are
                // cast to the settings' int and double types.
                settings.BetaTesterId = betaTesterId.Text.Trim();
                settings.TelegramNotificationsEnabled = telegramEnabled.Checked;
                settings.TelegramChatId = telegramChatId.Text.Trim();
                settings.WalletSyncEnabled = syncEnabled.Checked;
                settings.WalletSyncIntervalMinutes = (int)syncInterval.Value;
                settings.AutoRebalanceEnabled = autoRebalance.Checked;
                // The two simulation flags and RealTransactionsEnabled are written on every save,
                // whatever was stored, so this dialog cannot turn real transactions on.
                settings.AutoRebalanceSimulationOnly = true;
                settings.AutoMarketRangeAdjustmentEnabled = autoMarketRange.Checked;
                settings.AutoMarketRangeSimulationOnly = true;
                settings.MinimumMarketRegimeConfidence = (int)marketConfidence.Value;
                settings.MinimumMarketRangeChangePercent = (double)marketRangeChange.Value;
                settings.SafetyDelayHours = (int)delay.Value;
                settings.MinimumGuardianScore = (double)score.Value;
                settings.MaximumTransitionCostUsd = (double)cost.Value;
                settings.MaximumSlippagePercent = (double)slippage.Value;
                settings.RequireOutOfRangeConfirmation = confirmation.Checked;
                settings.RealTransactionsEnabled = false;
                // The label follows both checkboxes; for example, both checked gives "Vacances +
                // range marche (simulation)".
                settings.OperatingMode = OperatingModeLabel(autoRebalance.Checked, autoMarketRange.Checked);

            })) return;
            // The dialog closes only when the save method returns true; false means the dialog or
            // the main form was already closing.
            dialog.DialogResult = DialogResult.OK; dialog.Close();
        };
        // Cancel also carries DialogResult.Cancel, so Escape and a click both end up closing the
        // modal dialog.
        cancel.Click += (_, _) => dialog.Close();

        dialog.Controls.Add(openReadOnlyDisclosure); dialog.Controls.Add(save); dialog.Controls.Add(cancel); dialog.Controls.Add(scroll);
        // Besides the two buttons, the disclosure button is kept at the left edge, 7 px above
        // Save's top.
        dialog.Resize += (_, _) => { save.Location = new Point(dialog.ClientSize.Width - 250, dialog.ClientSize.Height - 52); cancel.Location = new Point(dialog.ClientSize.Width - 116, dialog.ClientSize.Height - 52); openReadOnlyDisclosure.Location=new Point(20,save.Top-7);};
        // The card grows from the 760 px given at creation to end 24 px below the info label: 783
        // + 60 + 24 = 867 px.
        card.ClientSize = new Size(card.ClientSize.Width,info.Bottom+24);
        scroll.AutoScrollMinSize = new Size(0,card.Bottom + 70);
        save.Location = new Point(dialog.ClientSize.Width - 250, dialog.ClientSize.Height - 52); cancel.Location = new Point(dialog.ClientSize.Width - 116, dialog.ClientSize.Height - 52); openReadOnlyDisclosure.Location=new Point(20,save.Top-7);

        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Tests a Krystal key through a discovery source bound to it, for every configuration dialog;
    /// an empty box tests the key in use, unless its removal is pending.
    /// </summary>
    private async Task TestKrystalConnectionAsync(Form dialog, TextBox krystalApiKey, bool removeKrystalApiKey, Label krystalStatus, Button testKrystalKey, string walletAddress, int selectedWalletChainId)
    {
        string typed = krystalApiKey.Text.Trim();
        // An empty box falls back to the key in use. If a removal is pending it stays empty, and
        // the check below refuses to test.
        if (typed.Length == 0 && !removeKrystalApiKey) typed = _krystalConfiguration.ApiKey;
        if (string.IsNullOrWhiteSpace(typed))
        {
            krystalStatus.Text = "Entrez d'abord une clé API Krystal.";
            krystalStatus.ForeColor = Warning;
            return;
        }

        // The button stays disabled while the request runs. The finally block re-enables it only
        // if the dialog still exists, since the await can finish after the dialog has closed.
        testKrystalKey.Enabled = false;
        krystalStatus.Text = "Vérification de la liaison Krystal...";
        krystalStatus.ForeColor = TextMuted;
        try
        {
            // A separate source is built around the typed key, so a test never changes the shared
            // configuration used by the rest of the form.
            var source = new KrystalPoolDiscoveryReadOnlySource(new KrystalReadOnlyConfiguration
            {
                ApiKey = typed,
                WalletAddress = NormalizeInteractiveWalletAddress(walletAddress),
                ChainId = selectedWalletChainId
            });
            var chains = await source.GetSupportedChainsAsync();
            // The key counts as valid only when at least one supported chain comes back; an empty
            // list is reported as not validated.
            bool verified = chains.Count > 0;
            krystalStatus.Text = verified
                ? $"Liaison Krystal valide - {chains.Count} réseau(x) disponible(s)"
                : "Krystal n'a pas validé la liaison avec cette clé.";
            krystalStatus.ForeColor = verified ? Accent : Warning;
        }
        catch
        {
            // Any exception from building the source or from the request ends in the same failure
            // status.
            krystalStatus.Text = "Impossible de valider la liaison Krystal avec cette clé.";
            krystalStatus.ForeColor = Warning;
        }
        finally { if (!dialog.IsDisposed && !dialog.Disposing) testKrystalKey.Enabled = true; }
    }

    /// <summary>
    /// Looks up the chat id for the typed or stored token and writes it into the Chat ID box; every
    /// path except a blank token ends in a message box.
    /// </summary>
    private async Task DetectTelegramChatIdAsync(Form dialog, TextBox telegramBotToken, TextBox telegramChatId)
    {
        // TextLength counts untrimmed text, so a box holding only spaces gives an empty token that
        // the check below rejects, instead of falling back to the stored one.
        string token = telegramBotToken.TextLength > 0 ? telegramBotToken.Text.Trim() : _telegramBotTokenStore.Load();
        if (string.IsNullOrWhiteSpace(token))
        {
            System.Windows.Forms.MessageBox.Show(dialog, "Saisissez d abord le token du bot Telegram.", "Telegram", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        try
        {
            // A null or blank result asks the user to message the bot first; any exception is
            // reported as a token or connection problem.
            string? chatId = await _telegramNotificationService.DiscoverChatIdAsync(token);
            if (!string.IsNullOrWhiteSpace(chatId))
            {
                telegramChatId.Text = chatId;
                System.Windows.Forms.MessageBox.Show(dialog, "Chat ID detecte automatiquement.", "Telegram", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(dialog, "Aucun Chat ID detecte. Envoyez d abord un message au bot depuis Telegram puis reessayez.", "Telegram", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }
        catch
        {
            System.Windows.Forms.MessageBox.Show(dialog, "Detection impossible : verifiez le token et la connexion Internet.", "Telegram", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Sends a test message to the chat id currently in the box, saved or not, using the same token
    /// choice as detection.
    /// </summary>
    private async Task TestTelegramAsync(Form dialog, TextBox telegramBotToken, TextBox telegramChatId)
    {
        string token = telegramBotToken.TextLength > 0 ? telegramBotToken.Text.Trim() : _telegramBotTokenStore.Load();
        bool sent = false;
        // Any exception is treated as a failed send, so the user always gets exactly one message
        // box.
        try
        {
            sent = await _telegramNotificationService.SendAsync(token, telegramChatId.Text.Trim(), "LP Guardians - test Telegram OK. Surveillance read-only active, aucune transaction.");
        }
        catch
        {
            sent = false;
        }
        System.Windows.Forms.MessageBox.Show(dialog, sent ? "Message Telegram envoye." : "Echec Telegram : verifiez le token, le Chat ID et la connexion Internet.", "Telegram", System.Windows.Forms.MessageBoxButtons.OK, sent ? System.Windows.Forms.MessageBoxIcon.Information : System.Windows.Forms.MessageBoxIcon.Warning);
    }

    /// <summary>
    /// A height of 0 in MaximumSize leaves the height unbounded, so long text wraps onto more lines
    /// within the 210 px column starting at x 18.
    /// </summary>
    private Label FieldLabel(string text, int y)
        => new() { Text = text, Location = new Point(18, y), AutoSize = true, MaximumSize = new Size(210, 0), BackColor = Bg, ForeColor = TextMuted };

    /// <summary>
    /// A stored delay in whole hours; a zero or negative delay gives the default.
    /// </summary>
    private static decimal WholeHoursOrDefault(TimeSpan delay, decimal defaultHours)
        => delay > TimeSpan.Zero ? Math.Round((decimal)delay.TotalHours) : defaultHours;

    /// <summary>
    /// Label of a saved network until the chain names of the discovery source are known.
    /// </summary>
    private static string GetMonitoredNetworkLabel(int chainId)
        => chainId == 8453 ? "Base" : $"Réseau configuré (chain {chainId})";

    /// <summary>
    /// Small modal list of the networks, filled as in the global configuration; closing it
    /// without OK keeps the given chain.
    /// </summary>
    private int ShowMonitoredNetworkPickerDialog(Form owner, int chainId)
    {
        // The picker is disposed when the method returns, after its selection has been read.
        using var picker = new Form { Text = "Réseau observé", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Size = new Size(390, 170), BackColor = Bg, ForeColor = TextMain };
        var networks = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Panel2, ForeColor = TextMain, Location = new Point(18, 18), Width = 340 };
        // The map from visible label to chain id is case-insensitive and seeded with the current
        // chain, so pressing OK before the list has loaded returns the same id.
        var networkIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { [GetMonitoredNetworkLabel(chainId)] = chainId };
        networks.Items.Add(GetMonitoredNetworkLabel(chainId));
        networks.SelectedIndex = 0;
        // Loading starts only once the picker is shown, so the window appears at once with the
        // current chain as its single item.
        picker.Shown += async (_, _) => await LoadWalletNetworksAsync(picker, networks, networkIds);
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, BackColor = Accent, ForeColor = AccentText, FlatStyle = FlatStyle.Flat, Location = new Point(258, 70), Size = new Size(100, 34) };
        picker.Controls.Add(networks); picker.Controls.Add(ok); picker.AcceptButton = ok;
        // Cancel, the close box, or a label missing from the map all return the given chainId; OK
        // with a known label returns that label's id.
        return picker.ShowDialog(owner) == DialogResult.OK && networks.SelectedItem is string label && networkIds.TryGetValue(label, out int picked) ? picked : chainId;
    }

    /// <summary>
    /// The message box is owned by the main form, not by the configuration dialog that holds the
    /// button.
    /// </summary>
    private void ShowReadOnlyDisclosure()
        => System.Windows.Forms.MessageBox.Show(this, "Les positions LP, les balances publiques et les pools sont lus sur Krystal Cloud avec votre propre clé API, en lecture seule. LP Guardians ne demande jamais de seed phrase ni de clé privée et n'exécute aucune transaction, approbation ou swap.", "Source de données Krystal", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);

    /// <summary>
    /// Stores a typed Krystal key or Telegram token in its credential store, never in the settings
    /// file, and hands the key to the shared Krystal configuration; an empty field keeps the stored
    /// secret. False, after a message, when a credential store fails.
    /// </summary>
    private bool TryStoreTypedSecrets(Form dialog, string typedKrystalKey, bool removeKrystalApiKey, string typedTelegramToken)
    {
        try
        {
            // The Krystal key is handled first; when its store throws, the method returns false
            // before the Telegram token is touched.
            if (removeKrystalApiKey)
            {
                _krystalApiKeyStore.Delete();
                // The shared configuration is cleared along with the stored key, so later reads
                // through it stop using the removed key.
                _krystalConfiguration.ApiKey = string.Empty;
            }
            else if (typedKrystalKey.Length > 0)
            {
                _krystalApiKeyStore.Save(typedKrystalKey);
                // The shared configuration takes the new key only after the store accepted it. An
                // empty box with no pending removal changes neither.
                _krystalConfiguration.ApiKey = typedKrystalKey;
            }
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(dialog,
                "La clé API Krystal n'a pas pu être enregistrée de façon sécurisée : " + ex.Message,
                "Configuration Krystal",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
            return false;
        }
        // A Telegram failure returns false after a Krystal change has already been stored and
        // applied; an empty box leaves the stored token in place.
        if (typedTelegramToken.Length > 0)
        {
            try { _telegramBotTokenStore.Save(typedTelegramToken); }
            catch { System.Windows.Forms.MessageBox.Show(dialog, "Impossible d enregistrer le token Telegram dans le Gestionnaire d informations d identification Windows.", "Telegram", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); return false; }
        }
        return true;
    }

    /// <summary>
    /// Label for the operating mode saved by the configuration dialogs; both simulated modes
    /// together take precedence over either one alone.
    /// </summary>
    private static string OperatingModeLabel(bool vacationMode, bool marketRangeAdjustment) =>
        vacationMode && marketRangeAdjustment ? "Vacances + range marche (simulation)"
        : marketRangeAdjustment ? "Range marche auto (simulation)"
        : vacationMode ? "Mode vacances (simulation)" : "Observation";

    /// <summary>
    /// Saves the global settings of a configuration dialog: the edits are applied while the sync
    /// timer is stopped and the refresh gate held, so a scheduled refresh cannot run concurrently;
    /// then the shared Krystal configuration follows the saved wallet, the data is refreshed and
    /// the timer re-armed. False when the dialog or this form closed meanwhile.
    /// </summary>
    private async Task<bool> SaveGlobalSettingsAndRefreshAsync(Form dialog, Button save, GuardianGlobalSettings settings, int selectedWalletChainId, Action applyEdits)
    {
        // The snapshot is assigned only inside the try block; the early return leaves the method,
        // so the code after finally always sees it assigned.
        ReadOnlyRefreshSnapshot walletRefresh;
        // The timer is stopped before waiting on the gate, so it cannot schedule another sync
        // while the save waits; the finally block re-arms it.
        _walletSyncTimer.Stop();
        // Disabling Save keeps a second click from queuing another save while this one awaits.
        save.Enabled = false;
        // The wait may last until a running refresh releases the gate.
        await _refreshGate.WaitAsync();
        try
        {
            // Either form may have closed during the wait. The return still runs the finally
            // block, which releases the gate.
            if (dialog.IsDisposed || dialog.Disposing || IsDisposed || Disposing) return false;
            applyEdits();
            // The shared Krystal configuration follows the profile active after the edits; with
            // none, the address is empty and the picked chain is used.
            var activeWalletProfile = settings.GetActiveWalletProfile();
            _krystalConfiguration.WalletAddress = activeWalletProfile?.Address ?? string.Empty;
            _krystalConfiguration.ChainId = activeWalletProfile?.ChainId ?? selectedWalletChainId;
            // The settings are written before the refresh, so a failed refresh does not undo the
            // save.
            _globalSettingsStore.Save(settings);
            // The cached balance, its wallet and its read time are cleared, so balances read for
            // the previous wallet are not reused.
            _lastWalletBalanceSnapshot = null;
            _lastWalletBalanceWalletAddress = null;
            _lastWalletBalanceReadUtc = null;
            // Positions are refreshed through the data provider, and balances are read on the
            // settings' chain; the last argument tells whether a wallet address is set.
            walletRefresh = await ReadOnlyRefreshCoordinator.RefreshAsync(
                () => _dataProvider.RefreshData(),
                cancellationToken => _dataProvider.GetWalletBalancesAsync(settings.WalletChainId, cancellationToken),
                settings.HasWalletAddress);
            RememberWalletBalanceSnapshot(walletRefresh.WalletBalances, settings.WalletAddress);
        }
        finally
        {
            _refreshGate.Release();
            // The timer is re-armed only while the main form is alive, and Save is re-enabled only
            // while the dialog is.
            if (!IsDisposed && !Disposing)
            {
                ConfigureWalletSyncTimer();
                if (!dialog.IsDisposed && !dialog.Disposing) save.Enabled = true;
            }
        }

        // Checked again because either form can close during the refresh awaits.
        if (dialog.IsDisposed || dialog.Disposing || IsDisposed || Disposing) return false;
        // A balance read that was never attempted does not count as unavailable; with no wallet
        // address no warning follows.
        bool walletValueUnavailable = walletRefresh.WalletBalanceAttempted
            && !walletRefresh.WalletBalanceSucceeded;
        if (settings.HasWalletAddress && (!walletRefresh.PositionRefreshSucceeded || walletValueUnavailable))
        {
            // If both reads failed the message says partial or unavailable; otherwise it names
            // whichever read failed.
            string issue = !walletRefresh.PositionRefreshSucceeded && walletValueUnavailable
                ? "La lecture des positions LP et des balances publiques est actuellement partielle ou indisponible."
                : !walletRefresh.PositionRefreshSucceeded
                ? "La lecture des positions LP n'a pas pu être actualisée."
                : "La lecture des balances publiques n'a pas pu être actualisée.";
            System.Windows.Forms.MessageBox.Show(
                dialog,
                // Save the configuration first, then surface the wallet-specific issue clearly.
                $"La configuration du wallet a bien été enregistrée. {issue} Les données précédemment valides restent conservées lorsque la source le permet.",
                "Synchronisation Guardian",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
        }
        // Returns true even after a warning, since the configuration was saved.
        return true;
    }
}
