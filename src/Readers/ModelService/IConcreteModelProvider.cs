namespace QuaroFen.Tortenix.Workbench.Core.Readers.ModelService
{
    /// <summary>
    /// Knows one reader model; tried before the generic providers.
    /// </summary>
    internal interface IConcreteModelProvider : IModelProvider
    {
    }
}
