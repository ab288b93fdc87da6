/*
 * Public entry point that creates a controllable action for a named reader, to update its
 * firmware, SE processor, configuration or custom configuration from supplied streams. The SE
 * processor update takes separate firmware and assemblies streams.
 */
using System.IO;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Update
{
    public interface IReaderUpdateService
    {
        IActionProgressController CreateUpdateFirmwareAction(string readerName, Stream source);

        IActionProgressController CreateUpdateSeProcessorAction(string readerName, Stream firmwareSource, Stream assembliesSource);

        IActionProgressController CreateUpdateConfigurationAction(string readerName, Stream source);

        IActionProgressController CreateUpdateCustomConfigurationAction(string readerName, Stream source);
    }
}
