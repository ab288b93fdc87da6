/*
 * Holds one command's bytes and, once SetRawResponse has been called, its answer.
 * CheckAndDecodeResponse reads RawResponse, so it must come after the answer is stored.
 */
using System;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Responses;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests
{
    /// <summary>
    /// An APDU and the raw answer it got.
    /// </summary>
    internal class Request : IRequest
    {
        private readonly byte[] _rawRequest;

        public Request(byte[] rawRequest)
        {
            // A null request is rejected at construction rather than when it is sent.
            _rawRequest = rawRequest ?? throw new ArgumentNullException(nameof(rawRequest));
        }

        protected byte[] RawResponse { get; private set; }

        public byte[] GetRawRequest() => _rawRequest;

        public void SetRawResponse(byte[] rawResponse) => RawResponse = rawResponse;

        public virtual IResponse CheckAndDecodeResponse() => ResponseChecker.DecodeResponse(RawResponse, false);
    }
}
