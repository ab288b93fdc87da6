using System;
using System.Linq;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests;
using QuaroFen.Tortenix.Workbench.Core.Utilities;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Responses
{
    /// <summary>
    /// Splits a raw answer into its payload and the status word of its last two bytes.
    /// </summary>
    internal static class ResponseChecker
    {
        public static IResponse DecodeResponse(byte[] rawResponse, bool unexpected)
        {
            if (rawResponse == null || rawResponse.Length < 2)
            {
                throw new InvalidOperationException($"The answer '{rawResponse?.ToHexString(true)}' holds no status word.");
            }

            var payload = rawResponse.Take(rawResponse.Length - 2).ToArray();
            var statusWord = (ushort)((rawResponse[^2] << 8) | rawResponse[^1]);
            return new Response(payload, statusWord, unexpected);
        }
    }
}
