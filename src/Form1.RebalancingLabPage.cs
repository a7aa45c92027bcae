/*
 * Builds the rebalancing lab page, a read-only comparison of the position's current range against
 * a proposed one that never sends a transaction. It first runs a chain of engine analyzers: the
 * market snapshot feeds the regime analysis, both feed the range recommendation, and those results
 * feed the strategy advice, the accumulation simulation and the range optimizer. It then picks a
 * data source. When the stored rebalancing simulation has estimates, the page is in demo mode and
 * shows those values labelled as demo. Otherwise it shows read-only estimates and marks any
 * missing figure as unavailable. A button reports the captured figures and, for a real read-only
 * provider, logs the simulation to history.
 */
using LPGuardians.Models;
using LPGuardians.Services;

namespace LPGuardians;

public partial class Form1 : Form
{
    /// <summary>
    /// Returns the whole lab page as one docked panel. Every figure is computed once, here, and is
    /// then captured by the labels and by the button handler.
    /// </summary>
    private Control BuildRebalancingPage()
    {
        // Without a position the page shows the shared start page, so none of the analyzers below
        // run.
        if (!HasAvailablePosition)
            return BuildNoPositionStartPage("rebalancing");

        // Decision and settings are read once, so every card and the click handler use the same
        // values even if the underlying properties change later.
        var decision = CurrentDecision;
        var positionSettings = CurrentPositionStrategySettings;
        // The range analysis depends only on the snapshot and settings. It drives the chart and
        // the boundary distance texts.
        var rangeAnalysis = LPGuardians.Engine.PositionRangeAnalyzer.Analyze(
            _snapshot,
            positionSettings);
        // The market snapshot is fetched here, once, and the same instance is passed to the regime
        // analysis and the range advisor.
        var marketSnapshot = _dataProvider.GetMarketDataSnapshot();
        var marketRegime = LPGuardians.Engine.MarketRegimeAnalyzer.Analyze(marketSnapshot);
        // The regime recommendation must come after the regime analysis, because it takes that
        // result as input. Its proposed range is shown outside demo mode.
        var regimeRangeRecommendation = LPGuardians.Engine.MarketRegimeRangeAdvisor.Recommend(
            _snapshot,
            positionSettings,
            marketSnapshot,
            marketRegime);
        // The strategy advisor needs the regime and the range recommendation, so it must run after
        // both of them.
        var positionStrategy = LPGuardians.Engine.PositionStrategyAdvisor.Analyze(
            positionSettings,
            marketRegime,
            regimeRangeRecommendation);
        // The accumulation simulation supplies the proposed composition, entry quantities, swap
        // notional and swap fee. Its swap fee can become the partial transition cost below.
        var accumulationSimulation = LPGuardians.Engine.ConcentratedLiquidityAccumulationSimulator.Simulate(
            _snapshot,
            positionSettings,
            marketRegime,
            regimeRangeRecommendation);
        // The optimizer receives the same inputs as the simulator. Its best candidate feeds the
        // minimum transition cost breakdown and the accumulation detail text.
        var accumulationOptimization = LPGuardians.Engine.AccumulationRangeOptimizer.Optimize(
            _snapshot,
            positionSettings,
            marketRegime,
            regimeRangeRecommendation);

        // The root panel's padding keeps the content off the window edges. The three-row layout
        // inside it does the actual placement.
        var page = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Bg,
            Padding = new Padding(28, 22, 28, 28)
        };

        // The layout has three stacked rows: header, metric cards, and the two content cards.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Bg,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        // Rows are 72 px for the header and 150 px for the metric cards, and the content row takes
        // all remaining height.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.Controls.Add(layout);

