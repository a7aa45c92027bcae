/*
 * Builds the Analyses tab: a header with a data-source badge, a row of four metric cards, and a
 * two-column area with the LP-versus-HODL comparison on the left and the Guardian diagnostic on
 * the right. Every figure is read from `_snapshot`, `CurrentDecision`, `CurrentDataSources` and
 * `_dataProvider` at the moment the page is built. Each missing source value is shown as
 * "INDISPONIBLE" or a muted label instead of a number. When no position is available, the page is
 * delegated to `BuildNoPositionStartPage`.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LPGuardians
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Creates a new control tree on each call and returns the padded outer panel `p`, not the
        /// `main` layout table it contains.
        /// </summary>
        private Control BuildAnalysesPage()
        {
            // Returns early, before `CurrentDecision` or `_snapshot` are read, so the rest of the
            // method can assume a position exists.
            if (!HasAvailablePosition) {
                return BuildNoPositionStartPage("analyses");
            }
            // The decision is read once so the score, headline, risk row and summary text all come
            // from the same decision object.
            var d = CurrentDecision;
            var p = new Panel { Dock = DockStyle.Fill, BackColor = Bg, Padding = new Padding(28, 22, 28, 28) };
            var main = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Bg,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // The header row is fixed at 72 px and the card row at 150 px; the third row is a 100%
            // row, so it takes all remaining height when the window resizes.
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            p.Controls.Add(main);
            var header = new Panel { Dock = DockStyle.Fill, BackColor = Bg };
            header.Controls.Add(new Label { Text = "Analyses", AutoSize = true, Location = new Point(0, 4), ForeColor = TextMain, Font = new Font("Segoe UI Semibold", 22, FontStyle.Bold) });
            header.Controls.Add(new Label { Text = "Performance de la LP, comparaison HODL et diagnostic Guardian", AutoSize = true, Location = new Point(3, 44), ForeColor = TextMuted, Font = new Font("Segoe UI", 10.5f) });
            var liqSrc = CurrentDataSources.LiquidityPosition;
            // Read-only mode is detected only by comparing the provider's name case-insensitively
            // with a fixed label.
            var readOnly = string.Equals(_dataProvider.ProviderName, "Lecture seule", StringComparison.OrdinalIgnoreCase);
            var krystalReel = readOnly && liqSrc.IsUsable && string.Equals(liqSrc.SourceName, "Krystal", StringComparison.OrdinalIgnoreCase);
            // The badge is chosen in priority order. It shows the real-Krystal label only when the
            // provider is read-only and the liquidity source is usable and named Krystal.
            // Otherwise it shows read-only when the provider is read-only, and demo in every other
            // case. Only the real-Krystal case uses the accent colour.
            var badgeText = krystalReel ? "KRYSTAL RÉEL" : (readOnly ? "LECTURE SEULE" : "DONNÉES DÉMO");
            var badgeColor = krystalReel ? Accent : Warning;
            var badge = Badge(badgeText, badgeColor);
            badge.Width = 150;
            badge.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // At build time the header may not yet have its final width; `Math.Max` keeps the
            // badge at x = 0 rather than a negative x when the header is narrower than the 150 px
            // badge.
            badge.Location = new Point(Math.Max(0, header.ClientSize.Width - badge.Width), 12);
            // Pins the badge to the header's right edge again each time the header is resized,
            // keeping a 12 px top offset.
            header.Resize += (_, _) => badge.Location = new Point(Math.Max(0, header.ClientSize.Width - badge.Width), 12);
            header.Controls.Add(badge);
            main.Controls.Add(header, 0, 0);
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, Padding = new Padding(0, 8, 0, 14), Margin = new Padding(0) };
            // Four equal 25% columns, one per metric card, in row 0.
            for (var i = 0; i < 4; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            var hasLpPerformance = _snapshot.HasLpPerformanceData;
            // The HODL figure and the gap need both the HODL comparison and the LP performance.
            // The LP card alone needs only LP performance, so it can show a value while the other
            // two read "INDISPONIBLE".
            var hasPerformance = _snapshot.HasHodlComparison && hasLpPerformance;
            // The 0 fallback is never displayed, because every use of `lpVsHodl` is also guarded
            // by `hasPerformance`.
            var lpVsHodl = hasPerformance ? _snapshot.LpPerformancePercent - _snapshot.HodlPerformancePercent : 0m;
            // A "+" is added only for values of zero or more; negatives keep the minus sign from
            // the number format. For example, 3.5 gives "+3.50%" and -1.25 gives "-1.25%". These
            // interpolated strings use the current culture, unlike the dollar amounts.
            var lpPerformanceText = hasLpPerformance ? $"{(_snapshot.LpPerformancePercent >= 0 ? "+" : string.Empty)}{_snapshot.LpPerformancePercent:0.00}%" : "INDISPONIBLE";
            var hodlText = hasPerformance ? $"{(_snapshot.HodlPerformancePercent >= 0 ? "+" : string.Empty)}{_snapshot.HodlPerformancePercent:0.00}%" : "INDISPONIBLE";
            var gapText = hasPerformance ? $"{(lpVsHodl >= 0 ? "+" : string.Empty)}{lpVsHodl:0.00}%" : "INDISPONIBLE";
            // Dollar amounts use the invariant culture, so 1234.5 always renders as "$1,234.50"
            // whatever the machine's regional settings.
            var feeGeneratedText = _snapshot.HasTotalFeesGeneratedData ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "${0:N2}", _snapshot.TotalFeesGenerated) : "INDISPONIBLE";
            var feeGeneratedDetail = _snapshot.HasUnclaimedFeesData ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "${0:N2} non réclamés", _snapshot.UnclaimedFees) : "Non réclamés indisponibles";
            grid.Controls.Add(MetricCard("PERFORMANCE LP", lpPerformanceText, hasLpPerformance ? "Période observée source" : "Donnée source indisponible", hasLpPerformance ? Accent : TextMuted, 24f), 0, 0);
            var hodlComparisonAssetLabel = (!string.IsNullOrWhiteSpace(_snapshot.Position.Token0Symbol) && !string.IsNullOrWhiteSpace(_snapshot.Position.Token1Symbol))
                ? _snapshot.Position.Token0Symbol + " + " + _snapshot.Position.Token1Symbol + " sans LP"
                : "Deux tokens de la paire sans LP";
            // The HODL card always uses the accent colour, even when its value is unavailable.
            grid.Controls.Add(MetricCard("PERFORMANCE HODL", hodlText, hasPerformance ? hodlComparisonAssetLabel : "Comparaison HODL non intégrée", Accent, 24f), 1, 0);
            // The gap card turns to the warning colour only when a comparison exists and the LP is
            // behind. A gap of exactly zero counts as "devant".
            grid.Controls.Add(MetricCard("ÉCART LP / HODL", gapText, hasPerformance ? (lpVsHodl >= 0 ? "LP actuellement devant" : "LP actuellement derrière") : "Donnée indisponible", hasPerformance && lpVsHodl < 0 ? Warning : Accent, 24f), 2, 0);
            var feeStateForCard = LPGuardians.Services.LpPnlEducationFormatter.FeeStateLabel(_snapshot);
            // The colour depends on exact string equality with the formatter's label. "ANOMALIE
            // SOURCE" maps to warning, "INDISPONIBLE" to muted, and any other label to accent.
            var feeCardColor = feeStateForCard == "ANOMALIE SOURCE" ? Warning : (feeStateForCard == "INDISPONIBLE" ? TextMuted : Accent);
            grid.Controls.Add(MetricCard("FRAIS GÉNÉRÉS", feeGeneratedText, feeGeneratedDetail, feeCardColor, 24f), 3, 0);
            main.Controls.Add(grid, 0, 1);
            var analysesMain = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Bg,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // Comparison column takes 58% of the width and the diagnostic column 42%.
            analysesMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            analysesMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            var comparePanel = CardPanel();
            comparePanel.Margin = new Padding(0, 0, 10, 0);
            comparePanel.Padding = new Padding(22);
            var compareContent = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = Panel,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // Rows: title, pair/position line, the 112 px value block, then the reading text
            // filling the rest.
            compareContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            compareContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            compareContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
            compareContent.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            compareContent.Controls.Add(new Label { Text = "LP contre HODL", Dock = DockStyle.Fill, ForeColor = TextMain, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Semibold", 15, FontStyle.Bold) }, 0, 0);
            compareContent.Controls.Add(new Label { Text = _snapshot.Position.Pair + " • Position #" + _snapshot.Position.Id, Dock = DockStyle.Fill, ForeColor = TextMuted, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 10.5f) }, 0, 1);
            // Like `lpVsHodl`, the value gap is forced to 0 without a comparison and is then only
            // shown when `hasPerformance` is true.
            var hodlValueGap = hasPerformance ? _snapshot.LpVsHodlPerformanceValueGap : 0m;
            var lpCurrentValueText = _snapshot.HasPortfolioValueData ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "${0:N2}", _snapshot.PortfolioValue) : "INDISPONIBLE";
            var hodlEstimatedValueText = hasPerformance ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "${0:N2}", _snapshot.HodlEstimatedValue) : "INDISPONIBLE";
            // The sign is written into the format string and the magnitude passed through
            // `Math.Abs`, so -12.34 prints as "-$12.34" rather than "$-12.34". Zero prints as
            // "+$0.00".
            var gapValueText = hasPerformance ? string.Format(System.Globalization.CultureInfo.InvariantCulture, hodlValueGap < 0 ? "-${0:N2}" : "+${0:N2}", Math.Abs(hodlValueGap)) : "INDISPONIBLE";
            var pnlExplanation = LPGuardians.Services.LpPnlEducationFormatter.BuildExplanation(_snapshot);
            compareContent.Controls.Add(new Label { Text = $"VALEUR ACTUELLE\n\nLP                         {lpCurrentValueText}\nHODL estimé                {hodlEstimatedValueText}\nÉcart                       {gapValueText}", Dock = DockStyle.Fill, Padding = new Padding(0, 10, 0, 0), ForeColor = TextMuted, Font = new Font("Segoe UI", 10.5f) }, 0, 2);
            // Three texts are possible: ahead (gap ≥ 0), behind, or no comparison. Each one embeds
            // the formatter's PnL explanation between its fixed sentences.
            var analysisReadingText = hasPerformance
                ? (lpVsHodl >= 0
                    ? "Lecture Guardian\n\nLa LP surperforme actuellement la stratégie HODL sur la période observée. Guardian conserve néanmoins une approche prudente avant toute décision de rééquilibrage.\n\n" + pnlExplanation + "\n\nLe moteur tiendra aussi compte de la volatilité, du temps passé hors range, du slippage et du coût des rééquilibrages."
                    : "Lecture Guardian\n\nLa LP reste actuellement derrière la stratégie HODL sur la période observée. Guardian poursuit l'observation avant toute décision de rééquilibrage.\n\n" + pnlExplanation + "\n\nLe moteur tiendra aussi compte de la volatilité, du temps passé hors range, du slippage et du coût des rééquilibrages.")
                : "Lecture Guardian\n\nLa comparaison HODL n'est pas encore disponible avec les données réelles actuelles. LP Guardians n'affiche donc aucune estimation HODL artificielle.\n\n" + pnlExplanation + "\n\nLa décision Guardian utilise uniquement les données réellement disponibles : range, frais et PnL de la position.";
            // The host scrolls while the auto-sized label grows downward, so long reading text
            // stays reachable within the fixed layout row.
            var analysisReadingHost = new Panel { Dock = DockStyle.Fill, BackColor = Panel, AutoScroll = true, Margin = new Padding(0), Padding = new Padding(0) };
            var analysisReadingLabel = new Label
            {
                Text = analysisReadingText,
                AutoSize = true,
                Location = new Point(0, 12),
                ForeColor = TextMuted,
                Font = new Font("Segoe UI", 10.5f)
            };
            // The handler keeps the wrap width in step with the host, and the direct call sets it
            // once before any resize happens. C# allows calling the local function before the line
            // that declares it.
            analysisReadingHost.Resize += (_, _) => ResizeAnalysisReadingLabel();
            analysisReadingHost.Controls.Add(analysisReadingLabel);
            ResizeAnalysisReadingLabel();
            // Wraps the label at the host width, less a vertical scroll bar, so only vertical
            // scrolling is ever needed.
            void ResizeAnalysisReadingLabel()
                => analysisReadingLabel.MaximumSize = new Size(Math.Max(1, analysisReadingHost.ClientSize.Width - SystemInformation.VerticalScrollBarWidth), 0);
            compareContent.Controls.Add(analysisReadingHost, 0, 3);
            comparePanel.Controls.Add(compareContent);
            analysesMain.Controls.Add(comparePanel, 0, 0);
            var diagnosticPanel = CardPanel();
            // The diagnostic card has a 650 px minimum height, so its rows keep their space even
            // when the window is short.
            diagnosticPanel.MinimumSize = new Size(0, 650);
            diagnosticPanel.Margin = new Padding(10, 0, 0, 0);
            diagnosticPanel.Padding = new Padding(22);
            var diagContent = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                BackColor = Panel,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            diagContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            // The 74 px row holds the large 28-point score label.
            diagContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
            diagContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            diagContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
            diagContent.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            diagContent.Controls.Add(new Label { Text = "Diagnostic Guardian", Dock = DockStyle.Fill, ForeColor = TextMain, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Semibold", 15, FontStyle.Bold) }, 0, 0);
            // The score appears only with sufficient data; otherwise "--" in the muted colour. A
            // Low risk level is shown in the accent colour, and every other level in warning.
            diagContent.Controls.Add(new Label { Text = !d.HasSufficientData ? $"-- / 100" : $"{d.Score} / 100", Dock = DockStyle.Fill, ForeColor = !d.HasSufficientData ? TextMuted : d.RiskLevel == LPGuardians.Models.GuardianRiskLevel.Low ? Accent : Warning, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Semibold", 28, FontStyle.Bold) }, 0, 1);
            // Low and Medium have their own headlines. Any other risk level, including values
            // added later to the enum, falls to the reassess headline.
            var diagAnalysesHeadline = !d.HasSufficientData ? "DONNÉES RANGE INDISPONIBLES" : d.RiskLevel switch
            {
                LPGuardians.Models.GuardianRiskLevel.Low => "POSITION STABLE",
                LPGuardians.Models.GuardianRiskLevel.Medium => "POSITION À SURVEILLER",
                _ => "POSITION À RÉÉVALUER"
            };
            diagContent.Controls.Add(new Label { Text = diagAnalysesHeadline, Dock = DockStyle.Fill, ForeColor = TextMain, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold) }, 0, 2);
            // The range status needs range-state data. Without it, the status shows unavailable
            // rather than deriving an answer from `IsInRange`.
            var rangeRisk = !_snapshot.HasRangeStateData ? "INDISPONIBLE" : (_snapshot.Position.IsInRange ? "OK" : "HORS RANGE");
            var diagAnalysesFeeRisk = LPGuardians.Services.LpPnlEducationFormatter.FeeStateLabel(_snapshot);
            // Market data is requested from the provider on every page build, and only its compact
            // 7-day volatility text is used.
            var analysesMarketData = _dataProvider.GetMarketDataSnapshot();
            var analysesVol7Text = LPGuardians.Services.MarketVolatilityFormatter.Compact7d(analysesMarketData);
            // Maps the same risk level as the headline to a rebalancing-risk word, with the same
            // fallback for unlisted levels.
            var rebalanceRisk = !d.HasSufficientData ? "INDISPONIBLE" : d.RiskLevel switch
            {
                LPGuardians.Models.GuardianRiskLevel.Low => "FAIBLE",
                LPGuardians.Models.GuardianRiskLevel.Medium => "MODÉRÉ",
                _ => "ÉLEVÉ"
            };
            diagContent.Controls.Add(new Label { Text = $"Range active                 {rangeRisk}\nFrais générés               {diagAnalysesFeeRisk}\nSur-rééquilibrage            {rebalanceRisk}\nVolatilité marché 7 j       {analysesVol7Text}", Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0), ForeColor = TextMuted, Font = new Font("Segoe UI", 10.5f) }, 0, 3);
            // The decision text uses the same colour rule as the score, so both change together
            // with the risk level.
            diagContent.Controls.Add(new Label { Text = "Décision actuelle\n\n" + d.Summary + "\n\n" + d.Explanation, Dock = DockStyle.Fill, Padding = new Padding(0, 14, 0, 0), ForeColor = !d.HasSufficientData ? TextMuted : d.RiskLevel == LPGuardians.Models.GuardianRiskLevel.Low ? Accent : Warning, Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold) }, 0, 4);
            diagnosticPanel.Controls.Add(diagContent);
            analysesMain.Controls.Add(diagnosticPanel, 1, 0);
            // The diagnostic column is added to row 2 of the outer table.
            main.Controls.Add(analysesMain, 0, 2);
            return p;
        }
    }
}
