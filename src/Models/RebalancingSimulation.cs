/*
 * Holds a proposed rebalance for a position: the range width, the target allocation split, the
 * pair symbols, and estimates of score, transition cost and daily fee gain, with a flag for
 * whether those estimates are present.
 */
namespace LPGuardians.Models
{
    public sealed class RebalancingSimulation
    {
        /// <summary>
        /// Each field backs two public names, Token0/Token1 and Usdc/CbBtc, so both pairs read and
        /// write one value; the later assignment wins.
        /// </summary>
        private decimal _targetToken0AllocationPercent;
        private decimal _targetToken1AllocationPercent;

        public decimal ProposedRangeWidthPercent { get; init; }

        public decimal TargetToken0AllocationPercent
        {
            get => _targetToken0AllocationPercent;
            init => _targetToken0AllocationPercent = value;
        }

        public decimal TargetToken1AllocationPercent
        {
            get => _targetToken1AllocationPercent;
            init => _targetToken1AllocationPercent = value;
        }

        public decimal TargetUsdcAllocationPercent
        {
            get => _targetToken0AllocationPercent;
            init => _targetToken0AllocationPercent = value;
        }

        public decimal TargetCbBtcAllocationPercent
        {
            get => _targetToken1AllocationPercent;
            init => _targetToken1AllocationPercent = value;
        }

        public string Token0Symbol { get; init; } = string.Empty;

        public string Token1Symbol { get; init; } = string.Empty;

        public int EstimatedGuardianScore { get; init; }

        public decimal EstimatedTransitionCost { get; init; }

        public decimal ExpectedDailyFeeGain { get; init; }

        public bool HasEstimates { get; init; }

        /// <summary>
        /// Empty unless both symbols are set.
        /// </summary>
        public string EffectivePair =>
            string.IsNullOrWhiteSpace(Token0Symbol) || string.IsNullOrWhiteSpace(Token1Symbol)
                ? string.Empty
                : $"{Token0Symbol} / {Token1Symbol}";

        /// <summary>
        /// Difference from the given score: an estimate of 72 against a current score of 65 gives
        /// 7, and a lower estimate gives a negative result.
        /// </summary>
        public int ScoreImprovement(int currentScore) => EstimatedGuardianScore - currentScore;
    }
}
