/*
 * This part of the main form handles two separate jobs. First, it judges whether the active
 * liquidity position's range could be adjusted automatically, based on market regime analysis, and
 * records a read-only simulation in history when the policy allows it. Second, it drives
 * commercial licensing: it reads enforcement settings from environment variables, restores a
 * verified license from the signed cache, and creates and polls a payment invoice on the HTTPS
 * commercial server. Once an invoice is settled, it activates the signed entitlement. The invoice,
 * busy-flag and license fields are shared across these steps, and every commercial step re-renders
 * the "subscription" page so the current message is shown.
 */
using System.Globalization;
using System.Text.Json;
using LPGuardians.Engine;
using LPGuardians.Models;
using LPGuardians.Services;
using Timer = System.Windows.Forms.Timer;

namespace LPGuardians;

public partial class Form1 : Form
{
    /// <summary>
    /// Last invoice returned by the server, replaced by each create or refresh. Refresh needs it to
    /// be available and to carry an invoice id.
    /// </summary>
    private CommercialInvoiceSnapshot? _activeCommercialInvoice;
    /// <summary>
    /// Held true for the whole create or refresh round trip so that neither can start a second
    /// overlapping request. Both reset it in their finally block.
    /// </summary>
    private bool _commercialInvoiceOperationInProgress;

    private readonly ILPGuardiansDataProvider _dataProvider;

    private readonly IPositionStrategySettingsStore _positionSettingsStore;

    private readonly IPoolDiscoveryReadOnlySource _poolDiscoverySource;

    private readonly IPoolHistoricalReadOnlySource _poolHistoricalSource;

    private readonly ILiquidityPositionOperationQuoteReadOnlySource _operationQuoteSource;

    private readonly ILiquidityPositionOperationPlanner _operationPlanner;

    private readonly IGuardianGlobalSettingsStore _globalSettingsStore;

    private readonly KrystalReadOnlyConfiguration _krystalConfiguration;

    private readonly IKrystalApiKeyStore _krystalApiKeyStore;

    private readonly ITelegramBotTokenStore _telegramBotTokenStore;

    private readonly CommercialApiConfiguration _commercialApiConfiguration;

    private readonly ICommercialApiClient _commercialApiClient;

    private readonly CommercialEntitlementActivationService _commercialEntitlementActivationService;

    private readonly ICommercialEntitlementCacheStore _commercialEntitlementCacheStore;

    /// <summary>
    /// Set only after TryActivate accepts an envelope, and null otherwise. The policy evaluator
    /// treats it as the current license.
    /// </summary>
    private CommercialLicenseSnapshot? _verifiedCommercialLicense;

    private Panel? _contentHost;

    private string? _lastTelegramAlertStateKey;

    private string? _lastTelegramVacationSimulationStateKey;

    private WalletBalanceSnapshot? _lastWalletBalanceSnapshot;

    private string? _lastWalletBalanceWalletAddress;

    private DateTimeOffset? _lastWalletBalanceReadUtc;

    private System.ComponentModel.IContainer? components;

    /// <summary>
    /// Returns an Incomplete evaluation early when there is no active position or when the planner
    /// offers no rebalance operation. Otherwise it passes range analysis, regime, recommendation
    /// and a possibly null estimated score to the policy evaluator.
    /// </summary>
    private AutoMarketRangeAdjustmentEvaluation EvaluateAutoMarketRangeAdjustmentPolicy()
    {
        GuardianGlobalSettings settings = GlobalSettings;
        PositionStrategySettingsSnapshot currentSettings = CurrentPositionStrategySettings;
        LiquidityPositionDataSnapshot? activePosition = _dataProvider.GetActiveLiquidityPositionSnapshot();

        if (activePosition is null)
        {
            return new AutoMarketRangeAdjustmentEvaluation
            {
                Status = AutoMarketRangeAdjustmentStatus.Incomplete,
                Summary = "INCOMPLET - AUCUNE POSITION",
                Detail = "Aucune position active.",
            };
        }

        // Range and recommendation are computed from _snapshot and the current settings. The
        // provider's position object is used only for the planner.
        PositionRangeAnalysisSnapshot rangeAnalysis = PositionRangeAnalyzer.Analyze(_snapshot, currentSettings);
        MarketDataSnapshot marketData = _dataProvider.GetMarketDataSnapshot();
        MarketRegimeAnalysisSnapshot marketRegimeAnalysis = MarketRegimeAnalyzer.Analyze(marketData);
        MarketRegimeRangeRecommendationSnapshot marketRecommendation = MarketRegimeRangeAdvisor.Recommend(
            _snapshot,
            currentSettings,
            marketData,
            marketRegimeAnalysis);
        int? estimatedGuardianScore = RebalancingSimulationEstimator.EstimateGuardianScore(
            _snapshot,
            currentSettings,
            _guardianEngine,
            marketRecommendation);
        // The second planner argument is null, and only the first operation of the rebalance type
        // is kept.
        LiquidityPositionOperationSnapshot? rebalanceOperation = _operationPlanner
            .GetAvailableOperations(activePosition, null, currentSettings)
            .FirstOrDefault(x => x.OperationType == LiquidityPositionOperationType.RebalanceLiquidityPosition);

        if (rebalanceOperation is null)
        {
            return new AutoMarketRangeAdjustmentEvaluation
            {
                Status = AutoMarketRangeAdjustmentStatus.Incomplete,
                Summary = "INCOMPLET - REEQUILIBRAGE INDISPONIBLE",
                Detail = "Aucun reequilibrage read-only exploitable.",
            };
        }

        return AutoMarketRangeAdjustmentPolicyEvaluator.Evaluate(
            settings,
            currentSettings,
            rebalanceOperation,
            rangeAnalysis,
            marketRegimeAnalysis,
            marketRecommendation,
            estimatedGuardianScore);
    }

