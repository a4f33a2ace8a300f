using System.Collections.Generic;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>The pictures and sounds cats talk with: a texture per glyph, the bubble shapes they are drawn in,
    /// and sound clips grouped by situation.</summary>
    public sealed class TalkArt : ScriptableObject
    {
        public List<Entry> glyphs = new List<Entry>();
        public List<Shape> bubbles = new List<Shape>();
        public List<AudioClip> sounds = new List<AudioClip>();
        public List<SoundSituation> situations = new List<SoundSituation>();

        [System.Serializable] public sealed class Entry { public string id; public Texture2D texture; }
        [System.Serializable] public sealed class Shape
        {
            public string type; public int variant; public Texture2D texture;
            public Vector2 size;      // the gap the drawing leaves inside itself, in unit square — where a mark goes
            public Rect box;          // the whole drawing, used to keep one inside the other
            /// <summary>Whether the shape has a band between stretchFrom and stretchTo that may be stretched.</summary>
            public bool Stretches => stretchFrom >= 0f && stretchTo > stretchFrom;
            public int fits = 1; public float stretchFrom = -1f, stretchTo = -1f;
            public Vector2 tail;
        }
        [System.Serializable] public sealed class SoundSituation
        {
            public string name;
            public List<AudioClip> clips = new List<AudioClip>();
        }

        public AudioClip Situation(string name)
        {
            SoundSituation s = situations.Find(x => x.name == name);
            // An unknown situation or one with no clips gives null; otherwise one clip is picked
            // at random each call.
            return s == null || s.clips.Count == 0 ? null : s.clips[Random.Range(0, s.clips.Count)];
        }

        /// <summary>
        /// Shapes without a texture are left out, so callers never get an undrawable bubble.
        /// </summary>
        public List<Shape> Shapes(string type) { return bubbles.FindAll(b => b.type == type && b.texture != null); }

        /// <summary>Glyph textures by id, built on first use rather than searched for every bubble.</summary>
        private Dictionary<string, Texture2D> byId;
        public Texture2D Get(string id)
        {
            // The table is built once, on first lookup; glyphs added to the list later are not
            // seen, and a repeated id keeps the last texture.
            if (byId == null) { byId = new Dictionary<string, Texture2D>(); foreach (Entry e in glyphs) if (e.texture != null) byId[e.id] = e.texture; }
            return id != null && byId.TryGetValue(id, out Texture2D t) ? t : null;
        }
    }
}
