/*
 * Ranks discovered liquidity pools with a 0–100 score, a verdict, and French strength and risk
 * messages. Score sums five sub-scores: liquidity up to 25, 24 h activity up to 20, fee yield up
 * to 20, capital fit up to 15 and data completeness up to 10. Each sub-score appends its messages
 * to the same two lists that end up in the result. Score then adds a token-target adjustment for
 * the AccumulateToken goal and penalties for low TVL or missing USD prices, clamps the total and
 * maps it to a verdict. ScorePools applies Score to each pool and sorts the results.
 */
using LPGuardians.Models;

namespace LPGuardians.Engine;

/// <summary>
/// Deterministic, explainable scoring helper for already-decoded pool discovery
/// snapshots. It does not contact APIs or RPCs and never selects a protocol pool.
/// </summary>
public static class PoolGuardianScorer
{
    public static IReadOnlyList<PoolGuardianScoreSnapshot> ScorePools(
        IEnumerable<PoolDiscoverySnapshot> pools,
        decimal capitalUsd,
        PositionStrategyGoal objective,
        string? targetTokenSymbol = null)
    {
        var target = (targetTokenSymbol ?? string.Empty).Trim().ToUpperInvariant();
        // Ties on score are broken by higher TVL, with a missing TVL counted as 0. LINQ ordering
        // is stable, so full ties keep the input order.
        return pools
            .Select(pool => Score(pool, capitalUsd, objective, target))
            .OrderByDescending(result => result.Score)
            .ThenByDescending(result => result.Pool.TvlUsd ?? 0m)
            .ToArray();
    }

    public static PoolGuardianScoreSnapshot Score(
        PoolDiscoverySnapshot pool,
        decimal capitalUsd,
        PositionStrategyGoal objective,
        string? targetTokenSymbol = null)
    {
        ArgumentNullException.ThrowIfNull(pool);
        // Capital below 1 is raised to 1, so the TVL/capital ratio in ScoreCapitalFit never
        // divides by zero.
        capitalUsd = Math.Max(1m, capitalUsd);
        var target = (targetTokenSymbol ?? string.Empty).Trim().ToUpperInvariant();

        var strengths = new List<string>();
        var risks = new List<string>();

        var liquidity = ScoreLiquidity(pool.TvlUsd, strengths, risks);
        var activity = ScoreActivity(pool.VolumeToTvl24hRatio, strengths, risks);
        var fees = ScoreObservedFees(pool, strengths, risks);
        var capitalFit = ScoreCapitalFit(pool.TvlUsd, capitalUsd, strengths, risks);
        // The five sub-scores add up to at most 90, so with the +5 target bonus the raw score
        // never exceeds 95.
        var dataQuality = ScoreDataQuality(pool, strengths, risks);

        // matchesTarget stays true unless the goal is AccumulateToken with a non-blank target, so
        // other goals never lose points or verdicts over the pair's tokens.
        var matchesTarget = true;
        var objectiveAdjustment = 0;
        if (objective == PositionStrategyGoal.AccumulateToken && !string.IsNullOrWhiteSpace(target))
        {
            matchesTarget = SymbolEquals(pool.Token0.Symbol, target) || SymbolEquals(pool.Token1.Symbol, target);
            if (matchesTarget)
            {
                objectiveAdjustment = 5;
                strengths.Add($"La paire contient le token cible {target}.");
            }
            else
            {
                objectiveAdjustment = -35;
                risks.Add($"La paire ne contient pas le token cible {target}.");
            }
        }

        // A null TVL fails this pattern, so a missing TVL is penalised like a low one.
        var visibilityLiquidOk = pool.TvlUsd is >= 500_000m;
        // Each failed visibility check subtracts its penalty and records a risk.
        var visibilityPricingOk = pool.Token0.PriceUsd > 0m && pool.Token1.PriceUsd > 0m;
        var visibilityAdjustment = 0;
        if (!visibilityLiquidOk)
        {
            visibilityAdjustment -= 35;
            risks.Add("TVL inferieure a 500 k$ : Guardian ne met pas cette pool en avant pour un debutant.");
        }
        if (!visibilityPricingOk)
        {
            visibilityAdjustment -= 25;
            risks.Add("Prix USD incomplet pour la paire : valorisation insuffisamment verifiable pour une mise en avant.");
        }
        var visible = visibilityLiquidOk && visibilityPricingOk;

        // TVL 20 M$, volume/TVL 0.6, fees/TVL 0.0012, capital 10 k$ and complete data give 25 + 20
        // + 20 + 15 + 10 = 90. The same pool without the target token scores 55.
        var rawScore = liquidity + activity + fees + capitalFit + dataQuality + objectiveAdjustment + visibilityAdjustment;
        var score = Math.Clamp(rawScore, 0, 100);
        // The two top verdicts need the target match and visibility as well as the score; a pool
        // failing either is Observe whatever its score.
        var verdict = score switch
        {
            >= 80 when matchesTarget && visible => PoolGuardianVerdict.StrongCandidate,
            >= 60 when matchesTarget && visible => PoolGuardianVerdict.Study,
            _ => PoolGuardianVerdict.Observe
        };

        var summary = verdict switch
        {
            PoolGuardianVerdict.StrongCandidate => "Candidate analytique solide a etudier. Verifier ensuite range, volatilite et couts avant toute decision.",
            PoolGuardianVerdict.Study => "Pool interessante a comparer, mais des garde-fous supplementaires restent necessaires.",
            _ => "Pool a observer seulement : les donnees actuelles ne justifient pas une mise en avant Guardian."
        };

        return new PoolGuardianScoreSnapshot
        {
            Pool = pool,
            Score = score,
            Verdict = verdict,
            MatchesTargetToken = matchesTarget,
            LiquidityScore = liquidity,
            ActivityScore = activity,
            FeeObservationScore = fees,
            CapitalFitScore = capitalFit,
            DataQualityScore = dataQuality,
            Strengths = strengths,
            Risks = risks,
            Summary = summary
        };
    }

