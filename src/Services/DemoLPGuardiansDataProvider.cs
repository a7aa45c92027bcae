/*
 * Serves a fixed demonstration portfolio built from hard-coded figures, with no wallet or network
 * behind it. GetPortfolioSnapshot is the single source: the active key, position selection, the LP
 * snapshot, the settings and the history are all derived from a freshly built copy of it, so their
 * values agree. GetRebalancingSimulation likewise feeds the strategy defaults and the history
 * text. The only state kept between calls is the guardian engine and the settings store. Saving
 * strategy settings is the one operation that reaches outside the class, through that store.
 */
using System.Globalization;
using LPGuardians.Engine;
using LPGuardians.Models;

namespace LPGuardians.Services;

public sealed class DemoLPGuardiansDataProvider : ILPGuardiansDataProvider
{
    /// <summary>
    /// Used only by GetHistorySnapshot, which scores the demo portfolio to produce the title and
    /// score of the latest decision event.
    /// </summary>
    private readonly GuardianEngine _guardianEngine = new();
    private readonly IPositionStrategySettingsStore _positionSettingsStore;

    /// <summary>
    /// Without a store, the default per-position file is used, the one Program.cs gives Form1.
    /// </summary>
    public DemoLPGuardiansDataProvider(IPositionStrategySettingsStore? positionSettingsStore = null)
    {
        // A null argument falls back to the JSON-backed store, so saving always has a target.
        _positionSettingsStore = positionSettingsStore ?? new JsonPositionStrategySettingsStore();
    }

    public string ProviderName => "Démonstration";
    /// <summary>
    /// Rebuilt on every read, so it always matches the position that the snapshots report.
    /// </summary>
    public string ActivePositionKey => GetPortfolioSnapshot().Position.EffectivePositionKey;

