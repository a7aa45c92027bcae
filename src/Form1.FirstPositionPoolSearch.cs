/*
 * Builds the first-position pool search UI inside a host panel: a hidden ranking grid and a hidden
 * detail panel, bundled into a PoolSearchView. Clicking the prepare button runs
 * SearchFirstPositionPoolsAsync, which fetches the chain's pools, scores them, fills at most eight
 * rows and selects the top one. That selection raises SelectionChanged, which runs
 * ShowSelectedPoolDetailsAsync: it reads the row's tagged score, loads the pool's 30-day history
 * and the wallet balances, and renders the detail. The view's DetailLoadVersion is the shared
 * state. Each selection change and each cleared scan raises it, and a detail load checks it after
 * each of its awaits, so only the newest load writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LPGuardians.Engine;
using LPGuardians.Models;
using LPGuardians.Services;
namespace LPGuardians
{
    public partial class Form1
    {
        /// <summary>
        /// Each call adds another grid and detail panel to host and another Click handler to
        /// prepare, so one host is wired once.
        /// </summary>
        private void BuildPoolSearchResults(Panel host, TextBox target, ComboBox objective, NumericUpDown capital, Label result, Button prepare)
        {
            int selectedChainId = GetSearchChainId();
            // Starts hidden, and the search shows it only when at least one pool is ranked.
            // Full-row selection with MultiSelect off keeps SelectedRows at one row at most, and
            // the detail load reads that row.
            var poolGrid = new DataGridView { Location = new System.Drawing.Point(16, 136), Width = 748, Height = 250, BackgroundColor = Panel, ForeColor = TextMain, BorderStyle = BorderStyle.None, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, Visible = false };
            // The columns named Guardian and Status are looked up by name when rows are coloured,
            // so renaming either one breaks the fill loop in the search.
            poolGrid.DefaultCellStyle.BackColor = Panel; poolGrid.DefaultCellStyle.ForeColor = TextMain; poolGrid.Columns.Add("Pair", "Paire"); poolGrid.Columns.Add("Protocol", "Protocole"); poolGrid.Columns.Add("Guardian", "Guardian"); poolGrid.Columns.Add("Tvl", "TVL"); poolGrid.Columns.Add("Volume", "Volume 24 h"); poolGrid.Columns.Add("Fees", "Fees 24 h"); poolGrid.Columns.Add("Status", "Statut");
            // Sits below the grid (136 + 250, plus a 12-pixel gap) and is shown and hidden
            // together with it.
            var poolDetail = new Panel { Location = new System.Drawing.Point(16, 398), Width = 748, Height = 350, BackColor = Panel, Visible = false };
            var poolDetailTitle = new Label { Text = "Sélectionnez une stratégie pour afficher son détail", Location = new System.Drawing.Point(16, 14), Width = 716, Height = 28, ForeColor = TextMain, Font = new System.Drawing.Font("Segoe UI", 12, System.Drawing.FontStyle.Bold) };
            var poolDetailStatus = new Label { Location = new System.Drawing.Point(16, 50), Width = 716, Height = 26, ForeColor = TextMuted, Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold) };
            var poolDetailScores = new Label { Location = new System.Drawing.Point(16, 80), Width = 716, Height = 36, ForeColor = TextMuted };
            var poolGuardianRange = new Label { Location = new System.Drawing.Point(16, 120), Width = 716, Height = 34, ForeColor = Accent, Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold) };
            var poolEntryCosts = new Label { Location = new System.Drawing.Point(16, 158), Width = 716, Height = 34, ForeColor = Warning, Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold) };
            var poolWalletBalances = new Label { Location = new System.Drawing.Point(16, 202), Width = 716, Height = 30, ForeColor = TextMuted };
            // This starting text stays only until the first detail load that reaches its end,
            // which replaces the whole body.
            var poolDetailBody = new RichTextBox { Location = new System.Drawing.Point(16, 236), Width = 716, Height = 98, BackColor = Panel, ForeColor = TextMuted, BorderStyle = BorderStyle.None, ReadOnly = true, Text = "Split V4.3.1 : cliquez sur une ligne — Guardian calcule ensuite l'historique 30 jours et l'étude de marché propres à cette pool sans changer les filtres ni recharger toute la recherche." };
            poolDetail.Controls.AddRange(new Control[] { poolDetailTitle, poolDetailStatus, poolDetailScores, poolGuardianRange, poolEntryCosts, poolWalletBalances, poolDetailBody });
            // Both handlers below share this one view, so a running search and a pending detail
            // load read and raise the same DetailLoadVersion.
            var view = new PoolSearchView(result, poolGrid, poolDetail, poolDetailTitle, poolDetailStatus, poolDetailScores, poolGuardianRange, poolEntryCosts, poolWalletBalances, poolDetailBody);
            // Capital is read when the selection changes, not when the search ran, so the entry
            // simulation follows the box's current value.
            poolGrid.SelectionChanged += async (_, __) => await ShowSelectedPoolDetailsAsync(view, capital.Value);
            // The search catches its own failures and restores the button in its finally, so
            // nothing escapes this async handler on a failed fetch.
            prepare.Click += async (_, __) => await SearchFirstPositionPoolsAsync(view, host, prepare, () => selectedChainId, objective, capital, target);
            host.Controls.AddRange(new Control[] { poolGrid, poolDetail });
        }

        /// <summary>
        /// A configured chain id of zero or less falls back to 8453.
        /// </summary>
        private int GetSearchChainId() => _krystalConfiguration.ChainId > 0 ? _krystalConfiguration.ChainId : 8453;

        /// <summary>
        /// The controls of a first-position pool search; the version is raised by every selection
        /// change and every cleared scan, so a slow detail load can tell it is stale.
        /// </summary>
        private sealed record PoolSearchView(Label Result, DataGridView PoolGrid, Panel PoolDetail, Label PoolDetailTitle, Label PoolDetailStatus, Label PoolDetailScores, Label PoolGuardianRange, Label PoolEntryCosts, Label PoolWalletBalances, RichTextBox PoolDetailBody)
        {
            /// <summary>
            /// Only ever incremented. A detail load keeps its own copy and compares it with this
            /// value after each await.
            /// </summary>
            public int DetailLoadVersion { get; set; }
        }

        /// <summary>
        /// Hides the ranking and its detail, says why, and makes any pending detail load stale.
        /// </summary>
        private void ClearPoolScan(PoolSearchView view, string reason)
        {
            // Raising the version before hiding makes any detail load still awaiting return
            // without writing into the panel that is being hidden.
            view.DetailLoadVersion++;
            view.Result.ForeColor = Warning;
            view.Result.Text = $"Classement retiré : {reason}. Relancez la recherche pour obtenir un classement cohérent avec les critères actuellement affichés.";
            view.PoolGrid.Visible = false; view.PoolDetail.Visible = false;
        }

        /// <summary>
        /// Fills the detail panel for the selected row: scores, the pool's 30-day study and range,
        /// entry costs, wallet balances for both tokens and an entry simulation for the capital.
        /// </summary>
        private async Task ShowSelectedPoolDetailsAsync(PoolSearchView view, decimal capital)
        {
            // Result is skipped because the detail load only writes into the detail panel and
            // reads the grid.
            var (_, poolGrid, poolDetail, poolDetailTitle, poolDetailStatus, poolDetailScores, poolGuardianRange, poolEntryCosts, poolWalletBalances, poolDetailBody) = view;
            // Incremented before the early returns, so a selection change that leaves no row
            // selected still makes an older pending load stale.
            int loadVersion = ++view.DetailLoadVersion;
            if (poolGrid.SelectedRows.Count == 0) return;
            // Rows carry their score snapshot in Tag, set when the search fills the grid. A row
            // without one leaves the panel unchanged.
            if (poolGrid.SelectedRows[0].Tag is not PoolGuardianScoreSnapshot selected) return;
            // A blank protocol name falls back to the protocol key. The search rows use the same
            // rule, so title and grid agree.
            string poolLabel = string.IsNullOrWhiteSpace(selected.Pool.ProtocolName) ? selected.Pool.ProtocolKey : selected.Pool.ProtocolName;
            string statusText = PoolGuardianStatusLabel(selected.Verdict);
            // At most two strengths and three risks are joined with bullets. An empty list gets a
            // fixed sentence instead of an empty line.
            string strengths = selected.Strengths.Count > 0 ? string.Join(" • ", selected.Strengths.Take(2)) : "Aucun point fort suffisant n'est confirmé par les données observées.";
            string vigilance = selected.Risks.Count > 0 ? string.Join(" • ", selected.Risks.Take(3)) : "Aucune alerte majeure détectée dans les données observées.";
            // Only the Observe verdict gets the advice to compare other pools. Every other verdict
            // points to studying the range, volatility and costs.
            string nextStep = selected.Verdict == PoolGuardianVerdict.Observe
                ? "Comparer d'autres pools avant d'aller plus loin."
                : "Étudier ensuite la range CLMM, la volatilité et les coûts connus avant toute décision.";
            poolDetailTitle.Text = $"{selected.Pool.PairSymbol} • {poolLabel} • Guardian {selected.Score}/100";
            poolDetailStatus.Text = statusText.ToUpperInvariant();
            // Observe is shown in the warning colour and every other verdict in the accent colour,
            // matching the Guardian and Status cells in the grid.
            poolDetailStatus.ForeColor = selected.Verdict == PoolGuardianVerdict.Observe ? Warning : Accent;
            poolDetailScores.Text = $"Score détaillé : Liquidité {selected.LiquidityScore}/25 • Activité {selected.ActivityScore}/20 • Fees {selected.FeeObservationScore}/20 • Capital {selected.CapitalFitScore}/15 • Données {selected.DataQualityScore}/10";
            // Runs before any await with the capital passed in, using an 18 % working width. The
            // preview text describes this width as 9 % below and 9 % above the observed price.
            var entrySimulation = FirstPositionClmmEntrySimulator.Simulate(selected.Pool, capital, 18m);
            // The history covers the last 30 days for this pool only, and the token is never
            // cancelled; a stale result is dropped after the await instead of being aborted. A
            // read failure becomes an unavailable history, so the detail still renders with the
            // pool study marked unavailable.
            PoolHistoricalSnapshot protocolHistory;
            try
            {
                protocolHistory = await _poolHistoricalSource.GetHistoryAsync(
                    selected.Pool.ChainId,
                    selected.Pool.PoolAddress,
                    DateTimeOffset.UtcNow.AddDays(-30),
                    DateTimeOffset.UtcNow,
                    CancellationToken.None);
            }
            catch (Exception historyFailure) { protocolHistory = new PoolHistoricalSnapshot { IsAvailable = false, ChainId = selected.Pool.ChainId, UnavailableReason = historyFailure.Message }; }
            // First staleness check, after the history await. A newer selection, a cleared scan or
            // a disposed control drops this result before anything is written.
            if (loadVersion != view.DetailLoadVersion || poolDetail.IsDisposed || poolGrid.IsDisposed) return;
            // The analyzer gets the unavailable snapshot too, and its IsAvailable flag chooses
            // between the study text and the unavailable reason.
            PoolMarketRegimeAnalysisSnapshot poolRegime = PoolMarketRegimeAnalyzer.Analyze(protocolHistory);
            string poolRegimePreview = poolRegime.IsAvailable
                ? $"Étude Guardian spécifique à la pool : {poolRegime.Summary}. 24 h {FormatPoolPercent(poolRegime.Change24hPercent)} • 7 j {FormatPoolPercent(poolRegime.Change7dPercent)} • 30 j {FormatPoolPercent(poolRegime.Change30dPercent)} • volatilité 7 j {FormatPoolPercent(poolRegime.Volatility7dPercent)}. Couverture : {poolRegime.Coverage.TotalDays:0.#} jour(s), {poolRegime.ValidPricePointCount} point(s)."
                : "Étude de marché Guardian : indisponible. " + poolRegime.UnavailableReason;
            // Uses the pool price, the same 18 % width and the pool regime. Without a proposed
            // range, the label gives the unavailable text in the warning colour.
            MarketRegimeRangeRecommendationSnapshot poolRangeRecommendation = FirstPositionRangeAdvisor.Recommend(selected.Pool.PoolPrice, 18m, poolRegime);
            poolGuardianRange.Text = poolRangeRecommendation.HasProposedRange
                ? $"RANGE GUARDIAN • {poolRangeRecommendation.ProposedTotalRangeWidthPercent:0.##}% • -{poolRangeRecommendation.LowerDistancePercent:0.##}% / +{poolRangeRecommendation.UpperDistancePercent:0.##}% • {poolRangeRecommendation.Summary}"
                : "RANGE GUARDIAN • INDISPONIBLE • historique insuffisant ou non fiable";
            poolGuardianRange.ForeColor = poolRangeRecommendation.HasProposedRange ? Accent : Warning;
            var entryCostEstimate = FirstPositionEntryCostEstimator.Estimate(selected.Pool, entrySimulation);
            // The pool fee is printed with up to four decimals when known. For example, 0.05 shows
            // as "0.05%".
            string poolFeeText = entryCostEstimate.HasKnownPoolFee ? $"fee pool {entryCostEstimate.PoolFeePercent:0.####}%" : "fee pool non résolue";
            // Swap, gas, slippage and impact are printed as not quoted whatever the estimate says.
            // Only the colour on the next line follows HasCompleteExecutionCost.
            poolEntryCosts.Text = $"COÛTS D'ENTRÉE • {poolFeeText} • swap: NON QUANTIFIABLE • gas/slippage/impact: NON COTÉS";
            poolEntryCosts.ForeColor = entryCostEstimate.HasCompleteExecutionCost ? Accent : Warning;
            WalletBalanceSnapshot poolWalletBalanceSnapshot;
            // A balance read failure is turned into an unavailable snapshot, so the detail
            // still renders with the reason shown; the history call above is caught the same way.
            try { poolWalletBalanceSnapshot = await _dataProvider.GetWalletBalancesAsync(selected.Pool.ChainId, CancellationToken.None); }
            catch { poolWalletBalanceSnapshot = new WalletBalanceSnapshot { IsAvailable = false, ChainId = selected.Pool.ChainId, UnavailableReason = "Lecture publique des balances temporairement indisponible.", Tokens = Array.Empty<WalletTokenBalanceSnapshot>() }; }
            // Second staleness check, after the balance await. It is needed because the user can
            // select another row while balances load.
            if (loadVersion != view.DetailLoadVersion || poolDetail.IsDisposed || poolGrid.IsDisposed) return;
            // Each token is matched by both address and symbol. A token the wallet does not hold
            // yields null, which is passed as is to FormatWalletTokenBalance.
            WalletTokenBalanceSnapshot? token0Balance = poolWalletBalanceSnapshot.FindByTokenIdentity(selected.Pool.Token0.Address, selected.Pool.Token0.Symbol);
            WalletTokenBalanceSnapshot? token1Balance = poolWalletBalanceSnapshot.FindByTokenIdentity(selected.Pool.Token1.Address, selected.Pool.Token1.Symbol);
            // An unavailable snapshot shows its reason instead of per-token balances, whether the
            // provider reported it or the catch above built it.
            if (!poolWalletBalanceSnapshot.IsAvailable)
            {
                poolWalletBalances.Text = "AVOIRS WALLET • INDISPONIBLES • " + poolWalletBalanceSnapshot.UnavailableReason;
                poolWalletBalances.ForeColor = Warning;
            }
            else
            {
                // Blank symbols fall back to "token0" and "token1" so the text never shows an
                // empty token name.
                string token0Label = string.IsNullOrWhiteSpace(selected.Pool.Token0.Symbol) ? "token0" : selected.Pool.Token0.Symbol;
                string token1Label = string.IsNullOrWhiteSpace(selected.Pool.Token1.Symbol) ? "token1" : selected.Pool.Token1.Symbol;
                poolWalletBalances.Text = $"AVOIRS WALLET • {FormatWalletTokenBalance(token0Balance, token0Label)} • {FormatWalletTokenBalance(token1Balance, token1Label)} • non engagés automatiquement";
                poolWalletBalances.ForeColor = TextMuted;
            }
            string poolSimulationPreview;
            // An unavailable simulation still keeps the regime preview and appends the simulator's
            // reason.
            if (entrySimulation.IsAvailable)
            {
                string token0Label = string.IsNullOrWhiteSpace(selected.Pool.Token0.Symbol) ? "token0" : selected.Pool.Token0.Symbol;
                string token1Label = string.IsNullOrWhiteSpace(selected.Pool.Token1.Symbol) ? "token1" : selected.Pool.Token1.Symbol;
                // USD values use two decimals, token amounts up to eight and prices up to ten, so
                // small-unit tokens stay readable. The price reads as token1 per token0.
                poolSimulationPreview = poolRegimePreview + "\r\nExemple de simulation CLMM : range symétrique de travail 18 % (9 % sous / 9 % au-dessus du prix observé). Ce n'est pas encore une recommandation Guardian.\r\n" +
                    "Pour $" + entrySimulation.CapitalUsd.ToString("0.##") + " simulés : " +
                    entrySimulation.Token0Amount.ToString("0.########") + " " + token0Label + " = $" + entrySimulation.Token0ValueUsd.ToString("0.##") + " (" + entrySimulation.Token0AllocationPercent.ToString("0.#") + " %) ; " +
                    entrySimulation.Token1Amount.ToString("0.########") + " " + token1Label + " = $" + entrySimulation.Token1ValueUsd.ToString("0.##") + " (" + entrySimulation.Token1AllocationPercent.ToString("0.#") + " %).\r\n" +
                    "Lecture du prix : 1 " + token0Label + " = " + entrySimulation.CurrentPoolPrice.ToString("0.##########") + " " + token1Label + ". " +
                    "Range simulée : " + entrySimulation.MinPrice.ToString("0.##########") + " à " + entrySimulation.MaxPrice.ToString("0.##########") + " " + token1Label + " par " + token0Label + ".\r\n" +
                    "Coûts d'exécution non inclus : gas, slippage et impact prix doivent encore être cotés avant toute décision.";
            }
            else poolSimulationPreview = poolRegimePreview + "\r\nSimulation d'entrée CLMM indisponible : " + entrySimulation.UnavailableReason;
            // Written last, once both staleness checks have passed, so a dropped load leaves the
            // previous body intact.
            poolDetailBody.Text = $"{selected.Summary}\r\nPoints positifs : {strengths}\r\nVigilance : {vigilance}\r\nÉtape suivante : {nextStep}\r\n\r\n{poolSimulationPreview}\r\nAnalyse read-only uniquement, sans promesse de rendement et sans transaction.";
        }

        /// <summary>
        /// Searches and ranks the pools of the chosen chain for the capital, objective and target,
        /// then selects the top row, which loads its detail.
        /// </summary>
        private async Task SearchFirstPositionPoolsAsync(PoolSearchView view, Control host, Button prepare, Func<int> currentChainId, ComboBox objective, NumericUpDown capital, TextBox target)
        {
            // Only the result label, grid and detail panel are used here. The detail labels belong
            // to the detail load.
            var (result, poolGrid, poolDetail, _, _, _, _, _, _, _) = view;
            // The chain is read when the click starts and again when the search returns; a change
            // in between makes the result stale.
            int searchChainId = currentChainId();
            // Objective and capital are captured at click time, for the request and for the
            // staleness check after it returns.
            int searchObjectiveIndex = objective.SelectedIndex;
            decimal searchCapital = capital.Value;
            // The target counts only for objective index 2 and is trimmed and upper-cased, so "
            // eth " becomes "ETH". Every other objective uses an empty target.
            string searchTarget = objective.SelectedIndex == 2 ? string.IsNullOrWhiteSpace(target.Text) ? string.Empty : target.Text.Trim().ToUpperInvariant() : string.Empty;
            // Recomputes the current target with the same normalisation, so the policy compares
            // the captured values with the live ones on equal terms after the await.
            bool IsSearchContextCurrent() => FirstPositionSearchContinuationPolicy.IsStillCurrent(searchChainId, currentChainId(), searchObjectiveIndex, objective.SelectedIndex, searchCapital, capital.Value, searchTarget, objective.SelectedIndex == 2 ? string.IsNullOrWhiteSpace(target.Text) ? string.Empty : target.Text.Trim().ToUpperInvariant() : string.Empty);
            // Accumulation without a token stops before any request, without disabling prepare,
            // and hides any earlier ranking.
            if (objective.SelectedIndex == 2 && string.IsNullOrWhiteSpace(searchTarget)) { result.Text = "Indiquez le token que vous souhaitez accumuler avant de lancer la recherche."; result.ForeColor = Warning; poolGrid.Visible = false; poolDetail.Visible = false; return; }
            // Disabling prepare blocks a second click while this search runs, and the finally
            // re-enables it. The grid and panel hide so an old ranking is not read as the new one.
            prepare.Enabled = false; prepare.Text = "Recherche en cours..."; result.ForeColor = TextMuted; result.Text = "Guardian interroge la source read-only des pools. Aucune transaction n'est créée."; poolGrid.Visible = false; poolDetail.Visible = false;
            try
            {
                // A blank target is sent as null rather than an empty string.
                IReadOnlyList<PoolDiscoverySnapshot> pools = await _poolDiscoverySource.GetPoolsAsync(searchChainId, string.IsNullOrWhiteSpace(searchTarget) ? null : searchTarget, null, null, 50, 0, CancellationToken.None);
                // Any disposed control means the form closed during the fetch, so nothing is
                // written.
                if (host.IsDisposed || prepare.IsDisposed || result.IsDisposed || poolGrid.IsDisposed || poolDetail.IsDisposed) return;
                // Parameters edited during the fetch clear the ranking rather than showing results
                // for criteria no longer on screen.
                if (!IsSearchContextCurrent()) { ClearPoolScan(view, "les paramètres de recherche ont changé pendant l'analyse"); return; }
                // The grid stays hidden from the start of the search, so no rows from an earlier
                // search remain visible.
                if (pools.Count == 0) { result.ForeColor = Warning; result.Text = "Aucune pool exploitable n'a été reçue de la source read-only Krystal pour cette recherche."; return; }
                // Index 2 maps to AccumulateToken, indexes 0 and 3 map to BalancedExposure, and
                // any other index, such as 1, maps to MaximizeFees.
                PositionStrategyGoal goal = searchObjectiveIndex switch { 2 => PositionStrategyGoal.AccumulateToken, 3 => PositionStrategyGoal.BalancedExposure, 0 => PositionStrategyGoal.BalancedExposure, _ => PositionStrategyGoal.MaximizeFees };
                // Keeps the first eight in the scorer's order. For example, 50 pools scored give
                // eight rows.
                PoolGuardianScoreSnapshot[] ranked = PoolGuardianScorer.ScorePools(pools, searchCapital, goal, searchTarget).Take(8).ToArray();
                // Filtered counts every verdict other than Observe, so filtered + observed equals
                // the number of ranked rows.
                int filtered = ranked.Count(item => item.Verdict != PoolGuardianVerdict.Observe), observed = ranked.Count(item => item.Verdict == PoolGuardianVerdict.Observe);
                // Old rows are removed before refilling, so rows from two searches never mix.
                poolGrid.Rows.Clear();
                foreach (var ranking in ranked)
                {
                    string poolLabel = string.IsNullOrWhiteSpace(ranking.Pool.ProtocolName) ? ranking.Pool.ProtocolKey : ranking.Pool.ProtocolName;
                    string statusText = PoolGuardianStatusLabel(ranking.Verdict);
                    // A blank pair symbol shows a fixed label. The snapshot stored in Tag is what
                    // the detail load reads back.
                    int rowIndex = poolGrid.Rows.Add(string.IsNullOrWhiteSpace(ranking.Pool.PairSymbol) ? "Pool sans symbole" : ranking.Pool.PairSymbol, poolLabel, $"{ranking.Score}/100", FormatPoolUsd(ranking.Pool.TvlUsd), FormatPoolUsd(ranking.Pool.Stats24h.VolumeUsd), FormatPoolUsd(ranking.Pool.Stats24h.FeesUsd), statusText); DataGridViewRow row = poolGrid.Rows[rowIndex]; row.Tag = ranking;
                    row.Cells["Guardian"].Style.ForeColor = ranking.Verdict == PoolGuardianVerdict.Observe ? Warning : Accent; row.Cells["Status"].Style.ForeColor = ranking.Verdict == PoolGuardianVerdict.Observe ? Warning : Accent;
                }
                // No non-Observe pool turns the summary to the warning colour.
                result.ForeColor = filtered == 0 ? Warning : TextMain; result.Text = FirstPositionGuidedPathPolicy.BuildSearchSummary(pools.Count, filtered, observed);
                // ClearSelection and then selecting row 0 raise SelectionChanged, which starts the
                // detail load for the top pool. CurrentCell moves the focus there as well.
                poolGrid.Visible = ranked.Length > 0; poolDetail.Visible = ranked.Length > 0; if (poolGrid.Rows.Count > 0) { poolGrid.ClearSelection(); poolGrid.Rows[0].Selected = true; poolGrid.CurrentCell = poolGrid.Rows[0].Cells[0]; }
            }
            catch (Exception searchFailure) { if (!host.IsDisposed && !result.IsDisposed && !poolGrid.IsDisposed && !poolDetail.IsDisposed) { if (!IsSearchContextCurrent()) ClearPoolScan(view, "les paramètres de recherche ont changé pendant l'analyse"); else { result.ForeColor = Warning; result.Text = "La recherche read-only n'a pas pu être terminée : " + searchFailure.Message + " • Aucune pool n'est inventée et aucune transaction n'a été créée."; poolGrid.Visible = false; poolDetail.Visible = false; } } }
            finally { if (!prepare.IsDisposed) { prepare.Enabled = true; prepare.Text = "Guardian analyse pour moi"; } }
        }
    }
}
