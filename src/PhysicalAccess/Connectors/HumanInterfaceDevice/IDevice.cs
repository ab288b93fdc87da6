using System;
using System.Collections.Generic;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.HumanInterfaceDevice
{
    /// <summary>
    /// A HID device: its identity, its strings, and its feature and output reports.
    /// </summary>
    public interface IDevice
    {
        string DevicePath { get; }

        int ProductID { get; }

        int VendorID { get; }

        int ReleaseNumberBCD { get; }

        Version ReleaseNumber { get; }

        /// <summary>
        /// Null when the device cannot be read.
        /// </summary>
        string GetManufacturer();

        string GetProductName();

        string GetSerialNumber();

        /// <summary>
        /// False when the report could not be sent.
        /// </summary>
        bool SetFeature(IEnumerable<byte> buffer);

        /// <summary>
        /// Fills the buffer, whose first byte is the report id; false when it could not be read.
        /// </summary>
        bool GetFeature(ref byte[] buffer);

        bool Write(IEnumerable<byte> buffer);
    }
}
