namespace QuaroFen.Tortenix.Workbench.Core.Readers.ModelService
{
    /// <summary>
    /// Knows a vendor or platform as a whole; tried when no concrete provider accepts a reader.
    /// </summary>
    internal interface IGenericModelProvider : IModelProvider
    {
    }
}
