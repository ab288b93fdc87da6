namespace QuaroFen.Tortenix.Workbench.Core.Pacs;

/// <summary>
/// A built conversion flow.
/// </summary>
internal interface IConverter<in TInput, out TOutput>
{
    TOutput Convert(TInput input);
}
