namespace LPGuardians.Services;

/// <summary>
/// Détermine quelle lecture asynchrone a le droit de publier l'état UI.
/// Les requêtes lentes peuvent terminer après une requête plus récente ; seule
/// la dernière balayage du tableau vue par l'utilisateur doit mettre à jour les
/// panneaux de statut, toolbar et audit.
/// </summary>
public static class LatestReadRequestPolicy
{
    /// <summary>
    /// Version 0 is never current, so a request that was never numbered cannot publish state.
    /// </summary>
    public static bool IsLatest(long requestVersion, long latestRequestVersion)
        => requestVersion > 0L && requestVersion == latestRequestVersion;
}
