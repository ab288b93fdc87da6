/*
 * Owns one PC/SC resource-manager context at system scope. The context is established in the
 * constructor, released by SafeHandle disposal, and passed as itself to every API call.
 * ListReaders and GetStatusChange turn the expected outcomes of no readers and timeout into
 * ordinary results. Every other result goes through PcScApiHelper.ThrowOnError. Connections from
 * AcquireConnectionHandle are opened on this context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.SmartCardConnection;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.ResourceManager
{
    /// <summary>
    /// A SCARDCONTEXT, released through ReleaseContext when the handle is disposed.
    /// </summary>
    internal sealed class SmartCardResourceManagerContext : SafeHandle, ISmartCardResourceManagerContext
    {
        /// <summary>
        /// SCARD_SCOPE_SYSTEM.
        /// </summary>
        private const uint ScopeSystem = 2;

        /// <summary>
        /// SCARD_E_NO_READERS_AVAILABLE: the list is empty.
        /// </summary>
        private const PcScError NoReadersAvailable = (PcScError)0x8010002E;

        private readonly IPcScApi _api;

        public SmartCardResourceManagerContext(IPcScApi api) : base(IntPtr.Zero, true)
        {
            _api = api;
            // If establishing fails, the constructor throws before SetHandle. The handle then
            // stays zero, IsInvalid is true and ReleaseHandle never runs.
            PcScApiHelper.ThrowOnError(_api.EstablishContext(ScopeSystem, out var context));
            SetHandle(context);
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        public IReadOnlyList<string> ListReaders()
        {
            uint size = 0;
            // The first call, with a null buffer, only reports the size. Either call may answer
            // that there are no readers, for example if the last reader is unplugged between them.
            var result = _api.ListReaders(this, null, ref size);
            if (result == NoReadersAvailable)
            {
                return Array.Empty<string>();
            }

            PcScApiHelper.ThrowOnError(result);
            var buffer = new byte[size];
            result = _api.ListReaders(this, buffer, ref size);
            if (result == NoReadersAvailable)
            {
                return Array.Empty<string>();
            }

            PcScApiHelper.ThrowOnError(result);
            // The buffer holds a multi-string of names, each ended by a null, with an extra null
            // at the end. A, NUL, B, NUL, NUL with size 5 splits to A and B once the empty entries
            // are dropped.
            return _api.TextEncoding.GetString(buffer, 0, (int)size)
                .Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }

        public bool GetStatusChange(uint timeout, ref List<CommonReaderState> readerStates)
        {
            var result = _api.GetStatusChange(this, timeout, ref readerStates);
            // A timeout means no state changed, and it is returned as false.
            if (result == PcScError.ScardETimeout)
            {
                return false;
            }

            PcScApiHelper.ThrowOnError(result);
            return true;
        }

        public void Cancel()
        {
            PcScApiHelper.ThrowOnError(_api.Cancel(this));
        }

        public ISmartCardConnection AcquireConnectionHandle(string readerName, AccessMode accessMode, ProtocolId protocol)
        {
            return new SmartCardConnectionHandle(this, _api, readerName, accessMode, protocol);
        }

        protected override bool ReleaseHandle()
        {
            return _api.ReleaseContext(handle) == PcScError.ScardSSuccess;
        }
    }
}
