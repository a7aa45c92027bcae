/*
 * Paints a two-row price chart: the current position range on top, a proposed range below, a
 * vertical marker for the current pool price, and two text lines of boundary distances. Assigning
 * any of the three snapshot properties repaints the control. While painting, the current range and
 * price come from the range analysis when it has range pricing and valid values, otherwise from
 * the portfolio, and the proposed range comes from the recommendation.
 * ClmmRangeChartProjectionCalculator turns these prices into 0–1 ratios across the plot width; if
 * it returns false, only a fallback message is drawn.
 */
using LPGuardians.Models;
using LPGuardians.Services;
using System.Drawing.Drawing2D;

namespace LPGuardians.Controls;

public sealed class ClmmRangeChart : UserControl
{
    private PortfolioSnapshot? _portfolio;
    private PositionRangeAnalysisSnapshot? _rangeAnalysis;
    private MarketRegimeRangeRecommendationSnapshot? _recommendation;

    /// <summary>
    /// Each setter stores the value and calls Invalidate. Null is accepted: painting then falls
    /// back to the other source or to placeholder text.
    /// </summary>
    public PortfolioSnapshot? Portfolio
    {
        get => _portfolio;
        set
        {
            _portfolio = value;
            Invalidate();
        }
    }

    public PositionRangeAnalysisSnapshot? RangeAnalysis
    {
        get => _rangeAnalysis;
        set
        {
            _rangeAnalysis = value;
            Invalidate();
        }
    }

    public MarketRegimeRangeRecommendationSnapshot? Recommendation
    {
        get => _recommendation;
        set
        {
            _recommendation = value;
            Invalidate();
        }
    }

