using System;
using System.Runtime.InteropServices;
using QuaroFen.Tortenix.Workbench.Core.Utilities;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api
{
    internal static class PcScApiHelper
    {
        public static string GetErrorDescription(this PcScError error)
        {
            // On macOS, if the reader was disconnected, the end of a transmission can result
            // in different (undocumented) result coded ranging from CommError over Unsupported to Unexpected
            // Weed out all values for ScardEUnexpected, and map them to ScardEUnsupportedFeature
            if (error == PcScError.ScardEUnexpected && RuntimeInformation.IsOSPlatform(OSPlatform.Windows) == false
                || ((uint)error).Equals(0x80070032) && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                error = PcScError.ScardEUnsupportedFeature;
            }

            // Codes outside the enum have no description attribute, so they are shown as raw hex
            // instead. For example, 0x8010002E becomes "System error code: 0x8010002E".
            if (!Enum.IsDefined(typeof(PcScError), error))
            {
                return $"System error code: 0x{(int)error:X8}";
            }

            return error.GetDescription();
        }

        /// <summary>
        /// Turns a failing return code into a <see cref="PcScException"/>.
        /// </summary>
        public static void ThrowOnError(PcScError result)
        {
            if (result != PcScError.ScardSSuccess)
            {
                throw new PcScException(result);
            }
        }
    }
}
