/*
 * Exception for a failed PC/SC call, carrying the PcScError both as a property and as the base
 * error code.
 */
using System.Runtime.InteropServices;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api
{
    /// <inheritdoc />
    public class PcScException : ExternalException
    {
        /// <summary>
        /// Error code and description.
        /// </summary>
        public PcScError PcScError { get;}

        /// <inheritdoc />
        public PcScException(PcScError pcscError) 
            : base(pcscError.GetErrorDescription(), (int) pcscError)
        {
            // Keeps the code as given, even when the message describes a remapped one, e.g.
            // ScardEUnexpected off Windows is described as an unsupported feature.
            PcScError = pcscError;
        }
    }
}
