// Stand-in for Unity's Time (the real Unity cannot be had here); only what src/ uses.
// UnityHost.Frame() moves it on; tests may set it.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; } = 1f / 30f;
        public static float unscaledTime { get; set; }
        public static int frameCount { get; set; }
    }
}
