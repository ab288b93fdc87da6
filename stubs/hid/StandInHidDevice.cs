// Stand-in for a HID device (a HidSharp.HidDevice and its stream): no HID device exists on this
// machine. It keeps its feature reports and the output reports written to it in memory.
using System;
using System.Collections.Generic;
using System.IO;
using HidSharp;

namespace QuaroFen.Tortenix.Workbench.Core.Stubs
{
    internal sealed class StandInHidDevice : HidDevice
    {
        private readonly string _path;
        private readonly string _manufacturer;
        private readonly string _productName;
        private readonly string _serialNumber;

        public StandInHidDevice(string path, string manufacturer, string productName, string serialNumber)
        {
            _path = path;
            _manufacturer = manufacturer;
            _productName = productName;
            _serialNumber = serialNumber;
        }

        /// <summary>
        /// Feature reports by report id (the first byte of a report).
        /// </summary>
        public Dictionary<byte, byte[]> FeatureReports { get; } = new Dictionary<byte, byte[]>();

        public List<byte[]> OutputReports { get; } = new List<byte[]>();

        /// <summary>
        /// A failing device cannot be opened and its strings cannot be read.
        /// </summary>
        public bool Failing { get; set; }

        public override string DevicePath => _path;

        /// <summary>
        /// VendorID, ProductID and release number are the same fixed values for every instance,
        /// whereas a HidSharp device reports the device's own values.
        /// </summary>
        public override int VendorID => 0xF00D;

        public override int ProductID => 0x5127;

        public override int ReleaseNumberBcd => 0x0100;

        public override string GetManufacturer(GetStringFlags flags) => Failing ? throw new IOException("Device unavailable.") : _manufacturer;

        public override string GetProductName(GetStringFlags flags) => Failing ? throw new IOException("Device unavailable.") : _productName;

        public override string GetSerialNumber(GetStringFlags flags) => Failing ? throw new IOException("Device unavailable.") : _serialNumber;

        public override string GetFileSystemName() => _path;

        public override string GetFriendlyName() => _productName;

        public override int GetMaxInputReportLength() => 64;

        public override int GetMaxOutputReportLength() => 64;

        public override int GetMaxFeatureReportLength() => 64;

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
        {
            return Failing ? throw new IOException("Device unavailable.") : new Stream(this);
        }

        private sealed class Stream : HidStream
        {
            private readonly StandInHidDevice _device;

            public Stream(StandInHidDevice device) : base(device)
            {
                _device = device;
            }

            /// <summary>
            /// The timeouts are stored but never applied; in HidSharp they bound how long a read or
            /// write waits.
            /// </summary>
            public override int ReadTimeout { get; set; }

            public override int WriteTimeout { get; set; }

            public override void GetFeature(byte[] buffer, int offset, int count)
            {
                if (!_device.FeatureReports.TryGetValue(buffer[offset], out var report))
                {
                    throw new IOException($"No feature report {buffer[offset]}.");
                }

                Array.Copy(report, 0, buffer, offset, Math.Min(count, report.Length));
            }

            public override void SetFeature(byte[] buffer, int offset, int count)
            {
                _device.FeatureReports[buffer[offset]] = buffer.AsSpan(offset, count).ToArray();
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                _device.OutputReports.Add(buffer.AsSpan(offset, count).ToArray());
            }

            /// <summary>
            /// Read always throws here, whereas a HidSharp stream waits for an input report from
            /// the device.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => throw new IOException("No input report.");

            public override void Flush()
            {
            }
        }
    }
}
