/*
 * Builds a single function from a chain of steps, where each step takes the previous step's
 * output; Build wraps the composed function in a converter.
 */
using System;

namespace QuaroFen.Tortenix.Workbench.Core.Pacs;

/// <summary>
/// Conversion flow builder. A default instance holds no step; its first AddConversion starts the
/// flow, and every later step is chained onto it with <see cref="FunctionalExtensions"/>.
/// </summary>
internal readonly struct ConverterBuilder<TInput, TOutput> : IConverterBuilder<TInput, TOutput>
{
    private readonly Func<TInput, TOutput> _conversion;

    private ConverterBuilder(Func<TInput, TOutput> conversion)
    {
        _conversion = conversion;
    }

    public IConverterBuilder<TInput, TOutput> AddConversion(Func<TInput, TOutput> conversion)
    {
        // Ignores any step held so far and starts a new flow from this one.
        return new ConverterBuilder<TInput, TOutput>(conversion ?? throw new ArgumentNullException(nameof(conversion)));
    }

    public IConverterBuilder<TInput, TNext> AddConversion<TNext>(Func<TOutput, TNext> conversion)
    {
        // Each call returns a new builder and leaves this one unchanged, so a flow can branch:
        // int→string followed by string→length yields int→int.
        return new ConverterBuilder<TInput, TNext>(_conversion.Then(conversion));
    }

    public IConverterBuilder<TInput, TNext> AddConversion<TOptions, TNext>(Func<TOutput, TOptions, TNext> conversion, TOptions options)
    {
        // The options value is captured now and handed to the step on every conversion.
        return new ConverterBuilder<TInput, TNext>(_conversion.Then(conversion, options));
    }

    public IConverter<TInput, TOutput> Build()
    {
        // A default builder with no step ends here with InvalidOperationException.
        return new Converter(_conversion ?? throw new InvalidOperationException("No conversion step was added."));
    }

    private sealed class Converter : IConverter<TInput, TOutput>
    {
        private readonly Func<TInput, TOutput> _conversion;

        public Converter(Func<TInput, TOutput> conversion)
        {
            _conversion = conversion;
        }

        public TOutput Convert(TInput input) => _conversion(input);
    }
}
