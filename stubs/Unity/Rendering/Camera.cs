// Stand-in for Unity's Camera (the real Unity cannot be had here); only what src/ uses.
// Nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public int cullingMask = -1;
        public bool orthographic;
        public float orthographicSize = 5f;

        // The first enabled camera tagged "MainCamera" on an active object.
        public static Camera main
        {
            get
            {
                foreach (Camera c in allCameras)
                {
                    if (c.tag == "MainCamera") return c;
                }
                return null;
            }
        }

        // Enabled cameras on active objects.
        public static Camera[] allCameras
        {
            get
            {
                List<Camera> found = new List<Camera>();
                foreach (Camera c in Object.FindObjectsOfType<Camera>(false))
                {
                    if (c.enabled) found.Add(c);
                }
                return found.ToArray();
            }
        }

        // Screen pixels (origin bottom left) and distance in front of the camera, for Screen's size.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfH = orthographic ? orthographicSize : Mathf.Abs(local.z) * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = (float)Screen.width / Screen.height;
            if (halfH == 0f) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, local.z);
            float x = Screen.width * 0.5f * (1f + local.x / (halfH * aspect));
            float y = Screen.height * 0.5f * (1f + local.y / halfH);
            return new Vector3(x, y, local.z);
        }
    }
}