    /// <summary>
    /// Writes a history entry only when the provider is the real read-only one, the policy permits
    /// an automatic simulation, and the position has a non-blank key. Any failed check returns
    /// silently.
    /// </summary>
    private void RecordAutomaticMarketRangeSimulationIfReady()
    {
        if (!IsRealReadOnlyProvider)
        {
            return;
        }

        AutoMarketRangeAdjustmentEvaluation evaluation = EvaluateAutoMarketRangeAdjustmentPolicy();
        if (!evaluation.CanPrepareAutomaticSimulation)
        {
            return;
        }

        LiquidityPositionDataSnapshot? activePosition = _dataProvider.GetActiveLiquidityPositionSnapshot();
        if (activePosition is null || string.IsNullOrWhiteSpace(activePosition.Position.EffectivePositionKey))
        {
            return;
        }

        PositionStrategySettingsSnapshot currentSettings = CurrentPositionStrategySettings;
        // Market data and the recommendation are fetched and computed again here instead of being
        // taken from the evaluation, which returns only its summary and detail.
        MarketDataSnapshot marketData = _dataProvider.GetMarketDataSnapshot();
        MarketRegimeAnalysisSnapshot marketRegimeAnalysis = MarketRegimeAnalyzer.Analyze(marketData);
        MarketRegimeRangeRecommendationSnapshot marketRecommendation = MarketRegimeRangeAdvisor.Recommend(
            _snapshot,
            currentSettings,
            marketData,
            marketRegimeAnalysis);
        // For Id 42 and pair "ETH/USDC" this gives "#42 ETH/USDC". When the pair is empty, Trim
        // turns "#42 " into "#42".
        string label = ("#" + activePosition.Position.Id + " " + activePosition.Position.EffectivePair).Trim();

        // The third argument joins "market-range-simulation", the key, the regime, width, lower
        // and upper distances, and the UTC date with "|". Numbers use invariant two-decimal
        // format, so 12.5 becomes "12.50". The same position and recommendation therefore produce
        // an identical string throughout one UTC day.
        _historyStore.RecordAutomaticSimulation(
            activePosition.Position.EffectivePositionKey,
            label,
            string.Join(
                "|",
                "market-range-simulation",
                activePosition.Position.EffectivePositionKey,
                marketRegimeAnalysis.Regime,
                marketRecommendation.ProposedTotalRangeWidthPercent.ToString("0.00", CultureInfo.InvariantCulture),
                marketRecommendation.LowerDistancePercent.ToString("0.00", CultureInfo.InvariantCulture),
                marketRecommendation.UpperDistancePercent.ToString("0.00", CultureInfo.InvariantCulture),
                DateTimeOffset.UtcNow.ToString("yyyy-MM-dd")),
            evaluation.Summary + ". " + evaluation.Detail + " Simulation automatique read-only uniquement ; aucune signature et aucune transaction executee.");
    }