    /// <summary>
    /// The TVL bands are 10 M$ and up for 25, 2 M$ for 21, 500 k$ for 16, 100 k$ for 10 and
    /// anything lower for 4. A missing or non-positive TVL scores 0.
    /// </summary>
    private static int ScoreLiquidity(decimal? tvlUsd, List<string> strengths, List<string> risks)
    {
        if (tvlUsd is null || tvlUsd <= 0m)
        {
            risks.Add("TVL indisponible : profondeur de liquidite non verifiable.");
            return 0;
        }

        var tvl = tvlUsd.Value;
        if (tvl >= 10_000_000m)
        {
            strengths.Add("TVL elevee (>= 10 M$).");
            return 25;
        }
        if (tvl >= 2_000_000m)
        {
            strengths.Add("TVL solide (>= 2 M$).");
            return 21;
        }
        if (tvl >= 500_000m)
        {
            strengths.Add("TVL correcte (>= 500 k$).");
            return 16;
        }
        if (tvl >= 100_000m)
        {
            risks.Add("TVL moderee : verifier l'impact prix avant toute operation.");
            return 10;
        }

        risks.Add("TVL faible : risque accru de profondeur insuffisante.");
        return 4;
    }

    /// <summary>
    /// Volume-to-TVL bands start at 0.5, 0.2, 0.08 and 0.02. The 0.08–0.2 band scores 13 with no
    /// message, and a missing ratio scores 0.
    /// </summary>
    private static int ScoreActivity(decimal? ratio, List<string> strengths, List<string> risks)
    {
        if (ratio is null)
        {
            risks.Add("Activite 24 h non quantifiable faute de volume/TVL complet.");
            return 0;
        }

        var value = ratio.Value;
        if (value >= 0.50m)
        {
            strengths.Add("Activite 24 h tres forte par rapport a la TVL.");
            return 20;
        }
        if (value >= 0.20m)
        {
            strengths.Add("Activite 24 h soutenue.");
            return 17;
        }
        if (value >= 0.08m)
        {
            return 13;
        }
        if (value >= 0.02m)
        {
            risks.Add("Activite 24 h moderee.");
            return 8;
        }

        risks.Add("Activite 24 h faible par rapport a la TVL.");
        return 3;
    }

