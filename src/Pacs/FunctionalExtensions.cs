using System;

namespace QuaroFen.Tortenix.Workbench.Core.Pacs;

/// <summary>
/// Conversion steps chaining functions.
/// </summary>
internal static class FunctionalExtensions
{
    /// <summary>
    /// Chains functions.
    /// </summary>
    /// <typeparam name="TInput">Initial input data type.</typeparam>
    /// <typeparam name="TIntermediary">Intermediary data type.</typeparam>
    /// <typeparam name="TOutput">Output data type.</typeparam>
    /// <param name="current">Current function.</param>
    /// <param name="next">Next function.</param>
    /// <returns>Function instance.</returns>
    public static Func<TInput, TOutput> Then<TInput, TIntermediary, TOutput>(
        this Func<TInput, TIntermediary> current,
        Func<TIntermediary, TOutput> next)
    {
        // Composition is evaluated lazily; current runs first on every call, and each call to the
        // returned function runs both again.
        return (input) => next(current(input));
    }

    /// <summary>
    /// Chains functions with additional parameter (option for subsequent function).
    /// </summary>
    /// <typeparam name="TInput">Initial input data type.</typeparam>
    /// <typeparam name="TIntermediary">Intermediary data type.</typeparam>
    /// <typeparam name="TOptions">Options type for second function.</typeparam>
    /// <typeparam name="TOutput">Output data type.</typeparam>
    /// <param name="current">Current function.</param>
    /// <param name="next">Next function.</param>
    /// <param name="options">Options.</param>
    /// <returns>Function instance.</returns>
    public static Func<TInput, TOutput> Then<TInput, TIntermediary, TOptions, TOutput>(
        this Func<TInput, TIntermediary> current,
        Func<TIntermediary, TOptions, TOutput> next,
        TOptions options)
    {
        // Options are captured once when the chain is built, so the same instance is passed on
        // every call.
        return (input) => next(current(input), options);
    }
}
