/*
 * Builds the per-position strategy settings dialog, a swap rate observation panel, and the
 * vacation-mode Telegram alert for the main form. The dialog fills its controls from a settings
 * snapshot. On save it builds a new snapshot from those controls and passes it to the data
 * provider, and it stays open while the provider returns error text. The observation panel runs
 * one asynchronous rate lookup at a time for an add-liquidity operation, locks its inputs until
 * the call ends, and cancels the call if the panel is disposed. The alert method skips any state
 * key already recorded in a field or in a persistent store, and records a key only after a
 * successful send.
 */
using LPGuardians.Models;
using LPGuardians.Services;
namespace LPGuardians
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Shows a modal editor seeded from the given snapshot. The form is refreshed by ShowPage
        /// only when the provider accepted the edited settings and the dialog closed with OK.
        /// </summary>
        private void ShowPositionStrategySettingsEditor(PositionStrategySettingsSnapshot current)
        {
            // The using declaration disposes the dialog and its child controls when the method
            // returns, which happens after ShowDialog below has returned.
            using var dialog = new Form
            {
                Text = "Réglages de la position",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                BackColor = Bg,
                ForeColor = TextMain,
                ClientSize = new Size(680, 820),
                Font = new Font("Segoe UI", 10.5F)
            };

            // Four stacked rows: the header, the settings grid, the automation panel and the
            // button bar.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = Bg,
                Padding = new Padding(24),
                Margin = new Padding(0)
            };
            // The header, automation and button rows have fixed heights, so the settings grid in
            // the 100 % row takes all remaining height of the 820 px client area.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            dialog.Controls.Add(root);

            var header = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Bg
            };
            header.Controls.Add(new Label
            {
                Text = $"Position #{current.PositionId}",
                AutoSize = true,
                Location = new Point(0, 0),
                ForeColor = TextMain,
                Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold)
            });
            header.Controls.Add(new Label
            {
                Text = "Guardian peut proposer les réglages. Les options avancées restent modifiables.",
                AutoSize = true,
                Location = new Point(2, 40),
                ForeColor = TextMuted,
                Font = new Font("Segoe UI", 10.5F)
            });
            root.Controls.Add(header, 0, 0);
            // The settings grid has eleven label/control rows. Each row gets 100/11 ≈ 9.0909 % of
            // the height, and labels take 60 % of the width against 40 % for inputs.
            var form = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 11,
                BackColor = Panel,
                Padding = new Padding(18, 10, 18, 10),
                Margin = new Padding(0, 0, 0, 12)
            };
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            for (var rowIndex = 0; rowIndex < 11; rowIndex++)
            {
                form.RowStyles.Add(new RowStyle(SizeType.Percent, 9.090909F));
            }

            // Blank symbols fall back to placeholder captions. These same strings are written back
            // as accumulation or fee-target symbols when chosen, so a position with no token0
            // symbol saves "TOKEN 0".
            var token0 = string.IsNullOrWhiteSpace(current.Token0Symbol)
                ? "TOKEN 0"
                : current.Token0Symbol;
            var token1 = string.IsNullOrWhiteSpace(current.Token1Symbol)
                ? "TOKEN 1"
                : current.Token1Symbol;

            // Item order is significant: the index mapping here and the switch in the save handler
            // both assume 0 = fees, 1 = accumulate, 2 = balanced.
            var strategyGoal = PositionSettingCombo();
            strategyGoal.Items.AddRange(new object[]
            {
                "Maximiser les fees",
                "Accumuler un token",
                "Exposition équilibrée"
            });
            // MaximizeFees and any goal value not listed select index 0.
            strategyGoal.SelectedIndex = current.StrategyGoal switch
            {
                PositionStrategyGoal.AccumulateToken => 1,
                PositionStrategyGoal.BalancedExposure => 2,
                _ => 0
            };

            var accumulationToken = PositionSettingCombo();
            accumulationToken.Items.AddRange(new object[] { token0, token1 });
            // Case-insensitive match against token0. Any other value, including null or empty,
            // selects token1, so the combo is never left without a selection.
            accumulationToken.SelectedIndex = string.Equals(current.AccumulationTokenSymbol,
                token0,
                StringComparison.OrdinalIgnoreCase)
                ? 0
                : 1;

            var feeTargetToken = PositionSettingCombo();
            feeTargetToken.Items.AddRange(new object[] { "Aucun objectif", token0, token1 });
            // Index 0 means no fee target. A symbol matching token0 gives 1 and one matching
            // token1 gives 2. Anything else, such as an empty string, gives 0, which is saved back
            // as string.Empty.
            feeTargetToken.SelectedIndex = string.Equals(current.FeeTargetTokenSymbol,
                token0,
                StringComparison.OrdinalIgnoreCase)
                ? 1
                : string.Equals(current.FeeTargetTokenSymbol, token1, StringComparison.OrdinalIgnoreCase)
                    ? 2 : 0;

            // The accumulation token only applies to the "Accumuler un token" goal (index 1), so
            // the combo is greyed out for the other goals.
            void UpdateAccumulationTokenEnabled()
            {
                accumulationToken.Enabled = strategyGoal.SelectedIndex == 1;
            }

            strategyGoal.SelectedIndexChanged += (_, _) => UpdateAccumulationTokenEnabled();
            // The goal's SelectedIndex was assigned before the handler was attached, so this
            // explicit call sets the initial enabled state.
            UpdateAccumulationTokenEnabled();

            // Arguments are minimum, maximum, initial value, decimal places, arrow increment and
            // suffix. Out-of-range stored values are clamped by PositionSettingNumeric.
            var rangeWidth = PositionSettingNumeric(1M, 100M, current.TargetRangeWidthPercent, 1, 1M, "%");
            var alertThreshold = PositionSettingNumeric(0M, 50M, current.RangeAlertThresholdPercent, 1, 1M, "%");
            // TimeSpan is converted to fractional hours, for example 90 minutes becomes 1.5 h. The
            // control allows 0 to 168 h in half-hour steps.
            var safetyDelayHours = PositionSettingNumeric(0M, 168M, (decimal)current.SafetyDelay.TotalHours, 1, 0.5M, " h");
            var token0Allocation = PositionSettingNumeric(0M, 100M, current.TargetToken0AllocationPercent, 1, 1M, "%");
            var token1Allocation = PositionSettingNumeric(0M, 100M, current.TargetToken1AllocationPercent, 1, 1M, "%");
            // The token1 share is derived from token0 and cannot be edited directly.
            token1Allocation.Enabled = false;
            var confirmationDelayHours = PositionSettingNumeric(0M, 168M, (decimal)current.OutOfRangeConfirmationDelay.TotalHours, 1, 0.5M, " h");
            var maxCost = PositionSettingNumeric(0M, 10000M, current.MaxEstimatedTransitionCostUsd, 2, 1M, " $");
            var maxSlippage = PositionSettingNumeric(0M, 100M, current.MaxSlippagePercent, 2, 0.05M, "%");

            // Keeps the two allocations summing to 100. For example, token0 at 62.5 sets token1 to
            // 37.5.
            void UpdateToken1Allocation()
            {
                token1Allocation.Value = Math.Round(100M - token0Allocation.Value, 2);
            }

            token0Allocation.ValueChanged += (_, _) => UpdateToken1Allocation();

            // Each setting occupies one grid row: the caption panel goes in column 0 and its input
            // in column 1, in the same row index.
            form.Controls.Add(PositionSettingLabel(
                "Objectif stratégique",
                "Définit ce que Guardian doit privilégier pour cette position."), 0, 0);
            form.Controls.Add(strategyGoal, 1, 0);
            form.Controls.Add(PositionSettingLabel(
                "Token a accumuler",
                "Utilisé uniquement avec l'objectif Accumuler un token."), 0, 1);
            form.Controls.Add(accumulationToken, 1, 1);
            form.Controls.Add(PositionSettingLabel(
                "Token cible des fees",
                "Préférence analytique pour les fees. Aucun swap automatique."), 0, 2);
            form.Controls.Add(feeTargetToken, 1, 2);
            form.Controls.Add(PositionSettingLabel(
                "Largeur de range cible",
                "Largeur de base utilisée par les scénarios Guardian."), 0, 3);
            form.Controls.Add(rangeWidth, 1, 3);
            form.Controls.Add(PositionSettingLabel(
                "Seuil d'alerte de range",
                "Alerte préventive avant d'atteindre une borne."), 0, 4);
            form.Controls.Add(alertThreshold, 1, 4);
            form.Controls.Add(PositionSettingLabel(
                "Délai de sécurité position",
                "Délai minimal avant recommandation renforcée."), 0, 5);
            form.Controls.Add(safetyDelayHours, 1, 5);
            form.Controls.Add(PositionSettingLabel(
                $"Allocation cible {token0}",
                $"La part {token1} est calculée automatiquement."), 0, 6);
            form.Controls.Add(token0Allocation, 1, 6);
            form.Controls.Add(PositionSettingLabel(
                $"Allocation cible {token1}",
                "Complément automatique pour conserver 100 %."), 0, 7);
            form.Controls.Add(token1Allocation, 1, 7);
            form.Controls.Add(PositionSettingLabel(
                "Confirmation hors range",
                "Temps hors range avant simulation de rééquilibrage."), 0, 8);
            form.Controls.Add(confirmationDelayHours, 1, 8);
            form.Controls.Add(PositionSettingLabel(
                "Coût de transition maximum",
                "Plafond de coût accepté pour évaluer un scénario."), 0, 9);
            form.Controls.Add(maxCost, 1, 9);
            form.Controls.Add(PositionSettingLabel(
                "Slippage maximum",
                "Plafond de slippage accepté dans une simulation."), 0, 10);
            form.Controls.Add(maxSlippage, 1, 10);
            root.Controls.Add(form, 0, 1);

            var automationPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Panel2,
                Padding = new Padding(14, 6, 14, 6),
                Margin = new Padding(0)
            };

            // Bound to RebalanceWhenOutOfRange and read back unchanged on save.
            var rebalanceCheck = new CheckBox
            {
                Text = "Range Guardian automatique (simulation) — recalculer après une sortie de plage",
                Checked = current.RebalanceWhenOutOfRange,
                AutoSize = true,
                Location = new Point(10, 13),
                ForeColor = TextMain,
                BackColor = Panel2,
                Cursor = Cursors.Hand
            };
            automationPanel.Controls.Add(rebalanceCheck);

            // Docked to the bottom of the automation panel with a fixed 42 px height. The checkbox
            // above it is placed at an absolute position.
            var simulationNotice = new Label
            {
                Text = "MODE VACANCES • Guardian peut surveiller et recalculer automatiquement en simulation. L'exécution autonome réelle reste BLOQUÉE tant qu'une autorisation on-chain limitée et sécurisée n'est pas intégrée.",
                AutoSize = false,
                Height = 42,
                Dock = DockStyle.Bottom,
                ForeColor = Warning,
                BackColor = Panel2,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9.5F),
                Padding = new Padding(10, 0, 10, 0)
            };
            automationPanel.Controls.Add(simulationNotice);

            root.Controls.Add(automationPanel, 0, 2);

            // The mode caption stretches in the first column, and Cancel and Save get fixed widths
            // of 120 and 150 px.
            var actions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Bg,
                Padding = new Padding(0, 8, 0, 0)
            };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));

            var mode = new Label
            {
                Text = "MODE ASSISTÉ • Guardian calcule, vous décidez",
                Dock = DockStyle.Fill,
                ForeColor = Accent,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold)
            };
            actions.Controls.Add(mode, 0, 0);

            var cancel = PositionSettingButton("Annuler", false);
            // Setting DialogResult on the button makes a click close the modal dialog with Cancel
            // without running any save logic.
            cancel.DialogResult = DialogResult.Cancel;
            actions.Controls.Add(cancel, 1, 0);

            var save = PositionSettingButton("Enregistrer", true);
            // The save button has no DialogResult of its own, so the dialog closes only when this
            // handler assigns OK.
            save.Click += (_, _) =>
            {
                // Recomputed from token0 instead of read from the disabled control, so the saved
                // pair always sums to 100. For example, token0 70 gives token1 30.
                var token1PercentInput = Math.Round(100M - token0Allocation.Value, 2);
                // The provider returns null or whitespace when it accepts the settings, and a
                // message to show otherwise.
                var validationError = _dataProvider.SavePositionStrategySettings(new PositionStrategySettingsSnapshot
                {
                    PositionId = current.PositionId,
                    TargetRangeWidthPercent = rangeWidth.Value,
                    RangeAlertThresholdPercent = alertThreshold.Value,
                    SafetyDelay = TimeSpan.FromHours((double)safetyDelayHours.Value),
                    TargetToken0AllocationPercent = token0Allocation.Value,
                    TargetToken1AllocationPercent = token1PercentInput,
                    OutOfRangeConfirmationDelay = TimeSpan.FromHours((double)confirmationDelayHours.Value),
                    MaxEstimatedTransitionCostUsd = maxCost.Value,
                    MaxSlippagePercent = maxSlippage.Value,
                    RebalanceWhenOutOfRange = rebalanceCheck.Checked,
                    StrategyGoal = strategyGoal.SelectedIndex switch
                    {
                        1 => PositionStrategyGoal.AccumulateToken,
                        2 => PositionStrategyGoal.BalancedExposure,
                        _ => PositionStrategyGoal.MaximizeFees
                    },
                    AccumulationTokenSymbol = accumulationToken.SelectedIndex switch
                    {
                        0 => token0,
                        _ => token1
                    },
                    FeeTargetTokenSymbol = feeTargetToken.SelectedIndex switch
                    {
                        0 => string.Empty,
                        1 => token0,
                        _ => token1
                    }
                });

                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    // The message box is owned by the main form, not the dialog.
                    MessageBox.Show(this,
                        validationError,
                        "Guardian",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    // None keeps the modal dialog open so the user can correct the values shown in
                    // the error.
                    dialog.DialogResult = DialogResult.None;
                }
                else
                {
                    dialog.DialogResult = DialogResult.OK;
                }
            };
            actions.Controls.Add(save, 2, 0);

            root.Controls.Add(actions, 0, 3);
            // Enter triggers the save handler and Escape triggers Cancel.
            dialog.AcceptButton = save;
            dialog.CancelButton = cancel;

            // The page is rebuilt only when settings were actually saved, so Cancel and Escape
            // leave the view untouched.
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                ShowPage("settings");
            }
        }

        /// <summary>
        /// Builds a styled numeric input for one setting.
        /// </summary>
        private NumericUpDown PositionSettingNumeric(decimal minimum, decimal maximum, decimal value, int decimalPlaces, decimal increment, string suffix)
        {
            // NumericUpDown throws if Value is outside Minimum..Maximum, so the stored value is
            // clamped first. For example, a 250 h delay shows as 168.
            value = Math.Clamp(value, minimum, maximum);
            return new NumericUpDown
            {
                Dock = DockStyle.Fill,
                Minimum = minimum,
                Maximum = maximum,
                Value = value,
                DecimalPlaces = decimalPlaces,
                Increment = increment,
                ThousandsSeparator = true,
                TextAlign = HorizontalAlignment.Right,
                BackColor = Panel2,
                ForeColor = TextMain,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
                Margin = new Padding(10, 8, 0, 8)
            };
        }

        /// <summary>
        /// DropDownList prevents free text, so the selected item is always one of the added
        /// entries.
        /// </summary>
        private ComboBox PositionSettingCombo()
        {
            return new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Panel2,
                ForeColor = TextMain,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
                Margin = new Padding(10, 8, 0, 8)
            };
        }

        /// <summary>
        /// Builds a caption cell with a 22 px bold title row and a muted description row that fills
        /// the remaining height.
        /// </summary>
        private Control PositionSettingLabel(string title, string description)
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = Panel,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            panel.Controls.Add(new Label
            {
                Text = title,
                Dock = DockStyle.Fill,
                ForeColor = TextMain,
                TextAlign = ContentAlignment.BottomLeft,
                Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold)
            }, 0, 0);
            panel.Controls.Add(new Label
            {
                Text = description,
                Dock = DockStyle.Fill,
                ForeColor = TextMuted,
                TextAlign = ContentAlignment.TopLeft,
                Font = new Font("Segoe UI", 10.5F)
            }, 0, 1);
            return panel;
        }

        /// <summary>
        /// The primary button gets an accent fill with dark text and no border. The secondary
        /// button gets a panel fill with a 1 px muted border.
        /// </summary>
        private Button PositionSettingButton(string text, bool primary)
        {
            return new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                Margin = new Padding(8, 0, 0, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Accent : Panel2,
                ForeColor = primary ? Color.FromArgb(8, 18, 12) : TextMain,
                Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                FlatAppearance =
                {
                    BorderSize = primary ? 0 : 1,
                    BorderColor = primary ? Accent : TextMuted
                }
            };
        }

        /// <summary>
        /// Builds a panel that lets the user look up a swap rate for an add-liquidity operation,
        /// without influencing Guardian. Other operation types get only an explanatory message.
        /// Each click parses the amount, calls the observation service with a fresh cancellation
        /// source, and writes the outcome to the result label.
        /// </summary>
        private Control BuildSwapRateObservationPanel(LiquidityPositionOperationSnapshot operation)
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 3,
                BackColor = Panel,
                Padding = new Padding(12, 8, 12, 8),
                Margin = new Padding(0)
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 165F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // Captured by both the Disposed handler and the click handler. It refers to the
            // cancellation source of the lookup in flight, or null when idle.
            CancellationTokenSource? activeObservationCts = null;
            // Disposing the panel, for example when the page is rebuilt, cancels any pending
            // lookup.
            panel.Disposed += (_, _) => activeObservationCts?.Cancel();

            var title = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = TextMuted,
                Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "OBSERVATION SWAP READ-ONLY • informative uniquement • n'influence pas Guardian"
            };
            panel.Controls.Add(title, 0, 0);
            panel.SetColumnSpan(title, 4);

            // Only AddLiquidity operations get inputs. For the others, a message spanning both
            // remaining rows is shown and the method returns before any handler is attached.
            if (operation.OperationType != LiquidityPositionOperationType.AddLiquidity)
            {
                var unavailable = new Label
                {
                    Dock = DockStyle.Fill,
                    ForeColor = TextMuted,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Text = "Observation swap non proposee : aucun swap exact n'est defini pour cette operation."
                };
                panel.Controls.Add(unavailable, 0, 1);
                panel.SetColumnSpan(unavailable, 4);
                panel.SetRowSpan(unavailable, 2);
                return panel;
            }

            var direction = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Panel2,
                ForeColor = TextMain,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 2, 8, 2)
            };
            // Index 0 is token0 → token1. The save path passes "index == 0" to the service as a
            // boolean direction.
            direction.Items.Add($"{operation.Token0Symbol} → {operation.Token1Symbol}");
            direction.Items.Add($"{operation.Token1Symbol} → {operation.Token0Symbol}");
            // Defaulting to index 0 keeps the direction defined even if the user never touches the
            // combo.
            direction.SelectedIndex = 0;
            panel.Controls.Add(direction, 0, 1);

            var amount = new TextBox
            {
                Dock = DockStyle.Fill,
                BackColor = Panel2,
                ForeColor = TextMain,
                BorderStyle = BorderStyle.FixedSingle,
                PlaceholderText = "Montant token exact",
                Margin = new Padding(0, 3, 8, 3)
            };
            panel.Controls.Add(amount, 1, 1);

            var observe = new Button
            {
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                BackColor = Panel2,
                ForeColor = Accent,
                Text = "Observer le taux",
                Margin = new Padding(0, 2, 8, 2),
                Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold)
            };
            observe.FlatAppearance.BorderColor = Accent;
            panel.Controls.Add(observe, 2, 1);

            var result = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = TextMuted,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = false,
                Padding = new Padding(2, 4, 2, 0),
                Text = "Saisissez une quantite exacte. Aucun txObject n'est conserve."
            };
            // The result label spans all four columns of the last, height-filling row.
            panel.Controls.Add(result, 0, 2);
            panel.SetColumnSpan(result, 4);

            observe.Click += async (_, _) =>
            {
                // Inputs are disabled during a lookup, and this check drops any click that still
                // arrives while one is running.
                if (!observe.Enabled)
                {
                    return;
                }

                var amountText = amount.Text.Trim();
                // Tries the current culture first, then the invariant culture. Under a French
                // culture "1,5" parses as 1.5, and "1.5" falls through to the invariant parse.
                // Zero and negative amounts are rejected.
                if ((!decimal.TryParse(amountText, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.CurrentCulture, out var amountValue) &&
                    !decimal.TryParse(amountText, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out amountValue)) ||
                    amountValue <= 0M)
                {
                    result.ForeColor = Warning;
                    result.Text = "Montant invalide : entrez une quantite token strictement positive.";
                    return;
                }

                // A new source is created for each lookup and published to the shared variable, so
                // panel disposal cancels this specific call.
                var observationCts = new CancellationTokenSource();
                activeObservationCts = observationCts;
                // Direction, amount and the button stay locked until the finally block runs, which
                // prevents overlapping lookups.
                observe.Enabled = false;
                direction.Enabled = false;
                amount.Enabled = false;
                var originalText = observe.Text;
                observe.Text = "Lecture…";
                result.ForeColor = TextMuted;
                result.Text = "Validation puis lecture GET Krystal allRates… aucune transaction construite.";

                try
                {
                    // The service receives the operation, the direction flag, the parsed amount
                    // and this lookup's token.
                    var snapshot = await _swapObservationService.ObserveExplicitAsync(
                        operation,
                        direction.SelectedIndex == 0,
                        amountValue,
                        observationCts.Token);

                    // The await may resume after the panel was disposed. In that case no label is
                    // touched.
                    if (panel.IsDisposed || result.IsDisposed)
                    {
                        return;
                    }

                    // An unavailable snapshot, or one without rate data, shows the service's
                    // reason in warning colour.
                    if (!snapshot.IsAvailable || snapshot.RateSnapshot is null)
                    {
                        result.ForeColor = Warning;
                        result.Text = snapshot.UnavailableReason;
                        return;
                    }

                    result.ForeColor = Accent;
                    result.Text = KrystalSwapRateObservationDisplayFormatter.FormatNeutralSummary(snapshot);
                }
                catch (OperationCanceledException) when (observationCts.IsCancellationRequested)
                {
                    // Reached only when this lookup's own token was cancelled, for example by
                    // panel disposal. The handler does not catch other exceptions.
                    if (!panel.IsDisposed && !result.IsDisposed)
                    {
                        result.ForeColor = TextMuted;
                        result.Text = "Observation annulee.";
                    }
                }
                finally
                {
                    // The shared variable is cleared only if it still points to this lookup's
                    // source, and the source is disposed in every case.
                    if (ReferenceEquals(activeObservationCts, observationCts))
                    {
                        activeObservationCts = null;
                    }
                    observationCts.Dispose();
                    // Each control is restored only if it still exists, because disposal may have
                    // happened during the await.
                    if (!observe.IsDisposed)
                    {
                        observe.Text = originalText;
                        observe.Enabled = true;
                    }
                    if (!direction.IsDisposed)
                    {
                        direction.Enabled = true;
                    }
                    if (!amount.IsDisposed)
                    {
                        amount.Enabled = true;
                    }
                }
            };

            return panel;
        }

        /// <summary>
        /// Sends a vacation-mode Telegram notice when the policy allows an automatic simulation.
        /// Repeats for the same position, strategy values and UTC day are suppressed using an
        /// in-memory key and a persisted key per position.
        /// </summary>
        private async System.Threading.Tasks.Task SendTelegramVacationSimulationAlertIfNeededAsync()
        {
            var settings = GlobalSettings;
            // Nothing happens, and no state changes, while notifications are off or no chat id is
            // set.
            if (!settings.TelegramNotificationsEnabled || string.IsNullOrWhiteSpace(settings.TelegramChatId))
            {
                return;
            }

            // When simulation is not allowed, both the in-memory and the persisted keys are
            // cleared. The next time the policy allows it, an alert is sent again even on the same
            // day.
            var evaluation = EvaluateVacationModePolicy();
            if (!evaluation.CanPrepareAutomaticSimulation)
            {
                _lastTelegramVacationSimulationStateKey = null;
                var inactiveSnapshot = _dataProvider.GetActiveLiquidityPositionSnapshot();
                if (inactiveSnapshot is not null)
                {
                    _telegramAlertStateStore.ClearLastState("vacation|" + inactiveSnapshot.Position.EffectivePositionKey);
                }
                return;
            }

            // The snapshot is read again here. Without an active position there is nothing to
            // report.
            var activeSnapshot = _dataProvider.GetActiveLiquidityPositionSnapshot();
            if (activeSnapshot is null)
            {
                return;
            }

            var strategy = CurrentPositionStrategySettings;
            // The key joins the position key, the range width, both allocations (invariant format
            // with up to four decimals, so 50.0000 becomes "50" and 10.5 stays "10.5") and the UTC
            // date. Changing any of them, or starting a new UTC day, allows a new alert.
            var stateKey = string.Join("|",
                activeSnapshot.Position.EffectivePositionKey,
                strategy.TargetRangeWidthPercent.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                strategy.TargetToken0AllocationPercent.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                strategy.TargetToken1AllocationPercent.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                DateTimeOffset.UtcNow.ToString("yyyy-MM-dd"));
            // The persisted entry is keyed per position, so the duplicate check still holds after
            // the application restarts.
            var persistentVacationKey = "vacation|" + activeSnapshot.Position.EffectivePositionKey;
            var persistentState = _telegramAlertStateStore.GetLastState(persistentVacationKey);
            // A match with either stored key means the alert was already sent. The field is synced
            // so later calls can skip the store lookup result.
            if (string.Equals(stateKey, _lastTelegramVacationSimulationStateKey, StringComparison.Ordinal) ||
                string.Equals(stateKey, persistentState, StringComparison.Ordinal))
            {
                _lastTelegramVacationSimulationStateKey = stateKey;
                return;
            }

            // The bot token is loaded on each call. Without one nothing is sent and no state is
            // recorded, so a later call can still alert.
            var token = _telegramBotTokenStore.Load();
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            // Trim removes the trailing space when the pair text is empty.
            var positionReference = ("#" + activeSnapshot.Position.Id + " " + activeSnapshot.Position.EffectivePair).Trim();
            var message =
                $"LP Guardians - MODE VACANCES\n" +
                $"Simulation automatique prete\n" +
                $"{positionReference}\n" +
                $"{evaluation.Summary}\n" +
                $"Lecture seule : aucune signature et aucune transaction executee.";

            // Any exception from sending is swallowed. No state is saved in that case, so the next
            // call retries.
            try
            {
                var sent = await _telegramNotificationService.SendAsync(
                    token,
                    settings.TelegramChatId,
                    message);
                // State is recorded only when the service reports success, so failed deliveries
                // are attempted again on the next call.
                if (sent)
                {
                    _lastTelegramVacationSimulationStateKey = stateKey;
                    _telegramAlertStateStore.SaveLastState(persistentVacationKey, stateKey);
                }
            }
            catch
            {
                // Telegram ne doit jamais interrompre la supervision locale.
            }
        }
    }
}
