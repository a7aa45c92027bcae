#nullable enable

using System;

namespace LPGuardians.Services;

/// <summary>
/// Checks that a captured position selection is still the current one.
/// </summary>
public static class PositionSelectionContinuationPolicy
{
    /// <summary>
    /// Blank keys never match, even each other. Keys compare case-insensitively, the same way the
    /// provider looks up positions.
    /// </summary>
    public static bool IsStillCurrent(string? capturedPositionKey, string? currentPositionKey)
    {
        return !string.IsNullOrWhiteSpace(capturedPositionKey)
            && !string.IsNullOrWhiteSpace(currentPositionKey)
            && string.Equals(capturedPositionKey, currentPositionKey, StringComparison.OrdinalIgnoreCase);
    }
}
