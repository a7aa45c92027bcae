/*
 * Builds and shows a modal summary of a prepared liquidity-position operation. Rebalance
 * operations open the rebalancing page instead. Available operations first get a read-only quote,
 * which the quote applicator folds back into the snapshot. Each snapshot field is then turned into
 * a French text line, with fallback wording when the value is missing.
 * IsSamePositionOperationContext is checked on entry, after the quote is applied, and just before
 * display, and any failed check or disposed control ends the method silently. Three static helpers
 * format nullable decimals with the invariant culture.
 */
using LPGuardians.Models;
using LPGuardians.Services;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace LPGuardians;

public partial class Form1 : Form
{
    /// <summary>
    /// Returns without showing anything when the context no longer matches or a control has been
    /// disposed, so callers can't tell whether the dialog appeared.
    /// </summary>
    private async Task ShowPreparedPositionOperationAsync(
        LiquidityPositionOperationSnapshot operation,
        PositionStrategySettingsSnapshot? strategySettings,
        Control sourceControl)
    {
        // This first check runs before any quote request or UI work.
        if (!IsSamePositionOperationContext(operation))
        {
            return;
        }

        // Rebalancing has its own page, so it gets neither a quote nor a dialog.
        if (operation.OperationType == LiquidityPositionOperationType.RebalanceLiquidityPosition)
        {
            ShowPage("rebalancing");
            return;
        }

        // Only available operations are quoted; unavailable ones are shown with the data they
        // already carry.
        if (operation.IsAvailable)
        {
            LiquidityPositionOperationQuoteSnapshot quote;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the control checks and form
                // construction below need.
                quote = await _operationQuoteSource
                    .GetQuoteAsync(operation)
                    .ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                // A failed quote becomes an unavailable quote carrying the exception message. The
                // applicator still runs and the dialog can show the reason, instead of the task
                // faulting.
                quote = new LiquidityPositionOperationQuoteSnapshot
                {
                    OperationType = operation.OperationType,
                    IsAvailable = false,
                    UnavailableReason = exception.Message,
                    SourceName = _operationQuoteSource.Status.SourceName
                };
            }

            // The source control may have been disposed while the quote was awaited, so the dialog
            // is abandoned.
            if (sourceControl.IsDisposed || sourceControl.Disposing)
            {
                return;
            }

            var quoteApplicator = new LiquidityPositionOperationQuoteApplicator();
            operation = quoteApplicator.Apply(operation, quote, strategySettings);
            // The snapshot returned by the applicator is checked against the context again before
            // anything is rendered.
            if (!IsSamePositionOperationContext(operation))
            {
                return;
            }
        }

