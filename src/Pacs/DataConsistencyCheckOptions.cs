using System;

namespace QuaroFen.Tortenix.Workbench.Core.Pacs;

/// <summary>
/// Check sum options.
/// </summary>
internal class DataConsistencyCheckOptions
{
    /// <summary>
    /// Parity type used in check-sum generation.
    /// </summary>
    public Parity Parity { get; set; }

    /// <summary>
    /// Determine position of parity bit in protocol.
    /// </summary>
    public BitParityPosition BitParityPosition { get; set; }

    /// <summary>
    /// Protected ranges of data.
    /// </summary>
    public Range[] ProtectedDataRanges { get; set; }
}
