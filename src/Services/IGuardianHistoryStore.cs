/*
 * Contract for guardian history. It records decisions, in-range or out-of-range states, and manual
 * or automatic simulations per position key and label, and returns a snapshot. The out-of-range
 * duration is nullable, so callers must handle null.
 */
using LPGuardians.Models;

namespace LPGuardians.Services;

public interface IGuardianHistoryStore
{
    GuardianHistorySnapshot GetSnapshot();

    void RecordDecision(
        string positionKey,
        string positionLabel,
        GuardianDecision decision);

    void RecordRangeState(
        string positionKey,
        string positionLabel,
        PositionRangeAnalysisSnapshot analysis,
        bool isInRange);

    TimeSpan? GetConfirmedOutOfRangeDuration(string positionKey);

    void RecordSimulation(
        string positionKey,
        string positionLabel,
        string description);

    /// <summary>
    /// Unlike RecordSimulation, this also takes a state key along with the description.
    /// </summary>
    void RecordAutomaticSimulation(
        string positionKey,
        string positionLabel,
        string stateKey,
        string description);
}
