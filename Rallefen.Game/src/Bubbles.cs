/*
 * Shows short rows of glyphs as bubbles above cats, plays a matching sound, and draws them each
 * frame over the game view. Say and the methods built on it queue a line with a due time; Update
 * moves due lines into the per-cat table and removes expired ones. Every half second Update also
 * turns each cat's current trigger into a state-driven bubble, and every 1.5 seconds it may start
 * a conversation between two idle cats on screen. Draw reads the same table, ranks, caps and
 * stacks the bubbles, then paints each as a stretched cut-out or a plain lozenge. Init must run
 * first, because Update and Draw do nothing until the game is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// Talk bubbles: glyph rows that pop above a cat, make a sound, hold, fade, and go. What a
    /// cat says on its own comes from what it is doing, and a scheduler keeps a few
    /// conversations going between idle cats.
    /// </summary>
    public sealed class Bubbles : MonoBehaviour
    {
        public TalkData Data => data;
        /// <summary>
        /// Set by Draw to the number of bubbles it kept after the cap, so it reflects the last
        /// repaint.
        /// </summary>
        public int Shown { get; private set; }

        public enum Kind
        {
            Auto,       // from the glyphs
            Talk,
            Shout,      // spiked edge: RAGE / DEMAND
            Think,      // a trail of soft discs
            Complaint   // speech bubble with an eye on its tail
        }

        /// <summary>
        /// One bubble's content and timing: glyphs and kind are set when queued, while start, until
        /// and shape are filled in when the line is shown; fromState and trigger mark lines made
        /// from a cat's state rather than by Say.
        /// </summary>
        private sealed class Line
        {
            public string[] glyphs;
            public Kind kind;
            public float length;
            public float start;
            public float until;
            public bool fromState;
            public int priority;
            public TalkArt.Shape shape;
            public string trigger;
        }

        private GameBootstrap game;
        private TalkData data;
        private TalkArt art;
        /// <summary>
        /// The bubble each cat shows now, keyed by cat id; a cat has at most one, and a newer line
        /// overwrites it.
        /// </summary>
        private readonly Dictionary<string, Line> lines = new Dictionary<string, Line>();
        /// <summary>
        /// Lines waiting for their due time; Update moves them into lines once Time.time reaches
        /// it.
        /// </summary>
        private readonly List<(string cat, float time, Line line)> queue = new List<(string, float, Line)>();
        /// <summary>
        /// Per cat, the state trigger it last had and when it may next speak for it; a changed
        /// trigger resets the entry.
        /// </summary>
        private readonly Dictionary<string, (string trigger, float speakAt)> states = new Dictionary<string, (string, float)>();
        /// <summary>
        /// End times of running conversations; its count after pruning is what StartChat compares
        /// with its cap.
        /// </summary>
        private readonly List<float> conversationsEnd = new List<float>();
        private float stateTimer;
        private float chatTimer;
        private GUIStyle markStyle;

        public void Init(GameBootstrap g)
        {
            game = g;
            data = TalkData.Load();
            // Without this asset, PickShape returns null and Glyph falls back to coloured discs,
            // so bubbles still draw as lozenges.
            art = Resources.Load<TalkArt>("Talk/TalkArt");
        }

        // ------------------------------------------------------------------ shapes

        private static int Priority(string trigger)
        {
            // Rank used by Draw to decide which bubbles survive the cap; Say lines use 5. Unlisted
            // triggers get 6 when they start with "no_", for example "no_water", and 4 otherwise,
            // for example "flirt".
            switch (trigger)
            {
                case "landed":
                case "petted":
                    return 9;
                case "scared":
                case "hidden_hungry":
                    return 8;
                case "hungry":
                case "thirsty":
                case "sick_or_injured":
                    return 7;
                case "tired":
                case "stressed":
                case "squabble_no_fun":
                    return 6;
                case "resting":
                    return 3;
                default:
                    return trigger.StartsWith("no_") ? 6 : 4;
            }
        }

        /// <summary>
        /// The cut-out for this line: picked by its kind and glyphs among the shapes that hold
        /// its icons (or stretch to), at random.
        /// </summary>
        private TalkArt.Shape PickShape(Line line)
        {
            // The type is chosen by the first matching rule in order, so a Think line with LOVE in
            // it still gets a THINK shape. The shape is picked once when the line is shown, so it
            // does not change between frames.
            if (art == null || art.bubbles.Count == 0) return null;
            string[] g = line.glyphs;
            bool Has(string id) => Array.IndexOf(g, id) >= 0;
            string bubbleType = line.kind == Kind.Think ? "THINK"
                                : line.kind == Kind.Shout ? "SHOUT"
                                : line.kind == Kind.Complaint ? "COMPLAIN"
                                : Has("LOVE") || Has("PAIR") || g[0] == "HEART" ? "LOVE"
                                : g[0] == "SMUG" || Has("STEAL") || Has("MAFIA") ? "WHISPER"
                                : g[0] == "HAPPY" && (Has("PLAY") || Has("TOY") || Has("HEART")) ? "SING"
                                : "TALK";
            // A shape qualifies if its box holds at least as many glyphs as the line has, or if it
            // can stretch; for example a three-glyph line can use a shape that fits 3 or more.
            List<TalkArt.Shape> pool = art.Shapes(bubbleType).FindAll(b => b.fits >= g.Length || b.Stretches);
            // No shape of this type fits: fall back to a plain talk shape.
            if (pool.Count == 0) pool = art.Shapes("TALK").FindAll(b => b.fits >= g.Length || b.Stretches);
            // A null result sends DrawBubble to the lozenge drawing.
            return pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
        }

        /// <summary>
        /// The cat's voice: a sound for the feeling its line carries; kittens always sound as
        /// kittens.
        /// </summary>
        private void Voice(string catId, Line line)
        {
            // A kitten is a cat whose growingUntil is still ahead of the game clock; that check
            // comes first, so a kitten's complaint still sounds as "kitten".
            CatCrowd.Agent a = game.Crowd.Get(catId);
            bool kitten = a?.data != null && a.data.growingUntil > game.State.gameHours;
            string w = line.glyphs[0];
            // Said lines are judged by their first glyph only, while state lines are judged by
            // their trigger; for example a state line with trigger "petted" gives "purr" whatever
            // its glyphs are.
            string situation = kitten ? "kitten"
                               : line.kind == Kind.Complaint ? "complain"
                               : !line.fromState
                                   ? (w == "ANNOY" || w == "RAGE" || w == "REFUSE" || w == "DEMAND" ? "angry"
                                      : w == "HAPPY" || w == "LOVE" || w == "SHY" || w == "PROUD" ? "happy"
                                      : w == "HUNGRY" ? "hungry"
                                      : w == "SICK" || w == "SLEEPY" ? "tired" : "talk")
                                   : line.trigger switch
                                   {
                                       "hungry" or "hidden_hungry" => "hungry",
                                       "tired" or "resting" or "sick_or_injured" or "pregnant_sad" => "tired",
                                       "landed" or "pregnant_angry" or "squabble_no_fun" => "angry",
                                       "petted" => "purr",
                                       "stressed" or "scared" or "pregnant_stressed" or "power_cut" or "theft" => "scared",
                                       "expecting" or "birth" or "proud_parent" or "fed_after_fourth_wall_complaint" => "happy",
                                       "flirt" => "breeding",
                                       _ => "talk"
                                   };
            game.Audio.Play(catId, situation, 0.8f, 0.06f);
        }

        /// <summary>A sound in a cat's voice, without a bubble.</summary>
        public void PlaySound(string catId, string situation, float volume = 0.8f)
        {
            game.Audio.Play(catId, situation, volume, 0.06f);
        }

        /// <summary>
        /// One bubble above one cat: a row of glyphs. Without a kind, the glyphs decide the
        /// shape (shout/think/talk). Newer lines replace older ones.
        /// </summary>
        public void Say(string catId, string[] glyphs, Kind kind = Kind.Auto, float seconds = 0f, float delay = 0f)
        {
            // A null cat or an empty glyph row is dropped here, so later code can read glyphs[0]
            // without checking.
            if (catId == null || glyphs == null || glyphs.Length == 0) return;
            // Icons said at once share one bubble; updates replace.
            var line = new Line
            {
                glyphs = glyphs,
                kind = kind == Kind.Auto ? KindOf(glyphs) : kind,
                priority = 5,
                length = seconds > 0f ? seconds : glyphs.Length == 1 ? 2.6f : 3.4f
            };
            // A negative delay counts as zero; the line is queued even when it is due now, and
            // Update shows it on the next frame.
            queue.Add((catId, Time.time + Mathf.Max(0f, delay), line));
        }

        /// <summary>One line out of a trigger's pool.</summary>
        public void SayPool(string catId, string trigger, Kind kind = Kind.Auto, float delay = 0f)
        {
            // Goes through Say, so an empty pick is dropped there.
            Say(catId, data.Pick(trigger), kind, 0f, delay);
        }

        /// <summary>A cheer: everyone in the list, each a little after the last.</summary>
        public void Chorus(IList<string> cats, string[] glyphs, Kind kind, float seconds, float wave = 0.08f)
        {
            // Cat i is delayed by i times wave; with the default 0.08 s, the fifth cat speaks 0.32
            // s after the first.
            for (int i = 0; i < cats.Count; i++) Say(cats[i], glyphs, kind, seconds, i * wave);
        }

        /// <summary>
        /// A back-and-forth: the two cats trade the lines of a conversation in turn, a couple of
        /// seconds apart.
        /// </summary>
        public bool Converse(string a, string b, int index = -1)
        {
            // A non-negative index wraps around the conversation count, so index 7 with 5
            // conversations plays number 2; a negative index picks one at random.
            if (data.conversations.Length == 0 || a == null || b == null) return false;
            TalkData.Conversation conv = data.conversations[index >= 0 ? index % data.conversations.Length
                : UnityEngine.Random.Range(0, data.conversations.Length)];
            const float step = 1.9f;
            for (int i = 0; i < conv.lines.Length; i++)
                Say(i % 2 == 0 ? a : b, conv.lines[i].glyphs, Kind.Auto, step + 0.7f, i * step);
            // The same as lines × 1.9 + 0.7; for 4 lines the last one starts at 5.7 s and ends at
            // 8.3 s.
            float end = (conv.lines.Length - 1) * step + step + 0.7f;
            // and they stay together while they talk
            game.Crowd.Chat(a, b, end + 0.3f);
            conversationsEnd.Add(Time.time + end);
            return true;
        }

        /// <summary>
        /// Only said lines count, so a cat showing a state bubble is not talking.
        /// </summary>
        public bool Talking(string catId) => lines.TryGetValue(catId, out Line l) && !l.fromState;

        private static Kind KindOf(string[] glyphs)
        {
            foreach (string g in glyphs)
                if (g == "RAGE" || g == "DEMAND" || g == "STEAM" || g == "VEIN") return Kind.Shout;
            // A shouting glyph anywhere wins; the think kind depends only on the first glyph.
            return glyphs[0] == "SLEEP" || glyphs[0] == "SLEEPY" ? Kind.Think : Kind.Talk;
        }

        private void Update()
        {
            if (game == null) return;
            float now = Time.time;

            // Walking backwards lets RemoveAt drop an entry without shifting the ones still to be
            // visited.
            for (int i = queue.Count - 1; i >= 0; i--)
            {
                if (queue[i].time > now) continue;
                Line line = queue[i].line;
                string cat = queue[i].cat;
                // The timing starts when the line is shown, not when it was queued, so a delayed
                // line still gets its full length.
                line.start = now;
                line.until = now + line.length;
                line.shape = PickShape(line);
                lines[cat] = line;
                Voice(cat, line);
                queue.RemoveAt(i);
            }
            // Bubbles whose time is up go.
            var gone = new List<string>();
            // Expired keys are gathered first because the dictionary cannot be changed while it is
            // enumerated.
            foreach (var kv in lines) if (kv.Value.until < now) gone.Add(kv.Key);
            foreach (string id in gone) lines.Remove(id);
            conversationsEnd.RemoveAll(t => t < now);

            // Both timers start at zero, so state bubbles and a first chat attempt happen on the
            // first frame after Init.
            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f)
            {
                stateTimer = 0.5f;
                States(now);
            }
            chatTimer -= Time.deltaTime;
            if (chatTimer <= 0f)
            {
                chatTimer = 1.5f;
                StartChat();
            }
        }

        private static bool Urgent(string trigger)
        {
            // Urgent triggers keep their bubble up for 3.5 s instead of 3 s and repeat every 7.5 s
            // instead of 13 s.
            return trigger == "hungry" || trigger == "thirsty" || trigger == "sick_or_injured"
                   || trigger == "scared" || trigger == "hidden_hungry" || trigger.StartsWith("no_")
                   || trigger == "squabble_no_fun";
        }

        private void States(float now)
        {
            foreach (CatCrowd.Agent a in game.Crowd.Agents)
            {
                // A cat whose bubble string has no pool in the data counts as having no trigger at
                // all.
                string trigger = data.Has(a.bubble) ? a.bubble : null;
                if (trigger == null)
                {
                    states.Remove(a.id);
                    // Only a state bubble is cleared here; a line given through Say stays until it
                    // expires.
                    if (lines.TryGetValue(a.id, out Line old) && old.fromState) lines.Remove(a.id);
                    continue;
                }
                bool immediate = trigger == "landed" || trigger == "petted";
                if (!states.TryGetValue(a.id, out var state) || state.trigger != trigger)
                    state = (trigger, now + (immediate ? 0f : UnityEngine.Random.Range(0f, 1.2f)));
                if (now < state.speakAt)
                {
                    // Written back even while waiting, so a new entry's start time is remembered.
                    states[a.id] = state;
                    continue;
                }
                bool urgent = Urgent(trigger);
                float seconds = immediate ? 2.2f : urgent ? 3.5f : 3f;
                // A line from Say blocks the state bubble for this turn, but speakAt still moves
                // on below, so the cat tries again only after the full interval.
                if (!lines.TryGetValue(a.id, out Line current) || current.fromState)
                {
                    // An immediate trigger that comes again while its bubble still shows keeps
                    // its glyphs rather than flickering to another line of the pool.
                    string[] same = immediate && current != null && current.fromState && current.until > now
                                    && current.trigger == trigger
                        ? current.glyphs : data.Pick(trigger);
                    // A hold happens in practice only for landed and petted, which repeat every
                    // 0.5 s with a 2.2 s bubble. Urgent and other triggers repeat only after their
                    // 3.5 s or 3 s bubble has already gone.
                    bool hold = current != null && current.fromState && current.until > now
                                && current.trigger == trigger;
                    var line = new Line
                    {
                        glyphs = same,
                        kind = KindOf(same),
                        start = hold ? current.start : now,
                        until = now + seconds,
                        fromState = true,
                        priority = Priority(trigger),
                        trigger = trigger
                    };
                    // ... and a held line keeps its start and its cut-out while the feeling lasts.
                    line.shape = hold ? current.shape : PickShape(line);
                    lines[a.id] = line;
                    // A cat that speaks twice in one feeling makes one sound, not a chorus.
                    if (!hold) Voice(a.id, line);
                }
                // Immediate triggers refresh every half-second tick, which keeps their bubble
                // alive while the trigger lasts.
                state.speakAt = now + (immediate ? 0.5f : urgent ? 7.5f : 13f);
                states[a.id] = state;
            }
        }

        /// <summary>
        /// A cat is free for a chat only when every activity field is idle, it has no bubble
        /// trigger, and it shows no bubble of any kind.
        /// </summary>
        private bool Free(CatCrowd.Agent a) =>
            a.go.activeSelf && a.data != null && a.moduleId != null && !a.staged && !a.held && !a.flying
            && !a.working && a.snack == null && a.hungry == null && a.bubble == null && a.gaze <= 0f
            && !lines.ContainsKey(a.id) && a.stationId == null && a.leaving == 0 && a.act == null
            && !a.napping && !a.nap && !a.sweep && a.potty == null && a.accident == null
            && !a.demoPotty && !a.demoNap && !a.demoMeal && a.fight == null && a.riding == null
            && !a.liftWait && a.rides.Count == 0 && a.mischief == null && a.strike == null
            && !a.repair && a.lockedSide == 0 && a.travelTo == null;

        private bool OnScreen(CatCrowd.Agent a)
        {
            Camera cam = game.Rig.Camera;
            if (cam == null) return false;
            Vector3 s = cam.WorldToViewportPoint(a.go.transform.position);
            // The cat must be in front of the camera and inside the viewport band x 0.05 to 0.8
            // and y 0.1 to 0.9; cats near the right edge are left out.
            return s.z > 0f && s.x > 0.05f && s.x < 0.8f && s.y > 0.1f && s.y < 0.9f;
        }

        private void StartChat()
        {
            // When the camera is more than 30 units away, at most 2 conversations run at once;
            // closer, at most 4.
            int cap = game.Rig.Distance > 30f ? 2 : 4;
            if (conversationsEnd.Count >= cap) return;
            var pool = new List<CatCrowd.Agent>();
            foreach (CatCrowd.Agent a in game.Crowd.Agents)
                if (Free(a) && OnScreen(a)) pool.Add(a);
            if (pool.Count < 2) return;
            CatCrowd.Agent speaker = pool[UnityEngine.Random.Range(0, pool.Count)];
            CatCrowd.Agent partner = null;
            // The partner is the nearest free cat in the speaker's room within 2.2 units; if there
            // is none, no chat starts this tick.
            float best = 2.2f;
            foreach (CatCrowd.Agent b in pool)
            {
                if (b == speaker || b.room != speaker.room) continue;
                float d = Vector3.Distance(b.go.transform.position, speaker.go.transform.position);
                if (d < best) { best = d; partner = b; }
            }
            if (partner != null) Converse(speaker.id, partner.id);
        }

        // ---------------------------------------------------------------- draw

        private static readonly Color Cream = new Color(1f, 0.973f, 0.918f);
        private static readonly Color Plum = new Color(0.23f, 0.16f, 0.25f);
        private static readonly Color Neutral = new Color(0.55f, 0.48f, 0.58f);

        /// <summary>The bubbles over the cats on screen, left of the side panel.</summary>
        public void Draw(Camera cam, float scale, float right, float dist)
        {
            // Only repaint events draw. markStyle is built here before any glyph is drawn, because
            // Glyph uses it for fallback marks.
            if (Event.current.type != EventType.Repaint || game == null) return;
            if (markStyle == null)
                markStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold, padding = new RectOffset(0, 0, 0, 0), clipping = TextClipping.Overflow };

            // Glyph size in GUI pixels: 60 at a distance of 6 or less, 30 at 60 or more; for
            // example a distance of 33 gives 45.
            float px = Mathf.Lerp(60f, 30f, Mathf.InverseLerp(6f, 60f, dist));
            // The most important bubbles first, nearer before farther; from far away fewer
            // are shown.
            var visible = new List<(Line line, Vector2 tip, float depth)>();
            foreach (KeyValuePair<string, Line> kv in lines)
            {
                CatCrowd.Agent a = game.Crowd.Get(kv.Key);
                if (a == null || !a.go.activeSelf) continue;
                // The anchor sits 1.6 units above the cat's pivot, scaled by its height, so larger
                // cats get a higher bubble.
                Vector3 wp = a.go.transform.position + Vector3.up * (1.6f * a.go.transform.localScale.y);
                Vector3 s = cam.WorldToScreenPoint(wp);
                if (s.z <= 0f) continue;
                // Screen y runs upward while GUI y runs downward, hence the flip; dividing by
                // scale turns screen pixels into GUI units.
                Vector2 tip = new Vector2(s.x / scale, (Screen.height - s.y) / scale);
                if (tip.x > right - 20f || tip.y < 40f) continue; // hidden behind the side panel
                visible.Add((kv.Value, tip, s.z));
            }
            // Higher priority comes first, and equal priority goes by nearer depth; this order
            // decides which bubbles the cap drops and which bubble keeps its spot when stacking.
            visible.Sort((x, y) => y.line.priority != x.line.priority
                                   ? y.line.priority.CompareTo(x.line.priority) : x.depth.CompareTo(y.depth));
            // Far from the scene only 16 bubbles remain; up close, 36.
            int cap = dist > 30f ? 16 : 36;
            if (visible.Count > cap) visible.RemoveRange(cap, visible.Count - cap);

            // Overlapping bubbles stack: a bubble that hits one placed before it moves up above
            // it, so each keeps a clean edge.
            {
                var taken = new List<Rect>();
                for (int i = 0; i < visible.Count; i++)
                {
                    Line bl = visible[i].line;
                    (Vector2 size, Vector2 ts, float s, float lf) m = Measure(bl, px, 1f);
                    Rect r = new Rect(visible[i].tip.x - m.ts.x, visible[i].tip.y - m.ts.y, m.size.x, m.size.y);
                    // Each hit moves the box to 6 px above the rectangle it touched, each of those
                    // padded by 4 px. After 12 rounds the box is kept wherever it ended up.
                    for (int round = 0; round < 12; round++)
                    {
                        bool hit = false;
                        foreach (Rect other in taken)
                            if (r.Overlaps(new Rect(other.x - 4f, other.y - 4f, other.width + 8f, other.height + 8f)))
                            { r.y = other.y - r.height - 6f; hit = true; }
                        if (!hit) break;
                    }
                    taken.Add(r);
                    // Only the tip's y is changed; x stays put, so a stacked bubble rises straight
                    // above its cat.
                    visible[i] = (bl, new Vector2(visible[i].tip.x, r.y + m.ts.y), visible[i].depth);
                }
            }

            // Drawn back to front, so nearer cats' bubbles sit on top.
            visible.Sort((x, y) => y.depth.CompareTo(x.depth));
            Shown = visible.Count;

            // DrawBubble and its helpers change GUI.color, which is restored here after all the
            // bubbles.
            Color old = GUI.color;
            foreach ((Line line, Vector2 tip, _) in visible)
                DrawBubble(line, tip, px);
            GUI.color = old;
        }

        private Color EmotionColour(string[] glyphs)
        {
            // The first glyph in the emotion category sets the colour; DEMAND is a fallback only
            // when no emotion glyph is present.
            foreach (string g in glyphs) if (data.Find(g)?.category == "emotion") return data.Colour(g);
            foreach (string g in glyphs) if (g == "DEMAND") return data.Colour(g);
            return Neutral;
        }

        /// <summary>Pop: start small and let it OVERSHOOT to full size (back-ease).</summary>
        private static float EaseOutBack(float k)
        {
            const float s = 2.70158f; // 1.70158 + 1
            // Gives 0 at k = 0 and 1 at k = 1, and rises above 1 in between, which is the
            // overshoot.
            return 1f + s * Mathf.Pow(k - 1f, 3f) + 1.70158f * Mathf.Pow(k - 1f, 2f);
        }

        /// <summary>The bubble's own size: from its cut-out's box and tail, else the lozenge rule.</summary>
        private (Vector2 size, Vector2 tailSize, float s, float lf) Measure(Line line, float px, float s)
        {
            // Returns the full size, the offset from the top-left corner to the tail tip, the
            // scale, and the extra width the stretch band must take.
            int n = line.glyphs.Length;
            float gap = px * 0.1f;
            if (line.shape != null)
            {
                TalkArt.Shape S = line.shape;
                // The scale makes 72% of the box height equal one glyph. For example, with px 40
                // and a box height of 50, ss is about 1.11.
                float ss = px / (S.box.height * 0.72f) * s;
                float natural = (n * px + (n - 1) * gap) * s;
                float inner = S.box.width * ss * 0.92f;
                // Continuing that example, three glyphs need 128 px, while a box 80 wide offers 80
                // × 1.11 × 0.92 ≈ 82. A stretching shape therefore gets lf ≈ 46, and a
                // non-stretching one gets 0 and its glyphs spill over.
                float lf = natural > inner && S.Stretches ? natural - inner : 0f;
                // A tail right of the stretch band moves by the whole extra width; a tail inside
                // the band moves in proportion to where it sits between stretchFrom and stretchTo.
                float titailx = S.tail.x * ss + (S.Stretches && S.tail.x > S.stretchTo ? lf : S.Stretches && S.tail.x > S.stretchFrom ? lf * (S.tail.x - S.stretchFrom) / (S.stretchTo - S.stretchFrom) : 0f);
                return (new Vector2(S.size.x * ss + lf, S.size.y * ss), new Vector2(titailx, S.tail.y * ss), ss, lf);
            }
            float pad = px * 0.22f;
            float tail = px * (line.kind == Kind.Complaint ? 0.7f : 0.38f);
            float wd = (n * px + (n - 1) * gap + 2f * pad) * s;
            float ht = (px + 2f * pad) * s;
            // For a lozenge the tail tip is at the bottom centre, which matches where DrawBubble
            // places it.
            return (new Vector2(wd, ht + tail * s), new Vector2(wd * 0.5f, ht + tail * s), s, 0f);
        }

        /// <summary>The cut-out: drawn whole, or in three pieces when its middle must stretch,
        /// with the glyphs centred in its box.</summary>
        private void DrawShape(Line line, Vector2 tip, float px, float s, float shake, float alpha)
        {
            TalkArt.Shape sh = line.shape;
            (Vector2 size, Vector2 tailSize, float iccs, float lfree) m = Measure(line, px, s);
            float ss = m.iccs, lf = m.lfree;

            // The tail tip lands on the cat's anchor, and shake moves the whole cut-out sideways.
            Vector2 o = new Vector2(tip.x - m.tailSize.x + shake, tip.y - m.tailSize.y);
            Color keep = GUI.color;
            GUI.color = new Color(1, 1, 1, alpha);
            if (lf <= 0f)
            {
                GUI.DrawTexture(new Rect(o.x, o.y, m.size.x, m.size.y), sh.texture, ScaleMode.StretchToFill, true);
                GUI.color = keep;
            }
            else
            {
                // The middle of the cut-out stretches to take the extra width; the ends keep
                // their drawn size.
                float w = sh.size.x, l = sh.stretchFrom, r = sh.stretchTo;
                // The three screen widths are the left end, the middle plus the extra width, and
                // the right end, with both ends at their drawn scale.
                float xa = l * ss, xb = (r - l) * ss + lf, xc = (w - r) * ss;
                // The middle piece is sampled a little inside its edges and drawn a little
                // wider, so no seam shows against the ends.
                GUI.DrawTextureWithTexCoords(new Rect(o.x + xa - 1.5f, o.y, xb + 3f, m.size.y), sh.texture,
                    new Rect((l + 2f) / w, 0f, (r - l - 4f) / w, 1f));
                GUI.DrawTextureWithTexCoords(new Rect(o.x, o.y, xa, m.size.y), sh.texture,
                    new Rect(0f, 0f, l / w, 1f));
                GUI.DrawTextureWithTexCoords(new Rect(o.x + xa + xb, o.y, xc, m.size.y), sh.texture,
                    new Rect(r / w, 0f, (w - r) / w, 1f));
                GUI.color = keep;
            }

            // The glyphs, centred in the cut-out's box.
            int n = line.glyphs.Length;
            float gs = px * s;
            float gap = px * 0.1f * s;
            float ix = o.x + sh.box.x * ss;
            float iy = o.y + sh.box.y * ss;
            // The box widens by the same extra width, so the glyph row stays centred in the
            // stretched cut-out.
            float iw = sh.box.width * ss + lf;
            float ih = sh.box.height * ss;
            float used = n * gs + (n - 1) * gap;
            float gx = ix + (iw - used) * 0.5f;
            float gy = iy + (ih - gs) * 0.5f;
            for (int i = 0; i < n; i++)
                Glyph(new Rect(gx + i * (gs + gap), gy, gs, gs), line.glyphs[i], alpha);
        }

        private void DrawBubble(Line line, Vector2 tip, float px)
        {
            float now = Time.time;
            // Age drives the pop-in over the first 0.18 s and the shake; until drives the fade.
            float age = now - line.start;
            int n = line.glyphs.Length;
            float gap = px * 0.1f;
            float pad = px * 0.22f;
            float tail = px * (line.kind == Kind.Complaint ? 0.7f : 0.38f);
            float pop = Mathf.Clamp01(age / 0.18f);
            // The 0.05 floor keeps a bubble that has only just appeared from having no size at
            // all.
            float s = pop < 1f ? Mathf.Max(0.05f, EaseOutBack(pop)) : 1f;
            if (line.glyphs[0] == "HUNGRY" || line.glyphs[0] == "HAPPY" || line.kind == Kind.Complaint)
                s *= 1f + 0.035f * Mathf.Sin(now * 7f);
            // Alpha is 1 until the last 0.25 s, then falls to 0 as the line expires.
            float life = Mathf.Clamp01((line.until - now) / 0.25f);
            float shake = line.kind == Kind.Shout && age < 0.5f ? Mathf.Sin(age * 70f) * px * 0.06f : 0f;
            // An ANNOY first glyph replaces any shout shake with a slower wobble for 0.6 s.
            if (line.glyphs[0] == "ANNOY" && age < 0.6f) shake = Mathf.Sin(age * 18f) * px * 0.05f;

            // A bubble with a cut-out draws that; the plain lozenge below stands in where no
            // shape was found for it.
            if (line.shape != null) { DrawShape(line, tip, px, s, shake, life); return; }

            // Centred on its tip, above its tail.
            float w = (n * px + (n - 1) * gap + 2f * pad) * s, h = (px + 2f * pad) * s;
            // The body sits above the tail with its bottom-centre tail gap on the tip, following
            // the same geometry Measure reports.
            Rect r = new Rect(tip.x - w * 0.5f + shake, tip.y - tail * s - h, w, h);

            Color fill = EmotionColour(line.glyphs);
            Color card = new Color(Cream.r, Cream.g, Cream.b, life);
            Color ink = new Color(fill.r, fill.g, fill.b, life);
            Color outline = new Color(Plum.r, Plum.g, Plum.b, life);
            Texture2D white = Texture2D.whiteTexture;

            // Shouts get square-ish corners; the other kinds get nearly round ends and thinner
            // borders.
            float radius = line.kind == Kind.Shout ? h * 0.22f : h * 0.48f;
            float edge = line.kind == Kind.Shout ? 4f : line.kind == Kind.Complaint ? 5f : line.kind == Kind.Think ? 2.5f : 3f;
            if (line.kind == Kind.Think)
            {
                // Two discs rising from the tip, small then larger and offset right, stand in for
                // a tail.
                float d1 = px * 0.2f * s, d2 = px * 0.3f * s;
                Disc(new Rect(tip.x - d1 * 0.5f, tip.y - d1, d1, d1), card, ink, 2f);
                Disc(new Rect(tip.x - d2 * 0.5f + px * 0.12f, tip.y - d1 - d2 * 1.1f, d2, d2), card, ink, 2f);
            }
            else
            {
                float t = tail * s * (line.kind == Kind.Complaint ? 1.15f : 1.25f);
                Vector2 tipPoint = new Vector2(tip.x + shake, r.yMax);
                // The diamond's centre sits on the body's bottom edge; its upper half is covered
                // when the body is drawn after it.
                Diamond(new Rect(tipPoint.x - t * 0.5f, tipPoint.y - t * 0.5f, t, t), card, ink, edge);
                if (line.kind == Kind.Complaint)
                {
                    // The little eye sits on the tail.
                    float le = px * 0.5f * s;
                    Glyph(new Rect(tip.x - le * 0.5f + shake, tipPoint.y + t * 0.5f - le * 0.35f, le, le), "EYE", life);
                }
            }
            if (line.kind == Kind.Shout)
            {
                // Spikes: a ring of diamonds round the edge.
                int total = 6 + n * 2;
                for (int i = 0; i < total; i++)
                {
                    // Spikes are spaced evenly around the perimeter, clockwise from the top-left
                    // corner, each offset by half a step so none lands exactly on a corner.
                    float t = (i + 0.5f) / total;
                    float per = 2f * (r.width + r.height);
                    float dist = t * per;
                    Vector2 p = dist < r.width ? new Vector2(r.x + dist, r.y)
                        : dist < r.width + r.height ? new Vector2(r.xMax, r.y + dist - r.width)
                        : dist < 2f * r.width + r.height ? new Vector2(r.xMax - (dist - r.width - r.height), r.yMax)
                        : new Vector2(r.x, r.yMax - (dist - 2f * r.width - r.height));
                    float z = px * 0.34f * s;
                    Diamond(new Rect(p.x - z * 0.5f, p.y - z * 0.5f, z, z), ink, outline, 1.5f);
                }
            }
            // The outline ring, the cream fill and the coloured border are drawn after the tail
            // and spikes, so the body hides their inner halves.
            GUI.DrawTexture(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), white, ScaleMode.StretchToFill,
                true, 0f, outline, 2f, radius + 2f);
            GUI.DrawTexture(r, white, ScaleMode.StretchToFill, true, 0f, card, 0f, radius);
            GUI.DrawTexture(r, white, ScaleMode.StretchToFill, true, 0f, ink, edge, radius);

            for (int i = 0; i < n; i++)
                Glyph(new Rect(r.x + (pad + i * (px + gap)) * s, r.y + pad * s, px * s, px * s), line.glyphs[i], life);
        }

        private void Disc(Rect r, Color fill, Color edge, float thick)
        {
            // A corner radius of half the width makes the square a circle; border width 0 fills it
            // and a non-zero width draws only the ring.
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, fill, 0f, r.width * 0.5f);
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, edge, thick, r.width * 0.5f);
        }

        private void Diamond(Rect r, Color fill, Color edge, float thick)
        {
            Matrix4x4 old = GUI.matrix;
            // Rotates the GUI 45° about the rectangle's centre, so a square draws as a diamond;
            // the old matrix is put back after drawing.
            GUI.matrix = old
                * Matrix4x4.TRS(r.center, Quaternion.Euler(0f, 0f, 45f), Vector3.one)
                * Matrix4x4.Translate(-r.center);
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, fill, 0f, r.width * 0.15f);
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, edge, thick, r.width * 0.15f);
            GUI.matrix = old;
        }

        /// <summary>One glyph: its picture when the art has one, else a coloured disc with its mark.</summary>
        private void Glyph(Rect r, string id, float alpha)
        {
            Texture2D tex = art != null ? art.Get(id) : null;
            if (tex != null)
            {
                // The picture keeps its aspect ratio inside the square and fades with the bubble's
                // alpha.
                GUI.DrawTexture(r, tex, ScaleMode.ScaleToFit, true, 0f, new Color(1, 1, 1, alpha), 0f, 0f);
            }
            else
            {
                Color c = data.Colour(id);
                Disc(r, new Color(c.r, c.g, c.b, alpha), new Color(Plum.r, Plum.g, Plum.b, alpha),
                    Mathf.Max(1.5f, r.width * 0.05f));
                // A glyph with no data entry or no mark shows "?".
                string mark = data.Find(id)?.mark ?? "?";
                // Shorter marks get larger type: one character uses 62% of the disc width, two use
                // 46%, and longer ones 34%, never below 8 points.
                markStyle.fontSize = Mathf.Max(8, Mathf.RoundToInt(r.width * (mark.Length <= 1 ? 0.62f : mark.Length == 2 ? 0.46f : 0.34f)));
                markStyle.normal.textColor = new Color(Plum.r, Plum.g, Plum.b, alpha);
                GUI.Label(r, mark, markStyle);
            }
        }
    }
}
