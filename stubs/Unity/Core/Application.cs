// Stand-in for Unity's Application (the real Unity cannot be had here); only what src/ uses.
namespace UnityEngine
{
    public static class Application
    {
        // Set when Quit was called; nothing quits here.
        public static bool quitCalled;

        public static void Quit() { quitCalled = true; }
    }
}
