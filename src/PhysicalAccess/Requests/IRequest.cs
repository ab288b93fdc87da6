namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests
{
    /// <summary>
    /// A command for a reader or card, with the raw answer it got.
    /// </summary>
    internal interface IRequest
    {
        byte[] GetRawRequest();

        void SetRawResponse(byte[] rawResponse);

        /// <summary>
        /// Splits the raw answer into its payload and status word.
        /// </summary>
        IResponse CheckAndDecodeResponse();
    }
}
