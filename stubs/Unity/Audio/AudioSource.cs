// Stand-in for Unity's AudioSource and AudioClip (the real Unity cannot be had here); only what src/ uses.
// Nothing is heard: a playing source's time runs with Time.time.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        public int samples;
        public int channels;
        public int frequency;
        public float[] m_Data = new float[0];

        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length && start + i < m_Data.Length; i++) m_Data[start + i] = data[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        /// <summary>
        /// Only stored here: nothing plays the clip when the source wakes or is enabled, unlike
        /// Unity, which plays it then when this is true.
        /// </summary>
        public bool playOnAwake = true;
        public float spatialBlend;
        public float volume = 1f;

        private bool m_Playing;
        private float m_StartedAt;

        public void Play()
        {
            m_Playing = true;
            m_StartedAt = Time.time;
        }

        public void Stop() { m_Playing = false; }

        public bool isPlaying
        {
            get
            {
                if (m_Playing && !loop && clip != null && Time.time - m_StartedAt >= clip.length) m_Playing = false;
                return m_Playing;
            }
        }

        // Seconds into the clip.
        public float time
        {
            get
            {
                if (!isPlaying || clip == null || clip.length <= 0f) return 0f;
                float t = Time.time - m_StartedAt;
                return loop ? t % clip.length : t;
            }
        }
    }
}
