using System.Collections.Generic;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests.Utils
{
    /// <summary>
    /// Builds short APDUs: CLA INS P1 P2, then Lc and the data when there is data.
    /// </summary>
    internal interface IMessageBuilder
    {
        byte[] Build(byte instructionClass, byte instruction, byte p1, byte p2, IEnumerable<byte> data = null);
    }
}
