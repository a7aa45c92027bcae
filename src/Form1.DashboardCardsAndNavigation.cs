/*
 * Builds the dashboard's strategy row, score card, decision card and footer from the current
 * decision and position snapshot, and switches between pages from the side navigation. Each
 * navigation button registers itself in _navButtons under its page key. ShowPage passes the
 * requested key through the commercial access policy, builds a new page, disposes the old one, and
 * then restyles every registered button so only the resolved key is highlighted. Cards show
 * unavailable text or "--" when the liquidity position source is not usable or the snapshot lacks
 * the data they need.
 */
using LPGuardians.Models;
using LPGuardians.Services;

namespace LPGuardians;

public partial class Form1 : Form
{
    /// <summary>
    /// Returns a two-column row split 65/35. The left card holds the position details and the right
    /// card holds the Guardian score.
    /// </summary>
    private Control BuildStrategyRow()
    {
        var decision = CurrentDecision;
        // When this is false, the range state, score header and score text all show unavailable,
        // whatever the snapshot holds.
        var canComputeScore = CurrentDataSources.LiquidityPosition.IsUsable;

        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(0, 0, 0, 12)
        };

        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));

        var strategy = CardPanel();
        strategy.Margin = new Padding(0, 0, 10, 0);
        strategy.Padding = new Padding(18);
        strategy.Controls.Add(SectionTitle($"{_snapshot.Position.Pair} • {_snapshot.Position.Protocol}"));

        // IsInRange is only shown when the source is usable and the snapshot has range state data.
        // Otherwise the label reads INDISPONIBLE.
        var rangeState = !canComputeScore || !_snapshot.HasRangeStateData
            ? "INDISPONIBLE"
            : _snapshot.Position.IsInRange
                ? "DANS LA RANGE"
                : "HORS DE LA RANGE";

        var autoRebalance = _snapshot.Position.AutoRebalanceEnabled
            ? $"{_snapshot.Position.AutoRebalanceProvider} activé"
            : "désactivé";

        // Exactly one hour uses the singular. Any other value goes through the "0.#" format, so 90
        // minutes gives "1.5 heures" (the decimal separator follows the current culture) and 2
        // hours gives "2 heures".
        var safetyDelay = _snapshot.Position.SafetyDelay.TotalHours == 1
            ? "1 heure"
            : $"{_snapshot.Position.SafetyDelay.TotalHours:0.#} heures";

        // A null or whitespace symbol falls back to a generic token label, so the allocation line
        // never starts with an empty name.
        var token0 = string.IsNullOrWhiteSpace(_snapshot.Position.Token0Symbol)
            ? "TOKEN 0"
            : _snapshot.Position.Token0Symbol;

        var token1 = string.IsNullOrWhiteSpace(_snapshot.Position.Token1Symbol)
            ? "TOKEN 1"
            : _snapshot.Position.Token1Symbol;

        // The "0" format rounds each percentage to a whole number, so 49.6 is displayed as 50%.
        var allocationDescription = _snapshot.HasCurrentAllocationData
            ? $"{token0} {_snapshot.Position.Token0AllocationPercent:0}%   •   {token1} {_snapshot.Position.Token1AllocationPercent:0}%"
            : "INDISPONIBLE";

        strategy.Controls.Add(new Label
        {
            Text =
                $"Position #{_snapshot.Position.Id}\n\n" +
                $"Allocation     {allocationDescription}\n" +
                $"État de la range   {rangeState}\n" +
                $"Délai de sécurité  {safetyDelay}\n" +
                $"Auto-rééquilibrage {autoRebalance}",
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 38, 0, 0),
            ForeColor = TextMuted,
            Font = new Font("Segoe UI", 10.5F)
        });

        row.Controls.Add(strategy, 0, 0);

        var score = CardPanel();
        score.Margin = new Padding(10, 0, 0, 0);
        score.Padding = new Padding(18);
        score.Controls.Add(SectionTitle("Score Guardian"));

        // The checks run in a fixed order: source usability first, then HasSufficientData, then
        // the risk level. Any level other than Low or Medium gets the high-risk text.
        var scoreText = !canComputeScore
            ? "DONNÉES INDISPONIBLES\nAucun score calculé"
            : !decision.HasSufficientData
                ? "DONNÉES RANGE INDISPONIBLES\nAucun score Guardian"
                : decision.RiskLevel switch
                {
                    GuardianRiskLevel.Low => "FAIBLE RISQUE DE SUR-RÉÉQUILIBRAGE\nPosition actuellement stable",
                    GuardianRiskLevel.Medium => "RISQUE MODÉRÉ\nSurveillance recommandée",
                    _ => "RISQUE ÉLEVÉ\nSimulation de rééquilibrage recommandée"
                };

        // The muted color is used only when the source is unusable. Low risk uses Accent and every
        // other level uses Warning.
        var scoreColor = !canComputeScore
            ? TextMuted
            : decision.RiskLevel == GuardianRiskLevel.Low
                ? Accent
                : Warning;

        // Uses the same two conditions as scoreText, so the "--" header always appears together
        // with an unavailable message.
        var scoreHeader = new Label
        {
            Text = !canComputeScore || !decision.HasSufficientData ? "-- / 100" : $"{decision.Score} / 100",
            Dock = DockStyle.Top,
            Height = 78,
            Padding = new Padding(0, 30, 0, 0),
            Font = new Font("Segoe UI Semibold", 26F, FontStyle.Bold),
            ForeColor = scoreColor
        };

        score.Controls.Add(scoreHeader);
        score.Controls.Add(new Label
        {
            Text = scoreText,
            Dock = DockStyle.Bottom,
            Height = 72,
            ForeColor = TextMuted,
            Font = new Font("Segoe UI", 10.5F)
        });

        row.Controls.Add(score, 1, 0);

        return row;
    }

    /// <summary>
    /// Builds the decision engine card: the summary in large type, the explanation followed by the
    /// fixed comparison criteria, and a simulation button pinned near the top-right corner.
    /// </summary>
    private Control BuildDecisionArea()
    {
        var decision = CurrentDecision;
        var canComputeScore = CurrentDataSources.LiquidityPosition.IsUsable;

        // This color depends only on HasSufficientData, unlike the simulate button below, which
        // depends on whether the source is usable.
        var decisionColor =
            !decision.HasSufficientData ? TextMuted :
            decision.RiskLevel == GuardianRiskLevel.Low ? Accent : Warning;

        var card = CardPanel();
        card.Dock = DockStyle.Fill;
        card.Padding = new Padding(24);

        card.Controls.Add(SectionTitle("Moteur de décision Guardian"));

        var result = new Label
        {
            Text = decision.Summary,
            AutoSize = true,
            Location = new Point(20, 62),
            Font = new Font("Segoe UI Semibold", 32F, FontStyle.Bold),
            ForeColor = decisionColor
        };

        card.Controls.Add(result);

        var explanation = new Label
        {
            Text =
                decision.Explanation +
                "\n\nAvant de recommander un changement de range, LP Guardians comparera :" +
                "\n• performance de la LP face au HODL des deux tokens de la paire" +
                "\n• frais générés observés face à la perte impermanente" +
                "\n• volatilité des actifs de la paire et direction du marché" +
                "\n• coûts de swap/slippage et fréquence des rééquilibrages" +
                "\n• temps passé hors de la range active",
            Location = new Point(24, 138),
            AutoSize = true,
            MaximumSize = new Size(900, 185),
            ForeColor = TextMuted,
            Font = new Font("Segoe UI", 10.5F)
        };

        card.Controls.Add(explanation);

        // The button is disabled and greyed out when the liquidity position source is not usable.
        var simulate = new Button
        {
            Text = canComputeScore ? "Lancer une simulation" : "Simulation indisponible",
            Width = 185,
            Height = 42,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Location = new Point(20, 70),
            FlatStyle = FlatStyle.Flat,
            BackColor = canComputeScore ? Accent : Panel2,
            ForeColor = canComputeScore ? AccentText : TextMuted,
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
            Cursor = canComputeScore ? Cursors.Hand : Cursors.Default,
            Enabled = canComputeScore
        };

        simulate.FlatAppearance.BorderSize = 0;
        // Right-aligns the button with a 20 px margin, and x never goes below 20. For example, a
        // client width of 600 gives 600 - 185 - 20 = 395, while a width of 150 gives 20. The
        // Resize handler repeats this calculation so the button follows the card's width.
        simulate.Location = new Point(Math.Max(20, card.ClientSize.Width - simulate.Width - 20), 70);
        card.Resize += (_, _) =>
        {
            simulate.Location = new Point(Math.Max(20, card.ClientSize.Width - simulate.Width - 20), 70);
        };

        // The handler uses the decision captured when the card was built, not one read at click
        // time. It only shows a message box and runs no transaction.
        simulate.Click += (_, _) =>
        {
            MessageBox.Show(
                $"Décision actuelle : {decision.Summary}\n" +
                $"Score Guardian : {decision.Score}/100\n\n" +
                "Mode simulation uniquement. Aucune transaction réelle n’est exécutée.",
                "LP Guardians",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        };

        card.Controls.Add(simulate);

        return card;
    }

    /// <summary>
    /// The footer shows the version text, the operating mode from GlobalSettings, and a reminder
    /// that real execution is disabled.
    /// </summary>
    private Control BuildFooter()
    {
        var footer = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Bg
        };

        footer.Controls.Add(new Label
        {
            Text = $"LP Guardians v1.1.0 • {GlobalSettings.OperatingMode} • Exécution réelle désactivée",
            Dock = DockStyle.Fill,
            ForeColor = TextMuted,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 10.5F)
        });

        return footer;
    }

    /// <summary>
    /// The button is stored in _navButtons under pageKey, replacing any earlier button with the
    /// same key. Clicking it goes through ShowPage, so the access policy applies to every
    /// navigation.
    /// </summary>
    private Button NavButton(string text, string pageKey, bool active)
    {
        var button = new Button
        {
            Text = text,
            Width = 220,
            Height = 42,
            Margin = new Padding(0, 0, 0, 8),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(14, 0, 0, 0),
            FlatStyle = FlatStyle.Flat,
            BackColor = active ? Panel2 : Color.Transparent,
            ForeColor = active ? TextMain : TextMuted,
            Cursor = Cursors.Hand
        };

        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, _) => ShowPage(pageKey);

        _navButtons[pageKey] = button;
        return button;
    }

    private void ShowPage(string pageKey)
    {
        // Before the content host exists, navigation requests are ignored.
        if (_contentHost is null)
        {
            return;
        }

        // The resolved key can differ from the requested one. The resolved key is the one stored
        // in _currentPageKey and highlighted in the navigation.
        pageKey = CommercialUiAccessPolicy.ResolvePage(pageKey, CurrentCommercialAccess);

        // A key with no matching case builds the dashboard. That key is still stored, and no
        // button is highlighted unless one was registered under it.
        var page = pageKey switch
        {
            "dashboard" => BuildDashboard(),
            "positions" => BuildPositionsPage(),
            "first-position" => BuildFirstPositionPage(),
            "analyses" => BuildAnalysesPage(),
            "rebalancing" => BuildRebalancingPage(),
            "history" => BuildHistoryPage(),
            "wallet" => BuildWalletPage(),
            "subscription" => BuildSubscriptionPage(),
            "settings" => BuildSettingsPage(),
            _ => BuildDashboard()
        };

        // Layout is suspended while the old page is removed and the new one added, then a single
        // layout pass runs on resume. The old page is disposed, so its handles are released;
        // continuations still running for it check IsDisposed.
        _contentHost.SuspendLayout();
        // The controls are copied into a list before Clear, so they can still be disposed after
        // they are removed from the host.
        var oldPages = _contentHost.Controls.Cast<Control>().ToList();
        _contentHost.Controls.Clear();
        oldPages.ForEach(oldPage => oldPage.Dispose());
        _contentHost.Controls.Add(page);
        _contentHost.ResumeLayout(performLayout: true);
        _currentPageKey = pageKey;
        // Balance loading for the wallet page starts only after the page has been attached and
        // laid out. The null-conditional call skips it when no loader is set.
        if (page is WalletPagePanel walletPage)
        {
            walletPage.LoadBalanceStatusAsync?.Invoke();
        }
        SetActiveNav(pageKey);
    }

    private void SetActiveNav(string pageKey)
    {
        // Every registered button is restyled using the same active and inactive colors that
        // NavButton applies at creation.
        foreach (var item in _navButtons)
        {
            var active = item.Key == pageKey;
            item.Value.BackColor = active ? Panel2 : Color.Transparent;
            item.Value.ForeColor = active ? TextMain : TextMuted;
        }
    }
}
