/*
 * Builds the main window shell and the dashboard page, and adds two helpers: one for the
 * vacation-mode policy and one for a short-lived wallet balance cache. BuildUi disposes the old
 * controls and builds the sidebar. It then resolves the page key against commercial access and
 * fills the content host with either the subscription page or the dashboard. Vacation-mode
 * evaluation chains several steps into one policy evaluator call: range analysis, the engine
 * decision, market regime, the recommended range, the guardian score and the planner's rebalance
 * operation. The last wallet balance, its address and its read time are shared fields, written
 * together by RememberWalletBalanceSnapshot and read through a reuse policy by
 * TryGetRecentWalletBalanceSnapshot.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LPGuardians.Models;
using LPGuardians.Engine;
using LPGuardians.Services;

namespace LPGuardians
{
public partial class Form1 : Form
    {
        /// <summary>
        /// Returns an Incomplete evaluation, with a French summary and detail, when there is no
        /// active position or no rebalance operation; otherwise defers to
        /// VacationModePolicyEvaluator. Presence and in-range state come from the provider's active
        /// snapshot, while the range, decision and score analyses read the _snapshot field.
        /// </summary>
        private VacationModePolicyEvaluation EvaluateVacationModePolicy()
        {
            var settings = GlobalSettings;
            var positionStrategySettings = CurrentPositionStrategySettings;
            var activeLiquidityPositionSnapshot = _dataProvider.GetActiveLiquidityPositionSnapshot();
            // Checked before any analysis, so none of the engine or market calls run when no
            // position is active.
            if (activeLiquidityPositionSnapshot is null)
            {
                return new VacationModePolicyEvaluation
                {
                    Status = VacationModePolicyStatus.Incomplete,
                    Summary = "INCOMPLET - AUCUNE POSITION",
                    Detail = "Aucune position active ne permet d'evaluer le Mode vacances."
                };
            }

            // The order matters because each step feeds a later one: the range feeds the engine
            // decision, market data feeds the regime, and both feed the recommended range that the
            // guardian score estimate uses.
            var range = PositionRangeAnalyzer.Analyze(_snapshot, positionStrategySettings);
            var decision = _guardianEngine.Evaluate(_snapshot, range);
            var marketData = _dataProvider.GetMarketDataSnapshot();
            var marketRegime = MarketRegimeAnalyzer.Analyze(marketData);
            var marketRegimeRange = MarketRegimeRangeAdvisor.Recommend(
                _snapshot,
                positionStrategySettings,
                marketData,
                marketRegime);
            var currentGuardianScore = RebalancingSimulationEstimator.EstimateGuardianScore(
                _snapshot,
                positionStrategySettings,
                _guardianEngine,
                marketRegimeRange);
            // The planner is asked with a null second argument, and only the first operation of
            // the rebalance type is kept; any other operations are ignored.
            var rebalanceOperation = _operationPlanner
                .GetAvailableOperations(activeLiquidityPositionSnapshot, null, positionStrategySettings)
                .FirstOrDefault(operation => operation.OperationType == LiquidityPositionOperationType.RebalanceLiquidityPosition);

            if (rebalanceOperation is null)
            {
                return new VacationModePolicyEvaluation
                {
                    Status = VacationModePolicyStatus.Incomplete,
                    Summary = "INCOMPLET - REEQUILIBRAGE INDISPONIBLE",
                    Detail = "Aucun reequilibrage read-only exploitable n'est disponible pour cette position."
                };
            }

            // An in-range position counts as zero time out of range without a history lookup.
            // Otherwise the history store is asked by effective key, and its nullable result is
            // passed on unchanged.
            TimeSpan? confirmedOutOfRangeDuration = activeLiquidityPositionSnapshot.Position.IsInRange
                ? TimeSpan.Zero
                : _historyStore.GetConfirmedOutOfRangeDuration(
                    activeLiquidityPositionSnapshot.Position.EffectivePositionKey);

            return VacationModePolicyEvaluator.Evaluate(
                settings,
                positionStrategySettings,
                rebalanceOperation,
                decision,
                range,
                activeLiquidityPositionSnapshot.Position.IsInRange,
                confirmedOutOfRangeDuration,
                currentGuardianScore);
        }

        /// <summary>
        /// Records an automatic read-only simulation only when every guard passes: a real read-only
        /// provider, a policy that allows preparation, and an active position with a non-blank
        /// effective key. Any failed guard returns silently.
        /// </summary>
        private void RecordAutomaticVacationSimulationIfReady()
        {
            if (!IsRealReadOnlyProvider)
            {
                return;
            }

            var policy = EvaluateVacationModePolicy();
            if (!policy.CanPrepareAutomaticSimulation)
            {
                return;
            }

            // The active snapshot is fetched again here, after the policy evaluation that also
            // fetched it.
            var position = _dataProvider.GetActiveLiquidityPositionSnapshot();
            if (position is null || string.IsNullOrWhiteSpace(position.Position.EffectivePositionKey))
            {
                return;
            }

            var settings = CurrentPositionStrategySettings;
            // Built as "#" plus id, a space, then the pair; Trim drops the trailing space when the
            // pair is empty.
            var positionLabel = $"#{position.Position.Id} {position.Position.EffectivePair}".Trim();
            // The key joins a fixed prefix, the position key, the three strategy percentages and
            // the current UTC day with "|". Invariant culture keeps "." as the decimal separator
            // whatever the locale. "0.####" drops trailing zeros and keeps at most four decimals,
            // so widths 12.50 and 33.333333 become "12.5" and "33.3333". With key K and
            // allocations 50/50, the key reads "vacation-simulation|K|12.5|50|50|" followed by the
            // day. It therefore changes when the day or any of these settings changes.
            var recommendationKey = string.Join(
                "|",
                "vacation-simulation",
                position.Position.EffectivePositionKey,
                settings.TargetRangeWidthPercent.ToString("0.####", CultureInfo.InvariantCulture),
                settings.TargetToken0AllocationPercent.ToString("0.####", CultureInfo.InvariantCulture),
                settings.TargetToken1AllocationPercent.ToString("0.####", CultureInfo.InvariantCulture),
                DateTimeOffset.UtcNow.ToString("yyyy-MM-dd"));

            // The stored message is the policy summary and detail, followed by a fixed note that
            // nothing was signed or executed.
            _historyStore.RecordAutomaticSimulation(
                position.Position.EffectivePositionKey,
                positionLabel,
                recommendationKey,
                $"{policy.Summary}. {policy.Detail} Simulation preparee automatiquement en read-only ; aucune signature et aucune transaction executee.");
        }

        /// <summary>
        /// A null snapshot or an address that fails EVM validation is ignored, so the previously
        /// cached trio stays in place. Otherwise all three fields are replaced together, keeping
        /// snapshot, address and read time consistent for the reuse check.
        /// </summary>
        private void RememberWalletBalanceSnapshot(
            WalletBalanceSnapshot? snapshot,
            string walletAddress)
        {
            if (snapshot is null || !EvmAddressValidator.IsValid(walletAddress))
            {
                return;
            }

            _lastWalletBalanceSnapshot = snapshot;
            _lastWalletBalanceWalletAddress = walletAddress;
            _lastWalletBalanceReadUtc = DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// Whether the cached balance may be reused is decided entirely by
        /// WalletBalanceUiReusePolicy.CanReuse. It gets the cached trio, the requested chain and
        /// address, the current UTC time and WalletBalanceUiReuseWindow.
        /// </summary>
        private bool TryGetRecentWalletBalanceSnapshot(
            int chainId,
            string walletAddress,
            out WalletBalanceSnapshot snapshot)
        {
            if (WalletBalanceUiReusePolicy.CanReuse(
                _lastWalletBalanceSnapshot,
                _lastWalletBalanceWalletAddress,
                _lastWalletBalanceReadUtc,
                chainId,
                walletAddress,
                DateTimeOffset.UtcNow,
                WalletBalanceUiReuseWindow))
            {
                snapshot = _lastWalletBalanceSnapshot!;
                return true;
            }

            // On a miss the out value is null despite its non-nullable type, so callers must read
            // it only when the method returns true.
            snapshot = null!;
            return false;
        }

        /// <summary>
        /// Rebuilds the whole window from scratch. The old sidebar and page are removed and
        /// disposed, so any state held in those controls is lost on each rebuild.
        /// </summary>
        private void BuildUi()
        {
            // Paired with ResumeLayout(true) at the end, so the whole rebuilt tree is laid out
            // once instead of after every Add.
            SuspendLayout();
            Text = "LP Guardians";
            BackColor = Bg;
            ForeColor = TextMain;
            MinimumSize = new Size(1180, 720);
            Size = new Size(1440, 900);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10.5F);
            // The controls are copied to a list before Clear, because Clear only detaches them;
            // the copy lets each removed control be disposed afterwards.
            var oldControls = Controls.Cast<Control>().ToList();
            Controls.Clear();
            oldControls.ForEach(oldControl => oldControl.Dispose());

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Bg,
                Padding = new Padding(0)
            };
            // The sidebar column is a fixed 270 pixels and the content column takes all the
            // remaining width.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 270));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(layout);
            layout.Controls.Add(BuildSidebar(), 0, 0);
            _contentHost = new Panel { Dock = DockStyle.Fill, BackColor = Bg, Margin = new Padding(0) };
            // The requested page is resolved against the current commercial access before being
            // stored. Without subscription access this can redirect to "subscription", and the nav
            // highlight built later reads the stored key. BuildSidebar runs before this line, so
            // its highlight is set again from the resolved key.
            string pageKey = CommercialUiAccessPolicy.ResolvePage(_currentPageKey, CurrentCommercialAccess);
            _currentPageKey = pageKey;
            SetActiveNav(pageKey);
            // Only the "subscription" key gets its own page here; any other resolved key builds
            // the dashboard.
            _contentHost.Controls.Add(pageKey == "subscription" ? BuildSubscriptionPage() : BuildDashboard());
            layout.Controls.Add(_contentHost, 1, 0);
            ResumeLayout(true);
        }

        /// <summary>
        /// Lays out five rows: logo (54 px), subtitle (30 px), position selector (92 px),
        /// navigation filling the rest, and a 145 px security card. The selector and the first
        /// seven nav entries appear only with commercial product access.
        /// </summary>
        private Control BuildSidebar()
        {
            Panel side = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(16, 20, 26), Padding = new Padding(18) };
            TableLayoutPanel sideLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                BackColor = Color.FromArgb(16, 20, 26),
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            sideLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            sideLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            sideLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));
            sideLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            sideLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 145));
            side.Controls.Add(sideLayout);

            Label logo = new Label { Text = "LP GUARDIANS", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 16F, FontStyle.Bold), ForeColor = TextMain, TextAlign = ContentAlignment.MiddleLeft };
            sideLayout.Controls.Add(logo, 0, 0);
            Label subtitle = new Label { Text = "Protéger • Optimiser • Surveiller", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10.5F), ForeColor = TextMuted, TextAlign = ContentAlignment.TopLeft };
            sideLayout.Controls.Add(subtitle, 0, 1);

            Panel selectorPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Padding = new Padding(0, 6, 0, 8),
                Margin = new Padding(0)
            };
            Label selectedTitle = new Label { Text = "POSITION SÉLECTIONNÉE", Dock = DockStyle.Top, Height = 22, ForeColor = TextMuted, Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            Panel selectorRow = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 34,
                BackColor = Color.Transparent,
                Margin = new Padding(0)
            };
            Button refreshButton = new()
            {
                Text = "Actualiser",
                Dock = DockStyle.Right,
                Width = 76,
                FlatStyle = FlatStyle.Flat,
                BackColor = Panel2,
                ForeColor = TextMain,
                Cursor = Cursors.Hand,
                Font = new Font("Segoe UI Semibold", 11F),
                Margin = new Padding(6, 0, 0, 0)
            };
            refreshButton.FlatAppearance.BorderSize = 0;
            ComboBox positionSelector = new()
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Panel2,
                ForeColor = TextMain,
                Font = new Font("Segoe UI", 10.5F),
                IntegralHeight = false,
                DropDownHeight = 240
            };
            // Without commercial access the panel is hidden and positions are not even fetched.
            // The empty array then leads to the disabled placeholder below.
            selectorPanel.Visible = HasCommercialProductAccess;

            var positions = HasCommercialProductAccess
                ? _dataProvider.GetPortfolioSnapshots()
                : Array.Empty<PortfolioSnapshot>();

            foreach (var item in positions)
            {
                // Blank fields fall back to defaults. Pair "ETH/USDC", a blank protocol and id
                // "42" give "ETH/USDC • Krystal • #42"; a blank id shows "sans ID".
                string pair = string.IsNullOrWhiteSpace(item.Position.EffectivePair) ? "Position LP" : item.Position.EffectivePair;
                string protocol = string.IsNullOrWhiteSpace(item.Position.Protocol) ? "Krystal" : item.Position.Protocol;
                string positionId = string.IsNullOrWhiteSpace(item.Position.Id) ? "sans ID" : $"#{item.Position.Id}";
                positionSelector.Items.Add(new PositionSelectorItem
                {
                    Key = item.Position.EffectivePositionKey,
                    Label = $"{pair} • {protocol} • {positionId}"
                });
            }

            // The placeholder is a plain string, not a PositionSelectorItem, and no change handler
            // is attached in this branch, so it can never trigger a position switch.
            if (positionSelector.Items.Count == 0)
            {
                positionSelector.Items.Add("Aucune position disponible");
                positionSelector.SelectedIndex = 0;
                positionSelector.Enabled = false;
            }
            else
            {
                // Finds the provider's active key by case-insensitive comparison; when nothing
                // matches, the first entry is shown.
                var selectedIndex = 0;
                for (var index = 0; index < positionSelector.Items.Count; index++)
                {
                    if (positionSelector.Items[index] is PositionSelectorItem selected &&
                        string.Equals(selected.Key, _dataProvider.ActivePositionKey, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = index;
                        break;
                    }
                }

                // SelectedIndex is set before the handler is attached. This keeps the initial
                // selection from calling TrySelectPosition and ShowPage while the sidebar is still
                // being built.
                positionSelector.SelectedIndex = selectedIndex;
                positionSelector.SelectedIndexChanged += (_, _) =>
                {
                    // The page is re-rendered only when the provider accepts the selected key; a
                    // rejected key leaves the current page as it is.
                    if (positionSelector.SelectedItem is PositionSelectorItem selectedItem &&
                        _dataProvider.TrySelectPosition(selectedItem.Key))
                    {
                        ShowPage(_currentPageKey);
                    }
                };
            }
            // The button is disabled while the refresh runs, so repeated clicks cannot start
            // overlapping refreshes. The finally block restores it only if the form is not closing
            // and the button is still attached to a container.
            refreshButton.Click += async (_, _) =>
            {
                refreshButton.Enabled = false;
                refreshButton.Text = "Actualisation...";
                try
                {
                    await RefreshDataAndRestorePageAsync();
                }
                finally
                {
                    if (!IsDisposed && !Disposing && refreshButton.Parent is not null)
                    {
                        refreshButton.Text = "Actualiser";
                        refreshButton.Enabled = true;
                    }
                }
            };
            // WinForms docks the last-added control first. Adding the Fill selector before the
            // right-docked button lets the button claim its 76 px before the selector fills the
            // rest; the same order puts the top title above the bottom-docked row.
            selectorRow.Controls.Add(positionSelector);
            selectorRow.Controls.Add(refreshButton);
            selectorPanel.Controls.Add(selectorRow);
            selectorPanel.Controls.Add(selectedTitle);
            sideLayout.Controls.Add(selectorPanel, 0, 2);

            FlowLayoutPanel nav = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(0, 18, 0, 0), Margin = new Padding(0) };
            // Without commercial access the navigation holds only the subscription entry. Each
            // button's highlight is computed from _currentPageKey as it stands at sidebar build
            // time.
            if (HasCommercialProductAccess)
            {
                nav.Controls.Add(NavButton("Tableau de bord", "dashboard", _currentPageKey == "dashboard"));
                nav.Controls.Add(NavButton("Positions", "positions", _currentPageKey == "positions"));
                nav.Controls.Add(NavButton("Analyses", "analyses", _currentPageKey == "analyses"));
                nav.Controls.Add(NavButton("Laboratoire de rééquilibrage", "rebalancing", _currentPageKey == "rebalancing"));
                nav.Controls.Add(NavButton("Historique", "history", _currentPageKey == "history"));
                nav.Controls.Add(NavButton("Wallet", "wallet", _currentPageKey == "wallet"));
                nav.Controls.Add(NavButton("Paramètres", "settings", _currentPageKey == "settings"));
            }
            nav.Controls.Add(NavButton("Abonnement", "subscription", _currentPageKey == "subscription"));
            sideLayout.Controls.Add(nav, 0, 3);

            Panel security = CardPanel();
            security.Dock = DockStyle.Fill;
            security.Margin = new Padding(0);
            security.Padding = new Padding(14);
            // The body label fills the card with 30 px of top padding, so its text clears the 28
            // px title docked at the top. The operating mode shown is read from GlobalSettings at
            // build time.
            security.Controls.Add(new Label { Text = "Aucune phrase de récupération stockée.\nMode actuel : " + GlobalSettings.OperatingMode + "\nTransactions réelles : désactivées", Dock = DockStyle.Fill, Padding = new Padding(0, 30, 0, 0), ForeColor = TextMuted, Font = new Font("Segoe UI", 10.5F), TextAlign = ContentAlignment.TopLeft });
            security.Controls.Add(new Label { Text = "NON-CUSTODIAL", Dock = DockStyle.Top, Height = 28, ForeColor = Accent, Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold) });
            sideLayout.Controls.Add(security, 0, 4);
            return side;
        }


        /// <summary>
        /// Without an available position the no-position start page replaces the whole dashboard.
        /// Otherwise five rows stack header (70 px), metrics (145 px), strategy (220 px), decision
        /// area (remaining height) and footer (52 px).
        /// </summary>
        private Control BuildDashboard()
        {
            if (!HasAvailablePosition)
            {
                return BuildNoPositionStartPage("dashboard");
            }

            Panel page = new Panel { Dock = DockStyle.Fill, BackColor = Bg, Padding = new Padding(28, 22, 28, 28) };
            TableLayoutPanel main = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, ColumnCount = 1, BackColor = Bg };
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 145));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 220));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            page.Controls.Add(main);
            main.Controls.Add(BuildHeader(), 0, 0);
            main.Controls.Add(BuildMetricRow(), 0, 1);
            main.Controls.Add(BuildStrategyRow(), 0, 2);
            main.Controls.Add(BuildDecisionArea(), 0, 3);
            main.Controls.Add(BuildFooter(), 0, 4);
            return page;
        }

        /// <summary>
        /// The "LP" text badge is always added. When the branding file exists, the 58 px logo is
        /// placed at the origin and brought to the front, covering the 52 px badge.
        /// </summary>
        private Control BuildHeader()
        {
            Panel header = new Panel { Dock = DockStyle.Fill, BackColor = Bg };
            Label badge = new Label { Text = "LP", AutoSize = false, Size = new Size(52, 52), Location = new Point(0, 4), BackColor = Panel2, ForeColor = Accent, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI Semibold", 25F, FontStyle.Bold) };
            header.Controls.Add(badge);
            string logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Branding", "LPGuardians_Official.png");
            if (File.Exists(logoPath))
            {
                PictureBox logo = new() { Image = new Bitmap(logoPath), Size = new Size(58, 58), Location = new Point(0, 0), BackColor = Bg, SizeMode = PictureBoxSizeMode.Zoom };
                // The bitmap holds the file open until it is disposed, with the header.
                logo.Disposed += (_, _) => logo.Image.Dispose();
                header.Controls.Add(logo);
                logo.BringToFront();
            }
            header.Controls.Add(new Label { Text = "Vue d’ensemble du portefeuille", AutoSize = true, Location = new Point(66, 4), Font = new Font("Segoe UI Semibold", 22F, FontStyle.Bold), ForeColor = TextMain });
            DataSourceStatus liquiditySource = CurrentDataSources.LiquidityPosition;
            // The read-only status text is used only when the provider name equals "Lecture
            // seule", ignoring case; any other provider gets the demonstration text. Each
            // availability case adds the last successful sync time in local HH:mm:ss when one
            // exists. The default arm covers every remaining availability value as "déconnecté".
            string statusDescription = string.Equals(_dataProvider.ProviderName, "Lecture seule", StringComparison.OrdinalIgnoreCase)
                ? liquiditySource.Availability switch
                {
                    DataSourceAvailability.Available => liquiditySource.LastSuccessfulUpdateUtc is { } krystalUpdatedAt
                        ? $"Mode lecture seule • Krystal actif • dernière synchro {krystalUpdatedAt.ToLocalTime():HH:mm:ss}"
                        : "Mode lecture seule • Krystal actif",
                    DataSourceAvailability.Unavailable => liquiditySource.LastSuccessfulUpdateUtc is { } staleUpdatedAt
                        ? $"Mode lecture seule • Krystal indisponible • dernière synchro valide {staleUpdatedAt.ToLocalTime():HH:mm:ss}"
                        : "Mode lecture seule • Krystal indisponible",
                    DataSourceAvailability.Error => liquiditySource.LastSuccessfulUpdateUtc is { } errorAt
                        ? $"Mode lecture seule • erreur Krystal • dernière synchro valide {errorAt.ToLocalTime():HH:mm:ss}"
                        : "Mode lecture seule • erreur de lecture Krystal",
                    _ => liquiditySource.LastSuccessfulUpdateUtc is { } disconnectedAt
                        ? $"Mode lecture seule • Krystal déconnecté • dernière synchro valide {disconnectedAt.ToLocalTime():HH:mm:ss}"
                        : "Mode lecture seule • Krystal déconnecté"
                }
                : "Base du moteur actif • données de démonstration";

            header.Controls.Add(new Label
            {
                Text = statusDescription,
                AutoSize = true,
                Location = new Point(69, 43),
                ForeColor = TextMuted,
                Font = new Font("Segoe UI", 10.5F)
            });
            Label active = Badge("MOTEUR ACTIF", Accent);
            active.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The header width may still be small at build time, so Math.Max keeps the badge from
            // a negative x. The Resize handler recomputes the position whenever the header's width
            // changes.
            active.Location = new Point(Math.Max(0, header.ClientSize.Width - active.Width), 12);
            header.Resize += (_, _) => active.Location = new Point(Math.Max(0, header.ClientSize.Width - active.Width), 12);
            header.Controls.Add(active);
            return header;
        }

        /// <summary>
        /// Splits the row into four equal 25% cards. Each value shows "INDISPONIBLE" or a muted
        /// subtitle when its has-data flag is false, instead of printing a default number.
        /// </summary>
        private Control BuildMetricRow()
        {
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, Padding = new Padding(0, 8, 0, 12) };
            for (int i = 0; i < 4; i++) row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            // Invariant culture fixes the separators, so 1234.5 shows as "$1,234.50" on every
            // locale.
            string portfolioValue = _snapshot.HasPortfolioValueData
                ? string.Format(CultureInfo.InvariantCulture, "${0:N2}", _snapshot.PortfolioValue)
                : "INDISPONIBLE";
            string unclaimedFees = _snapshot.HasUnclaimedFeesData
                ? string.Format(CultureInfo.InvariantCulture, "${0:N2}", _snapshot.UnclaimedFees)
                : "INDISPONIBLE";
            // N0 rounds to whole dollars, so 1234.6 shows as "$1,235 générés".
            string totalFees = _snapshot.HasTotalFeesGeneratedData
                ? string.Format(CultureInfo.InvariantCulture, "${0:N0} générés", _snapshot.TotalFeesGenerated)
                : "Total généré indisponible";
            // The sign is written before the dollar sign and the absolute value is formatted, so
            // -12.3 shows as "-$12.30" rather than "$-12.30".
            string lpPnl = _snapshot.HasLpPnlData
                ? string.Format(
                    CultureInfo.InvariantCulture,
                    _snapshot.LpPnl < 0m ? "-${0:N2}" : "${0:N2}",
                    Math.Abs(_snapshot.LpPnl))
                : "INDISPONIBLE";
            string apr = AprDisplayFormatter.Format(_snapshot.AprPercent);
            row.Controls.Add(MetricCard("VALEUR DU PORTEFEUILLE", portfolioValue, _snapshot.HasPortfolioValueData ? "Valeur actuelle observée" : "Donnée source indisponible", _snapshot.HasPortfolioValueData ? Accent : TextMuted), 0, 0);
            // The fee card turns Warning for "ANOMALIE SOURCE", muted for "INDISPONIBLE", and
            // Accent for any other label. FeeStateLabel is called once per comparison.
            Color feeAccent = LpPnlEducationFormatter.FeeStateLabel(_snapshot) == "ANOMALIE SOURCE" ? Warning : LpPnlEducationFormatter.FeeStateLabel(_snapshot) == "INDISPONIBLE" ? TextMuted : Accent;
            row.Controls.Add(MetricCard("FRAIS NON RÉCLAMÉS", unclaimedFees, totalFees, feeAccent), 1, 0);
            // The PnL card is muted without data, Accent at zero or above, and Warning only when
            // the value is strictly negative.
            row.Controls.Add(MetricCard("PNL DE LA LP", lpPnl, LpPnlEducationFormatter.MetricSubtitle(_snapshot), !_snapshot.HasLpPnlData ? TextMuted : _snapshot.LpPnl >= 0m ? Accent : Warning), 2, 0);
            // The APR subtitle follows the same provider-name test as the header; the APR card
            // keeps the Accent color in both cases.
            string aprSource = string.Equals(_dataProvider.ProviderName, "Lecture seule", StringComparison.OrdinalIgnoreCase)
                ? "Source Krystal - periode non precisee"
                : "Valeur de demonstration";
            row.Controls.Add(MetricCard("APR", apr, aprSource, Accent), 3, 0);
            return row;
        }
    }
}
