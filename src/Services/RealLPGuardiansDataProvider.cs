/*
 * Read-only implementation of ILPGuardiansDataProvider that assembles UI snapshots from the
 * wallet, balance, position and market sources. Its only mutable state is the active position key.
 * GetActiveSnapshot re-resolves that key against the position source's current snapshot list on
 * every call, falls back to the first snapshot, and clears the key when the list is empty. Most
 * getters go through it, so a selection survives refreshes only while a snapshot with that key
 * still exists. Figures with no real source come back as fixed defaults, zeros, or explicit
 * unavailable flags, with real transactions disabled.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Provider des données réelles connectées en lecture seule.
/// </summary>
public sealed class RealLPGuardiansDataProvider : ILPGuardiansDataProvider
{
    private readonly IWalletReadOnlySource _walletSource;
    private readonly ILiquidityPositionReadOnlySource _positionSource;
    private readonly IMarketDataReadOnlySource _marketSource;
    private readonly IWalletBalanceReadOnlySource _walletBalanceSource;
    private readonly IPositionStrategySettingsStore _positionSettingsStore;
    /// <summary>
    /// Matched case-insensitively against EffectivePositionKey. It can point at a position that has
    /// disappeared until GetActiveSnapshot next reconciles it.
    /// </summary>
    private string? _activePositionKey;

    public RealLPGuardiansDataProvider(
        IWalletReadOnlySource walletSource,
        IWalletBalanceReadOnlySource walletBalanceSource,
        ILiquidityPositionReadOnlySource positionSource,
        IMarketDataReadOnlySource marketSource,
        IPositionStrategySettingsStore? positionSettingsStore = null)
    {
        // Without a store, the default per-position file is used, the one Program.cs gives Form1.
        _positionSettingsStore = positionSettingsStore ?? new JsonPositionStrategySettingsStore();
        _walletSource = walletSource ?? throw new ArgumentNullException(nameof(walletSource));
        _walletBalanceSource = walletBalanceSource ?? throw new ArgumentNullException(nameof(walletBalanceSource));
        _positionSource = positionSource ?? throw new ArgumentNullException(nameof(positionSource));
        _marketSource = marketSource ?? throw new ArgumentNullException(nameof(marketSource));
        // The initial selection comes from the source's single-position accessor and may be null;
        // GetActiveSnapshot then picks the first snapshot on first use.
        _activePositionKey = _positionSource.GetPosition()?.EffectivePositionKey;
    }

    public string ProviderName => "Lecture seule";

    /// <summary>
    /// Reading this property goes through GetActiveSnapshot, so it can reset the stored key as a
    /// side effect.
    /// </summary>
    public string? ActivePositionKey => GetActiveSnapshot()?.Position.EffectivePositionKey;

    /// <summary>
    /// Only a key present in the current snapshot list is accepted, and it is stored in the
    /// snapshot's own casing. A blank or unknown key returns false and leaves the existing
    /// selection unchanged.
    /// </summary>
    public bool TrySelectPosition(string positionKey)
    {
        if (string.IsNullOrWhiteSpace(positionKey))
        {
            return false;
        }

        var selectedSnapshot = _positionSource.GetSnapshots()
            .FirstOrDefault(snapshot => string.Equals(
                snapshot.Position.EffectivePositionKey,
                positionKey,
                StringComparison.OrdinalIgnoreCase));

        if (selectedSnapshot is null)
        {
            return false;
        }

        _activePositionKey = selectedSnapshot.Position.EffectivePositionKey;
        return true;
    }

    public bool RefreshData()
    {
        // GetActiveSnapshot is called after the refresh only for its side effect: it re-aligns the
        // stored key with the new list, moving to the first snapshot or to null. The source's own
        // success flag is returned unchanged.
        var refreshed = _positionSource.Refresh();
        GetActiveSnapshot();
        return refreshed;
    }

    public LiquidityPositionDataSnapshot? GetActiveLiquidityPositionSnapshot()
    {
        return GetActiveSnapshot();
    }

    public PortfolioSnapshot GetPortfolioSnapshot()
    {
        var snapshot = GetActiveSnapshot();
        return snapshot is null
            ? CreateDisconnectedPortfolio()
            : CreatePortfolio(snapshot);
    }

    /// <summary>
    /// Maps every snapshot regardless of the selection. An empty list yields an empty array, not
    /// the disconnected placeholder used by GetPortfolioSnapshot.
    /// </summary>
    public IReadOnlyList<PortfolioSnapshot> GetPortfolioSnapshots()
    {
        return _positionSource.GetSnapshots()
            .Select(CreatePortfolio)
            .ToArray();
    }

    /// <summary>
    /// No estimator exists here, so every figure is zero and HasEstimates is false; only the token
    /// symbols reflect the active position.
    /// </summary>
    public RebalancingSimulation GetRebalancingSimulation()
    {
        var position = GetActiveSnapshot()?.Position;
        return new RebalancingSimulation
        {
            ProposedRangeWidthPercent = 0m,
            Token0Symbol = position?.Token0Symbol ?? string.Empty,
            Token1Symbol = position?.Token1Symbol ?? string.Empty,
            TargetToken0AllocationPercent = 0m,
            TargetToken1AllocationPercent = 0m,
            EstimatedGuardianScore = 0,
            EstimatedTransitionCost = 0m,
            ExpectedDailyFeeGain = 0m,
            HasEstimates = false
        };
    }

    /// <summary>
    /// The mode is fixed to observation with transactions off. Without an active position, the
    /// safety delay falls back to one hour.
    /// </summary>
    public GuardianSettingsSnapshot GetSettingsSnapshot()
    {
        var position = GetActiveSnapshot()?.Position;
        return new GuardianSettingsSnapshot
        {
            OperatingMode = "Observation",
            WalletConnected = _walletSource.IsConnected,
            RealTransactionsEnabled = false,
            RecoveryPhraseStored = false,
            MarketDataIsLive = _marketSource.IsLive,
            AutoRebalanceSimulationOnly = true,
            AutoRebalanceProvider = position?.AutoRebalanceProvider ?? string.Empty,
            SafetyDelay = position?.SafetyDelay ?? TimeSpan.FromHours(1)
        };
    }

    /// <summary>
    /// Apart from identity, symbols and safety delay, the values are fixed constants, and the 65/35
    /// allocation sums to 100. This snapshot also serves as the baseline argument in
    /// SavePositionStrategySettings.
    /// </summary>
    public PositionStrategySettingsSnapshot GetPositionStrategySettingsSnapshot()
    {
        var position = GetActiveSnapshot()?.Position;
        return new PositionStrategySettingsSnapshot
        {
            PositionId = position?.Id ?? string.Empty,
            PositionKey = position?.EffectivePositionKey ?? string.Empty,
            Token0Symbol = position?.Token0Symbol ?? string.Empty,
            Token1Symbol = position?.Token1Symbol ?? string.Empty,
            TargetRangeWidthPercent = 18m,
            RangeAlertThresholdPercent = 8m,
            SafetyDelay = position?.SafetyDelay ?? TimeSpan.FromHours(1),
            TargetToken0AllocationPercent = 65m,
            TargetToken1AllocationPercent = 35m,
            RebalanceWhenOutOfRange = true,
            OutOfRangeConfirmationDelay = TimeSpan.FromHours(1),
            MaxEstimatedTransitionCostUsd = 10m,
            MaxSlippagePercent = 0.50m,
            SimulationOnly = true
        };
    }

    /// <summary>
    /// A fresh default snapshot for the current active position is built on each call and passed
    /// alongside the requested settings; the return value is whatever
    /// PositionStrategySettingsSave.Save returns.
    /// </summary>
    public string? SavePositionStrategySettings(PositionStrategySettingsSnapshot settings) =>
        PositionStrategySettingsSave.Save(_positionSettingsStore, GetPositionStrategySettingsSnapshot(), settings);

    /// <summary>
    /// No history source exists, so the snapshot reports zero counts with HasHistoryData false and
    /// an explanatory reason.
    /// </summary>
    public GuardianHistorySnapshot GetHistorySnapshot()
    {
        return new GuardianHistorySnapshot
        {
            HasHistoryData = false,
            UnavailableReason = "Aucune source d historique reel n est encore branchee.",
            ObservedDays = 0,
            DecisionCount = 0,
            SimulationCount = 0,
            RangeAlertCount = 0,
            RebalanceCount = 0,
            RecentEvents = Array.Empty<GuardianHistoryEvent>()
        };
    }

    public MarketDataSnapshot GetMarketDataSnapshot()
    {
        // Symbols are trimmed and upper-cased before matching, and BTC-like tokens are checked
        // before ETH-like ones. For example, "wbtc"/"USDC" maps to BTC/USD and WBTC/WETH also maps
        // to BTC/USD. A pair with neither, such as ARB/USDC, maps to "ARB/USDC"; if either symbol
        // is blank, the result is empty.
        static bool IsBtcLike(string token)
            => token is "BTC" or "XBT" or "CBBTC" or "WBTC" or "TBTC";

        static bool IsEthLike(string token)
            => token is "ETH" or "WETH" or "CBETH";

        var position = GetActiveSnapshot()?.Position;
        var token0 = position?.Token0Symbol?.Trim().ToUpperInvariant() ?? string.Empty;
        var token1 = position?.Token1Symbol?.Trim().ToUpperInvariant() ?? string.Empty;
        var referenceSymbol = (IsBtcLike(token0) || IsBtcLike(token1)) ? "BTC/USD"
            : (IsEthLike(token0) || IsEthLike(token1)) ? "ETH/USD"
            : (!string.IsNullOrWhiteSpace(token0) && !string.IsNullOrWhiteSpace(token1)) ? $"{token0}/{token1}"
            : string.Empty;
        decimal? referencePrice = null;
        MarketHistoryMetricsSnapshot? historyMetrics = null;

        // With no reference symbol, no lookup is made, and the price and every history metric stay
        // null.
        if (!string.IsNullOrWhiteSpace(referenceSymbol))
        {
            referencePrice = _marketSource.GetReferencePrice(referenceSymbol);
            // History metrics are read only when the market source also implements the history
            // interface; otherwise the change and volatility fields remain null.
            if (_marketSource is IMarketHistoryReadOnlySource historySource)
            {
                historyMetrics = historySource.GetHistoryMetrics(referenceSymbol);
            }
        }

        return new MarketDataSnapshot
        {
            ReferenceSymbol = referenceSymbol,
            ReferencePrice = referencePrice,
            Change24hPercent = historyMetrics?.Change24hPercent,
            Change7dPercent = historyMetrics?.Change7dPercent,
            Change30dPercent = historyMetrics?.Change30dPercent,
            Volatility7dPercent = historyMetrics?.Volatility7dPercent,
            SourceName = _marketSource.Status.SourceName,
            LastUpdatedUtc = _marketSource.LastUpdatedUtc,
            IsLive = _marketSource.IsLive
        };
    }

    public Task<WalletBalanceSnapshot?> GetWalletBalancesAsync(
        int chainId,
        CancellationToken cancellationToken = default)
    {
        // The chain ID is passed through unchanged, and dust tokens are always excluded from this
        // read.
        return _walletBalanceSource.GetBalancesAsync(
            chainId,
            includeDustTokens: false,
            cancellationToken);
    }

    public DataSourcesSnapshot GetDataSourcesSnapshot()
    {
        return new DataSourcesSnapshot
        {
            Wallet = _walletSource.Status,
            WalletBalances = _walletBalanceSource.Status,
            LiquidityPosition = _positionSource.Status,
            MarketData = _marketSource.Status
        };
    }

    /// <summary>
    /// Looks up the stored key case-insensitively among the current snapshots and returns the match
    /// if there is one. If nothing matches, it selects and stores the first snapshot. For example,
    /// with snapshots [A, B] and key "b", it returns B; if B later disappears, it returns A and the
    /// key becomes A.
    /// </summary>
    private LiquidityPositionDataSnapshot? GetActiveSnapshot()
    {
        var snapshots = _positionSource.GetSnapshots();
        if (snapshots.Count == 0)
        {
            // Clearing the key means that a later non-empty list starts again from its first
            // snapshot instead of restoring the old selection.
            _activePositionKey = null;
            return null;
        }

        if (!string.IsNullOrWhiteSpace(_activePositionKey))
        {
            var active = snapshots.FirstOrDefault(snapshot =>
                string.Equals(snapshot.Position.EffectivePositionKey, _activePositionKey, StringComparison.OrdinalIgnoreCase));
            if (active is not null)
            {
                return active;
            }
        }

        var selected = snapshots[0];
        _activePositionKey = selected.Position.EffectivePositionKey;
        return selected;
    }

    /// <summary>
    /// A field-by-field copy. The nullable HODL values collapse to 0, but HasHodlComparison is true
    /// only when all three are present, so one missing value turns the whole comparison off for the
    /// formatters.
    /// </summary>
    private static PortfolioSnapshot CreatePortfolio(LiquidityPositionDataSnapshot sourceSnapshot)
    {
        return new PortfolioSnapshot
        {
            PortfolioValue = sourceSnapshot.PortfolioValue,
            HasPortfolioValueData = sourceSnapshot.HasPortfolioValueData,
            UnclaimedFees = sourceSnapshot.UnclaimedFees,
            HasUnclaimedFeesData = sourceSnapshot.HasUnclaimedFeesData,
            TotalFeesGenerated = sourceSnapshot.TotalFeesGenerated,
            HasTotalFeesGeneratedData = sourceSnapshot.HasTotalFeesGeneratedData,
            LpPnl = sourceSnapshot.LpPnl,
            HasLpPnlData = sourceSnapshot.HasLpPnlData,
            AprPercent = sourceSnapshot.AprPercent,
            LpPerformancePercent = sourceSnapshot.LpPerformancePercent,
            HasLpPerformanceData = sourceSnapshot.HasLpPerformanceData,
            MinPrice = sourceSnapshot.MinPrice,
            MaxPrice = sourceSnapshot.MaxPrice,
            PoolPrice = sourceSnapshot.PoolPrice,
            HasRangeStateData = sourceSnapshot.HasRangeStateData,
            Earning24h = sourceSnapshot.Earning24h,
            Token0ValueUsd = sourceSnapshot.Token0ValueUsd,
            Token1ValueUsd = sourceSnapshot.Token1ValueUsd,
            HasCurrentAllocationData = sourceSnapshot.HasCurrentAllocationData,
            Token0Amount = sourceSnapshot.Token0Amount,
            Token1Amount = sourceSnapshot.Token1Amount,
            Token0PriceUsd = sourceSnapshot.Token0PriceUsd,
            Token1PriceUsd = sourceSnapshot.Token1PriceUsd,
            Token0Decimals = sourceSnapshot.Token0Decimals,
            Token1Decimals = sourceSnapshot.Token1Decimals,
            PoolSwapFeePercent = sourceSnapshot.PoolSwapFeePercent,
            HodlPerformancePercent = sourceSnapshot.HodlPerformancePercent ?? 0m,
            HodlEstimatedValue = sourceSnapshot.HodlEstimatedValue ?? 0m,
            LpVsHodlPerformanceValueGap = sourceSnapshot.LpVsHodlPerformanceValueGap ?? 0m,
            HasHodlComparison = sourceSnapshot.HodlPerformancePercent.HasValue
                && sourceSnapshot.HodlEstimatedValue.HasValue
                && sourceSnapshot.LpVsHodlPerformanceValueGap.HasValue,
            ImpermanentLoss = sourceSnapshot.ImpermanentLoss,
            Position = sourceSnapshot.Position
        };
    }

    /// <summary>
    /// Every Has...Data flag is false, so the formatters report unavailable instead of showing the
    /// zero amounts. Fields not listed keep PortfolioSnapshot's own defaults.
    /// </summary>
    private static PortfolioSnapshot CreateDisconnectedPortfolio()
    {
        return new PortfolioSnapshot
        {
            PortfolioValue = 0m,
            HasPortfolioValueData = false,
            UnclaimedFees = 0m,
            HasUnclaimedFeesData = false,
            TotalFeesGenerated = 0m,
            HasTotalFeesGeneratedData = false,
            LpPnl = 0m,
            HasLpPnlData = false,
            AprPercent = null,
            LpPerformancePercent = 0m,
            HasCurrentAllocationData = false,
            HasLpPerformanceData = false,
            HasRangeStateData = false,
            HodlPerformancePercent = 0m,
            HodlEstimatedValue = 0m,
            LpVsHodlPerformanceValueGap = 0m,
            HasHodlComparison = false,
            Position = CreateDisconnectedPosition()
        };
    }

    /// <summary>
    /// Gives the UI a labelled placeholder position with empty token symbols and the same one-hour
    /// safety delay used as the fallback elsewhere in this class.
    /// </summary>
    private static LiquidityPosition CreateDisconnectedPosition()
    {
        return new LiquidityPosition
        {
            Id = "NON CONNECTEE",
            Pair = "Aucune position",
            Protocol = "Source read-only non configuree",
            Token0Symbol = string.Empty,
            Token1Symbol = string.Empty,
            Token0AllocationPercent = 0m,
            Token1AllocationPercent = 0m,
            IsInRange = false,
            SafetyDelay = TimeSpan.FromHours(1),
            AutoRebalanceEnabled = false,
            AutoRebalanceProvider = string.Empty
        };
    }
}
