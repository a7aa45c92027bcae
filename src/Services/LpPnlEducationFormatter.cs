/*
 * Turns a PortfolioSnapshot's PnL, fee and HODL-comparison figures into short French labels and an
 * explanatory paragraph. Each public method first checks the Has...Data flags, so a missing figure
 * is reported as unavailable rather than read as zero. It then branches on the PnL sign and, for a
 * negative PnL, on whether a validated HODL comparison exists and which way its gap points.
 * BuildExplanation reuses FeeStateLabel to decide whether to append the fee-anomaly sentence. All
 * amounts go through the two private helpers, which format with the invariant culture.
 */
using System;
using System.Globalization;
using LPGuardians.Models;

namespace LPGuardians.Services;

/// <summary>
/// Presentation rules for LP PnL education.
/// </summary>
public static class LpPnlEducationFormatter
{
    /// <summary>
    /// Checks run in a fixed order: missing PnL first, then sign, then HODL availability, then gap
    /// sign. For example, LpPnl -12 with a validated gap of +3 yields the "LP devant le HODL"
    /// subtitle.
    /// </summary>
    public static string MetricSubtitle(PortfolioSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        if (!snapshot.HasLpPnlData)
        {
            return "PnL indisponible";
        }

        // A PnL of exactly zero takes the positive branch, so the HODL gap is consulted only for
        // strictly negative values.
        if (snapshot.LpPnl >= 0m)
        {
            return "PnL positive sur la periode observee";
        }

        if (!snapshot.HasHodlComparison)
        {
            return "PnL negative : ne pas agir sur ce chiffre seul";
        }

        return snapshot.LpVsHodlPerformanceValueGap >= 0m
            ? "PnL negative, mais LP devant le HODL"
            : "PnL negative et LP derriere le HODL";
    }

    public static string FeeStateLabel(PortfolioSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // Both flags are required because HasFeeSourceAnomaly reads both values, and an absent one
        // would be compared as zero.
        if (!snapshot.HasTotalFeesGeneratedData || !snapshot.HasUnclaimedFeesData)
        {
            return "INDISPONIBLE";
        }

        // The anomaly test comes before the positive/zero split; otherwise a negative total would
        // be labelled NUL.
        if (HasFeeSourceAnomaly(snapshot))
        {
            return "ANOMALIE SOURCE";
        }

        // Only the total decides between POSITIF and NUL; unclaimed fees matter here only through
        // the anomaly check. A total of 0 gives NUL.
        return snapshot.TotalFeesGenerated > 0m ? "POSITIF" : "NUL";
    }

    public static string BuildExplanation(PortfolioSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        if (!snapshot.HasLpPnlData)
        {
            return "La PnL de la position est indisponible dans la source actuelle. Guardian ne traite pas cette absence comme un resultat nul et ne recommande aucune action sur cette seule base.";
        }

        // The PnL is always shown with an explicit sign: -12.5 becomes "-$12.50".
        var pnl = FormatSignedUsd(snapshot.LpPnl);
        var fees = snapshot.HasTotalFeesGeneratedData
            ? FormatObservedUsd(snapshot.TotalFeesGenerated)
            : "INDISPONIBLE";
        var unclaimed = snapshot.HasUnclaimedFeesData
            ? FormatObservedUsd(snapshot.UnclaimedFees)
            : "INDISPONIBLE";
        // FeeStateLabel checks the anomaly only once both fee figures are present, since a missing
        // one arrives as zero.
        var feeAnomaly = FeeStateLabel(snapshot) == "ANOMALIE SOURCE"
            ? " Une valeur de frais inhabituelle est conservee telle que fournie par la source et doit etre verifiee ; Guardian ne la corrige pas silencieusement."
            : string.Empty;

        // Reached only when HasLpPnlData is true, so a zero here is a real zero PnL and not an
        // absent value.
        if (snapshot.LpPnl >= 0m)
        {
            return $"Lecture de la PnL : {pnl}. La position est positive sur la periode observee. Frais generes : {fees}, dont {unclaimed} non reclames.{feeAnomaly} Guardian ne decide jamais d'un reequilibrage sur la PnL seule.";
        }

        string hodlContext;
        if (!snapshot.HasHodlComparison)
        {
            hodlContext = "La comparaison HODL n'est pas validee avec les donnees disponibles : aucune conclusion LP/HODL n'est inventee.";
        }
        else
        {
            // The gap keeps its sign in the text; for example -4.2 reads "-$4.20 derriere le HODL
            // estime".
            var hodlGap = FormatSignedUsd(snapshot.LpVsHodlPerformanceValueGap);
            hodlContext = snapshot.LpVsHodlPerformanceValueGap >= 0m
                ? $"Malgre cette PnL negative, la LP est actuellement {hodlGap} devant le HODL estime. Le chiffre negatif n'est donc pas, a lui seul, une preuve que la LP sous-performe le simple maintien des tokens."
                : $"La LP est actuellement {hodlGap} derriere le HODL estime. Cet ecart est mesure, mais Guardian ne l'attribue pas automatiquement a l'impermanent loss.";
        }

        return $"Lecture de la PnL : {pnl}. Une PnL negative ne signifie pas automatiquement qu'il faut sortir ou reequilibrer. Le mouvement du marche et le point d'entree peuvent influencer le resultat, mais leur part n'est pas isolee ici. {hodlContext} Frais generes : {fees}, dont {unclaimed} non reclames.{feeAnomaly} Guardian combine range, HODL lorsqu'il est valide, frais et risques avant toute recommandation.";
    }

    /// <summary>
    /// The sign is chosen from the raw value and the magnitude is formatted separately, so the
    /// minus sits before the dollar sign. For example, 1234.5 gives "+$1,234.50", zero gives
    /// "+$0.00", and -0.004 gives "-$0.00" because the sign is tested before rounding.
    /// </summary>
    private static string FormatSignedUsd(decimal value)
    {
        var absolute = Math.Abs(value);
        return string.Format(
            CultureInfo.InvariantCulture,
            value < 0m ? "-${0:N2}" : "+${0:N2}",
            absolute);
    }

    /// <summary>
    /// Any of three cases flags the source: a negative total, negative unclaimed fees, or unclaimed
    /// fees above a non-negative total. For example, total 5 with unclaimed 7 is an anomaly, while
    /// total 5 with unclaimed 5 is not.
    /// </summary>
    private static bool HasFeeSourceAnomaly(PortfolioSnapshot snapshot)
    {
        return snapshot.TotalFeesGenerated < 0m
            || snapshot.UnclaimedFees < 0m
            || (snapshot.TotalFeesGenerated >= 0m && snapshot.UnclaimedFees > snapshot.TotalFeesGenerated);
    }

    /// <summary>
    /// Non-negative amounts carry no plus sign ($5.00). A negative amount keeps its minus, so an
    /// anomalous fee value is displayed as the source supplied it.
    /// </summary>
    private static string FormatObservedUsd(decimal value)
    {
        var absolute = Math.Abs(value);
        return string.Format(
            CultureInfo.InvariantCulture,
            value < 0m ? "-${0:N2}" : "${0:N2}",
            absolute);
    }
}
