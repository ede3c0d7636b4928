// Stand-in for the Unity engine's video player (host program, not rebuilt): it keeps its source,
// its settings and whether it plays; it decodes nothing.
namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }

    public class VideoClip : Object { }

    public class VideoPlayer : Behaviour
    {
        public VideoSource source { get; set; }
        public VideoClip clip { get; set; }
        public string url { get; set; }
        public bool skipOnDrop { get; set; } = true;
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.AudioSource;
        public bool isPlaying { get; private set; }
        private AudioSource _target;
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { if (trackIndex == 0) _target = source; }
        public AudioSource GetTargetAudioSource(ushort trackIndex) => trackIndex == 0 ? _target : null;
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
}
