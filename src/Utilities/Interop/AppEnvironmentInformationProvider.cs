/*
 * Answers questions about the current process and operating system from the .NET runtime, reading
 * each value afresh on every call.
 */
using System;
using RuntimeInformation = System.Runtime.InteropServices.RuntimeInformation;
using RuntimePlatform = System.Runtime.InteropServices.OSPlatform;

namespace QuaroFen.Tortenix.Workbench.Core.Utilities.Interop
{
    /// <summary>
    /// Describes the running process and the operating system it runs on.
    /// </summary>
    internal class AppEnvironmentInformationProvider : IAppEnvironmentInformationProvider
    {
        /// <summary>
        /// OSPlatform here is this program's own type, mapped from the runtime's. A platform other
        /// than Windows, Linux or macOS gives Unknown.
        /// </summary>
        public OSPlatform Platform =>
            RuntimeInformation.IsOSPlatform(RuntimePlatform.Windows) ? OSPlatform.Windows
            : RuntimeInformation.IsOSPlatform(RuntimePlatform.Linux) ? OSPlatform.Linux
            : RuntimeInformation.IsOSPlatform(RuntimePlatform.OSX) ? OSPlatform.OSX
            : OSPlatform.Unknown;

        public string Description => RuntimeInformation.OSDescription;

        /// <summary>
        /// True when the process runs elevated on Windows or as root on Unix.
        /// </summary>
        public bool HasAdminPrivileges() => Environment.IsPrivilegedProcess;

        public string GetCurrentDirectoryPath() => Environment.CurrentDirectory;
    }

    internal static class AppEnvironmentInformationProviderExtensions
    {
        public static bool IsWindows(this IAppEnvironmentInformationProvider provider) => provider.Platform == OSPlatform.Windows;
    }
}
