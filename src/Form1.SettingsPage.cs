/*
 * Builds the read-only settings page of the main form. The page has a header with a title, a
 * global-settings button and a status badge, then a row of four metric cards, then two
 * side-by-side cards that list strategy, security and data-source values. BuildSettingsPage reads
 * every settings and market snapshot once, into locals, and all cards and rows take their text and
 * colors from those locals. Because of that, the page only shows new values after it is rebuilt,
 * which the global-settings button does through BuildUi. SettingsRow, MetricCard, CardPanel and
 * Badge are the shared building blocks, and the form's Dispose, InitializeComponent and
 * HasAvailablePosition sit alongside them.
 */
using System.Drawing;
using LPGuardians.Engine;
using LPGuardians.Models;
using LPGuardians.Services;

namespace LPGuardians;

public partial class Form1 : Form
{
    /// <summary>
    /// Each call creates a fresh control tree and returns its root panel. Nothing on the page
    /// refreshes by itself, so displayed values stay as they were at build time until the caller
    /// rebuilds the page.
    /// </summary>
    private Control BuildSettingsPage()
    {
        Panel page = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Bg,
            Padding = new Padding(28, 22, 28, 28)
        };

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Bg,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        // Row heights are 112 px for the header, 168 px for the metric cards, and the remaining
        // space for the two-column area. The header button at y 72 with height 34 ends at 106, so
        // it fits inside the 112 px row.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 168));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        page.Controls.Add(layout);

        Panel header = new() { Dock = DockStyle.Fill, BackColor = Bg };
        header.Controls.Add(new Label
        {
            Text = "Paramètres",
            AutoSize = true,
            Location = new Point(0, 4),
            ForeColor = TextMain,
            Font = new Font("Segoe UI Semibold", 22, FontStyle.Bold)
        });
        header.Controls.Add(new Label
        {
            Text = "Configuration du moteur Guardian, du wallet et des règles de sécurité",
            AutoSize = true,
            Location = new Point(3, 44),
            ForeColor = TextMuted,
            Font = new Font("Segoe UI", 10.5f)
        });

        // The header has no final width yet, so this starting X is provisional and the Resize
        // handler below corrects it. Math.Max keeps X at 0 or more when the header is narrower
        // than the button.
        Button globalSettingsButton = new()
        {
            Text = "Configuration globale",
            Width = 190,
            Height = 34,
            FlatStyle = FlatStyle.Flat,
            BackColor = Panel2,
            ForeColor = TextMain,
            Cursor = Cursors.Hand,
            Location = new Point(Math.Max(0, header.ClientSize.Width - 190), 72),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        globalSettingsButton.FlatAppearance.BorderSize = 0;
        // The UI is rebuilt only after ShowGlobalSettingsEditor returns, so every snapshot is read
        // again with the edited values. ShowPage then brings the user back to the settings page
        // inside the newly built UI.
        globalSettingsButton.Click += (_, _) =>
        {
            ShowGlobalSettingsEditor(null);
            BuildUi();
            ShowPage("settings");
        };
        // Keeps the button flush with the right edge. For example, a header 900 px wide puts it at
        // X = 900 - 190 = 710.
        header.Resize += (_, _) =>
        {
            globalSettingsButton.Location = new Point(
                Math.Max(0, header.ClientSize.Width - globalSettingsButton.Width),
                72);
        };
        header.Controls.Add(globalSettingsButton);

        // The badge sits at y 12, above the button at y 72. Its width is raised from Badge's 140
        // px to 160 px, and the right-edge formula uses that new width.
        Label badge = Badge("SÉCURITÉ ACTIVE", Accent);
        badge.Width = 160;
        badge.Location = new Point(Math.Max(0, header.ClientSize.Width - badge.Width), 12);
        badge.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        header.Resize += (_, _) =>
        {
            badge.Location = new Point(Math.Max(0, header.ClientSize.Width - badge.Width), 12);
        };

        header.Controls.Add(badge);
        layout.Controls.Add(header, 0, 0);

        // Cartes du haut mises à jour depuis les réglages chargés.
        TableLayoutPanel cards = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            Padding = new Padding(0, 8, 0, 14),
            Margin = new Padding(0)
        };
        // Four equal 25% columns, one for each metric card added below at columns 0 to 3.
        for (int i = 0; i < 4; i++)
        {
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        }

