// Stand-in for Unity's VideoPlayer (the real Unity cannot be had here); only what src/ uses.
// Nothing is shown or heard.
namespace UnityEngine.Video
{
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    public class VideoPlayer : Behaviour
    {
        public string url = "";
        public VideoAudioOutputMode audioOutputMode = VideoAudioOutputMode.Direct;
        public bool isPlaying;

        public void Play() { isPlaying = true; }

        public void Stop() { isPlaying = false; }
    }
}
