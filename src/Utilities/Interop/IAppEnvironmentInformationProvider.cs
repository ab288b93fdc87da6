/*
 * Reports the host operating system, a description of the environment, whether the process has
 * administrator privileges, and the current directory path.
 */
namespace QuaroFen.Tortenix.Workbench.Core.Utilities.Interop
{
    public interface IAppEnvironmentInformationProvider
    {
        OSPlatform Platform { get; }

        string Description { get; }

        bool HasAdminPrivileges();

        string GetCurrentDirectoryPath();
    }
}
