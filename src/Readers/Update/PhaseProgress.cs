namespace QuaroFen.Tortenix.Workbench.Core.Readers.Update
{
    /// <summary>
    /// The progress of one phase of an update, in whole percent.
    /// </summary>
    public class PhaseProgress
    {
        public PhaseProgress(UpdatePhase phase, int percentageCompletion)
        {
            Phase = phase;
            PercentageCompletion = percentageCompletion;
        }

        public UpdatePhase Phase { get; }

        public int PercentageCompletion { get; }

        public override string ToString() => $"{Phase} {PercentageCompletion} %";
    }
}
