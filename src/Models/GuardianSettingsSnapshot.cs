namespace LPGuardians.Models;

/// <summary>
/// Snapshot immuable de l'état sécurité des Guardian Settings.
/// Cette classe représente l'état de l'interface Guardian sans exécuter
/// de transaction, sans accéder au wallet et sans modifier les préférences.
/// </summary>
public sealed class GuardianSettingsSnapshot
{
    public bool WalletConnected { get; init; }

    public bool RealTransactionsEnabled { get; init; }

    public bool RecoveryPhraseStored { get; init; }

    public bool MarketDataIsLive { get; init; }

    public bool AutoRebalanceSimulationOnly { get; init; }

    public TimeSpan SafetyDelay { get; init; }

    public string OperatingMode { get; init; } = string.Empty;

    public string AutoRebalanceProvider { get; init; } = string.Empty;

    /// <summary>
    /// Each status label is a fixed French string derived only from its bool. Changing a label
    /// changes the display, not the state it reports.
    /// </summary>
    public string WalletStatus => WalletConnected
        ? "CONNECTÉ"
        : "NON CONNECTÉ";

    public string TransactionStatus => RealTransactionsEnabled
        ? "ACTIVÉES"
        : "DÉSACTIVÉES";

    public string RecoveryPhraseStatus => RecoveryPhraseStored
        ? "STOCKÉE"
        : "JAMAIS STOCKÉE";

    public string MarketDataStatus => MarketDataIsLive
        ? "TEMPS RÉEL"
        : "DÉMONSTRATION";

    /// <summary>
    /// The sense is inverted here: true shows "Simulation uniquement", false shows "Actif".
    /// </summary>
    public string AutoRebalanceStatus => AutoRebalanceSimulationOnly
        ? "Simulation uniquement"
        : "Actif";
}
