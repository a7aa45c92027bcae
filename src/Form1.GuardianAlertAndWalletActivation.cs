/*
 * Extends the main form with the Telegram guardian alert and the switch between wallet profiles.
 * The alert analyses the active liquidity position and picks one state. It sends a message only
 * when the state differs from both the in-memory and the persisted last state. Activating a wallet
 * profile pauses the sync timer and runs under the shared refresh gate, so it cannot overlap
 * another refresh. It then resets the cached wallet balances, refreshes the data and rebuilds the
 * wallet page.
 */
using System.Collections.Concurrent;
using LPGuardians.Engine;
using LPGuardians.Models;
using LPGuardians.Services;
using System.Text.Json;
using System.Threading.Tasks;

namespace LPGuardians;

public partial class Form1
{
    /// <summary>
    /// Exits quietly when notifications are off, there is no chat id or token, or no position is
    /// active, so the guardian loop is never blocked by a missing setup.
    /// </summary>
    private async Task SendTelegramGuardianAlertIfNeededAsync()
    {
        var settings = GlobalSettings;
        if (!settings.TelegramNotificationsEnabled || string.IsNullOrWhiteSpace(settings.TelegramChatId))
        {
            return;
        }

        var token = _telegramBotTokenStore.Load();
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        var selectedPosition = _dataProvider.GetActiveLiquidityPositionSnapshot();
        if (selectedPosition is null)
        {
            return;
        }

        var positionSettings = CurrentPositionStrategySettings;
        var analyzedPortfolio = _dataProvider.GetPortfolioSnapshot();
        var analyzedRangeSnapshot = PositionRangeAnalyzer.Analyze(analyzedPortfolio, positionSettings);
        var analyzedDecision = _guardianEngine.Evaluate(analyzedPortfolio, analyzedRangeSnapshot);

        string? stateCode = null;
        string? stateDescription = null;
        // The states are checked in priority order, so a position that is out of range reports
        // only that state, even when its risk is also high.
        if (!selectedPosition.Position.IsInRange)
        {
            stateCode = "HORS RANGE";
            stateDescription = "La position est sortie de sa range.";
        }
        else if (analyzedDecision.RiskLevel == GuardianRiskLevel.High || analyzedDecision.IsRebalanceRecommended)
        {
            stateCode = "RISQUE ELEVE";
            stateDescription = $"Score Guardian {analyzedDecision.Score}/100 - {analyzedDecision.Summary}";
        }
        else if (analyzedRangeSnapshot.IsNearBoundary)
        {
            stateCode = "PROCHE DE LA LIMITE";
            stateDescription = $"Distance de la borne la plus proche : {analyzedRangeSnapshot.NearestBoundDistancePercent:0.##}% (seuil {analyzedRangeSnapshot.AlertThresholdPercent:0.##}%).";
        }
        else
        {
            // Once the position is calm again, both the memory and the persisted state are
            // cleared, so a later return to any alert state sends a fresh message.
            _lastTelegramAlertStateKey = null;
            _telegramAlertStateStore.ClearLastState(selectedPosition.Position.EffectivePositionKey);
            return;
        }

        var positionKey = selectedPosition.Position.EffectivePositionKey;
        // The key pairs the position with its state, so a new alert is sent only when the state
        // changes. A repeat of the same state stays silent, even after a restart, because of the
        // persisted copy.
        var stateKey = $"{positionKey}|{stateCode}";
        var persistedState = _telegramAlertStateStore.GetLastState(positionKey);
        if (string.Equals(stateKey, _lastTelegramAlertStateKey, StringComparison.Ordinal)
            || string.Equals(stateKey, persistedState, StringComparison.Ordinal))
        {
            _lastTelegramAlertStateKey = stateKey;
            return;
        }

        var pair = $"#{selectedPosition.Position.Id} {selectedPosition.Position.EffectivePair}".Trim();
        var message = $"LP Guardians - {stateCode}\n{pair}\n{stateDescription}\nLecture seule : aucune transaction executee.";

        try
        {
            var sent = await _telegramNotificationService.SendAsync(token, settings.TelegramChatId, message);
            // The state is recorded only after a successful send, so a failed or rejected send is
            // retried on the next pass.
            if (sent)
            {
                _lastTelegramAlertStateKey = stateKey;
                _telegramAlertStateStore.SaveLastState(positionKey, stateKey);
            }
        }
        catch
        {
            // Do not disturb the guardian loop when the notification fails.
        }
    }