        // Each snapshot is taken once here. The market regime is derived from this same market
        // data read, so the price row and the regime row always describe the same snapshot.
        GuardianSettingsSnapshot settings = CurrentSettings;
        GuardianGlobalSettings globalSettings = GlobalSettings;
        PositionStrategySettingsSnapshot positionSettings = CurrentPositionStrategySettings;
        MarketDataSnapshot marketData = _dataProvider.GetMarketDataSnapshot();
        MarketRegimeAnalysisSnapshot marketRegimeAnalysis = MarketRegimeAnalyzer.Analyze(marketData);
        VacationModePolicyEvaluation vacationModeEvaluation = EvaluateVacationModePolicy();
        DataSourcesSnapshot dataSources = CurrentDataSources;
        // Exactly 1 hour gets the singular wording. Any other value uses the 0.# format, so 2
        // gives "2 HEURES" and 1.5 gives "1.5 HEURES", with the decimal separator following the
        // current culture.
        string safetyDelayCardValue = positionSettings.SafetyDelay.TotalHours == 1
            ? "1 HEURE"
            : $"{positionSettings.SafetyDelay.TotalHours:0.#} HEURES";

        // The wallet card turns Warning when no wallet is connected. The transactions card turns
        // Warning when real transactions are enabled. The mode and delay cards always use Accent.
        cards.Controls.Add(MetricCard("MODE", globalSettings.OperatingMode.ToUpperInvariant(), "Aucune exécution réelle", Accent, 21), 0, 0);
        cards.Controls.Add(MetricCard("WALLET", settings.WalletStatus, settings.WalletConnected ? "Lecture seule active" : "Lecture seule indisponible", settings.WalletConnected ? Accent : Warning, 24), 1, 0);
        cards.Controls.Add(MetricCard("TRANSACTIONS", settings.TransactionStatus, "Protection développement", settings.RealTransactionsEnabled ? Warning : Accent, 24), 2, 0);
        cards.Controls.Add(MetricCard("DÉLAI SÉCURITÉ", safetyDelayCardValue, "Anti sur-rééquilibrage", Accent, 24), 3, 0);

        layout.Controls.Add(cards, 0, 1);

        // AutoScroll lets the user reach the bottom of the left card, whose minimum height of 1020
        // px can be taller than the space left in the window.
        TableLayoutPanel twoCol = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            AutoScroll = true,
            BackColor = Bg,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        twoCol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        twoCol.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

        Panel left = CardPanel();
        // The 1020 px minimum covers the left table's 44 px heading plus nine 100 px rows (944 px)
        // plus 22 px of padding on each side (988 px).
        left.MinimumSize = new Size(0, 1020);
        left.Margin = new Padding(0, 0, 10, 0);
        left.Padding = new Padding(22);

