using System.Collections.Generic;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// Cat voices mixed by where the cat is: cats behind the camera
    /// go quiet, cats off to the side pan.
    /// </summary>
    public sealed class CatAudio : MonoBehaviour
    {
        const float MaxDistance = 40f;

        GameBootstrap game;
        TalkArt art;
        readonly List<Voice> voices = new();
        readonly Dictionary<string, float> lastSpoke = new();
        float lastAny;

        public void Init(GameBootstrap g)
        {
            game = g;
            art = Resources.Load<TalkArt>("Talk/TalkArt");
            // a few sources so a couple of cats can talk at once
            for (int i = 0; i < 4; i++)
            {
                AudioSource src = gameObject.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.spatialBlend = 0;
                voices.Add(new Voice { source = src });
            }
        }

        /// <summary>How audible a cat is right now, 0 to 1: close, in front,
        /// and in frame all add up. Also pans L/R by where they are on screen.</summary>
        float Audibility(string catId, out float pan)
        {
            pan = 0;
            Camera cam = game.Rig.Camera;
            CatCrowd.Agent a = game.Crowd.Get(catId);
            // A missing camera, an unknown id or an inactive cat all count as silent.
            if (cam == null || a == null || !a.go.activeSelf) return 0;
            Vector3 head = a.go.transform.position + Vector3.up * 0.6f;
            Vector3 vp = cam.WorldToViewportPoint(head);
            if (vp.z <= 0) return 0;                          // behind us
            // Allows a 10% margin past each screen edge so a cat stepping just out of frame does
            // not cut off abruptly.
            if (vp.x < -0.1f || vp.x > 1.1f || vp.y < -0.1f || vp.y > 1.1f) return 0; // off screen
            float dist = Vector3.Distance(cam.transform.position, head);
            if (dist > MaxDistance) return 0;
            // facing: a cat turned away from us is muffled
            Vector3 toUs = cam.transform.position - head; toUs.y = 0;
            Vector3 fwd = a.go.transform.forward; fwd.y = 0;
            float facing = toUs.sqrMagnitude > 0.0001f && fwd.sqrMagnitude > 0.0001f
                ? Vector3.Dot(fwd.normalized, toUs.normalized)
                : 0;                                          // 1 facing us, -1 turned away
            // Facing maps from -1..1 to a factor 0.3..1, so a cat turned fully away still keeps
            // 30% volume.
            float face = Mathf.Lerp(0.3f, 1f, (facing + 1f) * 0.5f);
            // Full volume within 6 units, falling linearly to 0.2 at MaxDistance; for example, at
            // 23 units the factor is 0.6.
            float distance = Mathf.Lerp(1f, 0.2f, Mathf.InverseLerp(6f, MaxDistance, dist));
            // Screen-centre factor: the corner distance of about 0.71 times 1.6 clamps to 1,
            // giving 0.6 at the edges and 1 at the centre.
            float center = Mathf.Lerp(1f, 0.6f, Mathf.Clamp01(Vector2.Distance(new Vector2(vp.x, vp.y), new Vector2(0.5f, 0.5f)) * 1.6f));
            // Pan is 1.2 times the horizontal offset from the centre, capped at 0.6 so no voice
            // goes fully into one speaker.
            pan = Mathf.Clamp((vp.x - 0.5f) * 1.2f, -0.6f, 0.6f);
            return face * distance * center;
        }

        /// <summary>Play a situation's sound on a free source. Returns false if
        /// there's nothing to play or the moment has passed (a cat is already
        /// talking, or it's just too far away to matter).</summary>
        public bool Play(string catId, string situation, float volume = 0.8f, float pitchJitter = 0.06f)
        {
            if (art == null || game == null) return false;
            AudioClip clip = art.Situation(situation);
            if (clip == null) return false;
            float now = Time.time;
            // Any successful Play in the last 0.25 s blocks all cats; the same cat also waits 1.2
            // s between lines.
            if (now - lastAny < 0.25f) return false;          // a voice just spoke
            if (catId != null && lastSpoke.TryGetValue(catId, out float t) && now - t < 1.2f) return false;

            float pan = 0;
            // A null catId skips positioning and plays at full audibility with centred pan.
            float audibility = catId != null ? Audibility(catId, out pan) : 1f;
            if (audibility < 0.12f) return false;              // out of earshot entirely

            // attention is limited: fewer cats can talk at once when you're zoomed out
            float farness = game.Rig.Distance;
            // Up to 3 voices may play when the camera is closer than 15 units, otherwise 2; the
            // fourth source is never used by Play.
            int limit = farness < 15f ? 3 : 2;

            int busy = 0;
            Voice best = null, quietest = null;
            foreach (Voice v in voices)
            {
                // best is the first idle source; quietest is the playing voice with the lowest
                // audibility stored at its last update.
                if (v.source.isPlaying) { busy++; if (quietest == null || v.audibility < quietest.audibility) quietest = v; }
                else best ??= v;
            }
            Voice freeV = busy < limit ? best : null;
            if (freeV == null)
            {
                // all talking: only cut in on one that's clearly less audible than yours
                if (quietest == null || audibility < quietest.audibility * 1.25f) return false;
                quietest.source.Stop(); freeV = quietest;
            }
            freeV.catId = catId;
            freeV.baseVolume = volume;
            freeV.audibility = audibility;
            freeV.source.clip = clip;
            freeV.source.pitch = 1f + UnityEngine.Random.Range(-pitchJitter, pitchJitter);
            freeV.source.panStereo = pan;
            freeV.source.volume = volume * audibility * GameSettings.Voices;
            freeV.source.Play();
            lastAny = now;
            if (catId != null) lastSpoke[catId] = now;
            return true;
        }

        /// <summary>One voice (a listen-test), bypassing the attention limits.</summary>
        public void Preview()
        {
            if (art == null || voices.Count == 0) return;
            string[] moods = { "talk", "happy", "purr", "hungry" };
            AudioClip clip = art.Situation(moods[UnityEngine.Random.Range(0, moods.Length)]);
            if (clip == null) return;
            // Always reuses the last source, stopping whatever it was playing; clearing catId
            // keeps Update from re-mixing it.
            Voice v = voices[voices.Count - 1];
            v.source.Stop(); v.catId = null;
            v.source.clip = clip; v.source.pitch = 1f;
            v.source.panStereo = 0;
            v.source.volume = 0.8f * GameSettings.Voices;
            v.source.Play();
        }

        /// <summary>Keeps each voice matched to where its cat is now.</summary>
        void Update()
        {
            foreach (Voice v in voices)
            {
                // Volume is eased at 2 units per second toward the new target, so a cat walking
                // out of frame fades out rather than dropping.
                if (!v.source.isPlaying || v.catId == null) continue;
                v.audibility = Audibility(v.catId, out float pan);
                v.source.volume = Mathf.MoveTowards(v.source.volume,
                    v.baseVolume * v.audibility * GameSettings.Voices, Time.deltaTime * 2f);
                v.source.panStereo = pan;
            }
        }

        sealed class Voice
        {
            public AudioSource source;
            public string catId;
            public float baseVolume;
            public float audibility;
        }
    }
}
