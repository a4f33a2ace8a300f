// A stand-in of the Unity engine for running the game here (not Unity itself): animator
// controllers, clips and an animator that keeps its current state and how far it has run (by the
// clip's length), with crossfades and parameters; no pose is computed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Animations;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime, Fixed = 1 }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public bool isLooping { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
        /// <summary>State names, for HasState (the clips' names count too).</summary>
        internal string[] states = new string[0];
        internal AnimationClip Clip(int hash) { return animationClips.FirstOrDefault(c => c != null && Animator.StringToHash(c.name) == hash); }
        internal bool Has(int hash) { return Clip(hash) != null || states.Any(s => Animator.StringToHash(s) == hash); }
        internal static RuntimeAnimatorController FromJson(string name, string text)
        {
            var o = Newtonsoft.Json.Linq.JObject.Parse(text);
            var c = new RuntimeAnimatorController { name = name };
            c.animationClips = (o["clips"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray())
                .Select(j => new AnimationClip { name = (string)j["name"] ?? "", length = (float?)j["length"] ?? 1f, isLooping = (bool?)j["loop"] ?? false }).ToArray();
            c.states = (o["states"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()).Select(j => (string)j).ToArray();
            return c;
        }
    }

    public sealed class Avatar : Object { }

    public struct AnimatorStateInfo
    {
        internal int hash; internal float normalized, len, spd; internal bool looping;
        public int fullPathHash => Animator.StringToHash("Base Layer." + Animator.NameOf(hash));
        public float normalizedTime => normalized;
        public float length => len;
        public bool loop => looping;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == hash || h == fullPathHash; }
    }

    public class Animator : Behaviour
    {
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        readonly Dictionary<int, object> parameters = new Dictionary<int, object>();
        readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        ClipClock current, next;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }

        /// <summary>A CRC-32 of the name, as the state and parameter hashes are.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            int h = (int)(crc ^ 0xFFFFFFFFu);
            names[h] = name;
            return h;
        }
        internal static string NameOf(int hash) { return names.TryGetValue(hash, out var n) ? n : hash.ToString(); }

        double Now => updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledTimeAsDouble : Time.timeAsDouble;
        ClipClock Clock(int hash, float normalizedOffset)
        {
            var clip = runtimeAnimatorController?.Clip(hash);
            var c = new ClipClock(hash, clip != null ? clip.length : 1f, clip != null && clip.isLooping, Now);
            c.Offset(normalizedOffset * c.length);
            return c;
        }
        void Settle()
        {
            if (next != null && next.FadeDone(Now, speed)) { current = next; next = null; }
        }

        public void Play(string stateName, int layer, float normalizedTime) { Play(StringToHash(stateName), layer, normalizedTime); }
        /// <summary>
        /// The layer argument is ignored, and any hash is played whether or not the controller has
        /// that state; an unknown state runs as a one-second clip. Unity plays on the given layer,
        /// and for a state it cannot find it logs a warning instead of playing.
        /// </summary>
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            if (current != null && current.hash == stateNameHash && float.IsNegativeInfinity(normalizedTime)) return;
            current = Clock(stateNameHash, float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime);
            next = null;
        }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            CrossFadeInFixedTime(StringToHash(stateName), fixedTransitionDuration, layer, fixedTimeOffset);
        }
        /// <summary>
        /// The layer argument is ignored here. In Unity it picks the layer whose state is
        /// crossfaded.
        /// </summary>
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f)
        {
            Fade(stateHashName, fixedTransitionDuration, fixedTimeOffset, true);
        }
        void Fade(int hash, float seconds, float offset, bool fixedOffset)
        {
            Settle();
            if (current == null || seconds <= 0f) { current = Clock(hash, 0f); if (fixedOffset) current.Offset(offset); else current.Offset(offset * current.length); next = null; return; }
            next = Clock(hash, 0f);
            if (fixedOffset) next.Offset(offset); else next.Offset(offset * next.length);
            next.fade = seconds;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Settle();
            return current != null ? current.Info(Now, speed) : new AnimatorStateInfo { len = 1f, spd = 1f };
        }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            Settle();
            return next != null ? next.Info(Now, speed) : default;
        }
        public bool IsInTransition(int layerIndex) { Settle(); return next != null; }
        /// <summary>
        /// The layer index is ignored, so a hash counts if any clip or listed state has it. Unity
        /// checks only the given layer.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) { return runtimeAnimatorController != null && runtimeAnimatorController.Has(stateID); }
        /// <summary>Moves the animator on by deltaTime seconds (as when the game drives it).</summary>
        public void Update(float deltaTime)
        {
            current?.Offset(deltaTime);
            next?.Offset(deltaTime);
            if (next != null) next.fadeRun += deltaTime;
        }

        /// <summary>
        /// Parameters are only stored here, and no transition reads them. In Unity they feed the
        /// controller's transition conditions.
        /// </summary>
        public void SetBool(string name, bool value) { parameters[StringToHash(name)] = value; }
        public void SetFloat(string name, float value) { parameters[StringToHash(name)] = value; }
        public void SetInteger(string name, int value) { parameters[StringToHash(name)] = value; }
        public void SetLayerWeight(int layerIndex, float weight) { layerWeights[layerIndex] = weight; }
        /// <summary>
        /// Only "Base Layer" is known, as index 0, so any other layer the controller has gives -1
        /// here. Unity looks the name up among the controller's layers.
        /// </summary>
        public int GetLayerIndex(string layerName) { return layerName == "Base Layer" ? 0 : -1; }
        internal override Object StandInClone()
        {
            var a = (Animator)base.StandInClone();
            typeof(Animator).GetField("parameters", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(a, new Dictionary<int, object>(parameters));
            typeof(Animator).GetField("layerWeights", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(a, new Dictionary<int, float>(layerWeights));
            a.current = a.next = null;
            return a;
        }
    }
}

namespace UnityEngine.Animations
{
    /// <summary>How far a state has run: from when it started, by the animator's speed.</summary>
    internal sealed class ClipClock
    {
        internal readonly int hash;
        internal readonly float length;
        readonly bool looping;
        readonly double started;
        double offset;
        internal float fade, fadeRun;
        internal ClipClock(int hash, float length, bool looping, double now) { this.hash = hash; this.length = length > 0f ? length : 1f; this.looping = looping; started = now; }
        internal void Offset(float seconds) { offset += seconds; }
        float Seconds(double now, float speed) { return (float)((now - started) * speed + offset); }
        internal AnimatorStateInfo Info(double now, float speed)
        {
            return new AnimatorStateInfo { hash = hash, len = length, spd = 1f, looping = looping, normalized = Seconds(now, speed) / length };
        }
        internal float FadeFraction(double now, float speed) { return fade > 0f ? Mathf.Clamp01(((float)(now - started) * speed + fadeRun) / fade) : 1f; }
        internal bool FadeDone(double now, float speed) { return FadeFraction(now, speed) >= 1f; }
    }
}
