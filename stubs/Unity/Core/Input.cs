// Stand-in for Unity's Input (the real Unity cannot be had here); only what src/ uses.
// Tests set the axes and buttons.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        public static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        // Mouse buttons pressed this frame; UnityHost.Frame() clears them at the end of the frame.
        public static readonly HashSet<int> mouseButtonsDown = new HashSet<int>();

        /// <summary>
        /// An axis never set gives 0 here; Unity throws.
        /// </summary>
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float v) ? v : 0f;

        public static bool GetMouseButtonDown(int button) => mouseButtonsDown.Contains(button);
    }
}
