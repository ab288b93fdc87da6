using System;
using System.Linq;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Responses;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests
{
    /// <summary>
    /// A command taken from a file together with the answer it must get; any other answer is an
    /// error.
    /// </summary>
    internal class CustomRequest : Request
    {
        private readonly byte[] _expectedResponse;

        public CustomRequest(byte[] command, byte[] expectedResponse) : base(command)
        {
            _expectedResponse = expectedResponse ?? throw new ArgumentNullException(nameof(expectedResponse));
        }

        public override IResponse CheckAndDecodeResponse()
        {
            return ResponseChecker.DecodeResponse(RawResponse, !_expectedResponse.SequenceEqual(RawResponse ?? Array.Empty<byte>()));
        }
    }
}
