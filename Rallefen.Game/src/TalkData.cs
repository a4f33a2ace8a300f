using System.Collections.Generic;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>The glyphs and phrases a cat talks in, read from Rules/talk — what a glyph means, its colour and
    /// mark, the conversations cats hold, and the phrases put over a cat when something happens to him. Kept apart
    /// from the art: a glyph's PICTURE lives on the TalkArt asset, and its MEANING lives here.
    /// Variations of one phrase are weighted rather than handed out evenly.</summary>
    [System.Serializable]
    public sealed class TalkData
    {
        public string language;
        public Glyph[] glyphs = new Glyph[0];
        public Pool[] phrasePools = new Pool[0];
        public Conversation[] conversations = new Conversation[0];

        [System.Serializable] public sealed class Glyph { public string id, meaning, category, colour, mark; }
        [System.Serializable] public sealed class Phrase { public string[] glyphs; public int weight = 1; }
        [System.Serializable] public sealed class Pool { public string trigger; public Phrase[] phrases; }
        [System.Serializable] public sealed class Line { public string[] glyphs; }
        /// <summary>Lines two cats say to each other, with a gloss of what they mean.</summary>
        [System.Serializable] public sealed class Conversation { public Line[] lines; public string gloss; }

        private Dictionary<string, Glyph> byId;
        private Dictionary<string, Pool> byTrigger;

        public static TalkData Load()
        {
            TextAsset json = Resources.Load<TextAsset>("Rules/talk");
            // A missing file gives an empty vocabulary rather than null, so every lookup simply
            // finds nothing.
            TalkData t = json != null ? JsonUtility.FromJson<TalkData>(json.text) : new TalkData();
            t.byId = new Dictionary<string, Glyph>();
            // A repeated id or trigger keeps the last one in the file.
            foreach (Glyph g in t.glyphs) t.byId[g.id] = g;
            t.byTrigger = new Dictionary<string, Pool>();
            foreach (Pool p in t.phrasePools) t.byTrigger[p.trigger] = p;
            return t;
        }

        public Glyph Find(string id) { return id != null && byId.TryGetValue(id, out Glyph g) ? g : null; }
        public bool Has(string trigger) { return trigger != null && byTrigger.ContainsKey(trigger); }

        /// <summary>One phrase for a trigger, weighted — null when the situation has nothing to say.</summary>
        public string[] Pick(string trigger)
        {
            if (trigger == null || !byTrigger.TryGetValue(trigger, out Pool pool) || pool.phrases.Length == 0) return null;
            // Each weight counts as at least 1, so a zero or negative weight still gets an even
            // share. Weights 3 and 1 give a roll of 0–3: 0, 1, 2 choose the first, 3 the second.
            int total = 0; foreach (Phrase p in pool.phrases) total += Mathf.Max(1, p.weight);
            int roll = Random.Range(0, total);
            foreach (Phrase p in pool.phrases)
            {
                roll -= Mathf.Max(1, p.weight);
                if (roll < 0) return p.glyphs;
            }
            // Not reached while the weights sum as above; it stands as a fallback.
            return pool.phrases[0].glyphs;
        }

        public Color Colour(string id)
        {
            Color c;
            Glyph g = Find(id);
            // Unknown glyphs and colours that do not parse fall back to a warm cream.
            return g != null && ColorUtility.TryParseHtmlString(g.colour, out c) ? c : new Color(1f, 0.96f, 0.84f);
        }
    }
}
