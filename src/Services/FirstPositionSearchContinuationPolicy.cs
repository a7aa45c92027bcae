/*
 * Decides whether results captured when a first-position search started still apply to the current
 * inputs, so stale results can be discarded.
 */
namespace LPGuardians.Services;

public static class FirstPositionSearchContinuationPolicy
{
    public static bool IsStillCurrent(
        int capturedChainId,
        int currentChainId,
        int capturedObjectiveIndex,
        int currentObjectiveIndex,
        decimal capturedCapital,
        decimal currentCapital,
        string? capturedTarget,
        string? currentTarget)
    {
        // Both chain ids must be positive, so an unset id of 0 never counts as a match. Capital
        // must be exactly equal. Targets are compared case-insensitively after normalisation, so "
        // ABC" matches "abc".
        return capturedChainId > 0
            && currentChainId > 0
            && capturedChainId == currentChainId
            && capturedObjectiveIndex == currentObjectiveIndex
            && capturedCapital == currentCapital
            && string.Equals(
                NormalizeTarget(capturedTarget),
                NormalizeTarget(currentTarget),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null, empty and whitespace-only values all become an empty string, so any two of them count
    /// as equal.
    /// </summary>
    private static string NormalizeTarget(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim();
}
