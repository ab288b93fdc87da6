/*
 * Names the update phases that progress reports and phase-start events refer to.
 */
namespace QuaroFen.Tortenix.Workbench.Core.Readers.Update
{
    public enum UpdatePhase
    {
        CoreFirmware,
        CoreFirmwareFlash,
        SEProcessorFirmware,
        SEProcessorAssemblies,
        Configuration,
        CustomCommands
    }
}
