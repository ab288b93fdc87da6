using QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests;

namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Responses
{
    internal class Response : IResponse
    {
        public const ushort Success = 0x9000;

        private readonly bool _unexpected;

        public Response(byte[] payloadBytes, ushort statusWord, bool unexpected)
        {
            PayloadBytes = payloadBytes;
            StatusWord = statusWord;
            _unexpected = unexpected;
        }

        public ushort StatusWord { get; }

        public byte[] PayloadBytes { get; }

        /// <summary>
        /// The status word is not 90 00, or the answer is not the one the request expected.
        /// </summary>
        public bool IsError => StatusWord != Success || _unexpected;
    }
}
