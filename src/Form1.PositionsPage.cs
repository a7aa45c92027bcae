/*
 * Builds the Positions page of the main form when a position is available. The page is a four-row
 * layout: a header with the title, an active-position count badge and a guided-path button; a
 * strip of four metric cards; a detail card that pairs allocation and range text with the Guardian
 * decision panel; and an operations panel. Figures come from the shared `_snapshot` field and
 * `CurrentDecision`, and the position count comes from `_dataProvider`. A value whose `Has...Data`
 * flag is false is shown as "INDISPONIBLE" or in the muted color instead of as a number. When
 * `HasAvailablePosition` is false, the no-position start page is returned instead.
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using LPGuardians.Models;
using LPGuardians.Services;

namespace LPGuardians;

public partial class Form1 : Form
{
    /// <summary>
    /// Builds a new control tree from the current state on each call, or falls back to the start
    /// page keyed "positions".
    /// </summary>
    private Control BuildPositionsPage()
    {
        if (HasAvailablePosition)
        {
            // Reading `CurrentDecision` once means the score, its color, the risk text and the
            // summary below all come from the same decision object.
            var decision = CurrentDecision;
            var page = new Panel { Dock = DockStyle.Fill, BackColor = Bg, Padding = new Padding(28, 22, 28, 28) };
            // The rows are a fixed 72 px header and a fixed 150 px metric strip, then the detail
            // card, which takes all remaining height, then a fixed 170 px operations panel.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Bg };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 170));
            page.Controls.Add(root);

            var header = new Panel { Dock = DockStyle.Fill, BackColor = Bg };
            header.Controls.Add(new Label { Text = "Positions", AutoSize = true, Location = new Point(0, 4), ForeColor = TextMain, Font = new Font("Segoe UI Semibold", 22, FontStyle.Bold) });
            header.Controls.Add(new Label { Text = "Suivi détaillé de vos positions de liquidité concentrée", AutoSize = true, Location = new Point(3, 44), ForeColor = TextMuted, Font = new Font("Segoe UI", 10.5f) });
            // The badge counts portfolio snapshots rather than the single `_snapshot` shown below.
            // A count of 1 uses the singular text, and 0 yields "0 POSITIONS ACTIVES" in the muted
            // color.
            var portfolioCount = _dataProvider.GetPortfolioSnapshots().Count;
            var activeBadge = Badge(portfolioCount == 1 ? "1 POSITION ACTIVE" : $"{portfolioCount} POSITIONS ACTIVES", portfolioCount > 0 ? Accent : TextMuted);
            activeBadge.Width = 160;
            activeBadge.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // `ClientSize` may not be final at construction, so the `Resize` handler recomputes
            // the position. `Math.Max` keeps the badge at x = 0 when the header is narrower than
            // 160 px.
            activeBadge.Location = new Point(Math.Max(0, header.ClientSize.Width - activeBadge.Width), 12);
            header.Resize += (_, _) => activeBadge.Location = new Point(Math.Max(0, header.ClientSize.Width - activeBadge.Width), 12);
            header.Controls.Add(activeBadge);

            var guidedPathButton = new Button
            {
                Text = "Parcours guide",
                Width = 145,
                Height = 34,
                FlatStyle = FlatStyle.Flat,
                BackColor = Panel2,
                ForeColor = TextMain,
                Font = new Font("Segoe UI Semibold", 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            guidedPathButton.FlatAppearance.BorderColor = TextMuted;
            // The button sits left of the badge with a 12 px gap. For example, a header 800 px
            // wide gives x = 800 − 160 − 145 − 12 = 483.
            guidedPathButton.Location = new Point(Math.Max(0, header.ClientSize.Width - activeBadge.Width - guidedPathButton.Width - 12), 10);
            // Clicking switches the form to the "first-position" page through `ShowPage`.
            guidedPathButton.Click += (_, _) => ShowPage("first-position");
            header.Resize += (_, _) => guidedPathButton.Location = new Point(Math.Max(0, header.ClientSize.Width - activeBadge.Width - guidedPathButton.Width - 12), 10);
            header.Controls.Add(guidedPathButton);
            root.Controls.Add(header, 0, 0);

            var metrics = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, Padding = new Padding(0, 8, 0, 14) };
            // There are four equal 25% columns, one per metric card, in the column order used
            // below.
            for (var columnIndex = 0; columnIndex < 4; columnIndex++)
                metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            // Invariant culture fixes the separators whatever the system locale, so 1234.5 renders
            // as "$1,234.50".
            var valueText = _snapshot.HasPortfolioValueData ? string.Format(CultureInfo.InvariantCulture, "${0:N2}", _snapshot.PortfolioValue) : "INDISPONIBLE";
            var feeText = _snapshot.HasUnclaimedFeesData ? string.Format(CultureInfo.InvariantCulture, "${0:N2}", _snapshot.UnclaimedFees) : "INDISPONIBLE";
            // `N0` rounds the lifetime total to whole dollars, while unclaimed fees above keep two
            // decimals.
            var feeSubtitle = _snapshot.HasTotalFeesGeneratedData
                ? string.Format(CultureInfo.InvariantCulture, "${0:N0} générés au total", _snapshot.TotalFeesGenerated)
                : "Total généré indisponible";
            // The format string is chosen by sign and the value passed through `Math.Abs`, so the
            // minus precedes the dollar sign. For example, −12.5 renders as "-$12.50".
            var lpPnlText = _snapshot.HasLpPnlData
                ? string.Format(CultureInfo.InvariantCulture, _snapshot.LpPnl < 0 ? "-${0:N2}" : "${0:N2}", Math.Abs(_snapshot.LpPnl))
                : "INDISPONIBLE";
            var aprText = AprDisplayFormatter.Format(_snapshot.AprPercent);
            metrics.Controls.Add(MetricCard("VALEUR POSITION", valueText, _snapshot.HasPortfolioValueData ? "Capital actuellement déployé" : "Donnée source indisponible", _snapshot.HasPortfolioValueData ? Accent : TextMuted, 24), 0, 0);
            // The color depends on the label text returned by `FeeStateLabel`: "ANOMALIE SOURCE"
            // gives Warning, "INDISPONIBLE" gives TextMuted, and any other label gives Accent.
            var feeStateColor = LpPnlEducationFormatter.FeeStateLabel(_snapshot) == "ANOMALIE SOURCE"
                ? Warning
                : LpPnlEducationFormatter.FeeStateLabel(_snapshot) == "INDISPONIBLE" ? TextMuted : Accent;
            metrics.Controls.Add(MetricCard("FRAIS NON RÉCLAMÉS", feeText, feeSubtitle, feeStateColor, 24), 1, 0);
            // The PnL color is muted without data, Accent for zero or a gain, and Warning for a
            // loss.
            metrics.Controls.Add(MetricCard("PNL LP", lpPnlText, LpPnlEducationFormatter.MetricSubtitle(_snapshot), !_snapshot.HasLpPnlData ? TextMuted : _snapshot.LpPnl >= 0 ? Accent : Warning, 24), 2, 0);
            // The provider name is compared case-insensitively, so only a provider named "Lecture
            // seule" gets the sourced APR subtitle. Every other provider is labelled as
            // demonstration data.
            var aprSubtitle = string.Equals(_dataProvider.ProviderName, "Lecture seule", StringComparison.OrdinalIgnoreCase)
                ? "Source Krystal - periode non precisee"
                : "Valeur de demonstration";
            metrics.Controls.Add(MetricCard("APR", aprText, aprSubtitle, Accent, 24), 3, 0);
            root.Controls.Add(metrics, 0, 1);

            var detailCard = CardPanel();
            detailCard.Padding = new Padding(22);
            // The detail rows are a 42 px pair/protocol title, a 32 px position id line, and the
            // remaining height for the two-column grid.
            var detailRoot = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Panel, Margin = new Padding(0), Padding = new Padding(0) };
            detailRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            detailRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            detailRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            detailRoot.Controls.Add(new Label { Text = $"{_snapshot.Position.Pair} • {_snapshot.Position.Protocol}", Dock = DockStyle.Fill, ForeColor = TextMain, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Semibold", 15, FontStyle.Bold) }, 0, 0);
            detailRoot.Controls.Add(new Label { Text = $"Position #{_snapshot.Position.Id}", Dock = DockStyle.Fill, ForeColor = TextMuted, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 10.5f) }, 0, 1);

            var posGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(0, 12, 0, 0), Margin = new Padding(0), BackColor = Panel };
            posGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            posGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            // The missing-data check comes first, so `IsInRange` is only read when range data
            // exists.
            var rangeText = _snapshot.HasRangeStateData ? _snapshot.Position.IsInRange ? "DANS LA RANGE" : "HORS DE LA RANGE" : "INDISPONIBLE";
            // Exactly one hour uses the singular form. Any other delay prints up to one decimal
            // place, so 24 hours gives "24 heures".
            var delayText = _snapshot.Position.SafetyDelay.TotalHours == 1 ? "1 heure" : $"{_snapshot.Position.SafetyDelay.TotalHours:0.#} heures";
            var rebalanceText = _snapshot.Position.AutoRebalanceEnabled ? $"{_snapshot.Position.AutoRebalanceProvider} activé" : "désactivé";
            var token0Display = string.IsNullOrWhiteSpace(_snapshot.Position.Token0Symbol) ? "TOKEN 0" : _snapshot.Position.Token0Symbol;
            var token1Display = string.IsNullOrWhiteSpace(_snapshot.Position.Token1Symbol) ? "TOKEN 1" : _snapshot.Position.Token1Symbol;
            // Each symbol is left-aligned in a 34-character field so the percentages start at a
            // common offset, and blank symbols fall back to "TOKEN 0" or "TOKEN 1". The `0` format
            // rounds each percentage to a whole number.
            var allocationText = _snapshot.HasCurrentAllocationData
                ? $"{token0Display,-34} {_snapshot.Position.Token0AllocationPercent:0} %\n{token1Display,-34} {_snapshot.Position.Token1AllocationPercent:0} %"
                : "INDISPONIBLE";
            // Allocation and range details form one multi-line label, with sections separated by
            // blank lines and values aligned by padding spaces.
            var lp = new Label { Dock = DockStyle.Fill, Text = $"ALLOCATION\n\n{allocationText}\n\nRANGE\n\nÉtat                              {rangeText}\nDélai de sécurité                 {delayText}\nAuto-rééquilibrage                {rebalanceText}", ForeColor = TextMuted, Font = new Font("Segoe UI", 10.5f), Padding = new Padding(0, 12, 20, 0) };
            posGrid.Controls.Add(lp, 0, 0);

            // The 12 px left margin separates the decision panel from the allocation text in the
            // 55/45 grid.
            var decisionPanel = new Panel { Dock = DockStyle.Fill, BackColor = Panel2, Padding = new Padding(20), Margin = new Padding(12, 0, 0, 0) };
            var decisionRoot = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Panel2, Margin = new Padding(0), Padding = new Padding(0) };
            decisionRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
            decisionRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            decisionRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Without sufficient data the score shows "-- / 100" in the muted color. Otherwise
            // only a Low risk level is drawn in Accent, and every other level in Warning.
            decisionRoot.Controls.Add(new Label { Text = decision.HasSufficientData ? $"{decision.Score} / 100" : "-- / 100", Dock = DockStyle.Fill, ForeColor = !decision.HasSufficientData ? TextMuted : decision.RiskLevel == GuardianRiskLevel.Low ? Accent : Warning, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Semibold", 26, FontStyle.Bold) }, 0, 0);
            decisionRoot.Controls.Add(new Label { Text = "SCORE GUARDIAN", Dock = DockStyle.Fill, ForeColor = TextMain, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold) }, 0, 1);
            // The default arm covers High and any other risk level, so an unlisted level still
            // reads as high risk.
            var riskText = decision.HasSufficientData
                ? decision.RiskLevel switch
                {
                    GuardianRiskLevel.Low => "Faible risque de sur-rééquilibrage.",
                    GuardianRiskLevel.Medium => "Risque modéré : surveillance recommandée.",
                    _ => "Risque élevé : simulation de rééquilibrage recommandée."
                }
                : "Données de range insuffisantes pour attribuer un niveau de risque Guardian.";
            var rangeState = !_snapshot.HasRangeStateData ? "État de range source indisponible." : _snapshot.Position.IsInRange ? "La position reste dans sa range active." : "La position est actuellement hors de sa range active.";
            // The risk sentence, the range sentence and the decision summary are combined into one
            // label filling the remaining height of the panel.
            decisionRoot.Controls.Add(new Label { Text = $"{riskText}\n{rangeState}\n\nDécision actuelle : {decision.Summary}", Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0), ForeColor = TextMuted, Font = new Font("Segoe UI", 10.5f) }, 0, 2);
            decisionPanel.Controls.Add(decisionRoot);
            posGrid.Controls.Add(decisionPanel, 1, 0);

            detailRoot.Controls.Add(posGrid, 0, 2);
            detailCard.Controls.Add(detailRoot);
            root.Controls.Add(detailCard, 0, 2);

            // The operations panel fills the fixed 170 px last row, below the detail card.
            root.Controls.Add(BuildPositionOperationsPanel(), 0, 3);
            return page;
        }

        // This is reached only when no position is available. The key tells the start page which
        // page requested it.
        return BuildNoPositionStartPage("positions");
    }
}
