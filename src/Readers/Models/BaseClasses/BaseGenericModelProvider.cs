using System;
using System.Linq;
using QuaroFen.Tortenix.Workbench.Core.Readers.ModelService;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses
{
    internal abstract class BaseGenericModelProvider : BaseModelProvider, IGenericModelProvider
    {
        /// <summary>
        /// Readers of this maker carry its name or the name of one of its vendors in their PC/SC name.
        /// </summary>
        private static readonly string[] QuaroFenNames = { "QuaroFen", VendorName.HID.ToString(), VendorName.TORTENIX.ToString() };

        protected static bool IsQuaroFenReader(string readerName)
        {
            return QuaroFenNames.Any(name => readerName.Contains(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// XChip readers are the ones Cherry sells.
        /// </summary>
        protected static bool IsXchipReader(VendorName vendorName) => vendorName == VendorName.Cherry;
    }
}