        var header = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Bg
        };

        header.Controls.Add(new Label
        {
            Text = "Laboratoire de rééquilibrage",
            AutoSize = true,
            Location = new Point(0, 4),
            ForeColor = TextMain,
            Font = new Font("Segoe UI Semibold", 22, FontStyle.Bold)
        });

        header.Controls.Add(new Label
        {
            Text = "Comparer une nouvelle range avant toute décision Guardian",
            AutoSize = true,
            Location = new Point(3, 44),
            ForeColor = TextMuted,
            Font = new Font("Segoe UI", 10.5f)
        });

        // The simulation badge is pinned to the header's right edge, 12 px from the top.
        var labBadge = Badge("MODE SIMULATION", Warning);
        labBadge.Width = 160;
        // The header may still have zero width at this point, so the x position is clamped to 0.
        // The Resize handler below recomputes it once the header gets its real width.
        labBadge.Location = new Point(
            Math.Max(0, header.ClientSize.Width - labBadge.Width),
            12);
        labBadge.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Reapplies the same right-aligned position on every resize, keeping the badge flush with
        // the right edge. For example, a 900 px wide header puts the badge at x = 740.
        header.Resize += (_, _) =>
            labBadge.Location = new Point(
                Math.Max(0, header.ClientSize.Width - labBadge.Width),
                12);
        header.Controls.Add(labBadge);

        layout.Controls.Add(header, 0, 0);

        // Four equal 25% columns, one for each metric card: current score, simulated score, cost
        // and gain.
        var metricsGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            Padding = new Padding(0, 8, 0, 14),
            Margin = new Padding(0)
        };
        for (var i = 0; i < 4; i++)
            metricsGrid.ColumnStyles.Add(
                new ColumnStyle(SizeType.Percent, 25f));

        // Demo mode is decided by this single flag. Every later text choice that starts with
        // hasSimulationEstimates switches between demo values and read-only estimates.
        var hasSimulationEstimates = _rebalancingSimulation.HasEstimates;
        // In demo mode the stored score is used and cast to int? so that both branches share a
        // type. Otherwise the estimator may return null, and the score then shows as unavailable.
        var simulatedGuardianScore = hasSimulationEstimates
            ? (int?)_rebalancingSimulation.EstimatedGuardianScore
            : LPGuardians.Engine.RebalancingSimulationEstimator.EstimateGuardianScore(
                _snapshot,
                positionSettings,
                _guardianEngine,
                regimeRangeRecommendation);
        var hasGuardianScoreEstimate = simulatedGuardianScore.HasValue;
        // Picks the partial transition cost in three cases. Outside demo mode, if the accumulation
        // simulation has a swap fee and the pool fee is known, the cost is built from the
        // simulation's swap figures. Outside demo mode otherwise, the generic estimator is used.
        // In demo mode the cost is null.
        var partialTransitionCost = !hasSimulationEstimates &&
                                   accumulationSimulation.IsAvailable &&
                                   accumulationSimulation.EstimatedSwapFeeUsd.HasValue &&
                                   _snapshot.PoolSwapFeePercent.HasValue
            ? new LPGuardians.Models.RebalancingTransitionCostEstimate
            {
                SwapNotionalUsd = accumulationSimulation.SwapNotionalUsd,
                PoolSwapFeePercent = _snapshot.PoolSwapFeePercent.Value,
                EstimatedSwapFeeUsd = accumulationSimulation.EstimatedSwapFeeUsd.Value,
                FromTokenSymbol = accumulationSimulation.SwapFromTokenSymbol,
                ToTokenSymbol = accumulationSimulation.SwapToTokenSymbol
            }
            : !hasSimulationEstimates
                ? LPGuardians.Engine.RebalancingTransitionCostEstimator.Estimate(
                    _snapshot,
                    positionSettings)
                : null;
        // The null-conditional comparison treats a null estimate as having no swap fee, so demo
        // mode always lands on false here.
        var hasSwapFeeEstimate = partialTransitionCost?.HasSwapFeeEstimate == true;
        var estimatedSwapFeeUsd = hasSwapFeeEstimate
            ? (decimal?)partialTransitionCost!.EstimatedSwapFeeUsd
            : null;
        // A total transition cost exists only in demo mode. Outside it the guardrail evaluator
        // receives null and the cost texts read unavailable.
        var estimatedTransitionCost = hasSimulationEstimates
            ? (decimal?)_rebalancingSimulation.EstimatedTransitionCost
            : null;
        // The guardrail is evaluated with whichever figures exist: the swap fee outside demo mode,
        // or the demo total cost in demo mode.
        var guardrailEvaluation =
            LPGuardians.Services.LiquidityPositionOperationGuardrailEvaluator.Evaluate(
                positionSettings,
                estimatedSwapFeeUsd,
                estimatedTransitionCost);
        // Any status other than the three listed, including values added later, is shown as
        // unresolved.
        var guardrailStatus = guardrailEvaluation.Status switch
        {
            LiquidityPositionOperationGuardrailStatus.Passed => "VALIDÉ",
            LiquidityPositionOperationGuardrailStatus.Blocked => "BLOQUÉ",
            LiquidityPositionOperationGuardrailStatus.NotRequired => "NON REQUIS",
            _ => "NON RÉSOLU"
        };

        // The current score is shown only when the decision has enough range data. The same text
        // is reused in the comparison card and in the button message.
        var currentScoreText = decision.HasSufficientData
            ? $"{decision.Score} / 100"
            : "INDISPONIBLE";
        var simulatedScoreText = hasGuardianScoreEstimate
            ? $"{simulatedGuardianScore!.Value} / 100"
            : "INDISPONIBLE";

        // The current score card's colour follows the risk level: muted without data, accent at
        // low risk, warning otherwise.
        metricsGrid.Controls.Add(
            MetricCard(
                "SCORE ACTUEL",
                currentScoreText,
                !decision.HasSufficientData
                    ? "Données de range insuffisantes"
                    : decision.RiskLevel == GuardianRiskLevel.Low
                        ? "Position stable"
                        : "Position à surveiller",
                !decision.HasSufficientData
                    ? TextMuted
                    : decision.RiskLevel == GuardianRiskLevel.Low
                        ? Accent
                        : Warning,
                24f),
            0,
            0);

        // The subtitle tells apart a demo score, a read-only Guardian estimate and the case with
        // no estimate.
        metricsGrid.Controls.Add(
            MetricCard(
                "SCORE SIMULÉ",
                simulatedScoreText,
                hasGuardianScoreEstimate
                    ? hasSimulationEstimates
                        ? "DÉMO • nouvelle range simulée"
                        : "Estimation Guardian read-only"
                    : "Données insuffisantes pour simuler",
                hasGuardianScoreEstimate
                    ? Accent
                    : TextMuted,
                24f),
            1,
            0);

        // The cost card has three states. Demo mode shows the demo total to 2 decimals. A swap fee
        // shows to 3 decimals, for example 0.0425 becomes $0.043, with the pool fee percent.
        // Otherwise it shows unavailable.
        metricsGrid.Controls.Add(
            MetricCard(
                hasSimulationEstimates
                    ? "COÛT DÉMO"
                    : hasSwapFeeEstimate
                        ? "FRAIS SWAP"
                        : "COÛT ESTIMÉ",
                hasSimulationEstimates
                    ? $"${_rebalancingSimulation.EstimatedTransitionCost:N2}"
                    : hasSwapFeeEstimate
                        ? $"${partialTransitionCost!.EstimatedSwapFeeUsd:N3}"
                        : "INDISPONIBLE",
                hasSimulationEstimates
                    ? "DÉMO • estimation indicative, pas une quote on-chain"
                    : hasSwapFeeEstimate
                        ? $"{partialTransitionCost!.PoolSwapFeePercent:0.####}% on-chain • coût total incomplet"
                        : "Aucune estimation artificielle",
                hasSimulationEstimates ? Warning : hasSwapFeeEstimate ? Accent : TextMuted,
                24f),
            2,
            0);

        // The observed 24h earning is shown only outside demo mode. GetValueOrDefault gives 0 when
        // it is absent, but that 0 is never displayed because the flag guards every use.
        var hasObserved24hEarning = !hasSimulationEstimates &&
                                    _snapshot.Earning24h.HasValue;
        var observed24hEarning = _snapshot.Earning24h.GetValueOrDefault();
        // The sign is written separately and the amount is formatted as an absolute value. For
        // example, -3.456 becomes "-$3.46/24h" and 0 becomes "+$0.00/24h".
        metricsGrid.Controls.Add(
            MetricCard(
                hasSimulationEstimates
                    ? "GAIN DÉMO"
                    : hasObserved24hEarning
                        ? "GAIN 24H OBSERVÉ"
                        : "GAIN INDISPONIBLE",
                hasSimulationEstimates
                    ? $"+${_rebalancingSimulation.ExpectedDailyFeeGain:N2}/j"
                    : hasObserved24hEarning
                        ? $"{(observed24hEarning >= 0 ? "+" : "-")}${Math.Abs(observed24hEarning):N2}/24h"
                        : "INDISPONIBLE",
                hasSimulationEstimates
                    ? "DÉMO • projection indicative, non prédictive"
                    : hasObserved24hEarning
                        ? "Krystal • position actuelle • non prédictif"
                        : "Aucune estimation artificielle",
                hasSimulationEstimates || hasObserved24hEarning ? Accent : TextMuted,
                24f),
            3,
            0);

        layout.Controls.Add(metricsGrid, 0, 1);

        // The content row is split 60/40 between the range comparison card and the Guardian result
        // card.
        var contentGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Bg,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        contentGrid.ColumnStyles.Add(
            new ColumnStyle(SizeType.Percent, 60f));
        contentGrid.ColumnStyles.Add(
            new ColumnStyle(SizeType.Percent, 40f));

        var compareCard = CardPanel();
        compareCard.Margin = new Padding(0, 0, 10, 0);
        compareCard.Padding = new Padding(22);

        // Five rows: title, chart, current range text, proposed range text, and a disclaimer that
        // fills whatever height is left.
        var compareLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            BackColor = Panel,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        // Fixed heights are 44, 165, 175 and 215 px. The multi-line labels below depend on these
        // heights to show all of their lines.
        compareLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        compareLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 165));
        compareLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 175));
        compareLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 215));
        compareLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        compareLayout.Controls.Add(
            new Label
            {
                Text = "Comparaison des ranges",
                Dock = DockStyle.Fill,
                ForeColor = TextMain,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI Semibold", 15, FontStyle.Bold)
            },
            0,
            0);

        // The chart draws the position from the same snapshot, range analysis and recommendation
        // that the text cards use, so the figures match.
        var rangeChart = new LPGuardians.Controls.ClmmRangeChart
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 4),
            Portfolio = _snapshot,
            RangeAnalysis = rangeAnalysis,
            Recommendation = regimeRangeRecommendation
        };
        compareLayout.Controls.Add(rangeChart, 0, 1);

        // The in-range flag is used only when the snapshot has range state data. Otherwise the
        // state shows unavailable instead of a default boolean.
        var currentRangeState = _snapshot.HasRangeStateData
            ? _snapshot.Position.IsInRange
                ? "DANS LA RANGE"
                : "HORS DE LA RANGE"
            : "INDISPONIBLE";
        // A null or blank token symbol is replaced by a generic placeholder, so every pair text
        // and the history subject still read sensibly.
        var labToken0Symbol = string.IsNullOrWhiteSpace(_snapshot.Position.Token0Symbol)
            ? "TOKEN 0"
            : _snapshot.Position.Token0Symbol;
        var labToken1Symbol = string.IsNullOrWhiteSpace(_snapshot.Position.Token1Symbol)
            ? "TOKEN 1"
            : _snapshot.Position.Token1Symbol;
        // Allocation percents are rounded to whole numbers here. The proposed compositions further
        // down keep one decimal.
        var currentAllocationText = _snapshot.HasCurrentAllocationData
            ? $"{labToken0Symbol} {_snapshot.Position.Token0AllocationPercent:0}% / {labToken1Symbol} {_snapshot.Position.Token1AllocationPercent:0}%"
            : "INDISPONIBLE";
        // The boundary distance, the position inside the range and the proximity texts all depend
        // on range pricing, and each shows unavailable without it.
        var boundaryDistanceText = rangeAnalysis.HasRangePricing
            ? $"basse {rangeAnalysis.DistanceToLowerBoundPercent:0.00}% • haute {rangeAnalysis.DistanceToUpperBoundPercent:0.00}%"
            : "INDISPONIBLE";
        var rangePositionText = rangeAnalysis.HasRangePricing
            ? $"{rangeAnalysis.PositionInsideRangePercent:0.0}% depuis la borne basse"
            : "INDISPONIBLE";
        // Without a proximity alert the text gives the nearest distance. With an alert it also
        // names the nearest bound in lower case. Both cases show the alert threshold.
        var proximityText = !rangeAnalysis.HasRangePricing
            ? "INDISPONIBLE"
            : !rangeAnalysis.IsNearBoundary
                ? $"NON • borne la plus proche à {rangeAnalysis.NearestBoundDistancePercent:0.00}% • seuil {rangeAnalysis.AlertThresholdPercent:0.##}%"
                : $"OUI • borne {rangeAnalysis.NearestBound.ToLowerInvariant()} à {rangeAnalysis.NearestBoundDistancePercent:0.00}% • seuil {rangeAnalysis.AlertThresholdPercent:0.##}%";

        compareLayout.Controls.Add(
            new Label
            {
                Text =
                    $"RANGE ACTUELLE\n\n" +
                    $"État                         {currentRangeState}\n" +
                    $"Allocation                    {currentAllocationText}\n" +
                    $"Distance aux bornes           {boundaryDistanceText}\n" +
                    $"Position dans la range        {rangePositionText}\n" +
                    $"Alerte de proximité           {proximityText}\n" +
                    $"Score Guardian                {currentScoreText}\n" +
                    $"Décision                      {decision.Summary}",
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 3, 0, 0),
                ForeColor = TextMuted,
                Font = new Font("Segoe UI", 10.5f)
            },
            0,
            2);

        // Outside demo mode there is no total cost, so the texts below show unavailable rather
        // than an invented value.
        var estimatedTransitionCostText = hasSimulationEstimates
            ? $"${_rebalancingSimulation.EstimatedTransitionCost:N2}"
            : "INDISPONIBLE";

        // With a swap fee, two detail lines come before the unavailable total: the direction and
        // notional, then the fee and pool fee. Without a fee only the total line remains.
        var swapFeeDetailLines = hasSwapFeeEstimate
            ? $"{partialTransitionCost!.FromTokenSymbol} → {partialTransitionCost.ToTokenSymbol} • ~${partialTransitionCost.SwapNotionalUsd:N2} à réallouer\nFrais swap                  ${partialTransitionCost.EstimatedSwapFeeUsd:N3} • {partialTransitionCost.PoolSwapFeePercent:0.####}% on-chain\nCoût total                   INDISPONIBLE"
            : "Coût total                   INDISPONIBLE";

        var simulatedScoreForText = hasGuardianScoreEstimate
            ? $"{simulatedGuardianScore!.Value} / 100"
            : "INDISPONIBLE";
        // Demo mode shows the demo simulation's width; otherwise a recommendation without a
        // proposed range shows unavailable, as the recalculation message does.
        var simulatedRangeWidthText = hasSimulationEstimates
            ? $"{_rebalancingSimulation.ProposedRangeWidthPercent:0.#}% autour du prix"
            : !regimeRangeRecommendation.HasProposedRange
                ? "INDISPONIBLE"
                : $"{regimeRangeRecommendation.ProposedTotalRangeWidthPercent:0.#}% total • basse -{regimeRangeRecommendation.LowerDistancePercent:0.#}% / haute +{regimeRangeRecommendation.UpperDistancePercent:0.#}%";
        // Outside demo mode the regime text joins the recommendation summary with its price
        // orientation.
        var simulatedRegimeText = hasSimulationEstimates
            ? "Scénario de démonstration"
            : regimeRangeRecommendation.Summary + " • prix " + regimeRangeRecommendation.OrientationDisplayName;
        // The proposed composition and quantities come from the accumulation simulation. When the
        // simulation is unavailable, the quantities line shows its unavailable reason.
        var compositionText = accumulationSimulation.IsAvailable
            ? $"{labToken0Symbol} {accumulationSimulation.ProposedToken0AllocationPercent:0.0}% / {labToken1Symbol} {accumulationSimulation.ProposedToken1AllocationPercent:0.0}%"
            : "INDISPONIBLE";
        var entryQuantitiesText = accumulationSimulation.IsAvailable
            ? $"{labToken0Symbol} {accumulationSimulation.ProposedToken0Amount:0.########} / {labToken1Symbol} {accumulationSimulation.ProposedToken1Amount:0.########}"
            : accumulationSimulation.UnavailableReason;
        // Builds the accumulation target line. An immediately invoked lambda allows local
        // variables inside the conditional expression. Only positive and zero deltas get an
        // explicit "+", since negative values already carry their sign when formatted.
        var targetSimulationText = !accumulationSimulation.IsAvailable
            ? "Simulation objectif       INDISPONIBLE"
            : !accumulationSimulation.HasAccumulationTarget
                ? "Simulation objectif       Aucun token d'accumulation configuré"
                : ((Func<string>)(() =>
                {
                    // This branch runs only when the simulation is available and has a target,
                    // which is what makes the null-forgiving reads valid.
                    var targetDelta = accumulationSimulation.ProposedEntryTargetDelta!.Value;
                    var targetDeltaSign = targetDelta >= 0 ? "+" : string.Empty;
                    var entryTargetText =
                        $"{accumulationSimulation.TargetTokenSymbol} " +
                        $"{accumulationSimulation.CurrentTargetAmount!.Value:0.########} → {accumulationSimulation.ProposedEntryTargetAmount!.Value:0.########} " +
                        $"({targetDeltaSign}{accumulationSimulation.ProposedEntryTargetDelta!.Value:0.########})";
                    // A directional scenario adds a second line with the target amount at the
                    // named bound and its change from the current amount. Otherwise that line says
                    // the direction is not inferred.
                    return accumulationSimulation.HasDirectionalScenario
                        ? $"Objectif {entryTargetText}\n" +
                          $"Scénario borne {accumulationSimulation.DirectionalBoundaryName.ToLowerInvariant()}       " +
                          $"{accumulationSimulation.DirectionalTargetAmount!.Value:0.########} {accumulationSimulation.TargetTokenSymbol} " +
                          $"({(accumulationSimulation.DirectionalTargetDeltaFromCurrent!.Value >= 0 ? "+" : string.Empty)}{accumulationSimulation.DirectionalTargetDeltaFromCurrent!.Value:0.########})"
                        : "Objectif " + entryTargetText + "\nScénario directionnel    Non inféré";
                }))();

        // Demo mode shows the demo width, allocation, score and cost. Otherwise the CLMM
        // simulation block shows the regime, composition, quantities, swap fee lines and target
        // line.
        compareLayout.Controls.Add(
            new Label
            {
                Text = hasSimulationEstimates
                    ? $"RANGE PROPOSÉE — DÉMO\n\n" +
                      $"Largeur                       +{_rebalancingSimulation.ProposedRangeWidthPercent:0.#}% autour du prix\n" +
                      $"Allocation cible              {labToken0Symbol} {_rebalancingSimulation.TargetToken0AllocationPercent:0.#}% / {labToken1Symbol} {_rebalancingSimulation.TargetToken1AllocationPercent:0.#}%\n" +
                      $"Score estimé                  {simulatedScoreForText}\n" +
                      $"Coût de transition            {estimatedTransitionCostText}"
                    : $"RANGE PROPOSÉE — SIMULATION CLMM\n\n" +
                      $"Largeur                       {simulatedRangeWidthText}\n" +
                      $"Régime marché                 {simulatedRegimeText}\n" +
                      $"Composition calculée          {compositionText}\n" +
                      $"Quantités à l'entrée         {entryQuantitiesText}\n" +
                      $"Score estimé                  {simulatedScoreForText}\n" +
                      $"{swapFeeDetailLines}\n" +
                      $"{targetSimulationText}",
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 5, 0, 0),
                ForeColor = TextMuted,
                Font = new Font("Segoe UI", 10.5f)
            },
            0,
            3);

        // This disclaimer fills the remaining row of the comparison card.
        compareLayout.Controls.Add(
            new Label
            {
                Text = "Le laboratoire ne déclenche aucune transaction. Il sert uniquement à comparer les scénarios avant qu'une décision soit proposée par Guardian.",
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 5, 0, 0),
                ForeColor = TextMuted,
                Font = new Font("Segoe UI", 10.5f)
            },
            0,
            4);

        compareCard.Controls.Add(compareLayout);
        contentGrid.Controls.Add(compareCard, 0, 0);

        var resultCard = CardPanel();
        resultCard.Margin = new Padding(10, 0, 0, 0);
        resultCard.Padding = new Padding(22);

        // Five fixed rows of 44, 66, 175, 100 and 58 px, with no fill row. Text longer than these
        // heights does not enlarge the card.
        var resultLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            BackColor = Panel,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        resultLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        resultLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
        resultLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 175));
        resultLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
        resultLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));

        resultLayout.Controls.Add(
            new Label
            {
                Text = "Résultat Guardian",
                Dock = DockStyle.Fill,
                ForeColor = TextMain,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI Semibold", 15, FontStyle.Bold)
            },
            0,
            0);

        // Missing range data overrides the recommendation. Any recommendation other than hold or
        // rebalance is shown as monitor.
        var recommendationText = !decision.HasSufficientData
            ? "DONNÉES RANGE INDISPONIBLES"
            : decision.Recommendation switch
            {
                GuardianRecommendation.Hold => "CONSERVER",
                GuardianRecommendation.Rebalance => "RÉÉQUILIBRER",
                _ => "SURVEILLER"
            };

        // The improvement needs both scores and is otherwise 0, with the text showing unavailable.
        // For example, a simulated 78 against a current 64 gives "+14 points", and 60 against 64
        // gives "-4 points".
        var resultImprovement = hasGuardianScoreEstimate && decision.HasSufficientData
            ? simulatedGuardianScore!.Value - decision.Score
            : 0;

        var impactImprovementText = hasGuardianScoreEstimate && decision.HasSufficientData
            ? $"{(resultImprovement >= 0 ? "+" : string.Empty)}{resultImprovement} points"
            : "INDISPONIBLE";
        var resultCostText = hasSimulationEstimates
            ? $"${_rebalancingSimulation.EstimatedTransitionCost:N2}"
            : "INDISPONIBLE";
        // Starts with a newline so that, when present, the read-only swap fee prints on its own
        // line right after the total cost line.
        var swapFeeResultLines = hasSwapFeeEstimate
            ? $"\nFrais swap read-only : ${partialTransitionCost!.EstimatedSwapFeeUsd:N3} ({partialTransitionCost.PoolSwapFeePercent:0.####}% on-chain, ~${partialTransitionCost.SwapNotionalUsd:N2} à réallouer {partialTransitionCost.FromTokenSymbol} → {partialTransitionCost.ToTokenSymbol})"
            : string.Empty;
        // Exactly one hour is written in the singular. Any other duration shows at most one
        // decimal, for example 2.5 hours becomes 2.5 heures, using the culture's decimal
        // separator.
        var safetyDelayText = positionSettings.SafetyDelay.TotalHours == 1
            ? "1 heure"
            : $"{positionSettings.SafetyDelay.TotalHours:0.#} heures";
        // The guardrail status and summary are reused in the result card and in the button's
        // message box.
        var simulationGuardrails =
            $"Guardian opération : {guardrailStatus}\n" +
            guardrailEvaluation.Summary;

        // The big recommendation label uses the same colour rule as the current score card.
        resultLayout.Controls.Add(
            new Label
            {
                Text = recommendationText,
                Dock = DockStyle.Fill,
                ForeColor = !decision.HasSufficientData
                    ? TextMuted
                    : decision.RiskLevel == GuardianRiskLevel.Low
                        ? Accent
                        : Warning,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI Semibold", 26, FontStyle.Bold)
            },
            0,
            1);

        resultLayout.Controls.Add(
            new Label
            {
                Text =
                    $"{decision.Explanation}\n\n" +
                    $"Amélioration du score : {impactImprovementText}\n" +
                    $"Coût total estimé : {resultCostText}{swapFeeResultLines}\n" +
                    $"Délai de sécurité : {safetyDelayText}\n" +
                    $"{simulationGuardrails}",
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 8, 0, 0),
                ForeColor = TextMuted,
                Font = new Font("Segoe UI", 10.5f)
            },
            0,
            2);

        // The minimum transition-cost breakdown is built only when an accumulation target exists
        // and the optimizer picked a candidate. The third argument is the lower-to-upper distance
        // ratio of that candidate. For example, -4% / +6% passes about 0.667.
        var minimumTransitionCostDetail = positionSettings.HasAccumulationTarget
            ? accumulationOptimization.BestCandidate is { } selectedCandidate
                ? LPGuardians.Engine.AccumulationRangeViabilityEvaluator
                    .BuildMinimumTransitionCostDetail(
                        selectedCandidate.Simulation,
                        positionSettings,
                        selectedCandidate.LowerDistancePercent /
                        selectedCandidate.UpperDistancePercent)
                : null
            : null;
        // This fallback text is used whenever no breakdown was built. Without an accumulation
        // target that is always the case, so this text then always appears in the objective label.
        var minimumTransitionCostDetailText = minimumTransitionCostDetail is { } costDetail
            ? $"{costDetail.Status}\n\nCalcul détaillé de la plus petite plage autorisée :\n{string.Join("\n", costDetail.Lines)}"
            : "Calcul du coût de gaz ignoré : le plafond de coût de transition n'est pas actif.";

        // The detail stays empty when a target exists and the optimizer is available but picked no
        // candidate.
        var accumulationDetailText = string.Empty;
        if (positionSettings.HasAccumulationTarget)
        {
            // An unavailable optimizer shows its reason, followed by the minimum cost text.
            if (!accumulationOptimization.IsAvailable)
            {
                accumulationDetailText =
                    "OPTIMISATION APRÈS SIMULATION — INDISPONIBLE\n" +
                    $"{accumulationOptimization.UnavailableReason}\n" +
                    minimumTransitionCostDetailText;
            }
            else if (accumulationOptimization.BestCandidate is { } best)
            {
                var selectedSimulation = best.Simulation;
                // The states are checked in order: recommendable, then cost unknown, then cost
                // blocked, then a generic no-candidate state.
                var optimizationState = accumulationOptimization.CanRecommendForAccumulation
                    ? "CANDIDAT CONSERVÉ APRÈS SIMULATION"
                    : accumulationOptimization.HasMechanicallyFavorableButCostUnknownCandidate
                        ? "AUCUN CANDIDAT APRÈS SIMULATION — COÛT MINIMAL NON RÉSOLU"
                        : accumulationOptimization.HasMechanicallyFavorableButCostBlockedCandidate
                            ? "AUCUN CANDIDAT APRÈS SIMULATION — REJETÉE PAR COÛT MINIMAL CONNU"
                            : "AUCUN CANDIDAT APRÈS SIMULATION";
                // For example, a candidate with a 10% total width, 4% below and 6% above reads
                // "10% • -4% / +6%".
                var rangeText =
                    $"{best.TotalWidthPercent:0.#}% • -{best.LowerDistancePercent:0.#}% / +{best.UpperDistancePercent:0.#}%";
                var scenarioText = selectedSimulation.HasDirectionalScenario
                    ? $"{selectedSimulation.DirectionalTargetAmount!.Value:0.########} {selectedSimulation.TargetTokenSymbol} à la borne {selectedSimulation.DirectionalBoundaryName.ToLowerInvariant()}"
                    : "direction non inférée";
                // A notional at or below 0.000001 USD counts as no significant swap, and no
                // direction is shown.
                var swapText = selectedSimulation.SwapNotionalUsd > 0.000001m
                    ? $"~${selectedSimulation.SwapNotionalUsd:N2} {selectedSimulation.SwapFromTokenSymbol} → {selectedSimulation.SwapToTokenSymbol}"
                    : "aucun swap significatif";
                // The fee suffix is appended only when the candidate's simulation has a swap fee
                // estimate.
                var feeText = selectedSimulation.EstimatedSwapFeeUsd is { } swapFee
                    ? $" • fee ~${swapFee:N3}"
                    : string.Empty;
                // Three cases for the candidate's minimum cost: unknown, known and within the cap,
                // or known and above the cap. Every case shows the configured cap.
                var totalCostText = !best.HasKnownMinimumTransitionCost
                    ? $"Coût min non résolu • total inconnu • plafond ${positionSettings.MaxEstimatedTransitionCostUsd:N2}"
                    : !best.KnownMinimumTransitionCostExceedsLimit
                        ? $"Coût min connu ~${best.KnownMinimumTransitionCostUsd!.Value:N3} • total inconnu • plafond ${positionSettings.MaxEstimatedTransitionCostUsd:N2}"
                        : $"Coût min connu ~${best.KnownMinimumTransitionCostUsd!.Value:N3} > plafond ${positionSettings.MaxEstimatedTransitionCostUsd:N2}";
                // Uses the same check order as the optimization state above, so the explanation
                // always matches the state shown on the first line.
                var costDecisionText = accumulationOptimization.CanRecommendForAccumulation
                    ? "Candidat plafonné par coût restant conservé après simulation ; aucune sélection finale ni exécution n'est appliquée ici."
                    : accumulationOptimization.HasMechanicallyFavorableButCostUnknownCandidate
                        ? "Aucun candidat finalisé : plus mécaniquement favorable, mais coût minimal non quantifiable."
                        : accumulationOptimization.HasMechanicallyFavorableButCostBlockedCandidate
                            ? "Aucun candidat finalisé : la plus favorable était déjà rejetée avant plafond."
                            : "Aucun candidat finalisé : meilleure rétention seulement après simulation.";

                // The detail lists the state, the number of simulated ranges and the minimum side
                // margin, then the best candidate's range, scenario, transition, cost breakdown,
                // cost line and decision.
                accumulationDetailText =
                    "OPTIMISATION APRÈS SIMULATION — " + optimizationState + "\n" +
                    $"{accumulationOptimization.Candidates.Count} ranges simulées avec marge analytique • marge min {accumulationOptimization.MinimumSideDistancePercent:0.#}%\n" +
                    "Meilleure candidate après simulation uniquement : " + best.Name + " • " + rangeText + "\n" +
                    "Scénario : " + scenarioText + "\n" +
                    "Transition : " + swapText + feeText + "\n" +
                    minimumTransitionCostDetailText + "\n" +
                    totalCostText + "\n" +
                    costDecisionText + "\n";
            }
        }

        // Without a target the label shows the strategy guidance and the simulation explanation.
        // With a target it shows the optimizer detail instead.
        resultLayout.Controls.Add(
            new Label
            {
                Text = !positionSettings.HasAccumulationTarget
                    ? $"OBJECTIF — {positionStrategy.Summary}\n\n{positionStrategy.Guidance}\n\nSIMULATION CLMM — {accumulationSimulation.Summary}\n{accumulationSimulation.Explanation}\n{minimumTransitionCostDetailText}"
                    : $"OBJECTIF — {positionStrategy.Summary}\n\nSIMULATION CLMM — {accumulationSimulation.Summary}\n\n{accumulationDetailText}",
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 10, 0, 0),
                ForeColor = positionStrategy.NeedsAttention ||
                           (positionSettings.HasAccumulationTarget && accumulationOptimization.IsAvailable && !accumulationOptimization.CanRecommendForAccumulation)
                    ? Warning
                    : TextMuted,
                Font = new Font("Segoe UI", 10.5f)
            },
            0,
            3);

        var recalcButton = new Button
        {
            Text = "Recalculer la simulation",
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 8, 0, 0),
            FlatStyle = FlatStyle.Flat,
            BackColor = Accent,
            ForeColor = AccentText,
            Font = new Font("Segoe UI Semibold", 11, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        recalcButton.FlatAppearance.BorderSize = 0;
        // The handler recomputes nothing. It reports the values captured when the page was built
        // and only records history for a real read-only provider.
        recalcButton.Click += (_, _) =>
        {
            if (IsRealReadOnlyProvider)
            {
                // History is keyed by the provider's active position key when it has one, and
                // otherwise by the settings' effective key.
                var positionThreadKey =
                    _dataProvider.ActivePositionKey ??
                    positionSettings.EffectivePositionKey;
                var subject =
                    $"#{positionSettings.PositionId} {labToken0Symbol}/{labToken1Symbol}";

                string body;
                // The history body includes the target score only when an estimate exists.
                if (hasGuardianScoreEstimate)
                {
                    body =
                        $"Score {currentScoreText} vers {simulatedGuardianScore!.Value}/100 ; simulation uniquement, aucune transaction executee.";
                }
                else
                {
                    body =
                        "Simulation recalculee ; donnees insuffisantes pour un score cible ; aucune transaction executee.";
                }

                _historyStore.RecordSimulation(
                    positionThreadKey,
                    subject,
                    body);
            }

            // The observed earning is labelled as historical, so that it is not read as the
            // simulated range's yield.
            var earningText = hasObserved24hEarning
                ? $"Gain 24h observé (position actuelle) : {(observed24hEarning >= 0 ? "+" : "-")}${Math.Abs(observed24hEarning):N2}\nCette valeur Krystal est historique et ne prédit pas le rendement de la range simulée."
                : "Gain futur : NON ESTIMÉ";

            // Outside demo mode the total cost is always unavailable. A swap fee only adds its
            // pool fee, notional and direction.
            var swapFeeResult = hasSwapFeeEstimate
                ? $"Coût total estimé : INDISPONIBLE\n" +
                  $"Frais swap read-only : ${partialTransitionCost!.EstimatedSwapFeeUsd:N3}\n" +
                  $"Fee pool on-chain : {partialTransitionCost.PoolSwapFeePercent:0.####}%\n" +
                  $"Montant à réallouer : ~${partialTransitionCost.SwapNotionalUsd:N2} ({partialTransitionCost.FromTokenSymbol} → {partialTransitionCost.ToTokenSymbol})\n" +
                  "Gas complet et impact prix : NON QUOTÉS"
                : "Coût total estimé : INDISPONIBLE";

            // Three result variants: the demo values, a read-only score with swap fee and earning,
            // or no score at all.
            var resultLine = hasSimulationEstimates
                ? $"SOURCE : DÉMO • valeurs indicatives, pas une quote on-chain\n" +
                  $"Score simulé : {_rebalancingSimulation.EstimatedGuardianScore}/100\n" +
                  $"Coût démo : ${_rebalancingSimulation.EstimatedTransitionCost:0.00}\n" +
                  $"Gain démo : +${_rebalancingSimulation.ExpectedDailyFeeGain:0.00}/jour"
                : hasGuardianScoreEstimate
                    ? $"Score simulé Guardian : {simulatedGuardianScore!.Value}/100\n{swapFeeResult}\n{earningText}\nLe score et les frais de swap sont calculés en read-only ; aucun gas complet, impact prix ou rendement futur n'est inventé."
                    : $"Score simulé : INDISPONIBLE\n{swapFeeResult}\n{earningText}\nDonnées insuffisantes pour évaluer la range cible.";

            // The target allocation falls back in order: the demo targets, then the simulation's
            // proposed composition, then the configured target allocation.
            MessageBox.Show(
                $"Simulation Guardian recalculée.\n\n" +
                $"Position : #{positionSettings.PositionId}\n" +
                $"Paire : {labToken0Symbol} / {labToken1Symbol}\n" +
                $"Range cible : {(hasSimulationEstimates ? $"{_rebalancingSimulation.ProposedRangeWidthPercent:0.#}% autour du prix" : regimeRangeRecommendation.HasProposedRange ? $"{regimeRangeRecommendation.ProposedTotalRangeWidthPercent:0.#}% total (-{regimeRangeRecommendation.LowerDistancePercent:0.#}% / +{regimeRangeRecommendation.UpperDistancePercent:0.#}%)" : "INDISPONIBLE")}\n" +
                $"Allocation cible : {(hasSimulationEstimates ? $"{labToken0Symbol} {_rebalancingSimulation.TargetToken0AllocationPercent:0.#}% / {labToken1Symbol} {_rebalancingSimulation.TargetToken1AllocationPercent:0.#}%" : accumulationSimulation.IsAvailable ? $"{labToken0Symbol} {accumulationSimulation.ProposedToken0AllocationPercent:0.#}% / {labToken1Symbol} {accumulationSimulation.ProposedToken1AllocationPercent:0.#}%" : $"{labToken0Symbol} {positionSettings.TargetToken0AllocationPercent:0.#}% / {labToken1Symbol} {positionSettings.TargetToken1AllocationPercent:0.#}%")}\n" +
                $"Score actuel : {currentScoreText}\n" +
                $"{resultLine}\n\n" +
                $"{simulationGuardrails}\n\n" +
                $"Limites : ${positionSettings.MaxEstimatedTransitionCostUsd:0.00} coût max • {positionSettings.MaxSlippagePercent:0.00}% slippage max\n" +
                $"Mode simulation uniquement. Aucune transaction réelle n'a été exécutée.",
                "LP Guardians — Laboratoire",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        };
        // The button sits in the last 58 px row of the result card.
        resultLayout.Controls.Add(recalcButton, 0, 4);

        resultCard.Controls.Add(resultLayout);
        contentGrid.Controls.Add(resultCard, 1, 0);

        // Only the content grid is still missing from the outer layout at this point, so it goes
        // into the last row and fills the remaining height.
        layout.Controls.Add(contentGrid, 0, 2);

        return page;
    }
}
