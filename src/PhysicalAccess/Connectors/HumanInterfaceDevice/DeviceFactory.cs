using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using QuaroFen.Tortenix.Workbench.Core.Utilities;
using QuaroFen.Tortenix.Workbench.Core.Utilities.Interop;
using Guard = QuaroFen.Tortenix.Workbench.Core.Utilities.Guard;
using HidSharp;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.HumanInterfaceDevice
{
    /// <summary>
    /// Wraps HidSharp devices and picks the Windows variant when running on Windows, which uses
    /// native feature-report calls.
    /// </summary>
    internal class DeviceFactory : IParametrizedFactory<HidDevice, IDevice>
    {
        private readonly IAppEnvironmentInformationProvider _environmentInformationProvider;

        public DeviceFactory(IAppEnvironmentInformationProvider environmentInformationProvider)
        {
            _environmentInformationProvider = Guard.ThrowIf.ArgumentIsNull(environmentInformationProvider, nameof(environmentInformationProvider));
        }

        public IDevice Create(HidDevice device)
        {
            // Set Output Report does not yet work on Windows
            if (_environmentInformationProvider.IsWindows())
            {
                return new HidSharpDeviceWrapperForWindows(device);
            }
            return new HidSharpDeviceWrapper(device);
        }

        /// <summary>
        /// Every I/O method opens and closes its own stream per call. Failures are reported as null
        /// or false and never as exceptions.
        /// </summary>
        private class HidSharpDeviceWrapper : IDevice, IEquatable<HidSharpDeviceWrapper>
        {
            private const string ToStringFormat = "{0} (VID 0x{1:X4} PID 0x{2:X4} Version {3}";

            private readonly HidDevice _device;

            public string DevicePath => _device.DevicePath;

            public int ProductID => _device.ProductID;

            public int VendorID => _device.VendorID;

            public int ReleaseNumberBCD => _device.ReleaseNumberBcd;

            public Version ReleaseNumber => _device.ReleaseNumber;

            public HidSharpDeviceWrapper(HidDevice device)
            {
                _device = device ?? throw new ArgumentNullException(nameof(device));
            }

            public string? GetManufacturer()
            {
                try
                {
                    return _device.GetManufacturer();
                }
                catch (Exception)
                {
                    return null;
                }

            }

            public string? GetProductName()
            {
                try
                {
                    return _device.GetProductName();
                }
                catch (Exception)
                {
                    return null;
                }

            }

            public string? GetSerialNumber()
            {
                try
                {
                    return _device.GetSerialNumber();
                }
                catch (Exception)
                {
                    return null;
                }
            }

            public virtual bool SetFeature(IEnumerable<byte> buffer)
            {
                try
                {
                    using (var stream = _device.Open())
                    {
                        stream.SetFeature(buffer.ToArray());
                        return true;
                    }

                }
                catch (Exception)
                {
                    return false;
                }
            }

            /// <summary>
            /// The buffer is filled in place. The ref modifier does not replace the array.
            /// </summary>
            public virtual bool GetFeature(ref byte[] buffer)
            {
                try
                {
                    using (var stream = _device.Open())
                    {
                        stream.GetFeature(buffer);
                        return true;
                    }

                }
                catch (Exception)
                {
                    return false;
                }
            }

            public virtual bool Write(IEnumerable<byte> buffer)
            {
                try
                {
                    using (var stream = _device.Open())
                    {
                        stream.Write(buffer.ToArray());
                        return true;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }

            public override string ToString()
            {
                return string.Format(ToStringFormat, DevicePath, VendorID, ProductID, ReleaseNumber);
            }

            /// <summary>
            /// Non-wrapper objects are equal only by reference. Wrappers are compared by serial
            /// number, or by DevicePath where it cannot be read.
            /// </summary>
            public override bool Equals(object? obj)
            {
                if (obj is HidSharpDeviceWrapper other)
                {
                    return Equals(other);
                }

                return ReferenceEquals(this, obj);
            }

            /// <summary>
            /// Equal wrappers must hash equally, so the hash uses the same key as equality: the
            /// serial number, or DevicePath when the serial number cannot be read.
            /// </summary>
            public override int GetHashCode()
            {
                return (GetSerialNumber() ?? DevicePath).GetHashCode();
            }

            public bool Equals(HidSharpDeviceWrapper other)
            {
                // for HidSharp <= 1.1 there is a bug which prevents to add more than one key of a given product ID if their ReleaseNumber is the same
                // the DevicePath (or ReleaseNumberBCD) can be used as discrimination criteria between the different devices differing in channel and serial number
                // and may serve for device identity resolution as long as a device ist just plugged in
                // this is not 100% reliable across the complete connecter lifetime since the DevicePath of a added device can be the same as of a removed device
                // so comparing the serial number is actually more reliable for the discrimination of the devices 
                // a device whose serial number cannot be read is told apart by its DevicePath
                return other != null && string.Equals(GetSerialNumber() ?? DevicePath, other.GetSerialNumber() ?? other.DevicePath);
            }
        }

        /// <summary>
        /// workaround to realize SetFeature on Windows
        /// </summary>
        private sealed class HidSharpDeviceWrapperForWindows : HidSharpDeviceWrapper
        {
            /// <summary>
            /// Opening with no access rights still allows HidD feature calls and avoids needing
            /// read or write access to the device.
            /// </summary>
            private const uint FileAccessNone = 0x0;
            private const uint FileShareRead = 0x00000001;
            private const uint CreationDispositionOpenExisting = 0x03;
            private const uint FileAttributesDevice = 0x00000040;

            public HidSharpDeviceWrapperForWindows(HidDevice device) : base(device)
            {
            }

            // have to use direct call since HidD_SetFeature returns an error
            // even though it has written the information into the buffer
            // (depends on buffer size/device)
            // https://msdn.microsoft.com/en-us/library/windows/hardware/ff538823(v=vs.85).aspx

            public override bool SetFeature(IEnumerable<byte> buffer)
            {
                // Unlike the base class, failures here are not caught: open or native errors
                // escape to the caller.
                using (var device = OpenDevice())
                {
                    var data = buffer.ToArray();
                    return HidD_SetFeature(device, data, data.Length);
                }
            }

            public override bool GetFeature(ref byte[] buffer)
            {
                using (var device = OpenDevice())
                {
                    // The result of the native call is ignored and success is always reported, so
                    // the buffer may be left unchanged on failure.
                    HidD_GetFeature(device, buffer, buffer.Length);
                    return true;
                    // Problems on Windows 10 with using hidapi.dll API throwing false all the time.
                }
            }

            private SafeHandle OpenDevice()
            {
                // An open failure returns an invalid handle instead of throwing, and the HidD call
                // then fails on that handle.
                return CreateFile(DevicePath, FileAccessNone, FileShareRead, IntPtr.Zero,
                    CreationDispositionOpenExisting, FileAttributesDevice, IntPtr.Zero);
            }

            [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string filename, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint attributes, IntPtr template);

            [DllImport("hid.dll", CharSet = CharSet.Auto)]
            [return: MarshalAs(UnmanagedType.U1)]
            private static extern bool HidD_SetFeature(SafeHandle handle, byte[] buffer, int bufferLength);

            [DllImport("hid.dll", CharSet = CharSet.Auto)]
            [return: MarshalAs(UnmanagedType.U1)]
            private static extern bool HidD_GetFeature(SafeHandle handle, byte[] buffer, int bufferLength);
        }
    }
}
