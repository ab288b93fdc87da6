/*
 * Receives progress reports during an update: overall percentage, percentage within a phase, and
 * notice that a phase has begun.
 */
using QuaroFen.Tortenix.Workbench.Core.Utilities;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Update
{
    internal interface IActionProgress
    {
        void ReportTotalProgress(PercentageProgress<long> progress);

        void ReportPhaseProgress(UpdatePhase phase, PercentageProgress<long> progress);

        void ReportPhaseStarted(UpdatePhase phase);
    }
}
