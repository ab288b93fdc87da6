/*
 * Handle for one action: its events report total progress, phase starts and phase progress. Start,
 * Cancel and Wait return the controller, so calls can be chained.
 */
using System;
using QuaroFen.Tortenix.Workbench.Core.Utilities;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Update
{
    public interface IActionProgressController
    {
        event EventHandler<PercentageProgress<long>> TotalProgressChanged;

        event EventHandler<UpdatePhase> PhaseStarted;

        event EventHandler<PhaseProgress> PhaseProgressChanged;

        IActionProgressController Start();

        IActionProgressController Cancel();

        IActionProgressController Wait();
    }
}
