using System.Collections.Generic;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// Cat voices: a clip chosen by situation, played through a small pool of
    /// flat sources. Volume and pan follow how well the camera hears the cat.
    /// Any voice waits a quarter second after the last, and each cat waits
    /// 1.2 seconds before it speaks again.
    /// </summary>
    public sealed class CatAudio : MonoBehaviour
    {
        private GameBootstrap game;
        private TalkArt art;

        private sealed class Voice
        {
            public AudioSource source;
            public string catId;
            public float baseVolume;
            public float audibility;
        }

        private readonly List<Voice> voices = new();
        private readonly Dictionary<string, float> lastSpoke = new();
        private float lastAny;

        /// <summary>
        /// Past this many units a cat is silent, and distance falloff ends here at its floor.
        /// </summary>
        private const float MaxDistance = 40f;

        public void Init(GameBootstrap g)
        {
            game = g;
            art = Resources.Load<TalkArt>("Talk/TalkArt");
            // Four sources. Preview always takes the last one, even when a cat is using it.
            for (var i = 0; i < 4; i++)
            {
                var voice = gameObject.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                voice.spatialBlend = 0;              // flat: it has no position
                voices.Add(new Voice { source = voice });
            }
        }

        /// <summary>How well the camera hears a cat: nothing when it is off
        /// screen or too far, otherwise by facing, distance and how close to
        /// the middle of the screen it stands.</summary>
        private float Audibility(string catId, out float pan)
        {
            pan = 0f;
            var camera = game.Rig.Camera;
            var agent = game.Crowd.Get(catId);
            if (camera == null || agent == null || !agent.go.activeSelf) return 0f;

            var head = agent.go.transform.position + Vector3.up * 0.6f;
            var onScreen = camera.WorldToViewportPoint(head);
            // off screen or behind the camera: silent
            if (onScreen.z <= 0 || onScreen.x < -0.1f || onScreen.x > 1.1f
                || onScreen.y < -0.1f || onScreen.y > 1.1f) return 0f;
            var distance = Vector3.Distance(camera.transform.position, head);
            if (distance > MaxDistance) return 0f;

            // facing decides how much of it reaches the ear
            var toCamera = camera.transform.position - head;
            toCamera.y = 0;
            var bodyForward = agent.go.transform.forward;
            bodyForward.y = 0;
            // Both directions are flattened, so camera height does not change facing. A
            // zero-length vector gives facing 0, which is 0.65 of full volume.
            var facing = toCamera.sqrMagnitude > 0.0001f && bodyForward.sqrMagnitude > 0.0001f
                ? Vector3.Dot(bodyForward.normalized, toCamera.normalized) : 0f;
            // Facing the camera gives 1, and a turned back gives 0.3.
            var facingAmount = Mathf.Lerp(0.3f, 1f, (facing + 1f) * 0.5f);
            // Full volume up to 6 units, then down to 0.2 at 40: a cat 23 units away gets 0.6.
            var distanceAmount = Mathf.Lerp(1f, 0.2f, Mathf.InverseLerp(6f, MaxDistance, distance));
            var onCamera = Mathf.Lerp(1f, 0.6f, Mathf.Clamp01(
                Vector2.Distance(new Vector2(onScreen.x, onScreen.y),
                                 new Vector2(0.5f, 0.5f)) * 1.6f));
            // A cat at the right screen edge, x = 1, pans to 0.6 and never goes further.
            pan = Mathf.Clamp((onScreen.x - 0.5f) * 1.2f, -0.6f, 0.6f);
            return facingAmount * distanceAmount * onCamera;
        }

        /// <summary>Speaks a clip for the situation. False when it is too
        /// soon, the cat cannot be heard, or no voice can be spared.</summary>
        public bool Play(string catId, string situation, float volume = 0.8f, float pitchJitter = 0.06f)
        {
            if (art == null || game == null) return false;
            var clip = art.Situation(situation);
            if (clip == null) return false;

            var now = Time.time;
            if (now - lastAny < 0.25f) return false;
            // A null catId skips the per-cat wait and counts as fully audible.
            if (catId != null && lastSpoke.TryGetValue(catId, out var spoke) && now - spoke < 1.2f)
                return false;

            var pan = 0f;
            var audibility = catId != null ? Audibility(catId, out pan) : 1f;
            // A cat with its back turned at 40 units near a corner scores 0.3 × 0.2 × 0.6 = 0.036
            // and is dropped.
            if (audibility < 0.12f) return false;

            // One more voice may play at once when the camera is close.
            var maxConcurrent = game.Rig.Distance < 15f ? 3 : 2;
            var playing = 0;
            Voice free = null, quiet = null;
            foreach (var v in voices)
            {
                if (v.source.isPlaying)
                {
                    playing++;
                    if (quiet == null || v.audibility < quiet.audibility) quiet = v;
                }
                else if (free == null) free = v;
            }
            // A free source is used only while under the cap; otherwise a playing voice must be
            // taken over.
            var voice = playing < maxConcurrent ? free : null;
            if (voice == null)
            {
                // Takes over the quietest voice only when the new one is at least 25% more
                // audible.
                if (quiet == null || audibility < quiet.audibility * 1.25f) return false;
                quiet.source.Stop();
                voice = quiet;
            }

            voice.catId = catId;
            voice.baseVolume = volume;
            voice.audibility = audibility;
            voice.source.clip = clip;
            voice.source.pitch = 1f + Random.Range(-pitchJitter, pitchJitter);
            voice.source.panStereo = pan;
            voice.source.volume = volume * audibility * GameSettings.Voices;
            voice.source.Play();
            // Only a voice that actually starts resets the quarter-second gap.
            lastAny = now;
            if (catId != null) lastSpoke[catId] = now;
            return true;
        }

        /// <summary>The Audio tab asking for a voice: one of four tones at
        /// random, on the last channel.</summary>
        public void Preview()
        {
            if (art == null || voices.Count == 0) return;
            string[] tones = { "talk", "happy", "purr", "hungry" };
            var clip = art.Situation(tones[Random.Range(0, tones.Length)]);
            if (clip == null) return;
            var voice = voices[voices.Count - 1];
            voice.source.Stop();
            // A null catId keeps Update from fading this voice, and Preview does not start the
            // quarter-second gap.
            voice.catId = null;
            voice.source.clip = clip;
            voice.source.pitch = 1f;
            voice.source.panStereo = 0f;
            voice.source.volume = 0.8f * GameSettings.Voices;
            voice.source.Play();
        }

        private void Update()
        {
            // a playing voice follows its cat's audibility and pan
            foreach (var v in voices)
            {
                if (!v.source.isPlaying || v.catId == null) continue;
                v.audibility = Audibility(v.catId, out var pan);
                // Volume moves at most 2 per second, so a change across the full range takes half
                // a second. A cat that vanishes fades to silence but its clip keeps playing.
                v.source.volume = Mathf.MoveTowards(v.source.volume,
                    v.baseVolume * v.audibility * GameSettings.Voices, Time.deltaTime * 2f);
                v.source.panStereo = pan;
            }
        }
    }
}
