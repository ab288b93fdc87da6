/*
 * Generic factory contracts: a parameterless one and parametrized ones taking one to five
 * arguments, each with a single Create method. Input type parameters are contravariant and the
 * result is covariant.
 */
namespace QuaroFen.Tortenix.Workbench.Core.Utilities
{
    /// <summary>
    /// Because T is covariant, an IFactory of a derived type can be used where an IFactory of its
    /// base type is expected.
    /// </summary>
    internal interface IFactory<out T>
    {
        T Create();
    }

    /// <summary>
    /// Because the parameters are contravariant, a factory that accepts a base type can stand in
    /// where a derived argument type is expected.
    /// </summary>
    internal interface IParametrizedFactory<in TParameter, out TResult>
    {
        TResult Create(TParameter parameter);
    }

    internal interface IParametrizedFactory<in TParameter1, in TParameter2, out TResult>
    {
        TResult Create(TParameter1 parameter1, TParameter2 parameter2);
    }

    internal interface IParametrizedFactory<in TParameter1, in TParameter2, in TParameter3, out TResult>
    {
        TResult Create(TParameter1 parameter1, TParameter2 parameter2, TParameter3 parameter3);
    }

    internal interface IParametrizedFactory<in TParameter1, in TParameter2, in TParameter3, in TParameter4, out TResult>
    {
        TResult Create(TParameter1 parameter1, TParameter2 parameter2, TParameter3 parameter3, TParameter4 parameter4);
    }

    internal interface IParametrizedFactory<in TParameter1, in TParameter2, in TParameter3, in TParameter4, in TParameter5, out TResult>
    {
        TResult Create(TParameter1 parameter1, TParameter2 parameter2, TParameter3 parameter3, TParameter4 parameter4, TParameter5 parameter5);
    }
}
