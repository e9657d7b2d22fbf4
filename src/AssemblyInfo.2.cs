/*
 * Holds the assembly's version string as a compile-time constant.
 */
namespace Seamless
{
    public static class AssemblyInfo
    {
        public const string Version = "1.2.2.0";
    }
}
