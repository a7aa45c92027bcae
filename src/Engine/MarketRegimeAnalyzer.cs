/*
 * Classifies a market snapshot as Bull, Bear or Range from its 7- and 30-day changes and 7-day
 * volatility, or returns Unknown when the snapshot lacks regime inputs. Analyze blends the two
 * changes into one trend and compares it with a threshold scaled by volatility. It then asks
 * CalculateConfidence for a score and builds a snapshot whose French texts depend on the regime,
 * with Signed formatting the percentages shown in those texts. Every result copies the four market
 * figures through unchanged.
 */
using LPGuardians.Models;

namespace LPGuardians.Engine;

public static class MarketRegimeAnalyzer
{
    public static MarketRegimeAnalysisSnapshot Analyze(MarketDataSnapshot market)
    {
        ArgumentNullException.ThrowIfNull(market);

        // The null-forgiving reads below rely on HasRegimeInputs guaranteeing the 7-day, 30-day
        // and volatility values; when it is false the result has Unknown regime and confidence 0.
        if (!market.HasRegimeInputs)
        {
            return Unknown(market, "Historique marche insuffisant.", "Guardian dispose du prix courant, mais pas encore d'un historique assez fiable pour distinguer Bear, Range ou Bull.");
        }

        var change7d = market.Change7dPercent!.Value;
        var change30d = market.Change30dPercent!.Value;
        // Volatility is used as a magnitude, so a negative input cannot shrink the threshold.
        var volatility7d = Math.Abs(market.Volatility7dPercent!.Value);

        // The 30-day move weighs 65% and the 7-day move 35%: 7 j +10 and 30 j +8 give 3.5 + 5.2 =
        // 8.7.
        var weightedTrend = (change30d * 0.65m) + (change7d * 0.35m);
        // The trend must reach 70% of weekly volatility and never less than 3 points: volatility 5
        // gives max(3, 3.5) = 3.5, so the 8.7 above is Bull.
        var directionalThreshold = Math.Max(3.0m, volatility7d * 0.70m);
        // Only moves beyond ±1% in opposite directions count as a conflict, and a conflict forces
        // Range whatever the weighted trend.
        var directionConflict = (change7d > 1m && change30d < -1m) || (change7d < -1m && change30d > 1m);

        MarketRegime regime;
        if (!directionConflict && weightedTrend >= directionalThreshold)
        {
            regime = MarketRegime.Bull;
        }
        else if (!directionConflict && weightedTrend <= -directionalThreshold)
        {
            regime = MarketRegime.Bear;
        }
        else
        {
            regime = MarketRegime.Range;
        }

        var confidence = CalculateConfidence(regime, weightedTrend, directionalThreshold, volatility7d, directionConflict);

        return regime switch
        {
            MarketRegime.Bull => new MarketRegimeAnalysisSnapshot
            {
                Regime = MarketRegime.Bull,
                ConfidenceScore = confidence,
                Change24hPercent = market.Change24hPercent,
                Change7dPercent = market.Change7dPercent,
                Change30dPercent = market.Change30dPercent,
                Volatility7dPercent = market.Volatility7dPercent,
                Summary = "Tendance haussiere detectee.",
                Explanation = $"Le marche progresse sur plusieurs horizons : 7 j {Signed(change7d)} et 30 j {Signed(change30d)}. Guardian evite de vendre trop rapidement le token qui monte.",
                StrategyGuidance = "Favoriser des ranges plus larges ou asymetriques vers le haut, rebalancer moins vite et proteger l'exposition au token en hausse."
            },
            MarketRegime.Bear => new MarketRegimeAnalysisSnapshot
            {
                Regime = MarketRegime.Bear,
                ConfidenceScore = confidence,
                Change24hPercent = market.Change24hPercent,
                Change7dPercent = market.Change7dPercent,
                Change30dPercent = market.Change30dPercent,
                Volatility7dPercent = market.Volatility7dPercent,
                Summary = "Tendance baissiere detectee.",
                Explanation = $"Le marche recule sur plusieurs horizons : 7 j {Signed(change7d)} et 30 j {Signed(change30d)}. Une PnL negative peut donc provenir en partie du marche et du point d'entree.",
                StrategyGuidance = "Laisser davantage de marge vers le bas, eviter les rebalances paniques et surveiller l'accumulation du token achete pendant la baisse."
            },
            _ => new MarketRegimeAnalysisSnapshot
            {
                Regime = MarketRegime.Range,
                ConfidenceScore = confidence,
                Change24hPercent = market.Change24hPercent,
                Change7dPercent = market.Change7dPercent,
                Change30dPercent = market.Change30dPercent,
                Volatility7dPercent = market.Volatility7dPercent,
                Summary = "Marche lateral ou direction insuffisamment forte.",
                Explanation = directionConflict
                    ? $"Les horizons se contredisent : 7 j {Signed(change7d)} et 30 j {Signed(change30d)}. Guardian reste neutre."
                    : $"La tendance reste contenue par rapport a la volatilite ({volatility7d:0.##}%). Guardian classe le marche en Range.",
                StrategyGuidance = "Chercher davantage l'efficacite des fees, tout en gardant des garde-fous contre les rebalances trop frequents."
            }
        };
    }

