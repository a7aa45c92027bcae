using LPGuardians.Models;

namespace LPGuardians.Presentation;

/// <summary>
/// The program runs on Windows desktops (or Mono); the Android-only wallet messages never apply.
/// </summary>
internal static class AppPlatformName
{
    public static bool IsAndroid => false;
}

/// <summary>
/// Counts the tracked UI tasks running on the UI thread, so a page can refuse a second one.
/// </summary>
internal static class AppUiTaskCoordinator
{
    private static int _running;

    public static bool IsRunning => _running > 0;

    public static async Task RunAsync(Func<Task> task)
    {
        _running++;
        try { await task(); }
        finally { _running--; }
    }
}

/// <summary>
/// In-memory record of each read-only service's last success or fallback time, for this session.
/// </summary>
internal sealed class AppPreferences
{
    private readonly Dictionary<string, (bool Succeeded, DateTimeOffset AtUtc)> _serviceMarks = new(StringComparer.Ordinal);

    public void MarkServiceSuccess(string key, DateTimeOffset atUtc) => _serviceMarks[key] = (true, atUtc);

    public void MarkServiceFallback(string key, DateTimeOffset atUtc) => _serviceMarks[key] = (false, atUtc);
}

internal sealed record KrystalBalanceResult(double TotalUsd);

internal sealed record KrystalBalanceStartup(KrystalBalanceResult? Result, bool TimedOut, bool UsedSnapshot);

/// <summary>
/// Wallet page balance line: the recent balance snapshot when the cache still holds one for the
/// configured wallet, otherwise a fresh read bounded by a timeout. An unavailable, failed or late
/// read gives no result.
/// </summary>
internal sealed class KrystalReadOnlyBalanceService(
    Func<WalletBalanceSnapshot?> recentSnapshot,
    Func<CancellationToken, Task<WalletBalanceSnapshot?>> freshRead)
{
    public const string ProviderKey = "krystal-wallet-balances";

    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(20);

    public async Task<KrystalBalanceStartup> TryGetStartupBalancesAsync()
    {
        if (recentSnapshot() is { IsAvailable: true } cached)
        {
            return new(ToResult(cached), false, true);
        }

        using var timeout = new CancellationTokenSource(ReadTimeout);
        try
        {
            var snapshot = await freshRead(timeout.Token);
            return new(snapshot is { IsAvailable: true } ? ToResult(snapshot) : null, false, false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            return new(null, true, false);
        }
        catch (Exception)
        {
            return new(null, false, false);
        }
    }

    // An unknown total (no token priced) becomes NaN, which the page shows as unavailable.
    private static KrystalBalanceResult ToResult(WalletBalanceSnapshot snapshot)
        => new(snapshot.TotalKnownValueUsd is decimal total ? (double)total : double.NaN);
}

/// <summary>
/// "Configurer l'adresse": opens the wallet choice, then that wallet's configuration; true when a
/// public address is configured afterwards.
/// </summary>
internal sealed class ManualWalletOnboardingService(Action<IWin32Window> openWalletChoice, Func<bool> hasWalletAddress)
{
    public Task<bool> OpenAndConfigureInitialAddressAsync(IWin32Window owner)
    {
        openWalletChoice(owner);
        return Task.FromResult(hasWalletAddress());
    }
}
