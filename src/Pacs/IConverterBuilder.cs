using System;

namespace QuaroFen.Tortenix.Workbench.Core.Pacs;

/// <summary>
/// Builds a conversion flow step by step; each step takes the output of the one before.
/// </summary>
internal interface IConverterBuilder<TInput, TOutput>
{
    IConverterBuilder<TInput, TNext> AddConversion<TNext>(Func<TOutput, TNext> conversion);

    IConverterBuilder<TInput, TNext> AddConversion<TOptions, TNext>(Func<TOutput, TOptions, TNext> conversion, TOptions options);

    IConverter<TInput, TOutput> Build();
}