    /// <summary>
    /// Read on each access. Only "1" or "true" in any letter case enables enforcement, so "TRUE"
    /// counts while "yes" or an unset variable does not.
    /// </summary>
    private static bool CommercialEnforcementEnabled
    {
        get
        {
            return string.Equals(Environment.GetEnvironmentVariable("LP_GUARDIANS_COMMERCIAL_ENFORCEMENT"), "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Environment.GetEnvironmentVariable("LP_GUARDIANS_COMMERCIAL_ENFORCEMENT"), "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    private static string CommercialOfferId
    {
        get
        {
            // An unset variable yields an empty id, which CommercialOfferConfigured rejects.
            return Environment.GetEnvironmentVariable("LP_GUARDIANS_COMMERCIAL_OFFER_ID") ?? string.Empty;
        }
    }

    private bool CommercialServerConnected
    {
        get
        {
            // Requires both a secure endpoint and the HTTP client implementation. Any other
            // ICommercialApiClient counts as not connected.
            return _commercialApiConfiguration.HasSecureEndpoint && _commercialApiClient is HttpCommercialApiClient;
        }
    }

    private bool CommercialOfferConfigured
    {
        get
        {
            // Valid only when the id is non-blank and at most 128 characters long.
            return !string.IsNullOrWhiteSpace(CommercialOfferId) && CommercialOfferId.Length <= 128;
        }
    }

    private CommercialAccessEvaluation CurrentCommercialAccess
    {
        get
        {
            // Re-evaluated with the current UTC time on every read, so a license that expires
            // mid-session is judged as expired on the next access without reloading.
            return CommercialLicensePolicyEvaluator.Evaluate(_verifiedCommercialLicense, DateTimeOffset.UtcNow, CommercialEnforcementEnabled);
        }
    }

    private bool HasCommercialProductAccess
    {
        get
        {
            return CommercialUiAccessPolicy.CanUseProductFeatures(CurrentCommercialAccess);
        }
    }

    /// <summary>
    /// A cached envelope is trusted only after TryActivate verifies it again. A missing cache or
    /// any rejection clears the license, and the rejection code is discarded.
    /// </summary>
    private void LoadVerifiedCommercialLicenseFromCache()
    {
        CommercialEntitlementEnvelope? envelope = _commercialEntitlementCacheStore.Load();
        if (envelope is not null
            && _commercialEntitlementActivationService.TryActivate(
                envelope,
                out CommercialLicenseSnapshot? verifiedLicense,
                out string? rejectionCode))
        {
            _verifiedCommercialLicense = verifiedLicense;
            return;
        }

        _verifiedCommercialLicense = null;
    }

    private bool HasPendingCommercialInvoice
    {
        get
        {
            // Copied to a local so that all three checks apply to the same instance.
            CommercialInvoiceSnapshot? invoice = _activeCommercialInvoice;
            return invoice is not null
                && invoice.IsAvailable
                && invoice.Status == CommercialInvoiceStatus.Pending;
        }
    }

    private bool CanCreateCommercialInvoice
    {
        get
        {
            return CommercialServerConnected
                && CommercialOfferConfigured
                && !_commercialInvoiceOperationInProgress
                && !HasPendingCommercialInvoice;
        }
    }

    /// <summary>
    /// Refusal reasons are chosen in priority order: server first, then offer, then a pending
    /// invoice, then a generic message. With the server connected and the offer set but a pending
    /// invoice, the pending-invoice message is shown.
    /// </summary>
    private async Task CreateCommercialInvoiceAsync(string paymentMethodId)
    {
        if (!CanCreateCommercialInvoice)
        {
            _commercialInvoiceMessage = !CommercialServerConnected
                ? "Serveur commercial HTTPS non configure."
                : !CommercialOfferConfigured
                    ? "Offre commerciale non configuree."
                    : HasPendingCommercialInvoice
                        ? "Une facture est deja en attente. Verifiez-la avant d en creer une autre."
                        : "Creation de facture temporairement indisponible.";
            ShowPage("subscription");
            return;
        }

        // The flag is set and the page re-rendered before the await, so the progress text appears
        // and CanCreateCommercialInvoice turns false during the request.
        _commercialInvoiceOperationInProgress = true;
        _commercialInvoiceMessage = "Creation de la facture par le serveur...";
        ShowPage("subscription");

        try
        {
            // No cancellation token is passed. If the call throws, the finally block still clears
            // the flag, and the exception propagates to the caller.
            CommercialInvoiceSnapshot invoice = await _commercialApiClient
                .CreateInvoiceAsync(CommercialOfferId, paymentMethodId, default);

            _activeCommercialInvoice = invoice;
            // An unavailable invoice shows its UnavailableReason instead of a status message. A
            // Settled status here does not fetch the entitlement; only the refresh path does.
            _commercialInvoiceMessage = invoice.IsAvailable
                ? invoice.Status switch
                {
                    CommercialInvoiceStatus.Pending => "Facture serveur creee. En attente du paiement.",
                    CommercialInvoiceStatus.Settled => "Paiement detecte par le serveur. Licence signee encore requise.",
                    CommercialInvoiceStatus.Expired => "La facture serveur a expire.",
                    CommercialInvoiceStatus.Failed => "Le serveur indique un echec de paiement.",
                    _ => "Etat de facture indisponible."
                }
                : invoice.UnavailableReason;
        }
        finally
        {
            _commercialInvoiceOperationInProgress = false;
            // Skips re-rendering when the form was closed while the request was awaited.
            if (!IsDisposed && !Disposing)
            {
                ShowPage("subscription");
            }
        }
    }

    /// <summary>
    /// Polls the stored invoice. When it reports Settled with an entitlement reference, the method
    /// fetches, verifies and caches the signed entitlement. Missing prerequisites or an operation
    /// already in progress make it return without any message.
    /// </summary>
    private async Task RefreshCommercialInvoiceAsync()
    {
        CommercialInvoiceSnapshot? activeInvoice = _activeCommercialInvoice;
        if (!CommercialServerConnected || activeInvoice is null || !activeInvoice.IsAvailable || string.IsNullOrWhiteSpace(activeInvoice.InvoiceId) || _commercialInvoiceOperationInProgress)
        {
            return;
        }

        _commercialInvoiceOperationInProgress = true;
        _commercialInvoiceMessage = "Verification du paiement aupres du serveur...";
        ShowPage("subscription");
        try
        {
            CommercialInvoiceSnapshot invoice = await _commercialApiClient
                .GetInvoiceAsync(activeInvoice.InvoiceId, default);
            _activeCommercialInvoice = invoice;
            _commercialInvoiceMessage = invoice.IsAvailable
                ? invoice.Status switch
                {
                    CommercialInvoiceStatus.Pending => "Paiement pas encore detecte. La facture reste en attente.",
                    CommercialInvoiceStatus.Settled => "Paiement detecte par le serveur. Verification de la licence signee en cours.",
                    CommercialInvoiceStatus.Expired => "La facture a expire. Vous pourrez en creer une nouvelle.",
                    CommercialInvoiceStatus.Failed => "Le serveur indique que le paiement a echoue.",
                    _ => "Etat de facture indisponible."
                }
                : invoice.UnavailableReason;

            // The entitlement is requested only for an available, settled invoice with a non-blank
            // reference. In every other case only the status message changes.
            if (invoice.IsAvailable
                && invoice.Status == CommercialInvoiceStatus.Settled
                && !string.IsNullOrWhiteSpace(invoice.EntitlementReference))
            {
                CommercialEntitlementEnvelope envelope = await _commercialApiClient
                    .GetEntitlementAsync(invoice.EntitlementReference, default);
                if (_commercialEntitlementActivationService.TryActivate(envelope, out CommercialLicenseSnapshot? verifiedLicense, out string? rejectionCode))
                {
                    _verifiedCommercialLicense = verifiedLicense;
                    bool cached = _commercialEntitlementCacheStore.TrySave(envelope);
                    // A successful TryActivate is taken to return a non-null license, which the
                    // null-forgiving operator relies on.
                    _commercialInvoiceMessage = verifiedLicense!.Kind == CommercialLicenseKind.Trial
                        ? "Paiement verifie et entitlement signe valide : essai active."
                        : "Paiement verifie et entitlement signe valide : abonnement active.";
                    // A failed cache write keeps the license for this session only. The next
                    // LoadVerifiedCommercialLicenseFromCache would not find it.
                    if (!cached)
                    {
                        _commercialInvoiceMessage += " La licence reste active pour cette session, mais le cache signe n a pas pu etre enregistre.";
                    }
                }
                else
                {
                    // A rejection clears any previously verified license as well, so a refused
                    // entitlement revokes access immediately.
                    _verifiedCommercialLicense = null;
                    _commercialInvoiceMessage = "Paiement detecte, mais activation refusee : " + rejectionCode;
                }
            }
        }
        finally
        {
            _commercialInvoiceOperationInProgress = false;
            if (!IsDisposed && !Disposing)
            {
                // The whole UI is rebuilt before showing the page because product access may have
                // changed with the license.
                BuildUi();
                ShowPage("subscription");
            }
        }
    }
}
