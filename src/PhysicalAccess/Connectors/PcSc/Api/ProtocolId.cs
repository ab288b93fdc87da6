using System;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Connectors.PcSc.Api
{
    /// <summary>
    /// Card protocols, combined when several are acceptable.
    /// </summary>
    [Flags]
    internal enum ProtocolId : uint
    {
        Undefined = 0,
        T0 = 1,
        T1 = 2
    }
}