        TableLayoutPanel leftTable = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 10,
            BackColor = Panel,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        leftTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        // Row 0 holds the heading and button. Rows 1 to 9 each hold one SettingsRow, in the order
        // they are added below.
        for (int i = 0; i < 9; i++) leftTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));

        TableLayoutPanel leftHeader = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Panel,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        leftHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The edit button gets a fixed 170 px column, and the title takes the rest of the width.
        leftHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));

        leftHeader.Controls.Add(new Label
        {
            Text = "Réglages Guardian et position",
            Dock = DockStyle.Fill,
            ForeColor = TextMain,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", 15, FontStyle.Bold)
        }, 0, 0);

        Button positionSettingsButton = PositionSettingButton("Modifier les réglages", false);
        positionSettingsButton.Margin = new Padding(8, 2, 0, 2);
        // The lambda captures the positionSettings snapshot read when the page was built. The
        // editor is given that snapshot, not a fresh read.
        positionSettingsButton.Click += (_, _) => ShowPositionStrategySettingsEditor(positionSettings);
        leftHeader.Controls.Add(positionSettingsButton, 1, 0);

        leftTable.Controls.Add(leftHeader, 0, 0);

        string positionSafetyDelayText = positionSettings.SafetyDelay.TotalHours == 1
            ? "1 heure"
            : $"{positionSettings.SafetyDelay.TotalHours:0.#} heures";
        string positionOutOfRangeDelayText = positionSettings.OutOfRangeConfirmationDelay.TotalHours == 1
            ? "1 heure"
            : $"{positionSettings.OutOfRangeConfirmationDelay.TotalHours:0.#} heures";
        // Blank or whitespace symbols fall back to generic placeholders so the allocation text
        // never shows empty names. For example, symbols A and B with 60 and 40 give "A 60% / B
        // 40%".
        string token0Symbol = string.IsNullOrWhiteSpace(positionSettings.Token0Symbol) ? "TOKEN 0" : positionSettings.Token0Symbol;
        string token1Symbol = string.IsNullOrWhiteSpace(positionSettings.Token1Symbol) ? "TOKEN 1" : positionSettings.Token1Symbol;
        string targetAllocationText = $"{token0Symbol} {positionSettings.TargetToken0AllocationPercent:0.#}% / {token1Symbol} {positionSettings.TargetToken1AllocationPercent:0.#}%";
        // For example, a cost of 12.5 and a slippage of 0.5 produce "$12.50 max • 0.50% slippage".
        string transitionLimitsText = $"${positionSettings.MaxEstimatedTransitionCostUsd:0.00} max • {positionSettings.MaxSlippagePercent:0.00}% slippage";

        string strategyGoalLabel = positionSettings.StrategyGoalDisplayName;
        // AccumulateToken names the accumulation token, or NON CONFIGUREE when it is blank.
        // BalancedExposure gets a fixed sentence. Any other goal falls through to the fee-yield
        // sentence. The fee target is then appended in every case.
        string strategyGoalDescription = positionSettings.StrategyGoal == PositionStrategyGoal.AccumulateToken
            ? "Accumulation cible : " + (string.IsNullOrWhiteSpace(positionSettings.AccumulationTokenSymbol)
                ? "NON CONFIGUREE"
                : positionSettings.AccumulationTokenSymbol) + "."
            : positionSettings.StrategyGoal == PositionStrategyGoal.BalancedExposure
                ? "Guardian privilegie une exposition plus equilibree."
                : "Guardian privilegie le rendement des fees sans token favori.";
        string feeTargetText = string.IsNullOrWhiteSpace(positionSettings.FeeTargetTokenSymbol)
            ? "NON CONFIGURE"
            : positionSettings.FeeTargetTokenSymbol;
        strategyGoalDescription += " • Fees cible : " + feeTargetText + ".";

        leftTable.Controls.Add(SettingsRow("Objectif stratégique", strategyGoalLabel, strategyGoalDescription, Accent), 0, 1);
        leftTable.Controls.Add(SettingsRow("Mode de fonctionnement", globalSettings.OperatingMode, "Analyse et simulation uniquement.", Accent), 0, 2);
        leftTable.Controls.Add(SettingsRow("Délai de sécurité", positionSafetyDelayText, "Confirmation hors range : " + positionOutOfRangeDelayText + ".", Accent), 0, 3);
        // When SimulationOnly is set, the value reads "SIMULATION UNIQUEMENT" whatever
        // settings.AutoRebalanceStatus says. This row is always drawn in the Warning color.
        leftTable.Controls.Add(SettingsRow("Auto-rééquilibrage", positionSettings.SimulationOnly ? "SIMULATION UNIQUEMENT" : settings.AutoRebalanceStatus, positionSettings.RebalanceWhenOutOfRange ? "Sortie de range → simulation." : "Simulation hors range désactivée.", Warning), 0, 4);
        // Each known status maps to a French label, and any unlisted value falls back to
        // INCOMPLET. ReadyForSimulation is colored Accent, Inactive is muted, and every other
        // status is Warning.
        leftTable.Controls.Add(SettingsRow("Mode vacances", vacationModeEvaluation.Status switch { VacationModePolicyStatus.Inactive => "INACTIF", VacationModePolicyStatus.Waiting => "EN ATTENTE", VacationModePolicyStatus.Incomplete => "INCOMPLET", VacationModePolicyStatus.Blocked => "BLOQUÉ", VacationModePolicyStatus.ReadyForSimulation => "PRÊT POUR SIMULATION", _ => "INCOMPLET" }, vacationModeEvaluation.Summary + " • " + vacationModeEvaluation.Detail, vacationModeEvaluation.Status == VacationModePolicyStatus.ReadyForSimulation ? Accent : vacationModeEvaluation.Status == VacationModePolicyStatus.Inactive ? TextMuted : Warning), 0, 5);
        leftTable.Controls.Add(SettingsRow("Largeur de range cible", $"{positionSettings.TargetRangeWidthPercent:0.#}%", "Largeur des scénarios.", Accent), 0, 6);
        // When the target allocation is invalid, the description changes to the 100% rule and the
        // value turns Warning, but the allocation text is still shown as-is.
        leftTable.Controls.Add(SettingsRow("Allocation cible", targetAllocationText, positionSettings.HasValidTargetAllocation ? "Cible des scénarios." : "Allocation invalide : total 100% requis.", positionSettings.HasValidTargetAllocation ? Accent : Warning), 0, 7);
        leftTable.Controls.Add(SettingsRow("Seuil d'alerte de range", $"{positionSettings.RangeAlertThresholdPercent:0.#}%", "Alerte avant la borne.", Accent), 0, 8);
        leftTable.Controls.Add(SettingsRow("Limites de simulation", transitionLimitsText, "Plafonds coût / slippage.", Accent), 0, 9);

        left.Controls.Add(leftTable);
        twoCol.Controls.Add(left, 0, 0);

        Panel right = CardPanel();
        // The 650 px minimum covers the fixed rows, 44 + 4×88 + 120 + 88 = 604 px, plus 44 px of
        // padding. The last row takes whatever height is left.
        right.MinimumSize = new Size(0, 650);
        right.Margin = new Padding(10, 0, 0, 0);
        right.Padding = new Padding(22);

        TableLayoutPanel rightTable = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 8,
            BackColor = Panel,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        rightTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        rightTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        rightTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        rightTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        rightTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        // Row 5 is taller because the market regime text combines a summary, a confidence score
        // and guidance.
        rightTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
        rightTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        rightTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        rightTable.Controls.Add(new Label
        {
            Text = "Sécurité et données",
            Dock = DockStyle.Fill,
            ForeColor = TextMain,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", 15, FontStyle.Bold)
        }, 0, 0);
        // The value turns Warning when the stored-recovery-phrase flag is true.
        rightTable.Controls.Add(SettingsRow("Phrase de récupération", settings.RecoveryPhraseStatus, "LP Guardians ne doit jamais demander ni enregistrer une seed phrase.", settings.RecoveryPhraseStored ? Warning : Accent), 0, 1);
        rightTable.Controls.Add(SettingsRow("Wallet", dataSources.Wallet.DisplayStatus, dataSources.Wallet.Message, dataSources.Wallet.IsUsable ? Accent : Warning), 0, 2);
        rightTable.Controls.Add(SettingsRow("Position LP", dataSources.LiquidityPosition.DisplayStatus, dataSources.LiquidityPosition.Message, dataSources.LiquidityPosition.IsUsable ? Accent : Warning), 0, 3);

        // With a reference price, the text is the symbol, the price in N2 format, the source, and
        // the UTC timestamp formatted as-is with a literal UTC suffix, or "heure inconnue" when no
        // time is known. Without a price, the row shows the market data source's message instead.
        string marketDataValue = marketData.HasReferencePrice
            ? $"{marketData.ReferenceSymbol}  ${marketData.ReferencePrice.GetValueOrDefault():N2} • {marketData.SourceName} • {marketData.LastUpdatedUtc?.ToString("HH:mm 'UTC'") ?? "heure inconnue"}"
            : dataSources.MarketData.Message;

        rightTable.Controls.Add(SettingsRow("Données marché", dataSources.MarketData.DisplayStatus, marketDataValue, dataSources.MarketData.IsUsable ? Accent : Warning), 0, 4);
        // An Unknown regime shows only the analyzer's explanation. Any other regime shows the
        // summary, the confidence percentage and the strategy guidance.
        string marketRegimeText = marketRegimeAnalysis.Regime == MarketRegime.Unknown
            ? marketRegimeAnalysis.Explanation
            : $"{marketRegimeAnalysis.Summary} • Confiance {marketRegimeAnalysis.ConfidenceScore}% / {marketRegimeAnalysis.StrategyGuidance}";

        // Bull and Range are colored Accent. Bear and every other value, Unknown included, are
        // colored Warning.
        Color marketRegimeColor = marketRegimeAnalysis.Regime switch
        {
            MarketRegime.Bear => Warning,
            MarketRegime.Bull => Accent,
            MarketRegime.Range => Accent,
            _ => Warning
        };

        rightTable.Controls.Add(SettingsRow("Régime de marché", marketRegimeAnalysis.DisplayName, marketRegimeText, marketRegimeColor), 0, 5);
        rightTable.Controls.Add(SettingsRow("Transactions réelles", settings.TransactionStatus, "Aucune transaction réelle ne doit être exécutée pendant le développement.", settings.RealTransactionsEnabled ? Warning : Accent), 0, 6);

        rightTable.Controls.Add(new Label
        {
            Text = "NON-CUSTODIAL\nLa sécurité reste prioritaire sur l'automatisation. Toute future exécution restera séparée, vérifiable et explicitement activée.",
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 6, 0, 0),
            ForeColor = Accent,
            Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold)
        }, 0, 7);

        right.Controls.Add(rightTable);
        twoCol.Controls.Add(right, 1, 0);

        // The two-column area goes in row 2, which has the 100% row style, so it takes all the
        // height left under the header and the cards.
        layout.Controls.Add(twoCol, 0, 2);
        return page;
    }

    /// <summary>
    /// Builds a row that fills its parent cell, so its height comes from the caller's row style
    /// (100 px on the left, mostly 88 px on the right). The left 58% stacks a 26 px title over the
    /// description, and the right 42% shows the value right-aligned in the given color.
    /// </summary>
    private Control SettingsRow(string title, string value, string description, Color valueColor)
    {
        TableLayoutPanel row = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Panel2,
            Margin = new Padding(0, 2, 0, 2),
            Padding = new Padding(14, 6, 14, 6)
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));

        TableLayoutPanel text = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Panel2,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        text.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        text.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        text.Controls.Add(new Label
        {
            Text = title,
            Dock = DockStyle.Fill,
            ForeColor = TextMain,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold)
        }, 0, 0);

        text.Controls.Add(new Label
        {
            Text = description,
            Dock = DockStyle.Fill,
            ForeColor = TextMuted,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 10)
        }, 0, 1);

        row.Controls.Add(text, 0, 0);
        row.Controls.Add(new Label
        {
            Text = value,
            Dock = DockStyle.Fill,
            ForeColor = valueColor,
            TextAlign = ContentAlignment.MiddleRight,
            Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold)
        }, 1, 0);

        return row;
    }

    /// <summary>
    /// The 16 px right margin spaces neighbouring cards apart. The value font defaults to 24, and
    /// the MODE card passes 21.
    /// </summary>
    private Panel MetricCard(string title, string value, string sub, Color valueColor, float valueFontSize = 24)
    {
        Panel card = CardPanel();
        card.Margin = new Padding(0, 0, 16, 0);
        card.Padding = new Padding(16);

        // Docking runs from the last control added, so only the value docks at the top: the
        // title sits in the value's 24 px top padding, and the subtitle's text starts 6 px below
        // the value's 58 px.
        card.Controls.Add(new Label
        {
            Text = title,
            AutoSize = true,
            Location = new Point(card.Padding.Left, card.Padding.Top),
            ForeColor = TextMuted,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
        });

        card.Controls.Add(new Label
        {
            Text = value,
            Dock = DockStyle.Top,
            Height = 82,
            Padding = new Padding(0, 24, 0, 0),
            ForeColor = valueColor,
            Font = new Font("Segoe UI Semibold", valueFontSize, FontStyle.Bold)
        });

        // This 88 px top padding is tied to the value label's 82 px height above. Changing one
        // without the other makes the subtitle overlap the value or drift away from it.
        card.Controls.Add(new Label
        {
            Text = sub,
            Dock = DockStyle.Fill,
            ForeColor = TextMuted,
            Padding = new Padding(0, 88, 0, 0),
            Font = new Font("Segoe UI", 10.5f)
        });

        return card;
    }

    /// <summary>
    /// Base card that fills its cell with the Panel background. Callers override Margin and
    /// Padding, such as 16 px in MetricCard and 22 px for the two settings columns.
    /// </summary>
    private Panel CardPanel()
    {
        return new Panel
        {
            BackColor = Panel,
            Dock = DockStyle.Fill,
            Margin = new Padding(6),
            Padding = new Padding(18)
        };
    }

    /// <summary>
    /// Returns a 32 px heading label docked to the top of its parent.
    /// </summary>
    private Label SectionTitle(string text)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Top,
            Height = 32,
            ForeColor = TextMain,
            Font = new Font("Segoe UI Semibold", 12, FontStyle.Bold)
        };
    }

    /// <summary>
    /// Returns a fixed 140×30 label with centered text. Callers may resize it, as the header does
    /// by widening it to 160 px.
    /// </summary>
    private Label Badge(string text, Color color)
    {
        return new Label
        {
            Text = text,
            Width = 140,
            Height = 30,
            BackColor = Panel2,
            ForeColor = color,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold)
        };
    }

    /// <summary>
    /// Releases the components container created in InitializeComponent, only when called with
    /// disposing true, and then lets the base form dispose itself.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Creates the components container that Dispose releases, turns on font-based auto-scaling,
    /// and sets an 800×450 client size and a caption.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(800, 450);
        Text = "Form1";
    }

    /// <summary>
    /// True when the data provider returns at least one portfolio snapshot. Each read of this
    /// property calls the provider again, and nothing is cached.
    /// </summary>
    private bool HasAvailablePosition => _dataProvider.GetPortfolioSnapshots().Count > 0;
}
