/*
 * Pairs a request snapshot, which defaults to an empty instance rather than null, with an optional
 * rate result that stays null when none is set.
 */
namespace LPGuardians.Models;

public sealed class KrystalSwapRateObservationSnapshot
{
    public bool IsAvailable { get; init; }

    public string UnavailableReason { get; init; } = string.Empty;

    public KrystalSwapRateObservationRequestSnapshot Request { get; init; } = new();

    public KrystalSwapRateReadOnlySnapshot? RateSnapshot { get; init; }

    public bool IsReadOnlyObservation => true;

    public bool CanAffectGuardianReadiness => false;
}
