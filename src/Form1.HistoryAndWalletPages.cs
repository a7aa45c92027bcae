/*
 * Builds two pages of the main form: a history page and a read-only wallet page. The history page
 * reads one snapshot of the history source. It fills four counters and up to five recent events
 * from it, or shows an "unavailable" text when the snapshot has no data. The wallet page builds a
 * status strip, an optional account selector and a grid of wallet cards. It also installs a
 * balance-status loader on the page, which only runs while the page is current and drops stale or
 * late results. Wallet actions run through RunTrackedUiTask, which reports any failure in a
 * message box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using LPGuardians.Models;
using LPGuardians.Presentation;
using LPGuardians.Services;

namespace LPGuardians
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Lays out three rows: a 72 px header, a 150 px strip of four counters, and a card that
        /// fills the rest with recent activity.
        /// </summary>
        private Control BuildHistoryPage()
        {
            var page = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Bg,
                Padding = new Padding(28, 22, 28, 28)
            };

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Bg,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // The two fixed rows stay the same height whatever the window size, and the third row
            // takes all the remaining height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            page.Controls.Add(root);

            var header = new Panel { Dock = DockStyle.Fill, BackColor = Bg };
            header.Controls.Add(new Label { Text = "Historique", AutoSize = true, Location = new Point(0, 4), ForeColor = TextMain, Font = new Font("Segoe UI Semibold", 22f, FontStyle.Bold) });
            header.Controls.Add(new Label { Text = "Journal des décisions, simulations et changements d'état Guardian", AutoSize = true, Location = new Point(3, 44), ForeColor = TextMuted, Font = new Font("Segoe UI", 10.5f) });
            // The badge is pinned to the header's right edge. Before layout, ClientSize.Width can
            // be smaller than the badge, so Math.Max keeps X at 0 or more. The Resize handler
            // recomputes the position each time the header changes width.
            var modeBadge = Badge(GlobalSettings.OperatingMode.ToUpperInvariant(), Accent); modeBadge.Width = 280; modeBadge.Anchor = AnchorStyles.Top | AnchorStyles.Right; modeBadge.Location = new Point(Math.Max(0, header.ClientSize.Width - modeBadge.Width), 12); header.Resize += (_, _) => modeBadge.Location = new Point(Math.Max(0, header.ClientSize.Width - modeBadge.Width), 12); header.Controls.Add(modeBadge);
            root.Controls.Add(header, 0, 0);

            var stats = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                Padding = new Padding(0, 8, 0, 14),
                Margin = new Padding(0)
            };

            // Four columns of 25% each give the four metric cards equal widths.
            for (var index = 0; index < 4; index++)
            {
                stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            }

            // The snapshot is read once, so every counter, label and event below comes from the
            // same state.
            var snapshot = CurrentHistory;
            // A blank or whitespace reason is replaced by a default text.
            var unavailableReason = string.IsNullOrWhiteSpace(snapshot.UnavailableReason)
                ? "Source historique indisponible"
                : snapshot.UnavailableReason;
            // With data this reads, for example, "30 jours observes" when ObservedDays is 30.
            // Without data, the unavailable reason takes its place.
            var rangeLabel = snapshot.HasHistoryData
                ? $"{snapshot.ObservedDays} jours observes"
                : unavailableReason;
            // When there is no data, each counter shows "INDISPONIBLE" rather than 0. This keeps a
            // missing source from being read as zero events.
            var decisionValue = snapshot.HasHistoryData ? snapshot.DecisionCount.ToString() : "INDISPONIBLE";
            var simulationValue = snapshot.HasHistoryData ? snapshot.SimulationCount.ToString() : "INDISPONIBLE";
            var alertValue = snapshot.HasHistoryData ? snapshot.RangeAlertCount.ToString() : "INDISPONIBLE";
            var rebalanceValue = snapshot.HasHistoryData ? snapshot.RebalanceCount.ToString() : "INDISPONIBLE";

            // Each card is muted to TextMuted when data is missing. With data, it uses Accent, or
            // Warning for the range-alert card.
            stats.Controls.Add(MetricCard("DÉCISIONS", decisionValue, rangeLabel, snapshot.HasHistoryData ? Accent : TextMuted, 24f), 0, 0);
            stats.Controls.Add(MetricCard("SIMULATIONS", simulationValue, snapshot.HasHistoryData ? "Aucune transaction reelle" : unavailableReason, snapshot.HasHistoryData ? Accent : TextMuted, 24f), 1, 0);
            stats.Controls.Add(MetricCard("ALERTES RANGE", alertValue, snapshot.HasHistoryData ? "Alertes enregistrees dans le journal" : unavailableReason, snapshot.HasHistoryData ? Warning : TextMuted, 24f), 2, 0);
            stats.Controls.Add(MetricCard("RÉÉQUILIBRAGES", rebalanceValue, snapshot.HasHistoryData ? "Reequilibrages enregistres dans le journal" : unavailableReason, snapshot.HasHistoryData ? Accent : TextMuted, 24f), 3, 0);
            root.Controls.Add(stats, 0, 1);

            var card = CardPanel();
            card.Padding = new Padding(22);

            var list = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                BackColor = Panel,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            // The title row is 44 px high, and the five event rows share the rest at 20% each.
            list.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            for (var index = 1; index < 6; index++)
            {
                list.RowStyles.Add(new RowStyle(SizeType.Percent, 20));
            }

            list.Controls.Add(new Label { Text = "Activité récente", Dock = DockStyle.Fill, ForeColor = TextMain, Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            // The label goes in row 1 and spans all five event rows. The loop below adds nothing
            // in this case, because its condition also checks HasHistoryData.
            if (!snapshot.HasHistoryData)
            {
                // The message takes the five event rows under the title.
                var unavailableLabel = new Label
                {
                    Text = $"Historique reel indisponible.\n{unavailableReason}\n\nLP Guardians ne transforme pas cette absence de source en zero evenement observe.",
                    Dock = DockStyle.Fill,
                    AutoSize = true,
                    ForeColor = TextMuted,
                    Font = new Font("Segoe UI", 10.5f),
                    Padding = new Padding(4, 12, 4, 12)
                };
                list.Controls.Add(unavailableLabel, 0, 1);
                list.SetRowSpan(unavailableLabel, 5);
            }

            // The loop stops at whichever comes first: the number of events or five. With 3
            // events, rows 1 to 3 are filled and rows 4 and 5 stay empty. With 8 events, only the
            // first five are shown.
            for (var index = 0; snapshot.HasHistoryData && index < snapshot.RecentEvents.Count && index < 5; index++)
            {
                var item = snapshot.RecentEvents[index];
                // Positive events use the accent color and Warning events use the warning color.
                // Any other severity falls back to the muted color.
                var color = item.Severity switch
                {
                    GuardianHistorySeverity.Positive => Accent,
                    GuardianHistorySeverity.Warning => Warning,
                    _ => TextMuted
                };
                // Row index + 1 is used because row 0 holds the "Activité récente" title.
                list.Controls.Add(HistoryEntry(item.DateLabel, item.Title, item.Description, color), 0, index + 1);
            }

            card.Controls.Add(list);
            root.Controls.Add(card, 0, 2);

            return page;
        }

        /// <summary>
        /// Builds one event row with three columns: the date in 185 px, the title in 235 px, and
        /// the description filling the rest. Only the title takes the status color.
        /// </summary>
        private Control HistoryEntry(string date, string title, string description, Color statusColor)
        {
            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Panel2,
                Margin = new Padding(0, 4, 0, 4),
                Padding = new Padding(14, 8, 14, 8)
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 185));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 235));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.Controls.Add(new Label { Text = date, Dock = DockStyle.Fill, ForeColor = TextMuted, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 10.5f) }, 0, 0);
            row.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, ForeColor = statusColor, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold) }, 1, 0);
            row.Controls.Add(new Label { Text = description, Dock = DockStyle.Fill, ForeColor = TextMuted, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 10.5f) }, 2, 0);
            return row;
        }

        /// <summary>
        /// Builds the wallet page as four rows: the header, a read-only status strip with account
        /// controls, a 3x3 grid of wallet cards, and a footer. The footer gets a live balance
        /// status only when a wallet address is configured.
        /// </summary>
        private Control BuildWalletPage()
        {
            var page = new WalletPagePanel
            {
                Dock = DockStyle.Fill,
                BackColor = Bg,
                Padding = new Padding(28, 22, 28, 28)
            };

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = Bg
            };

            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));

            page.Controls.Add(root);

            var headerPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Bg
            };

            headerPanel.Controls.Add(new Label
            {
                Text = "Wallet en lecture seule",
                AutoSize = true,
                Location = new Point(0, 2),
                ForeColor = TextMain,
                Font = new Font("Segoe UI Semibold", 22f, FontStyle.Bold)
            });

            headerPanel.Controls.Add(new Label
            {
                Text = "Choisissez votre wallet pour savoir comment utiliser son adresse publique en lecture seule.",
                AutoSize = true,
                Location = new Point(3, 44),
                ForeColor = TextMuted,
                Font = new Font("Segoe UI", 10.5f)
            });

            root.Controls.Add(headerPanel, 0, 0);

            var lectureSeulePanel = CardPanel();
            lectureSeulePanel.Padding = new Padding(16, 10, 16, 10);
            // NormalizeWalletProfiles is called before the active profile and the profile list are
            // read. Everything below therefore works on the normalized list.
            var walletSettings = GlobalSettings;
            walletSettings.NormalizeWalletProfiles();
            var activeWalletProfile = walletSettings.GetActiveWalletProfile();
            var hasAddress = _krystalConfiguration.HasWalletAddress;
            var chainId = _krystalConfiguration.ChainId;
            // Chain 8453 shows "BASE". Zero or negative shows that the network is not configured.
            // Any other id shows its number, for example "CHAIN 10".
            var chainLabel = chainId switch
            {
                8453 => "BASE",
                <= 0 => "RÉSEAU NON CONFIGURÉ",
                _ => $"CHAIN {chainId}"
            };
            // When no active profile is found, the text falls back to "Compte actif" and to the
            // shortened address from the Krystal configuration.
            lectureSeulePanel.Controls.Add(new Label
            {
                Text = hasAddress
                    ? $"LECTURE SEULE • {chainLabel} • {activeWalletProfile?.Name ?? "Compte actif"} • {activeWalletProfile?.ShortAddress ?? ShortWalletAddress(_krystalConfiguration.WalletAddress)} • aucune signature ni transaction"
                    : "LECTURE SEULE • aucune adresse publique configurée • aucune seed phrase, clé privée ou signature",
                Dock = DockStyle.Fill,
                ForeColor = TextMuted,
                Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            });

            // The caption changes once at least one profile exists: "Ajouter une adresse" instead
            // of "Configurer l’adresse".
            var configureWalletButton = new Button
            {
                Text = walletSettings.WalletProfiles.Count > 0 ? "Ajouter une adresse" : "Configurer l’adresse",
                Dock = DockStyle.Right,
                Width = 170,
                FlatStyle = FlatStyle.Flat,
                BackColor = Panel2,
                ForeColor = TextMain,
                Cursor = Cursors.Hand
            };

            configureWalletButton.FlatAppearance.BorderSize = 0;
            // Onboarding runs as a tracked UI task. Balances are reloaded only if an address was
            // actually configured and the page is still the one on screen. The reload is not
            // awaited.
            configureWalletButton.Click += (_, _) =>
            {
                RunTrackedUiTask("Configuration d’une adresse publique de wallet", async () =>
                {
                    var configured = await _manualWalletOnboardingService
                        .OpenAndConfigureInitialAddressAsync(this)
                        .ConfigureAwait(true);

                    if (configured && page.IsCurrentPage())
                    {
                        _ = page.LoadBalancesAsync();
                    }
                });
            };

            lectureSeulePanel.Controls.Add(configureWalletButton);
            // BringToFront changes the z-order, which WinForms uses to decide the docking order
            // between the right-docked button and the fill label.
            configureWalletButton.BringToFront();

            // The account selector is built only when at least one profile exists. This also makes
            // index 0 a valid fallback selection.
            if (walletSettings.WalletProfiles.Count > 0)
            {
                // Maps each visible combo text back to its profile id. The ordinal comparison
                // keeps texts that differ only in case apart.
                var profileIdsByDisplay = new Dictionary<string, string>(StringComparer.Ordinal);
                var profileSelector = new ComboBox
                {
                    Dock = DockStyle.Right,
                    Width = 300,
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    BackColor = Panel2,
                    ForeColor = TextMain,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 10f),
                    AccessibleName = "Compte wallet actif"
                };

                var activeIndex = -1;
                foreach (var profile in walletSettings.WalletProfiles)
                {
                    // If two profiles produce the same text, the later ones get a numeric suffix.
                    // For example, a second "Main | Rabby | 0x12…34" becomes "Main | Rabby |
                    // 0x12…34 (2)", and a third becomes "(3)".
                    var baseDisplay = $"{profile.Name} | {profile.WalletType} | {profile.ShortAddress}";
                    var display = baseDisplay;
                    var suffix = 2;
                    while (profileIdsByDisplay.ContainsKey(display))
                    {
                        display = $"{baseDisplay} ({suffix++})";
                    }

                    profileIdsByDisplay[display] = profile.Id;
                    // Items are added in WalletProfiles order. This is why the FindIndex calls
                    // below can use a profile's list position directly as a combo index.
                    var itemIndex = profileSelector.Items.Add(display);
                    if (string.Equals(profile.Id, walletSettings.ActiveWalletProfileId, StringComparison.Ordinal))
                    {
                        activeIndex = itemIndex;
                    }
                }

                // The flag tells user selections apart from the code's own SelectedIndex changes.
                // Without it, a revert would re-enter the handler and try to switch accounts.
                var selectorReady = false;
                // If the active id matches no profile, the first entry is shown. This is set
                // before the handler is attached, so it triggers no switch.
                profileSelector.SelectedIndex = activeIndex >= 0 ? activeIndex : 0;
                profileSelector.SelectedIndexChanged += (_, _) =>
                {
                    if (!selectorReady)
                    {
                        return;
                    }

                    // Any selection whose text is not in the map is ignored.
                    if (profileSelector.SelectedItem is not string display
                        || !profileIdsByDisplay.TryGetValue(display, out var profileId))
                    {
                        return;
                    }

                    // When another tracked task is running, the choice is refused. The combo goes
                    // back to the current active profile, and the flag is turned off during the
                    // revert. If the active id is not found, FindIndex returns -1 and the
                    // selection is cleared.
                    if (AppUiTaskCoordinator.IsRunning)
                    {
                        selectorReady = false;
                        profileSelector.SelectedIndex = walletSettings.WalletProfiles.FindIndex(
                            profile => string.Equals(
                                profile.Id,
                                walletSettings.ActiveWalletProfileId,
                                StringComparison.Ordinal));
                        selectorReady = true;
                        return;
                    }

                    // Choosing the account that is already active starts no task.
                    if (string.Equals(
                        profileId,
                        walletSettings.ActiveWalletProfileId,
                        StringComparison.Ordinal))
                    {
                        return;
                    }

                    // If activation fails, the selection is rolled back the same way as in the
                    // busy case. The combo then keeps showing the account that is really active.
                    RunTrackedUiTask("Activation d’un compte wallet", async () =>
                    {
                        var switched = await ActivateWalletProfileFromPageAsync(profileId).ConfigureAwait(true);
                        if (!switched)
                        {
                            selectorReady = false;
                            profileSelector.SelectedIndex = walletSettings.WalletProfiles.FindIndex(
                                profile => string.Equals(
                                    profile.Id,
                                    walletSettings.ActiveWalletProfileId,
                                    StringComparison.Ordinal));
                            selectorReady = true;
                            return;
                        }

                        // After a successful switch, a fallback stamped with
                        // DateTimeOffset.MinValue is recorded for the balance provider. Balances
                        // are then reloaded if the page is still current.
                        _appPreferences.MarkServiceFallback(
                            KrystalReadOnlyBalanceService.ProviderKey,
                            DateTimeOffset.MinValue);
                        if (page.IsCurrentPage())
                        {
                            _ = page.LoadBalancesAsync();
                        }
                    });
                };
                // The flag is enabled only once the initial selection and the handler are both in
                // place.
                selectorReady = true;

                lectureSeulePanel.Controls.Add(profileSelector);
                profileSelector.BringToFront();
                // The button is raised again after the selector. This keeps the button in front of
                // the selector in the z-order that sets their docking.
                configureWalletButton.BringToFront();
            }

            root.Controls.Add(lectureSeulePanel, 0, 1);

            // A 3x3 grid of equal cells holds eight wallet cards, so the cell in the last column
            // of the last row stays empty.
            var walletGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 3,
                BackColor = Bg,
                Padding = new Padding(0, 4, 0, 4)
            };

            for (var index = 0; index < 3; index++)
            {
                walletGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            }

            for (var index = 0; index < 3; index++)
            {
                walletGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333f));
            }

            // The two numbers are column and row. WalletConnect and the final "Nouveaux wallets"
            // card pass false. The final card also passes an empty image name.
            AddWalletCard(walletGrid, 0, 0, "Rabby", "ADRESSE PUBLIQUE", true, Accent, "rabby.png");
            AddWalletCard(walletGrid, 1, 0, "MetaMask", "ADRESSE PUBLIQUE", true, Accent, "metamask.png");
            AddWalletCard(walletGrid, 2, 0, "Coinbase Wallet", "ADRESSE PUBLIQUE", true, Accent, "coinbase-wallet.png");
            AddWalletCard(walletGrid, 0, 1, "WalletConnect", "INTÉGRATION À VENIR", false, TextMuted, "walletconnect.png");
            AddWalletCard(walletGrid, 1, 1, "Trust Wallet", "ADRESSE PUBLIQUE", true, Accent, "trust-wallet.png");
            AddWalletCard(walletGrid, 2, 1, "Ledger", "ADRESSE PUBLIQUE", true, Accent, "ledger.png");
            AddWalletCard(walletGrid, 0, 2, "Trezor", "ADRESSE PUBLIQUE", true, Accent, "trezor.png");
            AddWalletCard(walletGrid, 1, 2, "Nouveaux wallets", "AJOUTER UN WALLET", false, Accent, "");

            root.Controls.Add(walletGrid, 0, 2);

            var footerPanel = CardPanel();
            footerPanel.Padding = new Padding(16, 8, 16, 8);
            footerPanel.Controls.Add(new Label
            {
                Text = "Vos fonds restent dans votre wallet. LP Guardians privilégie la lecture seule et la préparation guidée.",
                Dock = DockStyle.Fill,
                ForeColor = TextMuted,
                Font = new Font("Segoe UI", 10.5f),
                TextAlign = ContentAlignment.MiddleLeft
            });

            root.Controls.Add(footerPanel, 0, 3);

            // Without a configured address, no balance label is added and LoadBalanceStatusAsync
            // stays unassigned.
            if (hasAddress)
            {
                var balanceStatus = new Label
                {
                    Dock = DockStyle.Right,
                    Width = 520,
                    ForeColor = Accent,
                    Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
                    TextAlign = ContentAlignment.MiddleRight
                };
                footerPanel.Controls.Add(balanceStatus);
                balanceStatus.BringToFront();
                // Each load takes a new version number. After the await, a result is used only if
                // no newer load has started. For example, if load 1 is still waiting when load 2
                // starts, load 1 sees 1 ≠ 2 and discards its result.
                var balanceLoadVersion = 0L;
                page.LoadBalanceStatusAsync = async () =>
                {
                    // The page does nothing while it is not current, so a hidden page never starts
                    // a balance request.
                    if (!page.IsCurrentPage())
                    {
                        return;
                    }

                    var localVersion = ++balanceLoadVersion;
                    balanceStatus.ForeColor = TextMuted;
                    balanceStatus.Text = "Synchronisation des soldes réels…";
                    var startup = await _krystalBalanceService.TryGetStartupBalancesAsync().ConfigureAwait(true);
                    // A result is also dropped if the form or page was disposed during the await,
                    // or if the page is no longer current. This keeps it from writing to a dead or
                    // hidden label.
                    if (IsDisposed
                        || page.IsDisposed
                        || localVersion != balanceLoadVersion
                        || !page.IsCurrentPage())
                    {
                        return;
                    }

                    // Any result that is not a KrystalBalanceResult is treated as unavailable.
                    // Only on Android does a timeout get its own message.
                    if (startup.Result is not KrystalBalanceResult balanceResult)
                    {
                        balanceStatus.ForeColor = Warning;
                        balanceStatus.Text = AppPlatformName.IsAndroid
                            ? (startup.TimedOut
                                ? "Solde indisponible : délai dépassé. Rouvrez Wallet."
                                : "Solde lecture seule indisponible pour le moment")
                            : "Solde lecture seule indisponible pour le moment";
                        return;
                    }

                    // A success for the provider is recorded with the current UTC time before the
                    // text is shown.
                    _appPreferences.MarkServiceSuccess(
                        KrystalReadOnlyBalanceService.ProviderKey,
                        DateTimeOffset.UtcNow);
                    balanceStatus.ForeColor = Accent;
                    // NaN, infinity, zero and negative totals all read as "valeur USD
                    // indisponible". Otherwise the total is formatted as currency in the current
                    // culture, for example 1234.5 becomes "$1,234.50" under en-US.
                    var usdText = !double.IsFinite(balanceResult.TotalUsd) || balanceResult.TotalUsd <= 0
                        ? "valeur USD indisponible"
                        : balanceResult.TotalUsd.ToString("C2", CultureInfo.CurrentCulture);
                    // On Android, a value taken from a saved snapshot is labeled as the last known
                    // balance instead of the current one.
                    balanceStatus.Text = AppPlatformName.IsAndroid && startup.UsedSnapshot
                        ? $"Dernier solde connu : {usdText}"
                        : $"Solde actuel : {usdText}";
                };
            }

            return page;
        }

        /// <summary>
        /// Runs a UI task while AppUiTaskCoordinator reports it, and shows its failure instead of
        /// losing it.
        /// </summary>
        private async void RunTrackedUiTask(string description, Func<Task> task)
        {
            try
            {
                // The task runs through AppUiTaskCoordinator. ConfigureAwait(true) keeps the
                // continuation on the UI thread, which the MessageBox below needs.
                await AppUiTaskCoordinator.RunAsync(task).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Every exception from the task is caught here and shown as "<description>
                // impossible : <message>". The box is skipped if the form has already been
                // disposed.
                if (!IsDisposed) MessageBox.Show(this, $"{description} impossible : {ex.Message}", "LP Guardians", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