    /// <summary>
    /// Valid addresses of 12 or more characters keep their first 6 and last 4 characters, so a
    /// 42-character address becomes 13 characters. Anything else is returned trimmed, and null
    /// becomes empty.
    /// </summary>
    private static string ShortWalletAddress(string address)
    {
        var normalized = address?.Trim() ?? string.Empty;
        return EvmAddressValidator.IsValid(normalized) && normalized.Length >= 12
            ? $"{normalized[..6]}...{normalized[^4..]}"
            : normalized;
    }

    private async Task<bool> ActivateWalletProfileFromPageAsync(string profileId)
    {
        var settings = GlobalSettings;
        if (!settings.ActivateWalletProfile(profileId)) return false;

        var walletProfile = settings.GetActiveWalletProfile();
        if (walletProfile is null || !walletProfile.HasValidAddress) return false;

        // The timer is stopped before waiting on the gate, so no timed sync queues up against the
        // old wallet while the configuration changes.
        _walletSyncTimer.Stop();
        await _refreshGate.WaitAsync();
        try
        {
            _krystalConfiguration.WalletAddress = walletProfile.Address;
            _krystalConfiguration.ChainId = walletProfile.ChainId;
            _globalSettingsStore.Save(settings);

            // The balance cache is cleared so that balances read for the previous wallet are never
            // shown for the new one.
            _lastWalletBalanceSnapshot = null;
            _lastWalletBalanceWalletAddress = null;
            _lastWalletBalanceReadUtc = null;
            var refreshSnapshot = await ReadOnlyRefreshCoordinator.RefreshAsync(
                () => _dataProvider.RefreshData(), cancellationToken => _dataProvider.GetWalletBalancesAsync(walletProfile.ChainId, cancellationToken),
                walletProfile.HasValidAddress);
            RememberWalletBalanceSnapshot(refreshSnapshot.WalletBalances, walletProfile.Address);
            RecordCurrentGuardianObservation();
            RecordAutomaticVacationSimulationIfReady();
        }
        finally
        {
            _refreshGate.Release();
            // The timer is restarted in the finally block, so a failed refresh still leaves
            // syncing active, unless the form is closing.
            if (!IsDisposed && !Disposing) ConfigureWalletSyncTimer();
        }

        if (!IsDisposed && !Disposing)
        {
            BuildUi();
            ShowPage("wallet");
        }

        return true;
    }

    private static readonly TimeSpan WalletBalanceUiReuseWindow = TimeSpan.FromSeconds(15);

    /// <summary>
    /// For example, a token with a USD value of 12.5 is shown as its amount followed by "(~$12.5)".
    /// A token without a value shows only its amount.
    /// </summary>
    internal static string FormatWalletTokenBalance(WalletTokenBalanceSnapshot? token, string symbol)
        => token is null ? $"{symbol}: non détecté dans la réponse"
            : token.ValueUsd is null ? $"{symbol}: {token.DisplayAmount}" : $"{symbol}: {token.DisplayAmount} (~${token.ValueUsd:0.##})";

    /// <summary>
    /// An operation is treated as still current only when the policy accepts its position key
    /// against the data provider's active key.
    /// </summary>
    private bool CouldStillBeCurrent(ref PositionOperationContext context)
        => PositionSelectionContinuationPolicy.IsStillCurrent(context.Operation.PositionKey, _dataProvider.ActivePositionKey);

    private bool IsSamePositionOperationContext(LiquidityPositionOperationSnapshot operation)
    {
        var context = new PositionOperationContext(operation);
        return CouldStillBeCurrent(ref context);
    }

    private record struct PositionOperationContext(LiquidityPositionOperationSnapshot Operation);

    /// <summary>
    /// ToString returns Label, so list controls that display items through ToString show the label
    /// rather than the key.
    /// </summary>
    private sealed class PositionSelectorItem
    {
        public required string Key { get; init; }

        public required string Label { get; init; }

        public override string ToString() => Label;
    }

    private sealed class WalletPagePanel : Panel
    {
        public Func<Task>? LoadBalanceStatusAsync { get; set; }

        // ShowPage and BuildUi detach the previous page from the form.
        public bool IsCurrentPage() => !IsDisposed && FindForm() is not null;

        /// <summary>
        /// Returns a completed task when no loader has been assigned, so callers can always await
        /// it.
        /// </summary>
        public Task LoadBalancesAsync() => LoadBalanceStatusAsync?.Invoke() ?? Task.CompletedTask;
    }
}
