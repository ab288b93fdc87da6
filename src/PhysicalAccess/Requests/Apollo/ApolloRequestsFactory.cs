/*
 * Supplies the shared reader command set unchanged; it only passes its message builder to
 * RequestsFactory.
 */
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests.Utils;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests.Apollo
{
    /// <summary>
    /// Requests of Apollo platform readers.
    /// </summary>
    internal class ApolloRequestsFactory : RequestsFactory
    {
        public ApolloRequestsFactory(IMessageBuilder messageBuilder) : base(messageBuilder)
        {
        }
    }
}
