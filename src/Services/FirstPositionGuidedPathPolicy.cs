/*
 * Holds the labels of the guided first-position path and builds the one-line summary shown after a
 * read-only pool search.
 */
namespace LPGuardians.Services;

public static class FirstPositionGuidedPathPolicy
{
    public const string EntryButtonLabel = "Parcours guide";
    public const string AnalyzeButtonLabel = "Guardian analyse pour moi";

    /// <summary>
    /// Always true; the active-position argument is ignored.
    /// </summary>
    public static bool ShouldOfferFromPositions(bool hasActivePosition) => true;

    public static string BuildSearchSummary(
        int poolsCount,
        int candidateCount,
        int observationCount)
    {
        // With zero candidates the summary turns into advice not to open a position. Otherwise it
        // lists the counts, for example "3 candidate(s)".
        if (candidateCount == 0)
        {
            return $"ANALYSE READ-ONLY TERMINÉE • {poolsCount} pools observées • AUCUNE CANDIDATE ASSEZ SOLIDE • {observationCount} observation(s) prudente(s) • Guardian recommande de ne pas ouvrir une nouvelle position pour l'instant.";
        }

        return $"ANALYSE READ-ONLY TERMINÉE • {poolsCount} pools observées • {candidateCount} candidate(s) à étudier • {observationCount} observation(s) prudente(s)";
    }
}
