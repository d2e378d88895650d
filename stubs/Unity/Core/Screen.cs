// Stand-in for Unity's Screen (the real Unity cannot be had here); only what src/ uses.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
