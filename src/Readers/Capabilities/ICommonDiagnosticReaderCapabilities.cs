namespace QuaroFen.Tortenix.Workbench.Core.Readers.Capabilities
{
    /// <summary>
    /// What every reader tells about itself.
    /// </summary>
    internal interface ICommonDiagnosticReaderCapabilities
    {
        string GetProductName();

        string GetProductPlatform();

        string GetSerialNumber();
    }
}
