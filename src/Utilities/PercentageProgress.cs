using System.Numerics;

namespace QuaroFen.Tortenix.Workbench.Core.Utilities
{
    /// <summary>
    /// How far a value has come towards its total, in whole percent.
    /// </summary>
    public class PercentageProgress<T> where T : INumber<T>
    {
        public PercentageProgress(T total)
        {
            Total = total;
        }

        public T Total { get; }

        public T Value { get; set; }

        /// <summary>
        /// Value as a percentage of Total, rounded down; a zero total counts as complete.
        /// </summary>
        public int PercentageCompletion => T.IsZero(Total) ? 100 : int.CreateTruncating(Value * T.CreateChecked(100) / Total);

        public override string ToString() => $"{PercentageCompletion} % ({Value} of {Total})";
    }
}
