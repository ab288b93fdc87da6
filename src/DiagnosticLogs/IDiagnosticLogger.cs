using NLog;

namespace QuaroFen.Tortenix.Workbench.Core.DiagnosticLogs
{
    /// <summary>
    /// Hands out the NLog logger of a class, and silences or restores it.
    /// </summary>
    internal interface IDiagnosticLogger
    {
        ILogger GetLogger<T>();

        void DisableLogger<T>();

        void EnableLogger<T>();
    }
}
