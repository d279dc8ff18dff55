// Stand-in for TIS.Helper, the camera SDK's profiler helpers: sections are counted, not timed.
namespace TIS.Helper
{
    public static class InStackProfiler
    {
        [System.ThreadStatic]
        static int _depth;

        public static void StartSection(string name)
        {
            _depth++;
        }

        public static void EndSection()
        {
            _depth--;
        }
    }
}
