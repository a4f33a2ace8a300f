namespace Rallefen.Game;

using System.Collections.Generic;
using UnityEngine;

/// Shuffled in-game playlist: every track once, fresh order each cycle, with
/// a cross-fade between consecutive tracks.
public sealed class MusicPlayer : MonoBehaviour
{
    private readonly AudioSource[] sources = new AudioSource[2];
    private readonly List<AudioClip> clips = new();
    private readonly List<int> order = new();
    /// <summary>
    /// Flips on every Next, so the new track always goes to the source that was fading out.
    /// </summary>
    private int playing;          // which source is live
    private int current = -1;
    /// <summary>
    /// Runs 0 to 1 over Fade seconds on unscaled time, so pausing does not stall the music.
    /// </summary>
    private float fadeT = 1f;
    private const float Fade = 3f;

    public string Track => current >= 0 && current < clips.Count ? clips[current].name.Replace('_', ' ') : null;

    public void Init(bool demo)
    {
        for (int i = 0; i < 2; i++)
        {
            AudioSource s = gameObject.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.loop = false;
            s.spatialBlend = 0f;
            s.priority = 0;
            s.volume = 0f;
            sources[i] = s;
        }
        if (demo) { enabled = false; return; } // demo mode plays no music
        clips.AddRange(Resources.LoadAll<AudioClip>("Music"));
        // Fixed order keeps shuffles comparable; sort by name.
        clips.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
        if (clips.Count > 0) Next();
    }

    private void Next()
    {
        if (order.Count == 0)
        {
            for (int i = 0; i < clips.Count; i++) order.Add(i);
            // Fisher-Yates.
            for (int i = order.Count - 1; i > 0; i--)
            {
                int j = Random.Range(0, i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            // Don't repeat the track that just played at the seam.
            if (order.Count > 1 && order[0] == current) (order[0], order[1]) = (order[1], order[0]);
        }
        current = order[0];
        order.RemoveAt(0);
        playing = 1 - playing;
        AudioSource s = sources[playing];
        s.clip = clips[current];
        s.volume = 0f;
        s.Play();
        fadeT = 0f;
    }

    // Next track now, e.g. the player got bored of this one.
    public void Skip() { if (clips.Count > 0) Next(); }

    private void Update()
    {
        if (clips.Count == 0) return;
        float target = GameSettings.Music;
        fadeT = Mathf.Min(1f, fadeT + Time.unscaledDeltaTime / Fade);

        AudioSource live = sources[playing];
        AudioSource last = sources[1 - playing];
        live.volume = target * fadeT;
        // Volumes always add up to the settings level, so the crossfade keeps the overall loudness
        // even.
        last.volume = target * (1f - fadeT);
        if (fadeT >= 1f && last.isPlaying) last.Stop();

        // Start the next track Fade seconds before the end so they overlap.
        if (live.clip != null && live.isPlaying && live.time >= live.clip.length - Fade) { Next(); return; }
        // Catches a track that stopped without reaching the early switch, once the fade has
        // finished.
        if (!live.isPlaying && fadeT >= 1f) Next(); // safety net
    }
}
