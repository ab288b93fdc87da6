/*
 * Covers the calls made on a resource manager context: creating and releasing it, listing readers,
 * waiting for reader changes and opening card connections.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api
{
    /// <summary>
    /// The context calls of the platform's PC/SC library.
    /// </summary>
    internal interface IPcScResourceManagerApi
    {
        /// <summary>
        /// PcScLite answers ASCII.
        /// </summary>
        Encoding TextEncoding { get; }

        /// <summary>
        /// The context comes back as a raw handle, while later calls take a SafeHandle.
        /// </summary>
        PcScError EstablishContext(uint contextScope, out IntPtr contextHandle);

        PcScError ReleaseContext(IntPtr contextHandle);

        PcScError IsValidContext(IntPtr contextHandle);

        PcScError FreeMemory(SafeHandle contextHandle, IntPtr memoryHandle);

        PcScError ListReaders(SafeHandle contextHandle, byte[] buffer, ref uint bufferSize);

        PcScError Cancel(SafeHandle contextHandle);

        /// <summary>
        /// Passed by ref because an implementation may hand back a new list, as PcScLite does.
        /// </summary>
        PcScError GetStatusChange(SafeHandle contextHandle, uint timeout, ref List<CommonReaderState> readerStates);

        PcScError Connect(SafeHandle contextHandle, string readerName, uint accessMode, uint preferredProtocol, out IntPtr cardHandle, out uint activeProtocol);
    }
}
