/*
 * Renders one album page at a time into a RenderTexture. It builds coloured quads and TextMesh
 * labels under this object on a single layer, takes one shot with its own disabled orthographic
 * camera, then destroys everything it built. Create parses the slot layout from JSON and sets up
 * the camera. Render runs Build, then the camera, then Clear, in that order. Build reads
 * collection state through GameBootstrap and its Hud. SlotAt maps a page uv back to a slot using
 * the same layout rectangles Build draws from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Rallefen.Core;

namespace Rallefen.Game
{
    // One page's spreads set down as quads offscreen, painted through a hidden camera.
    public sealed class AlbumPages : MonoBehaviour
    {
        /// <summary>
        /// The page camera's culling mask is this layer alone, and every quad and text Build makes
        /// is put on it.
        /// </summary>
        public const int Layer = 29;
        /// <summary>
        /// Page size in local units; slot uvs are multiplied by these, and the camera's half-height
        /// is H / 2.
        /// </summary>
        const float W = 2.4f, H = 3.6f;

        /// <summary>
        /// u, v, w and h are fractions of the page size; labelV is the number label's height as a
        /// fraction of H.
        /// </summary>
        [Serializable] sealed class SlotRect { public int index; public float u, v, w, h, labelV; }
        [Serializable] sealed class SlotFile { public SlotRect[] slots; }

        GameBootstrap game;
        AlbumArt art;
        Camera cam;
        Font font;
        Shader sprite;
        SlotRect[] rects;
        readonly List<GameObject> built = new List<GameObject>();
        readonly List<Material> mats = new List<Material>();
        static readonly string[] SectionNames = { "Comunes", "Poco comunes", "Raros", "Legendarios" };
        static readonly string[] Ink = { "#6b5a48", "#4d6b5a", "#5d4f7a", "#7a5c1c" };
        static readonly string[] Paper = { "#f7f0e3", "#edf5ec", "#f0ecf7", "#f9f0d6" };
        RulesData R => game.Rules;
        GameState S => game.State;

        public static AlbumPages Create(GameBootstrap g, AlbumArt art, Vector3 at)
        {
            var ap = new GameObject("Album pages").AddComponent<AlbumPages>();
            ap.transform.position = at;
            ap.game = g;
            ap.art = art;
            ap.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            ap.sprite = Shader.Find("Sprites/Default");
            // Sorted by index so that Build can use a slot number directly as an array position;
            // that holds only if the indices run 0, 1, 2… with no gaps.
            ap.rects = JsonUtility.FromJson<SlotFile>(art.slots.text).slots.OrderBy(s => s.index).ToArray();
            var camGo = new GameObject("Album page camera");
            var cam = camGo.AddComponent<Camera>();
            cam.transform.SetParent(ap.transform, false);
            // Centred on the page and 5 units in front of it, looking toward +z at the quads.
            cam.transform.localPosition = new Vector3(W * 0.5f, H * 0.5f, -5f);
            cam.orthographic = true;
            // Half-height H / 2 makes the view exactly H tall; its width follows the target
            // texture's aspect and covers exactly W only at 2:3.
            cam.orthographicSize = H * 0.5f;
            cam.cullingMask = 1 << Layer;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Color.white;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 20f;
            // Kept disabled so that it draws only when Render calls cam.Render().
            cam.enabled = false;
            ap.cam = cam;
            return ap;
        }

        // Slot under a ray, as a page uv.
        public int SlotAt(Vector2 uv)
        {
            // Linear scan with inclusive edges: the first rectangle in index order that contains
            // the point wins, and -1 means no slot.
            foreach (var c in rects)
                if (uv.x >= c.u && uv.x <= c.u + c.w && uv.y >= c.v && uv.y <= c.v + c.h) return c.index;
            return -1;
        }

        // page -1 is the front cover; otherwise a spread of the album held by Hud.
        public void Render(int page, RenderTexture target)
        {
            // A page below -1 builds nothing, so only the white clear colour is rendered.
            if (page >= -1) Build(page);
            cam.targetTexture = target;
            cam.Render();
            cam.targetTexture = null;
            // Everything is torn down after each shot, so the next Render starts from an empty
            // page.
            Clear();
        }

        void Clear()
        {
            // Destroy takes effect only at the end of the frame, so the objects are deactivated
            // first; otherwise a second Render in the same frame would draw them too.
            foreach (var o in built) { o.SetActive(false); Destroy(o); }
            foreach (var m in mats) Destroy(m);
            built.Clear();
            mats.Clear();
        }

        Material Mat(Color c, Texture tex = null)
        {
            // One new material per quad, listed in mats so that Clear destroys it.
            var m = new Material(sprite) { color = c };
            if (tex != null) m.mainTexture = tex;
            mats.Add(m);
            return m;
        }

        // Pivot bottom left; y runs down the page.
        GameObject Quad(float x, float y, float w, float h, float depth, Color c,
                        Texture tex = null, float angle = 0f)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The primitive's collider is dropped, so the built quads carry none.
            Destroy(go.GetComponent<Collider>());
            go.layer = Layer;
            go.transform.SetParent(transform, false);
            // The primitive is centred on its origin, so adding half the size puts (x, y) at its
            // lowest-x, lowest-y corner. Depth becomes negative z, toward the camera at -5, so a
            // larger depth draws in front: base 0, highlight 0.005, card 0.01, text 0.02–0.04,
            // veil 0.045.
            go.transform.localPosition = new Vector3(x + w * 0.5f, y + h * 0.5f, -depth);
            go.transform.localScale = new Vector3(w, h, 1f);
            go.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
            go.GetComponent<Renderer>().sharedMaterial = Mat(c, tex);
            built.Add(go);
            return go;
        }

        void Text(string text, float x, float y, float height, Color c, TextAnchor anchor, float depth = 0.05f,
                  FontStyle style = FontStyle.Normal)
        {
            var go = new GameObject("Text");
            go.layer = Layer;
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(x, y, -depth);
            var tm = go.AddComponent<TextMesh>();
            tm.font = font;
            tm.fontSize = 64;
            // Scales a 64-size glyph to the requested height; for example, height 0.2 gives 0.2 ×
            // 10 / 64 × 1.4 = 0.04375.
            tm.characterSize = height * 10f / 64f * 1.4f;
            tm.anchor = anchor;
            // Only MiddleLeft and UpperLeft align left and only MiddleRight aligns right; every
            // other anchor centres.
            tm.alignment = anchor == TextAnchor.MiddleLeft || anchor == TextAnchor.UpperLeft ? TextAlignment.Left
                         : anchor == TextAnchor.MiddleRight ? TextAlignment.Right : TextAlignment.Center;
            tm.fontStyle = style;
            tm.color = c;
            tm.text = text;
            go.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            built.Add(go);
        }

        /// <summary>
        /// Keeps max − 1 characters plus an ellipsis, so the result is exactly max long; with max
        /// 18, a 25-character name becomes 17 characters and "…".
        /// </summary>
        static string Short(string name, int max) => name.Length <= max ? name : name.Substring(0, max - 1) + "…";

        void Build(int page)
        {
            if (page == -1)
            {
                Quad(0f, 0f, W, H, 0f, Color.white, art.endpaper);
                Quad(W * 0.24f, H * 0.405f, W * 0.52f, H * 0.085f, 0.01f, Palette.Hex("#faf1e3"));
                // The cover shows distinct owned cards against the total in R.cats, for example
                // "12 / 40".
                Text($"{Collection.DistinctOwned(S)} / {R.cats.Count}", 1.2f, 1.6128f, 0.2f, Palette.Hex("#521f7a"), TextAnchor.MiddleCenter, 0.02f, FontStyle.Bold);
                return;
            }
            var sec = Album.SectionOf(R, page);
            int si = (int)sec;
            var ink = Palette.Hex(Ink[si]);
            Quad(0f, 0f, W, H, 0f, Color.white, art.pageBases[si]);
            int first = Album.FirstPage(R, sec);
            // The page count runs from this section's first page to the next section's first page,
            // or to the album's end for Legendary; with first = 3 and the next section at 7, count
            // is 4, and page 5 shows "3 / 4".
            int count = sec == Rarity.Legendary
                ? Album.PageCount(R) - first : Album.FirstPage(R, Album.Sections[si + 1]) - first;
            Text("• " + SectionNames[si], 0.22f, 3.45f, 0.13f, ink, TextAnchor.MiddleLeft, 0.02f, FontStyle.Bold);
            Text($"{page - first + 1} / {count}", 2.18f, 3.45f, 0.1f, ink, TextAnchor.MiddleRight, 0.02f);

            var h = game.Hud;
            foreach (var s in h.BookPageSlotsOf(page))
            {
                // Layout rectangles are in page fractions and are scaled to local units here.
                var r = rects[s.slot];
                float x = r.u * W, y = r.v * H, w = r.w * W, hh = r.h * H;
                var rar = Palette.ForRarity(s.def.rarity);
                // The selected card gets a gold frame 0.04 wider on every side, drawn just behind
                // the card.
                if (h.BookSelected == s.def.id)
                    Quad(x - 0.04f, y - 0.04f, w + 0.08f, hh + 0.08f, 0.005f, Palette.Hex("#ffcc33"));
                var art2 = this.art.Card(s.def.number);
                if (s.copies > 0 && art2 != null)
                {
                    Quad(x + 0.015f, y + 0.015f, w - 0.03f, hh - 0.03f, 0.01f, Color.white, art2);
                    if (s.copies > 1)
                    {
                        // The copy-count badge sits at the slot's high-x, high-y corner and
                        // appears only for duplicates, for example "×3".
                        Quad(x + w - 0.2f, y + hh - 0.15f, 0.22f, 0.15f, 0.035f, Palette.Hex("#6b5a48"));
                        Text("×" + s.copies, x + w - 0.09f, y + hh - 0.075f, 0.07f, Color.white, TextAnchor.MiddleCenter, 0.04f, FontStyle.Bold);
                    }
                    if (s.isNew)
                    {
                        // A red ribbon tilted 8°, overlapping the slot's left edge.
                        Quad(x - 0.02f, y + 0.12f, 0.36f, 0.12f, 0.035f, Palette.Hex("#ff4d6d"), null, 8f);
                        Text("NUEVO", x + 0.16f, y + 0.18f, 0.06f, Color.white, TextAnchor.MiddleCenter, 0.04f, FontStyle.Bold);
                    }
                }
                else if (s.copies > 0)
                {
                    // Without card art, an owned card is drawn as a rarity-coloured frame with a
                    // paper inner panel, a tinted block, a face, a shortened name and the rarity
                    // label.
                    Quad(x + 0.02f, y + 0.02f, w - 0.04f, hh - 0.04f, 0.01f, rar, null);
                    Quad(x + 0.06f, y + 0.06f, w - 0.12f, hh - 0.12f, 0.015f, Palette.Hex("#fbf7ef"));
                    Quad(x + 0.08f, y + hh * 0.36f, w - 0.16f, hh * 0.56f, 0.02f, Color.Lerp(rar, Color.white, 0.65f));
                    Text("=^.^=", x + w * 0.5f, y + hh * 0.64f, 0.16f, Color.Lerp(rar, Color.black, 0.35f), TextAnchor.MiddleCenter, 0.03f, FontStyle.Bold);
                    Text(Short(s.def.name, 18), x + w * 0.5f, y + hh * 0.25f, 0.045f, Palette.Hex("#4a3b2c"), TextAnchor.MiddleCenter, 0.03f, FontStyle.Normal);
                    Text(Packs.RarityLabel(s.def.rarity), x + w * 0.5f, y + hh * 0.15f, 0.038f, Color.Lerp(rar, Color.black, 0.2f), TextAnchor.MiddleCenter, 0.03f, FontStyle.Normal);
                    if (s.copies > 1)
                    {
                        Quad(x + w - 0.2f, y + hh - 0.15f, 0.22f, 0.15f, 0.035f, Palette.Hex("#6b5a48"));
                        Text("×" + s.copies, x + w - 0.09f, y + hh - 0.075f, 0.07f, Color.white, TextAnchor.MiddleCenter, 0.04f, FontStyle.Bold);
                    }
                    if (s.isNew)
                    {
                        Quad(x - 0.02f, y + 0.12f, 0.36f, 0.12f, 0.035f, Palette.Hex("#ff4d6d"), null, 8f);
                        Text("NUEVO", x + 0.16f, y + 0.18f, 0.06f, Color.white, TextAnchor.MiddleCenter, 0.04f, FontStyle.Bold);
                    }
                }
                else
                {
                    // Unowned slots show only a "?" in a colour halfway between the section's
                    // paper and ink.
                    Text("?", x + w * 0.5f, y + hh * 0.52f, 0.42f, Color.Lerp(Palette.Hex(Paper[si]), ink, 0.5f), TextAnchor.MiddleCenter, 0.02f, FontStyle.Bold);
                }
                // Number padded to three digits, for example 7 becomes "#007", placed at labelV
                // rather than relative to the card.
                Text($"#{s.def.number:000}", x + w * 0.5f, r.labelV * H, 0.07f, ink, TextAnchor.MiddleCenter, 0.02f, FontStyle.Bold);
                if (!s.matches)
                {
                    var paper = Palette.Hex(Paper[si]);
                    // A 78%-opaque paper-coloured veil, in front of everything else in the slot,
                    // dims slots that don't match. It spans from 0.07 below the label to 0.05 past
                    // the card's far edge: the bottom is labelV·H − 0.07, and the top is that plus
                    // hh + y − labelV·H + 0.12, which equals y + hh + 0.05.
                    Quad(x - 0.05f, r.labelV * H - 0.07f, w + 0.1f, hh + (y - r.labelV * H) + 0.12f, 0.045f, new Color(paper.r, paper.g, paper.b, 0.78f));
                }
            }
        }
    }
}