        string operationName = LiquidityPositionOperationLabels.GetLabel(operation.OperationType);
        string availability = operation.IsAvailable ? "DISPONIBLE" : "INDISPONIBLE";
        // An empty or whitespace position id shows the unavailable wording instead of "#".
        string positionLine = string.IsNullOrWhiteSpace(operation.PositionId) ? "Position : indisponible" : $"Position : #{operation.PositionId}";
        string pairLine = $"Paire : {operation.Token0Symbol} / {operation.Token1Symbol}";
        // The fallback applies only when both amounts are null; if just one is missing, that side
        // shows INDISPONIBLE through FormatOperationAmount.
        string amountLine = operation.Token0Amount is null && operation.Token1Amount is null
            ? "Montants observés : non disponibles"
            : $"Montants observés : {FormatOperationAmount(operation.Token0Amount)} {operation.Token0Symbol} / {FormatOperationAmount(operation.Token1Amount)} {operation.Token1Symbol}";
        // The first parameter present wins: USD amount, then percentage, then token quantities.
        // For example, RequestedAmountUsd 250 with RequestedPercentage 50 shows only "Montant
        // simulé : $250". Interpolated values here use the current culture, while the helpers use
        // the invariant culture.
        string requestedAmountLine = operation.RequestedAmountUsd.HasValue
            ? $"Montant simulé : ${operation.RequestedAmountUsd.Value:0.##}"
            : operation.RequestedPercentage.HasValue
                ? $"Part de position simulée : {operation.RequestedPercentage.Value:0.##}%"
                : operation.RequestedToken0Amount.HasValue || operation.RequestedToken1Amount.HasValue
                    ? $"Quantités simulées : {FormatOperationAmount(operation.RequestedToken0Amount)} {operation.Token0Symbol} / {FormatOperationAmount(operation.RequestedToken1Amount)} {operation.Token1Symbol}"
                    : "Paramètre de montant : non défini";
        string targetLine = operation.TargetToken0AllocationPercent.HasValue || operation.TargetToken1AllocationPercent.HasValue
            ? $"Allocation cible : {FormatOperationPercent(operation.TargetToken0AllocationPercent)} {operation.Token0Symbol} / {FormatOperationPercent(operation.TargetToken1AllocationPercent)} {operation.Token1Symbol}"
            : "Allocation cible : non définie pour cette opération";
        string constraintLine = operation.TargetRangeWidthPercent.HasValue || operation.MaxSlippagePercent.HasValue
            ? $"Contraintes simulation : range {FormatOperationPercent(operation.TargetRangeWidthPercent)} • slippage max {FormatOperationPercent(operation.MaxSlippagePercent)}"
            : "Contraintes simulation : non définies à ce stade";
        string valueLine = operation.EstimatedValueUsd.HasValue
            ? $"Valeur USD estimée : ${operation.EstimatedValueUsd.Value:0.##}"
            : "Valeur USD : non disponible";
        string feeLine = operation.EstimatedNetworkFeeUsd.HasValue || operation.EstimatedProtocolFeeUsd.HasValue
            ? $"Coûts connus : réseau {FormatOperationUsd(operation.EstimatedNetworkFeeUsd)} / protocole {FormatOperationUsd(operation.EstimatedProtocolFeeUsd)}"
            : "Coûts de transaction : non cotés à ce stade";
        // "0.00" always prints two decimals, whereas the cost lines below print up to three with
        // trailing zeros dropped.
        string maxCostLine = operation.MaxEstimatedTransitionCostUsd.HasValue
            ? $"Plafond de coût Guardian : ${operation.MaxEstimatedTransitionCostUsd.Value:0.00}"
            : "Plafond de coût Guardian : non défini";
        string minimumCostLine = operation.KnownMinimumTransitionCostUsd.HasValue
            ? $"Coût minimum read-only connu : ~${operation.KnownMinimumTransitionCostUsd.Value:0.###} • coût total non déduit de cette seule valeur"
            : "Coût minimum read-only connu : non résolu";
        string totalCostLine = operation.EstimatedTotalTransitionCostUsd.HasValue
            ? $"Coût total coté : ~${operation.EstimatedTotalTransitionCostUsd.Value:0.###}"
            : "Coût total coté : non résolu";
        string slippageLine = operation.EstimatedSlippagePercent.HasValue
            ? $"Slippage coté : ~{operation.EstimatedSlippagePercent.Value:0.###}%"
            : "Slippage coté : non résolu";
        // The timestamp is converted from UTC to local time; a source name without a timestamp
        // gets its own wording.
        string quoteSourceLine = string.IsNullOrWhiteSpace(operation.QuoteSourceName)
            ? "Source de quote : aucune quote read-only réelle disponible"
            : operation.QuoteTimestampUtc.HasValue
                ? $"Source de quote : {operation.QuoteSourceName} • {operation.QuoteTimestampUtc.Value.ToLocalTime():dd/MM/yyyy HH:mm:ss}"
                : $"Source de quote : {operation.QuoteSourceName} • horodatage non fourni";
        // Any status other than the three listed, including values added to the enum later, is
        // shown as unresolved.
        string guardrailStatus = operation.GuardrailStatus switch
        {
            LiquidityPositionOperationGuardrailStatus.Passed => "VALIDÉ",
            LiquidityPositionOperationGuardrailStatus.Blocked => "BLOQUÉ",
            LiquidityPositionOperationGuardrailStatus.NotRequired => "NON REQUIS",
            _ => "NON RÉSOLU"
        };
        string guardrailLine = $"Guardian opération : {guardrailStatus} • {operation.GuardrailSummary}";
        string readinessLine = operation.IsReadyForExternalConfirmation
            ? "État : prêt pour une éventuelle confirmation dans le wallet externe"
            : "État : NON PRÊT pour confirmation externe";
        string confirmationLine = operation.RequiresExternalWalletConfirmation
            ? "Confirmation finale : wallet externe"
            : "Confirmation externe : non requise";
        string modeLine = operation.SimulationOnly
            ? "MODE : SIMULATION UNIQUEMENT"
            : "MODE : préparation externe";
        string details = string.IsNullOrWhiteSpace(operation.Summary)
            ? "Aucune explication supplémentaire fournie par le planner."
            : operation.Summary;
        // Only AddLiquidity shows the swap-rate panel. That choice also sets the form height (700
        // vs 590) and the height of row 3 (116 vs 0).
        bool showsSwapRateObservation = operation.OperationType == LiquidityPositionOperationType.AddLiquidity;

