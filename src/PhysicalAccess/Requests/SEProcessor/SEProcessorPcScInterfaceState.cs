namespace QuaroFen.Tortenix.Workbench.Core.PhysicalAccess.Requests.SEProcessor
{
    /// <summary>
    /// Whether the reader shows its SE processor as a PC/SC slot; the byte the reader is sent.
    /// </summary>
    internal enum SEProcessorPcScInterfaceState : byte
    {
        Disabled = 0x00,
        Enabled = 0x01
    }
}
