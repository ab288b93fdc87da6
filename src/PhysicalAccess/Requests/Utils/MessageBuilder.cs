/*
 * Builds a short command APDU: the four header bytes, then, only when data is given and non-empty,
 * a one-byte length followed by the data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests.Utils
{
    internal class MessageBuilder : IMessageBuilder
    {
        public byte[] Build(byte instructionClass, byte instruction, byte p1, byte p2, IEnumerable<byte> data = null)
        {
            var header = new[] { instructionClass, instruction, p1, p2 };
            var body = data?.ToArray() ?? Array.Empty<byte>();
            if (body.Length == 0)
            {
                return header;
            }

            // More than 255 data bytes cannot fit a one-byte length, so the call throws rather
            // than cutting the data short.
            if (body.Length > byte.MaxValue)
            {
                throw new ArgumentException($"A short APDU carries at most {byte.MaxValue} data bytes, not {body.Length}.", nameof(data));
            }

            // For example, three data bytes give the 4 header bytes, a length byte of 3 and the
            // data: eight bytes in all.
            return header.Append((byte)body.Length).Concat(body).ToArray();
        }
    }
}
