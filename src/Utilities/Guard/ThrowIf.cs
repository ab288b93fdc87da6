using System;

namespace QuaroFen.Tortenix.Workbench.Core.Utilities.Guard
{
    /// <summary>
    /// Argument checks that throw on failure and otherwise hand the argument back, so a check and
    /// an assignment can share one line.
    /// </summary>
    internal static class ThrowIf
    {
        public static T ArgumentIsNull<T>(T value, string paramName) where T : class
        {
            return value ?? throw new ArgumentNullException(paramName);
        }
    }
}
