/*
 * Describes one history entry: a preformatted date label, a title, a description, an event type
 * and a severity.
 */
namespace LPGuardians.Models;

public sealed class GuardianHistoryEvent
{
    public string DateLabel { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public GuardianHistoryEventType Type { get; init; }
    public GuardianHistorySeverity Severity { get; init; }
}