    /// <summary>
    /// There is only one demo position, so this only tests whether the key matches it. The test
    /// ignores case, and a blank key is rejected. The method changes no state, so a false result
    /// leaves everything as it was.
    /// </summary>
    public bool TrySelectPosition(string positionKey) =>
        !string.IsNullOrWhiteSpace(positionKey)
        && string.Equals(
            GetPortfolioSnapshot().Position.EffectivePositionKey,
            positionKey,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Always reports success, since every getter already rebuilds its data from constants.
    /// </summary>
    public bool RefreshData() => true;

    public IReadOnlyList<PortfolioSnapshot> GetPortfolioSnapshots()
    {
        // Always a one-element list holding the same position as GetPortfolioSnapshot.
        return new[] { GetPortfolioSnapshot() };
    }

    public LiquidityPositionDataSnapshot GetActiveLiquidityPositionSnapshot()
    {
        var source = GetPortfolioSnapshot();
        // Copies the portfolio figures and their Has...Data flags field by field into the
        // LP-specific snapshot, so both views show identical numbers.
        return new LiquidityPositionDataSnapshot
        {
            Position = source.Position,
            PortfolioValue = source.PortfolioValue,
            HasPortfolioValueData = source.HasPortfolioValueData,
            UnclaimedFees = source.UnclaimedFees,
            HasUnclaimedFeesData = source.HasUnclaimedFeesData,
            TotalFeesGenerated = source.TotalFeesGenerated,
            HasTotalFeesGeneratedData = source.HasTotalFeesGeneratedData,
            LpPnl = source.LpPnl,
            HasLpPnlData = source.HasLpPnlData,
            AprPercent = source.AprPercent,
            LpPerformancePercent = source.LpPerformancePercent,
            HasLpPerformanceData = source.HasLpPerformanceData,
            HodlEstimatedValue = source.HodlEstimatedValue,
            HodlPerformancePercent = source.HodlPerformancePercent,
            LpVsHodlPerformanceValueGap = source.LpVsHodlPerformanceValueGap
        };
    }

    /// <summary>
    /// The figures are kept consistent with each other. LpPnl equals PortfolioValue minus
    /// HodlEstimatedValue (3020.00 − 3118.33 = −98.33), and LpVsHodlPerformanceValueGap repeats
    /// that value. The allocations 78 + 22 add up to 100.
    /// </summary>
    public PortfolioSnapshot GetPortfolioSnapshot() => new()
    {
        PortfolioValue = 3020.00m,
        UnclaimedFees = 15.26m,
        TotalFeesGenerated = 729.00m,
        LpPnl = -98.33m,
        AprPercent = 77.13m,
        LpPerformancePercent = 24.14m,
        HodlPerformancePercent = 27.39m,
        HodlEstimatedValue = 3118.33m,
        LpVsHodlPerformanceValueGap = -98.33m,
        HasHodlComparison = true,
        Position = new LiquidityPosition
        {
            Id = "75208246",
            Pair = "USDC / cbBTC",
            Protocol = "Aerodrome Concentrated",
            Token0Symbol = "USDC",
            Token1Symbol = "cbBTC",
            Token0AllocationPercent = 78,
            Token1AllocationPercent = 22,
            IsInRange = true,
            SafetyDelay = TimeSpan.FromHours(1),
            AutoRebalanceEnabled = true,
            AutoRebalanceProvider = "Krystal"
        }
    };

    /// <summary>
    /// The target allocation 65 + 35 also adds up to 100. These values become the defaults in
    /// GetPositionStrategySettingsSnapshot.
    /// </summary>
    public RebalancingSimulation GetRebalancingSimulation() => new()
    {
        ProposedRangeWidthPercent = 18.0m,
        Token0Symbol = "USDC",
        Token1Symbol = "cbBTC",
        TargetToken0AllocationPercent = 65,
        TargetToken1AllocationPercent = 35,
        EstimatedGuardianScore = 86,
        EstimatedTransitionCost = 6.84m,
        ExpectedDailyFeeGain = 2.10m,
        HasEstimates = true
    };

    /// <summary>
    /// The provider and the safety delay are read from the demo position, so the settings page and
    /// the position view cannot disagree.
    /// </summary>
    public GuardianSettingsSnapshot GetSettingsSnapshot()
    {
        var portfolio = GetPortfolioSnapshot();
        return new GuardianSettingsSnapshot
        {
            OperatingMode = "Observation",
            WalletConnected = false,
            RealTransactionsEnabled = false,
            RecoveryPhraseStored = false,
            MarketDataIsLive = false,
            AutoRebalanceSimulationOnly = true,
            AutoRebalanceProvider = portfolio.Position.AutoRebalanceProvider,
            SafetyDelay = portfolio.Position.SafetyDelay
        };
    }


    /// <summary>
    /// The range width and target split come from the simulation, and the identity and delay come
    /// from the position. The remaining limits are constants. The simulated transition cost of 6.84
    /// stays under the 10 USD cap.
    /// </summary>
    public PositionStrategySettingsSnapshot GetPositionStrategySettingsSnapshot()
    {
        var portfolio = GetPortfolioSnapshot();
        var simulation = GetRebalancingSimulation();

        return new PositionStrategySettingsSnapshot
        {
            PositionId = portfolio.Position.Id,
            PositionKey = portfolio.Position.EffectivePositionKey,
            Token0Symbol = portfolio.Position.Token0Symbol,
            Token1Symbol = portfolio.Position.Token1Symbol,
            TargetRangeWidthPercent = simulation.ProposedRangeWidthPercent,
            RangeAlertThresholdPercent = 8m,
            SafetyDelay = portfolio.Position.SafetyDelay,
            TargetToken0AllocationPercent = simulation.TargetToken0AllocationPercent,
            TargetToken1AllocationPercent = simulation.TargetToken1AllocationPercent,
            RebalanceWhenOutOfRange = true,
            OutOfRangeConfirmationDelay = TimeSpan.FromHours(1),
            MaxEstimatedTransitionCostUsd = 10m,
            MaxSlippagePercent = 0.50m,
            SimulationOnly = true
        };
    }

    /// <summary>
    /// The demo defaults are passed as the baseline next to the caller's settings, and Save's
    /// result is returned unchanged.
    /// </summary>
    public string? SavePositionStrategySettings(PositionStrategySettingsSnapshot settings) =>
        PositionStrategySettingsSave.Save(_positionSettingsStore, GetPositionStrategySettingsSnapshot(), settings);

    public GuardianHistorySnapshot GetHistorySnapshot()
    {
        var portfolio = GetPortfolioSnapshot();
        var simulation = GetRebalancingSimulation();
        // Evaluated with no range analysis. Its Summary and Score fill the first two events.
        var currentDecision = _guardianEngine.Evaluate(portfolio, rangeAnalysis: null);
        // The invariant culture keeps the format as "$6.84" whatever the UI culture, and N2 forces
        // two decimals.
        var transitionCost = string.Format(CultureInfo.InvariantCulture, "${0:N2}", simulation.EstimatedTransitionCost);
        // The sign is written before the dollar symbol by hand, and Math.Abs removes the value's
        // own minus. For example, −98.33 becomes "-$98.33" and not "$-98.33".
        var lpPnl = string.Format(
            CultureInfo.InvariantCulture,
            portfolio.LpPnl < 0m ? "-${0:N2}" : "+${0:N2}",
            Math.Abs(portfolio.LpPnl));
        // The one-hour demo delay gives the singular "une heure". Other values use the format 0.#,
        // so 2 hours gives "2 heures".
        var safetyDelay = portfolio.Position.SafetyDelay.TotalHours == 1
            ? "une heure"
            : $"{portfolio.Position.SafetyDelay.TotalHours:0.#} heures";

        // The counters are constants and are not counted from RecentEvents, which holds five
        // entries.
        return new GuardianHistorySnapshot
        {
            HasHistoryData = true,
            ObservedDays = 7,
            DecisionCount = 12,
            SimulationCount = 4,
            RangeAlertCount = 2,
            RebalanceCount = 0,
            RecentEvents =
            [
                new GuardianHistoryEvent
                {
                    // Date labels are fixed text and do not follow the clock. Only the two first
                    // events read live values from the engine and the simulation.
                    DateLabel = "AUJOURD'HUI • 14:05",
                    Title = currentDecision.Summary,
                    Description = $"Score Guardian {currentDecision.Score}/100 • position {(portfolio.Position.IsInRange ? "dans la range" : "hors de la range")} • aucun rééquilibrage nécessaire.",
                    Type = GuardianHistoryEventType.Decision,
                    Severity = GuardianHistorySeverity.Positive
                },
                new GuardianHistoryEvent
                {
                    DateLabel = "AUJOURD'HUI • 13:58",
                    Title = "SIMULATION DE RANGE",
                    Description = $"Nouvelle range simulée : score estimé {simulation.EstimatedGuardianScore}/100 • coût {transitionCost} • recommandation finale : {currentDecision.Summary.ToLowerInvariant()}.",
                    Type = GuardianHistoryEventType.Simulation,
                    Severity = GuardianHistorySeverity.Positive
                },
                new GuardianHistoryEvent
                {
                    DateLabel = "HIER • 21:42",
                    Title = "ALERTE DE PROXIMITÉ DE BORNE",
                    Description = "La position s'est approchée de la limite de range. Guardian a maintenu l'observation sans action.",
                    Type = GuardianHistoryEventType.RangeAlert,
                    Severity = GuardianHistorySeverity.Warning
                },
                new GuardianHistoryEvent
                {
                    DateLabel = "HIER • 18:16",
                    Title = "RETOUR DANS LA RANGE",
                    Description = $"La position est revenue dans la zone active. Le délai de sécurité de {safetyDelay} a été réinitialisé.",
                    Type = GuardianHistoryEventType.RangeRecovery,
                    Severity = GuardianHistorySeverity.Positive
                },
                new GuardianHistoryEvent
                {
                    DateLabel = "IL Y A 2 JOURS • 09:30",
                    Title = "ANALYSE LP / HODL",
                    Description = $"Écart estimé {lpPnl} face au HODL. Les frais générés compensent partiellement cet écart.",
                    Type = GuardianHistoryEventType.Analysis,
                    Severity = GuardianHistorySeverity.Normal
                }
            ]
        };
    }

    /// <summary>
    /// Every value is constant except LastUpdatedUtc, which is the time of the call. IsLive stays
    /// false, so the data is marked as not live.
    /// </summary>
    public MarketDataSnapshot GetMarketDataSnapshot() => new()
    {
        ReferenceSymbol = "BTC/USD",
        ReferencePrice = 110_000m,
        Change24hPercent = -1.8m,
        Change7dPercent = -6.4m,
        Change30dPercent = -14.8m,
        Volatility7dPercent = 5.8m,
        SourceName = "Marché Demo",
        LastUpdatedUtc = DateTimeOffset.UtcNow,
        IsLive = false
    };

    /// <summary>
    /// Returns an already completed task. The token is not checked, and the chain id is echoed back
    /// so the caller can match the reply.
    /// </summary>
    public Task<WalletBalanceSnapshot> GetWalletBalancesAsync(
        int chainId,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new WalletBalanceSnapshot
        {
            IsAvailable = false,
            ChainId = chainId,
            UnavailableReason = "Balances wallet réelles indisponibles en mode démonstration.",
            Tokens = Array.Empty<WalletTokenBalanceSnapshot>()
        });
    }


    /// <summary>
    /// Of the four sources, only the wallet balances are marked unavailable, which matches the
    /// empty result of GetWalletBalancesAsync.
    /// </summary>
    public DataSourcesSnapshot GetDataSourcesSnapshot() => new()
    {
        Wallet = new DataSourceStatus
        {
            SourceName = "Wallet Demo",
            Availability = DataSourceAvailability.Available,
            Message = "Wallet simule disponible pour les donnees de demonstration."
        },
        WalletBalances = new DataSourceStatus
        {
            SourceName = "Balances wallet réelles",
            Availability = DataSourceAvailability.Unavailable,
            Message = "Balances wallet réelles indisponibles en mode démonstration."
        },
        LiquidityPosition = new DataSourceStatus
        {
            SourceName = "Position LP Demo",
            Availability = DataSourceAvailability.Available,
            Message = "Position LP de demonstration disponible."
        },
        MarketData = new DataSourceStatus
        {
            SourceName = "Marche Demo",
            Availability = DataSourceAvailability.Available,
            Message = "Donnees marche simulees disponibles."
        }
    };
}
