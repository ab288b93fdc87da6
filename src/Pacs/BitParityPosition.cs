namespace QuaroFen.Tortenix.Workbench.Core.Pacs;

/// <summary>
/// Position of a parity bit in the stream: its first or its last bit.
/// </summary>
internal enum BitParityPosition
{
    Begin,
    End
}
