using System;
using System.Collections.Generic;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.SmartCardConnection;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.ResourceManager
{
    /// <summary>
    /// An established PC/SC resource manager context.
    /// </summary>
    internal interface ISmartCardResourceManagerContext : IDisposable
    {
        bool IsInvalid { get; }

        bool IsClosed { get; }

        /// <summary>
        /// The names of the readers present; empty when there are none.
        /// </summary>
        IReadOnlyList<string> ListReaders();

        /// <summary>
        /// Waits until a reader state differs from its current state, and updates the event
        /// states; false when the timeout elapsed first. A cancel throws a PcScException.
        /// </summary>
        bool GetStatusChange(uint timeout, ref List<CommonReaderState> readerStates);

        /// <summary>
        /// Ends a GetStatusChange that waits on this context.
        /// </summary>
        void Cancel();

        ISmartCardConnection AcquireConnectionHandle(string readerName, AccessMode accessMode, ProtocolId protocol);
    }
}