    private static int ScoreObservedFees(PoolDiscoverySnapshot pool, List<string> strengths, List<string> risks)
    {
        if (pool.Stats24h.FeesUsd is null || pool.TvlUsd is null || pool.TvlUsd <= 0m)
        {
            risks.Add("Fees 24 h insuffisantes pour mesurer l'efficacite observee.");
            return 0;
        }

        // Daily fees are divided by TVL, so 1 200 $ of fees on 1 M$ gives 0.0012, in the top band.
        // Ratios from 0.00005 up to 0.0005 score without any message.
        var ratio = pool.Stats24h.FeesUsd.Value / pool.TvlUsd.Value;
        if (ratio >= 0.0010m)
        {
            strengths.Add("Fees 24 h elevees relativement a la TVL observee.");
            return 20;
        }
        if (ratio >= 0.0005m)
        {
            strengths.Add("Fees 24 h solides relativement a la TVL observee.");
            return 17;
        }
        if (ratio >= 0.0002m)
        {
            return 13;
        }
        if (ratio >= 0.00005m)
        {
            return 8;
        }

        risks.Add("Fees 24 h faibles relativement a la TVL observee.");
        return 3;
    }

    private static int ScoreCapitalFit(decimal? tvlUsd, decimal capitalUsd, List<string> strengths, List<string> risks)
    {
        if (tvlUsd is null || tvlUsd <= 0m)
        {
            // No TVL gives 0 without a message, since ScoreLiquidity already records that risk.
            return 0;
        }

        // TVL is measured as a multiple of capital: 1 M$ TVL against 10 k$ gives 100, which scores
        // 10. Below 20 times the capital it adds a risk.
        var ratio = tvlUsd.Value / capitalUsd;
        if (ratio >= 1_000m)
        {
            return 15;
        }
        if (ratio >= 250m)
        {
            return 13;
        }
        if (ratio >= 75m)
        {
            return 10;
        }
        if (ratio >= 20m)
        {
            return 7;
        }

        risks.Add("Le capital represente une part non negligeable de la TVL affichee : verifier impact prix et execution.");
        return 3;
    }

    private static int ScoreDataQuality(PoolDiscoverySnapshot pool, List<string> strengths, List<string> risks)
    {
        // Identity fields are worth 2 each and each observed metric 1, for at most 10. Reaching 9
        // needs all identity fields and at most one missing metric, and totals of 6 to 8 add no
        // message.
        var points = 0;
        if (!string.IsNullOrWhiteSpace(pool.PoolAddress)) points += 2;
        if (!string.IsNullOrWhiteSpace(pool.ProtocolName) || !string.IsNullOrWhiteSpace(pool.ProtocolKey)) points += 2;
        if (!string.IsNullOrWhiteSpace(pool.Token0.Symbol) && !string.IsNullOrWhiteSpace(pool.Token1.Symbol)) points += 2;
        if (pool.TvlUsd is not null) points += 1;
        if (pool.Stats24h.VolumeUsd is not null) points += 1;
        if (pool.Stats24h.FeesUsd is not null) points += 1;
        if (pool.PoolPrice is not null) points += 1;

        if (points >= 9)
        {
            strengths.Add("Donnees descriptives principales disponibles.");
        }
        else if (points <= 5)
        {
            risks.Add("Donnees incompletes : score Guardian volontairement prudent.");
        }

        return points;
    }

    private static bool SymbolEquals(string? left, string? right)
    {
        // Both sides are trimmed and compared ignoring case, and two nulls compare equal.
        return string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
