namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests
{
    /// <summary>
    /// A decoded answer: the payload and the status word (SW1 SW2) that follows it.
    /// </summary>
    internal interface IResponse
    {
        ushort StatusWord { get; }

        byte[] PayloadBytes { get; }

        bool IsError { get; }
    }
}
