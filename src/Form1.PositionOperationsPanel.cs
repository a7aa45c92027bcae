/*
 * Builds the position-operations card and fills it with one button per operation the planner
 * returns for the active position. The card's first handle creation triggers a single asynchronous
 * load. That load reads the active position snapshot, does a public wallet-balance read, drops the
 * result if the panel was disposed or the user switched positions meanwhile, then asks the
 * operation planner for operations. Each button's colour, tooltip and accessible name come from
 * the planner's availability and Guardian validation flags. A click opens the prepared operation
 * while the button is locked against a second click.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LPGuardians.Services;
using LPGuardians.Models;

namespace LPGuardians
{
    public partial class Form1
    {
        // Wallet peut arriver avec un espace final selon l’explorateur/le presse-papier.
        // Cette valeur ne remplace pas l’adresse : elle nettoie seulement l’affichage.
        private static string NormalizeInteractiveWalletAddress(string? value)
            => value?.Trim() ?? string.Empty;

        /// <summary>
        /// Returns an auto-sized bold title label whose 10-pixel bottom margin separates it from
        /// the content placed beneath it.
        /// </summary>
        private Label GlobalSectionTitle(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = TextMain,
                Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 10)
            };
        }

        /// <summary>
        /// Puts a caption in column 0 and the control in column 1 of the given row; the control is
        /// anchored left and right so it stretches across the whole value column.
        /// </summary>
        private void AddGlobalTextRow(TableLayoutPanel layout, int row, string label, Control control)
        {
            layout.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                ForeColor = TextMain,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 0, 6)
            }, 0, row);
            layout.Controls.Add(control, 1, row);
            // Anchor and margin are set after insertion; they apply the same way once the control
            // is in the layout.
            control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            control.Margin = new Padding(0, 4, 0, 4);
        }

        /// <summary>
        /// Same layout as the text row, but the control is anchored to the right only, so it keeps
        /// its own width and lines up on the column's right edge.
        /// </summary>
        private void AddGlobalNumericRow(TableLayoutPanel layout, int row, string label, Control control)
        {
            layout.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                ForeColor = TextMain,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 0, 6)
            }, 0, row);
            layout.Controls.Add(control, 1, row);
            control.Anchor = AnchorStyles.Right;
            control.Margin = new Padding(0, 4, 0, 4);
        }

        /// <summary>
        /// Panneau Guardian dédié aux opérations de gestion de la position.
        /// Il reste en lecture/préparation : aucune signature ni émission automatique.
        /// </summary>
        private Control BuildPositionOperationsPanel()
        {
            Control panel = CardPanel();
            panel.Margin = new Padding(0, 8, 0, 0);
            panel.Padding = new Padding(12);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Panel,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // Fixed 34-pixel title row and 44-pixel status row; the button row takes all remaining
            // height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            root.Controls.Add(new Label
            {
                Text = "GESTION DE LA POSITION",
                Dock = DockStyle.Fill,
                ForeColor = TextMain,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold)
            }, 0, 0);

            // Placeholder status text, replaced once PopulatePositionOperationsAsync finishes or
            // finds no usable position.
            Label status = new Label
            {
                Text = "Lecture des possibilités en cours…",
                Dock = DockStyle.Fill,
                ForeColor = TextMuted,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 10.5f)
            };
            root.Controls.Add(status, 0, 1);

            // Buttons wrap to new lines on narrow panels; with AutoScroll off, no scroll bars
            // appear if they overflow.
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoScroll = false,
                BackColor = Panel,
                Margin = new Padding(0),
                Padding = new Padding(0, 6, 0, 0)
            };
            root.Controls.Add(buttons, 0, 2);

            panel.Controls.Add(root);

            // HandleCreated fires again whenever WinForms recreates the handle, so this captured
            // flag keeps the load to the panel's first handle.
            bool loaded = false;
            panel.HandleCreated += async (_, _) =>
            {
                if (loaded)
                {
                    return;
                }

                loaded = true;
                // Awaited on the UI thread, so the rest of the load can update the status label
                // and buttons directly.
                await PopulatePositionOperationsAsync(buttons, status);
            };

            return panel;
        }

        private async Task PopulatePositionOperationsAsync(FlowLayoutPanel buttons, Label status)
        {
            LiquidityPositionDataSnapshot? position = _dataProvider.GetActiveLiquidityPositionSnapshot();
            // No active position: the warning is shown and the button row stays empty.
            if (position is null)
            {
                status.Text = "Aucune position exploitable pour préparer une opération.";
                status.ForeColor = Warning;
                return;
            }

            // Captured before any await so the selection can be compared once the wallet read
            // completes.
            string capturedPositionKey = position.Position.EffectivePositionKey;

            status.Text = "Lecture publique du wallet… aucune signature demandée.";
            WalletBalanceSnapshot walletBalances;
            try
            {
                walletBalances = await _dataProvider.GetWalletBalancesAsync(position.Position.ChainId);
            }
            catch (Exception ex)
            {
                // A failed read becomes an unavailable snapshot carrying the exception message, so
                // the planner still runs and the status reports the wallet as unavailable.
                walletBalances = new WalletBalanceSnapshot
                {
                    IsAvailable = false,
                    ChainId = position.Position.ChainId,
                    UnavailableReason = ex.Message
                };
            }

            // The panel can be disposed while the wallet read is pending; touching disposed
            // controls would throw.
            if (buttons.IsDisposed || status.IsDisposed)
            {
                return;
            }

            // If the user selected another position during the await, these results belong to the
            // old one and are discarded.
            if (!PositionSelectionContinuationPolicy.IsStillCurrent(
                    capturedPositionKey,
                    _dataProvider.ActivePositionKey))
            {
                return;
            }

            // Read once and handed to the planner and to every button, so a later click uses the
            // same settings the plan was built from.
            PositionStrategySettingsSnapshot strategySettings = CurrentPositionStrategySettings;
            IReadOnlyList<LiquidityPositionOperationSnapshot> operations =
                _operationPlanner.GetAvailableOperations(position, walletBalances, strategySettings);

            // Layout is suspended while the old buttons are cleared and the new ones are added,
            // then recomputed once at ResumeLayout.
            buttons.SuspendLayout();
            buttons.Controls.Clear();

            // Fixed display order. A type the planner did not return gets no button; the colour
            // passed in is used only when that operation is available and Guardian-validated.
            AddOperationButton(buttons, operations, LiquidityPositionOperationType.AddLiquidity,
                "＋ Ajouter", Accent, strategySettings);
            AddOperationButton(buttons, operations, LiquidityPositionOperationType.RemoveLiquidity,
                "− Retirer", TextMain, strategySettings);
            AddOperationButton(buttons, operations, LiquidityPositionOperationType.RebalanceLiquidityPosition,
                "Rééquilibrer", Accent, strategySettings);
            AddOperationButton(buttons, operations, LiquidityPositionOperationType.ClaimFees,
                "Réclamer les fees", Accent, strategySettings);
            AddOperationButton(buttons, operations, LiquidityPositionOperationType.ExitLiquidityPosition,
                "Sortir de la LP", Warning, strategySettings);
            AddOperationButton(buttons, operations, LiquidityPositionOperationType.DepositToVault,
                "Déposer Vault", TextMuted, strategySettings);
            AddOperationButton(buttons, operations, LiquidityPositionOperationType.WithdrawFromVault,
                "Retirer Vault", TextMuted, strategySettings);

            buttons.ResumeLayout();

            // Null-safe check: a null snapshot takes the unavailable branch. The value uses the
            // "0.##" format, so 1234.567 shows as ~$1234.57 and 1234 shows as ~$1234.
            if (walletBalances?.IsAvailable == true)
            {
                string walletValue = walletBalances.TotalKnownValueUsd.HasValue
                    ? $" • wallet détecté • valeur connue du wallet ~${walletBalances.TotalKnownValueUsd.Value:0.##}"
                    : " • wallet détecté";
                status.Text = $"Mode préparation uniquement{walletValue} • confirmation finale dans le wallet externe.";
                status.ForeColor = TextMuted;
            }
            else
            {
                status.Text = "Mode préparation uniquement • wallet public indisponible • aucune transaction automatique.";
                status.ForeColor = Warning;
            }
        }

        private void AddOperationButton(
            FlowLayoutPanel host,
            IReadOnlyList<LiquidityPositionOperationSnapshot> operations,
            LiquidityPositionOperationType operationType,
            string text,
            Color foreground,
            PositionStrategySettingsSnapshot strategySettings)
        {
            // Only the first operation of the requested type is used; any duplicates are ignored.
            LiquidityPositionOperationSnapshot? operation = operations.FirstOrDefault(item => item.OperationType == operationType);
            if (operation is null)
            {
                return;
            }

            // Les états restent confirmés par le Guardian ; l’UI ne recalcule jamais
            // les garde-fous. Un simple couleur distingue la simulation hors état d’attente
            // d’une opération validée pour aller vers la confirmation externe.
            bool guardianValidated = operation.IsReadyForExternalConfirmation;
            // Unavailable operations are muted. Available and validated operations get the type
            // colour, and available but unvalidated ones get Warning. For example, a
            // RemoveLiquidity that is available but not ready is drawn in Warning instead of
            // TextMain.
            Color operationForeground = !operation.IsAvailable
                ? TextMuted
                : guardianValidated
                    ? foreground
                    : Warning;

            Button button = new Button
            {
                Text = text,
                AutoSize = false,
                Width = operationType == LiquidityPositionOperationType.ClaimFees ? 155 : 135,
                Height = 38,
                Margin = new Padding(0, 0, 10, 8),
                FlatStyle = FlatStyle.Flat,
                BackColor = Panel2,
                ForeColor = operation.IsAvailable ? operationForeground : TextMuted,
                Enabled = true,
                Cursor = operation.IsAvailable ? Cursors.Hand : Cursors.Default,
                Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold)
            };
            button.FlatAppearance.BorderSize = 1;
            // Unavailable operations get a fixed grey border instead of a colour.
            button.FlatAppearance.BorderColor = operation.IsAvailable ? operationForeground : Color.FromArgb(76, 88, 102);

            // The tooltip has three cases: validated summary, unvalidated summary with the
            // guardrail text, or only the unavailability reason.
            string tooltip = operation.IsAvailable
                ? guardianValidated
                    ? operation.Summary + "\nGuardian : validé pour une éventuelle confirmation externe."
                    : operation.Summary + "\n" + operation.GuardrailSummary + "\nSimulation consultable, mais NON PRÊTE pour confirmation externe."
                : operation.UnavailableReason;
            // A new ToolTip is created for each button and disposed with it.
            ToolTip buttonToolTip = new ToolTip();
            buttonToolTip.SetToolTip(button, tooltip);
            button.Disposed += (_, _) => buttonToolTip.Dispose();
            // Mirrors the three tooltip cases, so screen readers get the same availability and
            // validation state.
            button.AccessibleName = operation.IsAvailable
                ? guardianValidated
                    ? text + " - simulation disponible - garde-fous validés"
                    : text + " - simulation disponible - garde-fous non résolus - non prêt pour confirmation externe"
                : text + " - indisponible - " + operation.UnavailableReason;
            // The handler keeps the operation and settings from when the button was built; a click
            // does not re-run the planner.
            button.Click += async (_, _) =>
            {
                if (!operation.IsAvailable)
                {
                    return;
                }

                // Deux clics rapides ne doivent pas empiler deux fenêtres modales.
                if (button.Tag is bool openingSimulation && openingSimulation)
                {
                    return;
                }

                string originalText = button.Text;
                Cursor originalCursor = button.Cursor;
                // Tag marks a simulation in progress and Enabled=false blocks further clicks; the
                // finally block resets both.
                button.Tag = true;
                button.Enabled = false;
                button.Cursor = Cursors.WaitCursor;
                // Every operation except Rebalance shows "Cotation…" while the prepared operation
                // is loading; Rebalance keeps its own label.
                if (operation.OperationType != LiquidityPositionOperationType.RebalanceLiquidityPosition)
                {
                    button.Text = "Cotation…";
                }

                try
                {
                    await ShowPreparedPositionOperationAsync(operation, strategySettings, button);
                }
                finally
                {
                    // The finally block runs even if showing the operation throws. The button may
                    // have been disposed meanwhile, for example when the panel is rebuilt, so it
                    // is restored only if it still exists. Enabled returns to IsAvailable, which
                    // is true here because unavailable operations return earlier.
                    if (!button.IsDisposed)
                    {
                        button.Text = originalText;
                        button.Cursor = originalCursor;
                        button.Enabled = operation.IsAvailable;
                        button.Tag = null;
                    }
                }
            };

            host.Controls.Add(button);
        }
    }
}
