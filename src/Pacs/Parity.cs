namespace QuaroFen.Tortenix.Workbench.Core.Pacs;

/// <summary>
/// Parity type: the parity bit makes the count of ones in its protected bits even or odd.
/// </summary>
internal enum Parity
{
    Even,
    Odd
}
