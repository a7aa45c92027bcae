/*
 * Commercial access states from Development, which is zero, through Expired.
 */
namespace LPGuardians.Services;

public enum CommercialAccessState
{
    Development = 0,
    TrialActive = 1,
    SubscriptionActive = 2,
    ActivationRequired = 3,
    Expired = 4
}
