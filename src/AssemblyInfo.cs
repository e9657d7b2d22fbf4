namespace Seamless
{
    public static class AssemblyInfo
    {
        public const string Version = "1.2.4.0";
    }
}
