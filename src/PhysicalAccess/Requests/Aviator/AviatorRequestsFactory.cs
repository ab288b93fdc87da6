/*
 * Supplies the shared reader command set unchanged; it only hands its message builder to
 * RequestsFactory.
 */
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests.Utils;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests.Aviator
{
    /// <summary>
    /// Requests of Aviator platform readers.
    /// </summary>
    internal class AviatorRequestsFactory : RequestsFactory
    {
        public AviatorRequestsFactory(IMessageBuilder messageBuilder) : base(messageBuilder)
        {
        }
    }
}
