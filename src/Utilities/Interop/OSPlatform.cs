/*
 * Host operating systems; Unknown, the first member, is the enum's default value.
 */
namespace QuaroFen.Tortenix.Workbench.Core.Utilities.Interop
{
    public enum OSPlatform
    {
        Unknown,
        Windows,
        Linux,
        OSX
    }
}
