/*
 * Builds the subscription page and sets up the form's startup and periodic refresh. The page is a
 * scrolling column of six fixed-height rows: a header, the current access state, one card per
 * supported payment method, the active server invoice and a security notice. Every label and
 * button reads the commercial state when the page is built, so a state change shows only after the
 * page is rebuilt. The settings, snapshot and decision properties query the provider or stores
 * again on every read. The constructor stores its dependencies, loads any cached license, records
 * observations when access is granted, builds the UI and starts the wallet sync timer, whose ticks
 * run one refresh at a time that records new observations and rebuilds the page the user was on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LPGuardians.Engine;
using LPGuardians.Services;
using LPGuardians.Models;

namespace LPGuardians
{
    public partial class Form1 : Form
    {
        // ===================== THEME / COULEURS =====================
        readonly Color Bg = Color.FromArgb(12, 15, 20);
        /// <summary>
        /// The theme colors are instance fields shared by every control this page creates; Bg is
        /// the page and row background, and Panel2 is the fill for disabled buttons and the payload
        /// box.
        /// </summary>
        readonly Color Panel = Color.FromArgb(22, 27, 34);
        readonly Color Panel2 = Color.FromArgb(29, 35, 43);
        readonly Color TextMain = Color.FromArgb(238, 242, 247);
        readonly Color TextMuted = Color.FromArgb(148, 163, 184);
        /// <summary>
        /// Accent marks positive or active states and enabled action buttons, and AccentText is the
        /// dark text drawn on top of it.
        /// </summary>
        readonly Color Accent = Color.FromArgb(55, 214, 122);
        /// <summary>
        /// Warning colors states where full product access is not granted, unavailable invoices and
        /// the notice shown after a settled payment.
        /// </summary>
        readonly Color Warning = Color.FromArgb(245, 181, 58);
        readonly Color Border = Color.FromArgb(42, 49, 59);
        readonly Color AccentText = Color.FromArgb(8, 18, 12);

        /// <summary>
        /// Builds a new control tree from the current access evaluation, payment catalog and
        /// invoice fields. Nothing here updates itself, so the caller has to rebuild the page after
        /// these values change.
        /// </summary>
        private Control BuildSubscriptionPage()
        {
            // Reads each commercial value into a local once, so every row of this build uses the
            // same values.
            CommercialAccessEvaluation access = CurrentCommercialAccess;
            IReadOnlyList<CommercialPaymentMethodDefinition> methods =
                CommercialPaymentMethodCatalog.GetSupportedMethods();
            bool serverConnected = CommercialServerConnected;

            Panel page = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Bg,
                Padding = new Padding(28, 22, 28, 28)
            };
            // AutoScroll together with an auto-sized shell docked to the top makes the page scroll
            // when the window is shorter than the content.
            page.AutoScroll = true;

            TableLayoutPanel shell = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 6,
                BackColor = Bg,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            // The six absolute row heights add up to 854 px (82 + 145 + 52 + 245 + 210 + 120).
            // Content taller than its row is clipped rather than growing the row.
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 145));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 245));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 210));
            shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 120));
            page.Controls.Add(shell);

            Panel header = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Bg
            };
            header.Controls.Add(new Label
            {
                Text = "Abonnement et activation",
                AutoSize = true,
                Location = new Point(0, 2),
                ForeColor = TextMain,
                Font = new Font("Segoe UI Semibold", 22, FontStyle.Bold)
            });
            header.Controls.Add(new Label
            {
                Text = "Essai, abonnement et paiements crypto securises",
                AutoSize = true,
                Location = new Point(3, 45),
                ForeColor = TextMuted,
                Font = new Font("Segoe UI", 10.5F)
            });
            shell.Controls.Add(header, 0, 0);

            Panel stateCard = CardPanel();
            stateCard.Dock = DockStyle.Fill;
            stateCard.Padding = new Padding(20);
            // Maps the access state to a title. Any state not listed here, including any added
            // later, shows the development-mode title.
            string stateTitle = access.State switch
            {
                CommercialAccessState.TrialActive => "ESSAI ACTIF",
                CommercialAccessState.SubscriptionActive => "ABONNEMENT ACTIF",
                CommercialAccessState.Expired => "ABONNEMENT EXPIRE",
                CommercialAccessState.ActivationRequired => "ACTIVATION REQUISE",
                _ => "MODE DEVELOPPEMENT"
            };
            stateCard.Controls.Add(new Label
            {
                Text = stateTitle,
                Dock = DockStyle.Top,
                Height = 32,
                ForeColor = access.HasFullProductAccess ? Accent : Warning,
                Font = new Font("Segoe UI Semibold", 13, FontStyle.Bold)
            });
            stateCard.Controls.Add(new Label
            {
                Text = access.Message + "\nAucun paiement n est considere valide sans verification du serveur LP Guardians.",
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 42, 0, 0),
                ForeColor = TextMuted,
                Font = new Font("Segoe UI", 10.5F)
            });
            shell.Controls.Add(stateCard, 0, 1);

            shell.Controls.Add(new Label
            {
                Text = "MOYENS DE PAIEMENT",
                Dock = DockStyle.Fill,
                Padding = new Padding(2, 18, 0, 0),
                ForeColor = TextMuted,
                Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold)
            }, 0, 2);

            TableLayoutPanel methodsPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = methods.Count,
                RowCount = 1,
                BackColor = Bg,
                Padding = new Padding(0, 6, 0, 12)
            };

            foreach (CommercialPaymentMethodDefinition method in methods)
            {
                // Columns share the width equally, for example 50% each for two methods or 100%
                // for one.
                methodsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / methods.Count));
                Panel card = CardPanel();
                card.Dock = DockStyle.Fill;
                // Only the outer edges get no margin, so neighbouring cards are 20 px apart (10 +
                // 10). With a single method both side margins are 0.
                card.Margin = new Padding(method.Id == methods[0].Id ? 0 : 10, 0,
                    method.Id == methods[^1].Id ? 0 : 10, 0);
                card.Padding = new Padding(20);

                card.Controls.Add(new Label
                {
                    Text = $"{method.DisplayName}  •  {method.NetworkLabel}",
                    Dock = DockStyle.Top,
                    Height = 38,
                    ForeColor = Accent,
                    Font = new Font("Segoe UI Semibold", 15, FontStyle.Bold)
                });
                card.Controls.Add(new Label
                {
                    Text = method.Description,
                    Dock = DockStyle.Fill,
                    Padding = new Padding(0, 48, 0, 52),
                    ForeColor = TextMuted,
                    Font = new Font("Segoe UI", 10.5F)
                });

                // CanCreateCommercialInvoice decides whether the button works, while the text
                // below only says why it may not. The text conditions are checked in order and the
                // first match wins.
                bool enabled = CanCreateCommercialInvoice;
                // Order of precedence: no server connection, then offer not configured, then an
                // operation already running, then an invoice already pending; only if none of
                // these applies does the button offer payment with this method.
                string buttonText = !serverConnected
                    ? "Serveur de paiement a connecter"
                    : !CommercialOfferConfigured
                        ? "Offre commerciale a configurer"
                        : _commercialInvoiceOperationInProgress
                        ? "Operation en cours..."
                        : HasPendingCommercialInvoice
                            ? "Facture deja en attente"
                            : "Payer avec " + method.DisplayName;

                Button payButton = new Button
                {
                    Text = buttonText,
                    Dock = DockStyle.Bottom,
                    Height = 40,
                    Enabled = enabled,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = enabled ? Accent : Panel2,
                    ForeColor = enabled ? AccentText : TextMuted,
                    Cursor = enabled ? Cursors.Hand : Cursors.Default,
                    Font = new Font("Segoe UI Semibold", 10, FontStyle.Bold)
                };
                payButton.FlatAppearance.BorderSize = 0;
                // The lambda captures this loop's method, so each button creates an invoice for
                // its own payment method id. A disabled button does not raise Click.
                payButton.Click += async (_, _) => await CreateCommercialInvoiceAsync(method.Id);
                card.Controls.Add(payButton);

                methodsPanel.Controls.Add(card);
            }
            shell.Controls.Add(methodsPanel, 0, 3);

            Panel invoiceCard = CardPanel();
            invoiceCard.Dock = DockStyle.Fill;
            invoiceCard.Padding = new Padding(18);

            invoiceCard.Controls.Add(new Label
            {
                Text = "FACTURE SERVEUR",
                Dock = DockStyle.Top,
                Height = 28,
                ForeColor = Accent,
                Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold)
            });

            // The invoice field is read once into a local, so the checks and the copy handler
            // below all use the snapshot taken at build time.
            CommercialInvoiceSnapshot? invoice = _activeCommercialInvoice;
            if (invoice is null)
            {
                // Without an invoice, a non-blank message from an earlier operation takes the
                // place of the default text.
                invoiceCard.Controls.Add(new Label
                {
                    Text = string.IsNullOrWhiteSpace(_commercialInvoiceMessage)
                        ? "Aucune facture active. LP Guardians ne genere aucun QR ni aucune adresse de paiement localement."
                        : _commercialInvoiceMessage,
                    Dock = DockStyle.Fill,
                    Padding = new Padding(0, 38, 0, 0),
                    ForeColor = TextMuted,
                    Font = new Font("Segoe UI", 10.5F)
                });
            }
            else if (!invoice.IsAvailable)
            {
                // An invoice that exists but is unavailable shows the last operation message if
                // there is one, and otherwise the reason carried by the invoice.
                invoiceCard.Controls.Add(new Label
                {
                    Text = string.IsNullOrWhiteSpace(_commercialInvoiceMessage)
                        ? invoice.UnavailableReason
                        : _commercialInvoiceMessage,
                    Dock = DockStyle.Fill,
                    Padding = new Padding(0, 38, 0, 0),
                    ForeColor = Warning,
                    Font = new Font("Segoe UI", 10.5F)
                });
            }
            else
            {
                // Looks up the display name by exact, case-sensitive id match. If no catalog entry
                // matches, the raw PaymentMethodId is shown instead.
                string? methodName = methods
                    .FirstOrDefault(m => string.Equals(m.Id, invoice.PaymentMethodId, StringComparison.Ordinal))
                    ?.DisplayName;
                methodName ??= invoice.PaymentMethodId;
                // The server expiry is in UTC and is shown in local time, for example 14/03/2025
                // 18:30, or as "non indiquee" when there is none.
                string expiryText = invoice.ExpiresAtUtc.HasValue
                    ? invoice.ExpiresAtUtc.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                    : "non indiquee";
                // Any status not listed here shows the unavailable-state text.
                string stateText = invoice.Status switch
                {
                    CommercialInvoiceStatus.Pending => "EN ATTENTE DU PAIEMENT",
                    CommercialInvoiceStatus.Settled => "PAIEMENT DETECTE PAR LE SERVEUR",
                    CommercialInvoiceStatus.Expired => "FACTURE EXPIREE",
                    CommercialInvoiceStatus.Failed => "PAIEMENT EN ECHEC",
                    _ => "ETAT INDISPONIBLE"
                };

                invoiceCard.Controls.Add(new Label
                {
                    Text = $"{stateText}  •  {methodName}  •  {invoice.AmountDisplay}\nExpiration : {expiryText}\n{_commercialInvoiceMessage}",
                    Dock = DockStyle.Top,
                    Height = 76,
                    Padding = new Padding(0, 8, 0, 0),
                    ForeColor = invoice.Status == CommercialInvoiceStatus.Settled ? Accent : TextMuted,
                    Font = new Font("Segoe UI", 10.5F)
                });

                // Copy and verify actions appear only for a pending invoice that carries a payment
                // payload. Expired or failed invoices show only the status label.
                if (invoice.Status == CommercialInvoiceStatus.Pending && invoice.HasPaymentPayload)
                {
                    Panel actions = new Panel
                    {
                        Dock = DockStyle.Bottom,
                        Height = 72,
                        BackColor = Color.Transparent
                    };
                    Button verifyButton = new Button
                    {
                        Text = _commercialInvoiceOperationInProgress
                            ? "Verification..."
                            : "Verifier le paiement",
                        Dock = DockStyle.Right,
                        Width = 170,
                        Enabled = !_commercialInvoiceOperationInProgress && CommercialServerConnected,
                        FlatStyle = FlatStyle.Flat,
                        BackColor = Accent,
                        ForeColor = AccentText,
                        Cursor = Cursors.Hand,
                        Font = new Font("Segoe UI Semibold", 10, FontStyle.Bold)
                    };
                    verifyButton.FlatAppearance.BorderSize = 0;
                    // Verification is delegated to RefreshCommercialInvoiceAsync. This page does
                    // not refresh itself afterwards.
                    verifyButton.Click += async (_, _) => await RefreshCommercialInvoiceAsync();

                    Button copyButton = new Button
                    {
                        Text = "Copier",
                        Dock = DockStyle.Right,
                        Width = 90,
                        Margin = new Padding(8, 0, 8, 0),
                        FlatStyle = FlatStyle.Flat,
                        BackColor = Panel2,
                        ForeColor = TextMain,
                        Cursor = Cursors.Hand,
                        Font = new Font("Segoe UI Semibold", 10, FontStyle.Regular)
                    };
                    copyButton.FlatAppearance.BorderSize = 0;
                    copyButton.Click += (_, _) =>
                    {
                        // A null or whitespace payload leaves the clipboard unchanged. The handler
                        // copies the payload of the invoice captured when the page was built.
                        if (!string.IsNullOrWhiteSpace(invoice.PaymentPayload))
                            Clipboard.SetText(invoice.PaymentPayload!);
                    };

                    TextBox payloadBox = new TextBox
                    {
                        Text = invoice.PaymentPayload,
                        ReadOnly = true,
                        Dock = DockStyle.Fill,
                        BackColor = Panel2,
                        ForeColor = TextMain,
                        BorderStyle = BorderStyle.FixedSingle,
                        Font = new Font("Segoe UI", 10, FontStyle.Regular)
                    };

                    // The Fill text box is added first and the two right-docked buttons after it.
                    // With this order the verify button sits at the far right, copy to its left,
                    // and the text box takes the remaining width.
                    actions.Controls.Add(payloadBox);
                    actions.Controls.Add(copyButton);
                    actions.Controls.Add(verifyButton);
                    invoiceCard.Controls.Add(actions);
                }
                else if (invoice.Status == CommercialInvoiceStatus.Settled)
                {
                    // A settled invoice only gets a notice that a server-signed license still has
                    // to be received and verified; this page does not change access by itself.
                    invoiceCard.Controls.Add(new Label
                    {
                        Text = "Le paiement seul ne debloque pas LP Guardians. Une licence signee par le serveur doit encore etre recue et verifiee cryptographiquement.",
                        Dock = DockStyle.Bottom,
                        Height = 54,
                        ForeColor = Warning,
                        Font = new Font("Segoe UI Semibold", 10)
                    });
                }
            }

            shell.Controls.Add(invoiceCard, 0, 4);

            Panel securityCard = CardPanel();
            securityCard.Dock = DockStyle.Fill;
            securityCard.Padding = new Padding(18);
            securityCard.Controls.Add(new Label
            {
                Text = "SECURITE PAIEMENT",
                Dock = DockStyle.Top,
                Height = 28,
                ForeColor = Accent,
                Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold)
            });
            securityCard.Controls.Add(new Label
            {
                Text = "LP Guardians ne demandera jamais votre seed phrase ou votre cle privee pour payer. Le montant et la reference de paiement sont affiches uniquement apres creation d une facture unique par le serveur. Une licence ne peut etre activee qu apres verification cryptographique d un entitlement signe.",
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 34, 0, 0),
                ForeColor = TextMuted,
                Font = new Font("Segoe UI", 10.5F)
            });
            shell.Controls.Add(securityCard, 0, 5);

            return page;
        }

        /// <summary>
        /// Loads the global settings from the store on every read, so each caller gets its own
        /// object.
        /// </summary>
        private GuardianGlobalSettings GlobalSettings
        {
            get
            {
                GuardianGlobalSettings settings = _globalSettingsStore.Load();

                // Backward compatibility: migrate a previous read-only Krystal wallet
                // only when the settings have no wallet address yet.
                if (!settings.HasWalletAddress && EvmAddressValidator.IsValid(_krystalConfiguration.WalletAddress))
                {
                    // The migrated address and chain are set only on the returned object. This
                    // getter never writes them back to the store, so the migration is repeated on
                    // each read until a wallet address is saved.
                    settings.WalletAddress = _krystalConfiguration.WalletAddress.Trim();
                    // A chain id of zero or less is not copied, and the loaded settings keep their
                    // own WalletChainId.
                    if (_krystalConfiguration.ChainId > 0)
                        settings.WalletChainId = _krystalConfiguration.ChainId;
                }

                return settings;
            }
        }
        /// <summary>
        /// Each read asks the provider for a new snapshot. Reading it twice can give two different
        /// snapshots.
        /// </summary>
        private PortfolioSnapshot _snapshot => _dataProvider.GetPortfolioSnapshot();
        /// <summary>
        /// Builds a new simulation on every read, taking the range width, symbols and allocations
        /// from the current settings rather than from the provider.
        /// </summary>
        private RebalancingSimulation _rebalancingSimulation
        {
            get
            {
                RebalancingSimulation simulation = _dataProvider.GetRebalancingSimulation();
                PositionStrategySettingsSnapshot positionSettings = CurrentPositionStrategySettings;

                // Range and allocation come from the current position settings;
                // estimates are taken from the provider's simulation.
                return new RebalancingSimulation
                {
                    ProposedRangeWidthPercent = positionSettings.TargetRangeWidthPercent,
                    Token0Symbol = positionSettings.Token0Symbol,
                    Token1Symbol = positionSettings.Token1Symbol,
                    TargetToken0AllocationPercent = positionSettings.TargetToken0AllocationPercent,
                    TargetToken1AllocationPercent = positionSettings.TargetToken1AllocationPercent,
                    EstimatedGuardianScore = simulation.EstimatedGuardianScore,
                    EstimatedTransitionCost = simulation.EstimatedTransitionCost,
                    ExpectedDailyFeeGain = simulation.ExpectedDailyFeeGain,
                    HasEstimates = simulation.HasEstimates
                };
            }
        }
        private GuardianSettingsSnapshot CurrentSettings => _dataProvider.GetSettingsSnapshot();
        /// <summary>
        /// Layers the global defaults over the provider's runtime strategy settings, then asks the
        /// store using that result's effective position key, passing the runtime snapshot along.
        /// </summary>
        private PositionStrategySettingsSnapshot CurrentPositionStrategySettings
        {
            get
            {
                // This reads GlobalSettings, so each read of this property also loads the settings
                // store.
                PositionStrategySettingsSnapshot runtime =
                    PositionStrategyGlobalDefaultsPolicy.Apply(
                        _dataProvider.GetPositionStrategySettingsSnapshot(),
                        GlobalSettings);
                return _positionSettingsStore.GetOrCreate(runtime.EffectivePositionKey, runtime);
            }
        }
        private GuardianDecision CurrentDecision
        {
            get
            {
                // Hard safety gate: without a usable liquidity position source,
                // Guardian stays in observation and never recommends rebalancing.
                if (!CurrentDataSources.LiquidityPosition.IsUsable)
                {
                    return new GuardianDecision
                    {
                        Score = 0,
                        Recommendation = GuardianRecommendation.Observe,
                        RiskLevel = GuardianRiskLevel.Medium,
                        Summary = "DONNÉES DE POSITION INDISPONIBLES",
                        Explanation = "Aucune source de position LP fiable n'est actuellement disponible. Guardian reste en observation et ne recommande aucun rééquilibrage sans données de position exploitables.",
                        HasSufficientData = false
                    };
                }

                // Snapshot and settings are read once into locals, so the range analysis and the
                // evaluation work from the same data.
                PortfolioSnapshot snapshot = _snapshot;
                PositionStrategySettingsSnapshot positionSettings = CurrentPositionStrategySettings;
                PositionRangeAnalysisSnapshot range = PositionRangeAnalyzer.Analyze(snapshot, positionSettings);
                return _guardianEngine.Evaluate(snapshot, range);
            }
        }
        /// <summary>
        /// Only this concrete provider type counts as real here. Other providers skip observation
        /// recording and use their own history.
        /// </summary>
        private bool IsRealReadOnlyProvider => _dataProvider is RealLPGuardiansDataProvider;
        private GuardianHistorySnapshot CurrentHistory
        {
            get
            {
                // Real read-only providers use the locally persisted Guardian observations;
                // other providers supply their own history.
                if (!IsRealReadOnlyProvider)
                    return _dataProvider.GetHistorySnapshot();

                return _historyStore.GetSnapshot();
            }
        }
        private DataSourcesSnapshot CurrentDataSources => _dataProvider.GetDataSourcesSnapshot();

        /// <summary>
        /// Navigation buttons keyed by page key.
        /// </summary>
        private readonly Dictionary<string, Button> _navButtons = new Dictionary<string, Button>();
        readonly IGuardianHistoryStore _historyStore = new JsonGuardianHistoryStore();
        private readonly GuardianEngine _guardianEngine = new GuardianEngine();
        /// <summary>
        /// Key of the page currently shown; the refresh rebuilds the UI and then returns to this
        /// page.
        /// </summary>
        private string _currentPageKey = "dashboard";
        private readonly TelegramNotificationService _telegramNotificationService = new TelegramNotificationService();
        private readonly ITelegramAlertStateStore _telegramAlertStateStore = new JsonTelegramAlertStateStore();
        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and the refresh handler can rebuild
        /// controls directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer _walletSyncTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// A gate with one slot that allows a single refresh at a time.
        /// </summary>
        private readonly SemaphoreSlim _refreshGate = new SemaphoreSlim(1, 1);
        private readonly KrystalSwapRateObservationReadOnlyService _swapObservationService = new KrystalSwapRateObservationReadOnlyService();
        /// <summary>
        /// The last invoice operation message. Empty means none, and the invoice card then falls
        /// back to its default text.
        /// </summary>
        private string _commercialInvoiceMessage = string.Empty;
        private readonly Presentation.KrystalReadOnlyBalanceService _krystalBalanceService;
        private readonly Presentation.AppPreferences _appPreferences;
        private readonly Presentation.ManualWalletOnboardingService _manualWalletOnboardingService;

        public Form1(
            ILPGuardiansDataProvider dataProvider,
            IPositionStrategySettingsStore positionSettingsStore,
            IPoolDiscoveryReadOnlySource poolDiscoverySource,
            IPoolHistoricalReadOnlySource poolHistoricalSource,
            ILiquidityPositionOperationQuoteReadOnlySource operationQuoteSource,
            IGuardianGlobalSettingsStore globalSettingsStore,
            KrystalReadOnlyConfiguration krystalConfiguration,
            IKrystalApiKeyStore krystalApiKeyStore,
            ITelegramBotTokenStore telegramBotTokenStore,
            CommercialApiConfiguration commercialApiConfiguration,
            ICommercialApiClient commercialApiClient)
        {
            // Every dependency is required; a null argument throws before any service is created
            // or any UI is built.
            _dataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
            _positionSettingsStore = positionSettingsStore ?? throw new ArgumentNullException(nameof(positionSettingsStore));
            _poolDiscoverySource = poolDiscoverySource ?? throw new ArgumentNullException(nameof(poolDiscoverySource));
            _poolHistoricalSource = poolHistoricalSource ?? throw new ArgumentNullException(nameof(poolHistoricalSource));
            _operationQuoteSource = operationQuoteSource ?? throw new ArgumentNullException(nameof(operationQuoteSource));
            _globalSettingsStore = globalSettingsStore ?? throw new ArgumentNullException(nameof(globalSettingsStore));
            _krystalConfiguration = krystalConfiguration ?? throw new ArgumentNullException(nameof(krystalConfiguration));
            _krystalApiKeyStore = krystalApiKeyStore ?? throw new ArgumentNullException(nameof(krystalApiKeyStore));
            _telegramBotTokenStore = telegramBotTokenStore ?? throw new ArgumentNullException(nameof(telegramBotTokenStore));
            _commercialApiConfiguration = commercialApiConfiguration ?? throw new ArgumentNullException(nameof(commercialApiConfiguration));
            _commercialApiClient = commercialApiClient ?? throw new ArgumentNullException(nameof(commercialApiClient));
            _commercialEntitlementActivationService = new CommercialEntitlementActivationService(
                new EmbeddedCommercialTrustedPublicKeyStore());
            _commercialEntitlementCacheStore = new JsonCommercialEntitlementCacheStore();
            // Runs before HasCommercialProductAccess is read below, so any cached license is
            // loaded by the time access is checked.
            LoadVerifiedCommercialLicenseFromCache();
            _operationPlanner = new LiquidityPositionOperationPlanner();
            _appPreferences = new Presentation.AppPreferences();
            // The wallet page's balance line reuses the recent balance cache for the configured
            // wallet, else reads fresh balances and caches them.
            _krystalBalanceService = new Presentation.KrystalReadOnlyBalanceService(
                () => TryGetRecentWalletBalanceSnapshot(_krystalConfiguration.ChainId, _krystalConfiguration.WalletAddress, out var recent) ? recent : null,
                async cancellationToken =>
                {
                    // The address is read before the await, so the fresh balances are cached under
                    // the address that was in use when the request started.
                    var address = _krystalConfiguration.WalletAddress;
                    var fresh = await _dataProvider.GetWalletBalancesAsync(_krystalConfiguration.ChainId, cancellationToken);
                    // Only available results are cached; an unavailable result is returned to the
                    // caller but not remembered.
                    if (fresh is { IsAvailable: true }) RememberWalletBalanceSnapshot(fresh, address);
                    return fresh;
                });
            // The onboarding service opens the wallet selector dialog, ignoring the argument it
            // receives, and asks whether the configuration already has a wallet address.
            _manualWalletOnboardingService = new Presentation.ManualWalletOnboardingService(
                _ => ShowWalletSelectorDialog(), () => _krystalConfiguration.HasWalletAddress);
            InitializeComponent();
            // Observations and automatic simulations are recorded at startup only when product
            // access is granted. Without access they are skipped here, and the timer is not
            // started either.
            if (HasCommercialProductAccess)
            {
                RecordCurrentGuardianObservation();
                RecordAutomaticMarketRangeSimulationIfReady();
                RecordAutomaticVacationSimulationIfReady();
            }

            // BuildUi runs after the initial recordings, so the first page shows data that
            // includes them.
            BuildUi();
            _walletSyncTimer.Tick += async (_, _) => await RefreshDataAndRestorePageAsync();
            // On close, the timer is stopped and disposed so that no tick fires afterwards, and
            // the API client is disposed only if it implements IDisposable.
            FormClosed += (_, _) =>
            {
                _walletSyncTimer.Stop();
                _walletSyncTimer.Dispose();
                if (_commercialApiClient is IDisposable disposableClient)
                    disposableClient.Dispose();
            };
            ConfigureWalletSyncTimer();
        }

        /// <summary>
        /// Safe to call again at any time: the timer is always stopped first, so it stays stopped
        /// when access is missing or no sync interval is set.
        /// </summary>
        private void ConfigureWalletSyncTimer()
        {
            _walletSyncTimer.Stop();

            if (!HasCommercialProductAccess)
                return;

            if (!WalletSyncScheduleCalculator.TryGetInterval(GlobalSettings, out TimeSpan interval))
                return;

            // Interval is an int of milliseconds, so the value is clamped between 1000 and
            // int.MaxValue. For example, 0.5 s becomes 1000 ms and 30 minutes becomes 1,800,000
            // ms.
            _walletSyncTimer.Interval = (int)Math.Clamp(interval.TotalMilliseconds, 1000, int.MaxValue);
            _walletSyncTimer.Start();
        }

        /// <summary>
        /// Timer tick handler. Refreshes provider data and wallet balances, records observations,
        /// sends any due Telegram alerts, then rebuilds the UI on the same page.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshDataAndRestorePageAsync()
        {
            if (IsDisposed || Disposing)
                return;
            if (!HasCommercialProductAccess)
                return;
            // A zero timeout returns false at once while another refresh holds the gate, so
            // overlapping ticks are dropped rather than queued.
            if (!await _refreshGate.WaitAsync(0))
                return;

            try
            {
                // Settings are read once, so the chain used to fetch balances, the wallet flag and
                // the address the balances are stored under all come from the same settings.
                GuardianGlobalSettings settings = GlobalSettings;
                ReadOnlyRefreshSnapshot refreshSnapshot = await ReadOnlyRefreshCoordinator.RefreshAsync(
                    () => _dataProvider.RefreshData(),
                    cancellationToken => _dataProvider.GetWalletBalancesAsync(
                        settings.WalletChainId,
                        cancellationToken),
                    settings.HasWalletAddress);

                // Stores the wallet balances under the settings address, then records
                // observations, simulations and alerts based on the refreshed data.
                RememberWalletBalanceSnapshot(refreshSnapshot.WalletBalances, settings.WalletAddress);
                RecordCurrentGuardianObservation();
                RecordAutomaticMarketRangeSimulationIfReady();
                RecordAutomaticVacationSimulationIfReady();
                // The vacation simulation alert is awaited before the Guardian alert, so the two
                // sends never overlap.
                await SendTelegramVacationSimulationAlertIfNeededAsync();
                await SendTelegramGuardianAlertIfNeededAsync();

                // Checked again because the form may have closed during the awaits above;
                // rebuilding controls on a disposed form must be avoided.
                if (IsDisposed || Disposing)
                    return;
                // The page key is captured before BuildUi, so the user returns to the page they
                // were on after the rebuild.
                string currentKey = _currentPageKey;
                BuildUi();
                ShowPage(currentKey);
            }
            finally
            {
                // Runs on every path, including the early return and exceptions, so later ticks
                // are never locked out.
                _refreshGate.Release();
            }
        }

        /// <summary>
        /// Writes the current decision and range state to the local history for the active
        /// position. It does nothing for non-real providers, unusable position sources or a
        /// position without an effective key.
        /// </summary>
        private void RecordCurrentGuardianObservation()
        {
            // Persist observations only for a real provider with a usable liquidity position.
            if (!IsRealReadOnlyProvider || !CurrentDataSources.LiquidityPosition.IsUsable)
                return;

            LiquidityPositionDataSnapshot? activePosition = _dataProvider.GetActiveLiquidityPositionSnapshot();
            if (activePosition is null || string.IsNullOrWhiteSpace(activePosition.Position.EffectivePositionKey))
                return;

            PositionStrategySettingsSnapshot positionSettings = CurrentPositionStrategySettings;
            // Reads the provider directly, as _snapshot does, and evaluates through the same
            // analyzer and engine as CurrentDecision.
            PortfolioSnapshot decisionSnapshot = _dataProvider.GetPortfolioSnapshot();
            PositionRangeAnalysisSnapshot range = PositionRangeAnalyzer.Analyze(decisionSnapshot, positionSettings);
            GuardianDecision decision = _guardianEngine.Evaluate(decisionSnapshot, range);
            // For example, id 42 with pair "ETH/USDC" gives "#42 ETH/USDC". With an empty pair,
            // Trim turns "#42 " into "#42".
            string label = ("#" + activePosition.Position.Id + " " + activePosition.Position.EffectivePair).Trim();

            // The decision and the range state are both recorded under the same position key and
            // label, so both history entries come from one evaluation.
            _historyStore.RecordDecision(
                activePosition.Position.EffectivePositionKey,
                label,
                decision);
            _historyStore.RecordRangeState(
                activePosition.Position.EffectivePositionKey,
                label,
                range,
                activePosition.Position.IsInRange);
        }
    }
}
