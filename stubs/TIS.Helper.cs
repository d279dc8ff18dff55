// Stand-in for TIS.Helper, the camera SDK's profiler helpers: sections are neither counted nor timed.
namespace TIS.Helper
{
    public static class InStackProfiler
    {
        public static void StartSection(string name)
        {
        }

        public static void EndSection()
        {
        }
    }
}
