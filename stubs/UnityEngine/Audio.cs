// A stand-in of the Unity engine for running the game here (not Unity itself): audio clips and
// sources as data holders. Nothing is heard; a playing source runs for its clip's length.
using System;
using System.IO;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; private set; }
        public int samples { get; private set; }
        public int channels { get; private set; } = 2;
        public int frequency { get; private set; } = 44100;

        /// <summary>A clip for a sound file: a WAV file's length is read from its header; other
        /// formats are taken to last two minutes.</summary>
        internal static AudioClip FromFile(string file)
        {
            var clip = new AudioClip { name = Path.GetFileNameWithoutExtension(file), length = 120f };
            try
            {
                var b = File.ReadAllBytes(file);
                if (b.Length > 44 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F')
                {
                    int ch = BitConverter.ToInt16(b, 22), rate = BitConverter.ToInt32(b, 24), bits = BitConverter.ToInt16(b, 34);
                    int dataLen = b.Length - 44;
                    for (int i = 12; i + 8 <= b.Length;)
                    {
                        int size = BitConverter.ToInt32(b, i + 4);
                        if (b[i] == 'd' && b[i + 1] == 'a' && b[i + 2] == 't' && b[i + 3] == 'a') { dataLen = size; break; }
                        i += 8 + size + (size & 1);
                    }
                    if (ch > 0 && rate > 0 && bits > 0)
                    {
                        clip.channels = ch; clip.frequency = rate;
                        clip.samples = dataLen / (ch * bits / 8);
                        clip.length = (float)clip.samples / rate;
                    }
                }
            }
            catch (IOException) { }
            return clip;
        }
    }

    public class AudioSource : Behaviour
    {
        double startedAt = -1;
        float pausedAt = -1f;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public int priority { get; set; } = 128;

        float Elapsed => startedAt < 0 ? 0f : (float)(Time.unscaledTimeAsDouble - startedAt) * Mathf.Abs(pitch);
        public bool isPlaying => startedAt >= 0 && pausedAt < 0f && clip != null && (loop || Elapsed < clip.length);
        public float time
        {
            get
            {
                if (clip == null || startedAt < 0) return 0f;
                float t = pausedAt >= 0f ? pausedAt : Elapsed;
                return loop && clip.length > 0f ? t % clip.length : Mathf.Min(t, clip.length);
            }
            set { if (startedAt >= 0) startedAt = Time.unscaledTimeAsDouble - value / Mathf.Max(0.01f, Mathf.Abs(pitch)); }
        }
        public void Play() { startedAt = Time.unscaledTimeAsDouble; pausedAt = -1f; }
        public void Stop() { startedAt = -1; pausedAt = -1f; }
        /// <summary>
        /// The body is empty, so no clip is started. Unity plays the clip once on this source,
        /// scaled by volumeScale, alongside what the source already plays.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }
}