    public ClmmRangeChart()
    {
        // ResizeRedraw matters because the plot width follows Width, so a partial repaint after a
        // resize would leave stale bars.
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.FromArgb(18, 22, 31);
        // Keeps room for the fixed layout. Text rows are drawn down to y 139, and a 400 px width
        // gives a 284 px plot.
        MinimumSize = new Size(400, 160);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var hasCurrentRange = TryGetCurrentRange(out var currentMin, out var currentMax);
        // ProposedMinPrice and ProposedMaxPrice are dereferenced with ! only when HasProposedRange
        // is true, so that flag must imply both are set. Otherwise the 0 values are placeholders
        // that are never drawn.
        var hasProposedRange = Recommendation?.HasProposedRange == true;
        var proposedMin = hasProposedRange ? Recommendation!.ProposedMinPrice!.Value : 0m;
        var proposedMax = hasProposedRange ? Recommendation!.ProposedMaxPrice!.Value : 0m;
        // A result of 0 means no usable price. It becomes null for the projection and turns off
        // the price marker below.
        var currentPrice = GetCurrentPrice();

        using var mutedTextBrush = new SolidBrush(Color.FromArgb(148, 163, 184));
        using var mainTextBrush = new SolidBrush(Color.FromArgb(238, 242, 247));
        using var currentRangeBrush = new SolidBrush(Color.FromArgb(74, 144, 226));
        using var proposedRangeBrush = new SolidBrush(Color.FromArgb(55, 214, 122));
        using var currentPriceBrush = new SolidBrush(Color.FromArgb(245, 181, 58));
        using var currentRangePen = new Pen(Color.FromArgb(110, 176, 255), 1.5f);
        using var proposedRangePen = new Pen(Color.FromArgb(79, 232, 143), 1.5f);
        using var currentPricePen = new Pen(Color.FromArgb(245, 181, 58), 2f);
        using var guidePen = new Pen(Color.FromArgb(67, 76, 91), 1f);
        using var labelFont = new Font("Segoe UI", 8f);
        using var titleFont = new Font("Segoe UI Semibold", 8f, FontStyle.Bold);

        // Missing values are passed as null so the calculator builds its scale from whatever is
        // present. When it returns false, only the message is drawn and the method returns.
        if (!ClmmRangeChartProjectionCalculator.TryCreate(
            hasCurrentRange ? currentMin : null,
            hasCurrentRange ? currentMax : null,
            hasProposedRange ? proposedMin : null,
            hasProposedRange ? proposedMax : null,
            currentPrice > 0 ? currentPrice : null,
            out var chartProjection))
        {
            g.DrawString(
                "Visualisation de range indisponible : bornes de prix non fiables.",
                Font,
                mutedTextBrush,
                14f,
                18f);
            return;
        }

        // The plot starts at x 92, right of the row titles, with 24 px spare on the right. For
        // example, Width 400 gives 400 − 116 = 284, so the plot runs from 92 to 376. The 80 px
        // floor applies only when Width is under 196.
        var plot = new Rectangle(92, 26, Math.Max(80, Width - 116), 88);
        const int currentY = 43;
        const int proposedY = 81;
        // Both bars are 12 px tall. height / 2 = 6 puts each guide line through its bar's centre
        // (y 49 and y 87).
        const int height = 12;

        g.DrawString("ACTUELLE", titleFont, currentRangeBrush, 8, currentY - 2);
        g.DrawString("GUARDIAN", titleFont, proposedRangeBrush, 8, proposedY - 2);

        g.DrawLine(guidePen, plot.Left, currentY + height / 2, plot.Right, currentY + height / 2);
        g.DrawLine(guidePen, plot.Left, proposedY + height / 2, plot.Right, proposedY + height / 2);

        // A bar needs both valid source prices and both ratios from the calculator. If either is
        // missing, the row shows placeholder text instead.
        if (hasCurrentRange
            && chartProjection.CurrentRangeStartRatio is { } currentStartRatio
            && chartProjection.CurrentRangeEndRatio is { } currentEndRatio)
        {
            DrawRange(g, plot, currentY, height, currentMin, currentMax, currentStartRatio, currentEndRatio,
                currentRangeBrush, currentRangePen, labelFont, mainTextBrush);
        }
        else
        {
            g.DrawString("indisponible", labelFont, mutedTextBrush, plot.Left, currentY - 2);
        }

        if (hasProposedRange
            && chartProjection.ProposedRangeStartRatio is { } proposedStartRatio
            && chartProjection.ProposedRangeEndRatio is { } proposedEndRatio)
        {
            DrawRange(g, plot, proposedY, height, proposedMin, proposedMax, proposedStartRatio, proposedEndRatio,
                proposedRangeBrush, proposedRangePen, labelFont, mainTextBrush);
        }
        else
        {
            g.DrawString("aucune range proposee", labelFont, mutedTextBrush, plot.Left, proposedY - 2);
        }

        if (currentPrice > 0
            && chartProjection.CurrentPriceRatio is { } currentPriceRatio)
        {
            var priceX = MapX(currentPriceRatio, plot);
            // The marker spans y 20 to 112, so it crosses both rows.
            g.DrawLine(currentPricePen, priceX, 20, priceX, 112);
            var priceText = $"Prix {FormatPrice(currentPrice)}";
            var priceSize = g.MeasureString(priceText, titleFont);
            // The label starts 4 px right of the marker, but is pulled back so it ends at
            // plot.Right, and it never starts left of plot.Left. Example: plot 92–376, marker at
            // 370, text 60 px wide gives min(max(92, 374), max(92, 316)) = 316.
            var textX = Math.Min(
                Math.Max(plot.Left, priceX + 4),
                Math.Max(plot.Left, plot.Right - priceSize.Width));
            g.DrawString(priceText, titleFont, currentPriceBrush, textX, 7);
        }

        // This reads RangeAnalysis directly, not the range chosen above. So when the bars came
        // from portfolio data alone, this area still shows the unavailable line.
        if (RangeAnalysis?.HasRangePricing == true)
        {
            var distanceText =
                $"Distances • basse {RangeAnalysis.DistanceToLowerBoundPercent:0.00}% • haute {RangeAnalysis.DistanceToUpperBoundPercent:0.00}% • position {RangeAnalysis.PositionInsideRangePercent:0.0}%";
            // The distance line turns amber, the price-marker colour, when IsNearBoundary is true,
            // matching the alert line below.
            g.DrawString(distanceText, labelFont, RangeAnalysis.IsNearBoundary ? currentPriceBrush : mutedTextBrush, 8, 122);

            var alertText = RangeAnalysis.IsNearBoundary
                ? $"ALERTE • borne {RangeAnalysis.NearestBound.ToLowerInvariant()} a {RangeAnalysis.NearestBoundDistancePercent:0.00}% • seuil {RangeAnalysis.AlertThresholdPercent:0.##}%"
                : $"Borne la plus proche {RangeAnalysis.NearestBoundDistancePercent:0.00}% • seuil {RangeAnalysis.AlertThresholdPercent:0.##}%";
            g.DrawString(alertText, labelFont, RangeAnalysis.IsNearBoundary ? currentPriceBrush : mutedTextBrush, 8, 139);
        }
        else
        {
            // A single fallback line at y 128 takes the place of the two lines at 122 and 139.
            g.DrawString("Distances aux bornes indisponibles.", labelFont, mutedTextBrush, 8, 128);
        }
    }

