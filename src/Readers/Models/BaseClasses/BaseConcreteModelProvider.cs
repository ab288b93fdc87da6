/*
 * Joins the shared provider base to the concrete provider interface, adding no members.
 */
using QuaroFen.Tortenix.Workbench.Core.Readers.ModelService;

namespace QuaroFen.Tortenix.Workbench.Core.Readers.Models.BaseClasses
{
    internal abstract class BaseConcreteModelProvider : BaseModelProvider, IConcreteModelProvider
    {
    }
}
