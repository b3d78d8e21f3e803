// Stand-in for UnityEngine (audio): clips keep their samples, sources keep their state; nothing is played,
// each sound a player would hear is reported through EngineHost.Report("sound: ...").
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    using UnityEngine.Audio;

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        private float[] _data = System.Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new()
        {
            name = name, samples = lengthSamples, channels = channels, frequency = frequency,
            _data = new float[System.Math.Max(0, lengthSamples * channels)],
        };

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels > _data.Length) return false;
            var start = offsetSamples * channels;
            System.Array.Copy(data, 0, _data, start, System.Math.Min(data.Length, _data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private float _played;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }

        private static string At(Vector3 p) => p.ToString("F1");

        public void Play()
        {
            if (clip == null || !isActiveAndEnabled) return;
            isPlaying = true;
            _played = 0f;
            EngineHost.Report($"sound: {clip.name} at {At(transform.position)}{(loop ? " loop" : "")}");
        }

        public void Stop()
        {
            if (!isPlaying) return;
            isPlaying = false;
            EngineHost.Report($"sound: {(clip is null ? "?" : clip.name)} stop");
        }

        public void PlayOneShot(AudioClip shot, float volumeScale = 1f)
        {
            if (shot == null || !isActiveAndEnabled) return;
            EngineHost.Report($"sound: {shot.name} at {At(transform.position)}");
        }

        /// <summary>
        /// Only a report is made; Unity's PlayClipAtPoint creates a temporary game object with an
        /// audio source, which is destroyed once the clip ends.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (clip == null) return;
            EngineHost.Report($"sound: {clip.name} at {At(position)}");
        }

        // A clip that does not loop ends after its length.
        internal void Advance(float dt)
        {
            if (!isPlaying || loop) return;
            _played += dt;
            if (clip == null || _played >= clip.length) isPlaying = false;
        }
    }
}
