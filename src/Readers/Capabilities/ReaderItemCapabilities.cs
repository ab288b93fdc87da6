/*
 * Turns item reads and writes into requests from the reader API's request factory and sends them.
 * Each call returns the decoded payload, or throws when the response is an error. Subclasses build
 * typed accessors on GetItem and SetItem and on the one-byte flag helpers.
 */
using System;
using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests;
using QuaroFen.Tortenix.Workbench.Core.Readers.ReaderAPIs;
using QuaroFen.Tortenix.Workbench.Core.Utilities;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities
{
    /// <summary>
    /// Reads and writes the reader's items over a connection its caller has opened.
    /// </summary>
    internal abstract class ReaderItemCapabilities
    {
        protected ReaderItemCapabilities(IReaderApi readerApi)
        {
            ReaderApi = readerApi ?? throw new ArgumentNullException(nameof(readerApi));
        }

        protected IReaderApi ReaderApi { get; }

        protected byte[] GetItem(ReaderItem item)
        {
            return Send(ReaderApi.RequestsFactory.CreateGetItemRequest(item), $"read {item}");
        }

        protected void SetItem(ReaderItem item, params byte[] value)
        {
            Send(ReaderApi.RequestsFactory.CreateSetItemRequest(item, value), $"write {item}");
        }

        /// <summary>
        /// True only when the payload has a first byte and that byte is nonzero: [01] gives true,
        /// [00 05] gives false, and an empty payload gives false.
        /// </summary>
        protected bool GetFlag(ReaderItem item) => GetItem(item) is [not 0, ..];

        protected void SetFlag(ReaderItem item, bool enabled) => SetItem(item, enabled ? (byte)1 : (byte)0);

        private byte[] Send(IRequest request, string what)
        {
            ReaderApi.SendRequest(request);
            var response = request.CheckAndDecodeResponse();
            // An error throws InvalidOperationException with the reader name, the action and the
            // status word as four hex digits, such as 6A82.
            if (response.IsError)
            {
                throw new InvalidOperationException($"{ReaderApi.ReaderName} could not {what}: {response.StatusWord:X4}");
            }

            return response.PayloadBytes;
        }
    }
}