        // The using declaration disposes the form both after ShowDialog returns and on the early
        // return below.
        using var resultForm = new Form
        {
            Text = "LP Guardians - Préparation d'opération",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            BackColor = Bg,
            ForeColor = TextMain,
            ClientSize = new Size(700, showsSwapRateObservation ? 700 : 590),
            Font = new Font("Segoe UI", 10.5F)
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            BackColor = Bg,
            Padding = new Padding(24)
        };
        // Row order is header 82, details filling the remaining height, status 132, swap panel,
        // and footer 54. The swap row stays at zero height when the panel is absent.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 132));
        layout.RowStyles.Add(new RowStyle(
            SizeType.Absolute,
            showsSwapRateObservation ? 116 : 0));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        resultForm.Controls.Add(layout);

        // The details label goes into row 1 even though it is added before the header; the cell
        // arguments decide where it appears, not the order of Add calls.
        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            BackColor = Panel,
            ForeColor = TextMuted,
            Text = $"{positionLine}\n{pairLine}\n\n{amountLine}\n{requestedAmountLine}\n{targetLine}\n{constraintLine}\n{valueLine}\n{feeLine}\n{maxCostLine}\n{minimumCostLine}\n{totalCostLine}\n{slippageLine}\n{quoteSourceLine}\n\n{details}",
            Padding = new Padding(20),
            Font = new Font("Segoe UI", 10.5F)
        }, 0, 1);

        var header = new Panel { Dock = DockStyle.Fill, BackColor = Bg };
        header.Controls.Add(new Label
        {
            Text = operationName,
            AutoSize = true,
            Location = new Point(0, 0),
            ForeColor = TextMain,
            Font = new Font("Segoe UI Semibold", 18F, FontStyle.Bold)
        });
        // The subtitle says simulation only whatever the mode line says, and its colour follows
        // availability.
        header.Controls.Add(new Label
        {
            Text = $"{availability} • préparation / simulation uniquement",
            AutoSize = true,
            Location = new Point(2, 42),
            ForeColor = operation.IsAvailable ? Accent : Warning,
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold)
        });
        layout.Controls.Add(header, 0, 0);

        // The status block turns to the accent colour only when the operation is ready for
        // external confirmation; otherwise it uses the warning colour.
        layout.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            BackColor = Panel2,
            ForeColor = operation.IsReadyForExternalConfirmation ? Accent : Warning,
            Text = $"{modeLine}\n{guardrailLine}\n{readinessLine}\n{confirmationLine}\nLP Guardians ne possède pas vos fonds et ne signe aucune transaction.",
            Padding = new Padding(16, 12, 16, 8),
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold)
        }, 0, 2);

        if (showsSwapRateObservation)
        {
            layout.Controls.Add(BuildSwapRateObservationPanel(operation), 0, 3);
        }

        // DialogResult.OK makes the button close the modal form without a click handler.
        var close = new Button
        {
            Text = "Fermer",
            Width = 120,
            Height = 36,
            FlatStyle = FlatStyle.Flat,
            BackColor = Panel2,
            ForeColor = TextMain,
            DialogResult = DialogResult.OK,
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold)
        };
        close.FlatAppearance.BorderColor = Accent;
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 8, 0, 0),
            BackColor = Bg
        };
        footer.Controls.Add(close);
        layout.Controls.Add(footer, 0, 4);

        // Using the same button for accept and cancel means Enter and Escape both close the dialog
        // with OK.
        resultForm.AcceptButton = close;
        resultForm.CancelButton = close;
        // This is the last check before the blocking modal call. Both the source control and this
        // form must still be alive, and the context must still match.
        if (sourceControl.IsDisposed ||
            sourceControl.Disposing ||
            IsDisposed ||
            Disposing ||
            !IsSamePositionOperationContext(operation))
        {
            return;
        }

        // Modal and owned by this form; the method's task completes only after the user closes it.
        resultForm.ShowDialog(this);
    }

    /// <summary>
    /// Prints up to eight decimals and drops trailing zeros, so 1.50000000 becomes "1.5"; null
    /// gives INDISPONIBLE.
    /// </summary>
    private static string FormatOperationAmount(decimal? value)
        => value.HasValue
            ? value.Value.ToString("0.########", CultureInfo.InvariantCulture)
            : "INDISPONIBLE";

    /// <summary>
    /// Rounds to two decimals and appends "%", so 5.678 becomes "5.68%"; null gives INDISPONIBLE
    /// with no sign.
    /// </summary>
    private static string FormatOperationPercent(decimal? value)
        => value.HasValue
            ? value.Value.ToString("0.##", CultureInfo.InvariantCulture) + "%"
            : "INDISPONIBLE";

    /// <summary>
    /// Prefixes "$" and rounds to two decimals, so 0.5 becomes "$0.5"; null gives INDISPONIBLE.
    /// </summary>
    private static string FormatOperationUsd(decimal? value)
        => value.HasValue
            ? "$" + value.Value.ToString("0.##", CultureInfo.InvariantCulture)
            : "INDISPONIBLE";
}
