// A stand-in of the Unity engine for running the game here (not Unity itself): video clips and a
// video player that keeps what is set; a playing video runs for its clip's length, no frame is shown.
using System;

namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }

    public sealed class VideoClip : Object
    {
        public double length { get; internal set; } = 5.0;
        public uint width { get; internal set; } = 1920;
        public uint height { get; internal set; } = 1080;
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);
        double startedAt = -1, pausedAt = -1;
        public event EventHandler prepareCompleted;
        public event EventHandler started;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;

        public VideoClip clip { get; set; }
        public string url { get; set; } = "";
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public float playbackSpeed { get; set; } = 1f;
        public bool isPrepared { get; private set; }
        public double length => clip != null ? clip.length : 0.0;
        public uint width => clip != null ? clip.width : 0;
        public uint height => clip != null ? clip.height : 0;
        double Elapsed => startedAt < 0 ? 0 : (Time.unscaledTimeAsDouble - startedAt) * playbackSpeed;
        public bool isPlaying
        {
            get
            {
                if (startedAt < 0 || pausedAt >= 0) return false;
                // The clip's end is noticed only when isPlaying is read, and a looping clip never
                // raises loopPointReached, while Unity raises it from playback itself, at each
                // loop end too.
                if (isLooping || Elapsed < length) return true;
                startedAt = -1;
                loopPointReached?.Invoke(this);
                return false;
            }
        }
        public void Prepare()
        {
            // Prepare finishes at once here and raises prepareCompleted before it returns, while
            // Unity prepares asynchronously and raises it later.
            if (clip == null && string.IsNullOrEmpty(url)) { errorReceived?.Invoke(this, "No video to prepare."); return; }
            isPrepared = true;
            prepareCompleted?.Invoke(this);
        }
        public void Play()
        {
            if (!isPrepared) Prepare();
            if (pausedAt >= 0) { startedAt = Time.unscaledTimeAsDouble - pausedAt; pausedAt = -1; }
            else startedAt = Time.unscaledTimeAsDouble;
            started?.Invoke(this);
            frameReady?.Invoke(this, 0);
        }
        public void Stop() { startedAt = pausedAt = -1; isPrepared = false; }
    }
}