    private static int CalculateConfidence(
        MarketRegime regime,
        decimal weightedTrend,
        decimal directionalThreshold,
        decimal volatility7d,
        bool directionConflict)
    {
        // A conflict returns a flat 45 before any volatility penalty is applied.
        if (directionConflict)
        {
            return 45;
        }

        // For Range, strength measures how far the trend stays inside the threshold (trend 1 with
        // threshold 3 gives 2/3). For Bull or Bear it measures how far the trend exceeds the
        // threshold (8.7 / 3.5 ≈ 2.49).
        var signalStrength = regime == MarketRegime.Range
            ? (directionalThreshold <= 0 ? 0m : Math.Max(0m, directionalThreshold - Math.Abs(weightedTrend)) / directionalThreshold)
            : (directionalThreshold <= 0 ? 0m : Math.Abs(weightedTrend) / directionalThreshold);

        // Range scores span 55 to 85 and directional scores 60 to 95, with directional strength
        // capped at 1.5. The examples above give 55 + 20 = 75 and 60 + 35 = 95. Math.Round on
        // decimal rounds halves to even.
        var score = regime == MarketRegime.Range
            ? 55 + (int)Math.Round(Math.Min(1m, signalStrength) * 30m)
            : 60 + (int)Math.Round(Math.Min(1.5m, signalStrength) / 1.5m * 35m);

        // High weekly volatility lowers confidence by 8 points from 12% and by 4 points from 8%,
        // so the 95 above becomes 87 at 12% volatility.
        if (volatility7d >= 12m)
        {
            score -= 8;
        }
        else if (volatility7d >= 8m)
        {
            score -= 4;
        }

        // The clamp keeps the reported confidence within 0 to 95.
        return Math.Clamp(score, 0, 95);
    }

    private static MarketRegimeAnalysisSnapshot Unknown(MarketDataSnapshot market, string summary, string explanation)
    {
        return new MarketRegimeAnalysisSnapshot
        {
            Regime = MarketRegime.Unknown,
            ConfidenceScore = 0,
            Change24hPercent = market.Change24hPercent,
            Change7dPercent = market.Change7dPercent,
            Change30dPercent = market.Change30dPercent,
            Volatility7dPercent = market.Volatility7dPercent,
            Summary = summary,
            Explanation = explanation,
            StrategyGuidance = "Conserver les reglages actuels et eviter les changements agressifs tant que le regime n'est pas fiable."
        };
    }

    private static string Signed(decimal value)
    {
        // Zero and positive values get an explicit plus sign and negatives keep the minus from
        // formatting: 3.456 gives +3.46% and -2 gives -2%. The decimal separator follows the
        // current culture.
        return $"{(value >= 0 ? "+" : string.Empty)}{value:0.##}%";
    }
}