    /// <summary>
    /// Prefers the range analysis when it has range pricing, a positive min and a max above the
    /// min. Otherwise it uses the portfolio's nullable bounds under the same checks. On false both
    /// outputs are 0.
    /// </summary>
    private bool TryGetCurrentRange(out decimal minPrice, out decimal maxPrice)
    {
        if (RangeAnalysis?.HasRangePricing == true
            && RangeAnalysis.MinPrice > 0
            && RangeAnalysis.MaxPrice > RangeAnalysis.MinPrice)
        {
            minPrice = RangeAnalysis.MinPrice;
            maxPrice = RangeAnalysis.MaxPrice;
            return true;
        }

        var portfolioMin = Portfolio?.MinPrice;
        var portfolioMax = Portfolio?.MaxPrice;
        if (portfolioMin is > 0 && portfolioMax is > 0 && portfolioMax.Value > portfolioMin.Value)
        {
            minPrice = portfolioMin.Value;
            maxPrice = portfolioMax.Value;
            return true;
        }

        minPrice = 0;
        maxPrice = 0;
        return false;
    }

    /// <summary>
    /// Uses the same source order as TryGetCurrentRange, but checks it on its own. The price may
    /// therefore come from the portfolio while the range comes from the analysis. Returns 0 when
    /// neither source gives a positive price.
    /// </summary>
    private decimal GetCurrentPrice()
    {
        if (RangeAnalysis?.HasRangePricing == true && RangeAnalysis.CurrentPoolPrice > 0)
        {
            return RangeAnalysis.CurrentPoolPrice;
        }

        var portfolioPrice = Portfolio?.PoolPrice;
        return portfolioPrice is > 0 ? portfolioPrice.Value : 0m;
    }

    /// <summary>
    /// Fills and outlines the bar between the two ratios. The min price is written under the bar's
    /// left edge and the max price right-aligned under its right edge, both 1 px below the bar.
    /// </summary>
    private static void DrawRange(
        Graphics g,
        Rectangle plot,
        int y,
        int height,
        decimal minPrice,
        decimal maxPrice,
        decimal startRatio,
        decimal endRatio,
        Brush brush,
        Pen pen,
        Font labelFont,
        Brush textBrush)
    {
        var x1 = MapX(startRatio, plot);
        var x2 = MapX(endRatio, plot);
        // Keeps the bar at least 2 px wide, so a zero-width span, or one whose end maps left of
        // its start, still shows at x1.
        var width = Math.Max(2, x2 - x1);
        var rectangle = new RectangleF(x1, y, width, height);
        g.FillRectangle(brush, rectangle);
        g.DrawRectangle(pen, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);

        var minText = FormatPrice(minPrice);
        var maxText = FormatPrice(maxPrice);
        var maxSize = g.MeasureString(maxText, labelFont);
        g.DrawString(minText, labelFont, textBrush, x1, y + height + 1);
        // Shifting left by the measured width makes the max label end at x2, but it is never moved
        // left of the plot start.
        g.DrawString(maxText, labelFont, textBrush, Math.Max(plot.Left, x2 - maxSize.Width), y + height + 1);
    }

    /// <summary>
    /// Clamping to 0..1 pins out-of-scale prices to the plot edges. Example: ratio 0.5 on a plot
    /// starting at 92 with width 284 gives x 234.
    /// </summary>
    private static float MapX(decimal ratio, Rectangle plot)
    {
        return plot.Left + (float)Math.Clamp(ratio, 0m, 1m) * plot.Width;
    }

    private static string FormatPrice(decimal value)
    {
        // The invariant culture keeps a dot as decimal separator whatever the user's locale. Up to
        // 8 decimals are shown and trailing zeros dropped, so 1.50 gives "1.5" and 2000 gives
        // "2000".
        return value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
    }
}
