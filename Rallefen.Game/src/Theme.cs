// Art direction in one place: palette, greybox materials, wall and floor
// skins, scene post-processing and station art.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Rallefen.Core;

namespace Rallefen.Game
{
    public static class Palette
    {
        /// <summary>
        /// Parses an HTML-style colour string with Unity's parser; a string it cannot read comes
        /// back as magenta instead of throwing, so one bad literal cannot stop the static fields
        /// below from initialising.
        /// </summary>
        public static Color Hex(string hex)
        {
            return ColorUtility.TryParseHtmlString(hex, out Color c) ? c : Color.magenta;
        }

        public static readonly Color Sky = Hex("#bcd7ea");
        public static readonly Color Grass = Hex("#7fae5b");
        public static readonly Color Earth = Hex("#6b4f3a");
        public static readonly Color EarthDark = Hex("#4a3628");
        public static readonly Color Ruin = Hex("#8f8d88");
        public static readonly Color RuinDark = Hex("#6f6d68");
        public static readonly Color Floor = Hex("#b9a58a");
        public static readonly Color Slab = Hex("#7c6f62");
        public static readonly Color Outline = Hex("#2b2b2b");
        public static readonly Color Stair = Hex("#5d5149");
        public static readonly Color Cabin = Hex("#c9d3dc");
        public static readonly Color Portal = Hex("#9b5cff");
        public static readonly Color Dirt = Hex("#4b3b22");
        public static readonly Color Idle = Hex("#f4f1ea");
        public static readonly Color Select = Hex("#ffd84a");
        /// <summary>
        /// Ok and Bad are the only palette entries with alpha below one (0.45), so they draw
        /// semi-transparent on a material that blends alpha.
        /// </summary>
        public static readonly Color Ok = new Color(0.20f, 0.90f, 0.30f, 0.45f);
        public static readonly Color Bad = new Color(0.95f, 0.20f, 0.20f, 0.45f);

        /// <summary>
        /// Only four professions have their own colour; any other value, including ones added to
        /// the enum later, falls through to the default branch.
        /// </summary>
        public static Color ForProfession(Profession p)
        {
            switch (p)
            {
                case Profession.Guardian: return Hex("#3d7bd9");
                case Profession.Warrior: return Hex("#e8892b");
                case Profession.Revenant: return Hex("#d63c3c");
                case Profession.Ranger: return Hex("#3fae4f");
                default: return Hex("#8b4fc9");
            }
        }

        /// <summary>
        /// Common, Fine and Rare are matched explicitly; every other rarity shares the default
        /// colour.
        /// </summary>
        public static Color ForRarity(Rarity r)
        {
            switch (r)
            {
                case Rarity.Common: return Hex("#9a9a9a");
                case Rarity.Fine: return Hex("#3fbf6a");
                case Rarity.Rare: return Hex("#3a7bff");
                default: return Hex("#ffb400");
            }
        }

        /// <summary>
        /// Builds one copy of the GreyboxGhost asset on first call and hands the same instance to
        /// every later caller, so a colour change made by one caller shows for all of them.
        /// </summary>
        public static Material Ghost()
        {
            if (ghost == null)
            {
                ghost = new Material(Resources.Load<Material>("Materials/GreyboxGhost"));
            }
            return ghost;
        }

        /// <summary>
        /// A second copy of the ghost material with its base colour overridden to alpha 0.28; it is
        /// cached separately, so changing it leaves Ghost untouched.
        /// </summary>
        public static Material Scaffold()
        {
            if (scaffold == null)
            {
                scaffold = new Material(Resources.Load<Material>("Materials/GreyboxGhost"));
                scaffold.SetColor("_BaseColor", new Color(1f, 0.6f, 0.15f, 0.28f));
            }
            return scaffold;
        }

        /// <summary>
        /// Same lazy single copy as Scaffold, with a lower alpha of 0.22.
        /// </summary>
        public static Material Glass()
        {
            if (glass == null)
            {
                glass = new Material(Resources.Load<Material>("Materials/GreyboxGhost"));
                glass.SetColor("_BaseColor", new Color(0.65f, 0.85f, 1f, 0.22f));
            }
            return glass;
        }

        /// <summary>
        /// Keyed by the exact Color value, so two colours that differ only in a far decimal or in
        /// alpha get separate materials.
        /// </summary>
        private static readonly Dictionary<Color, Material> cache = new Dictionary<Color, Material>();
        /// <summary>
        /// The GreyboxLit asset, loaded on first use by Solid, Wall or FloorMaterial and then
        /// reused as the template each of them clones.
        /// </summary>
        private static Material lit;
        private static Material ghost;
        private static Material scaffold;
        private static Material glass;
        /// <summary>
        /// Procedural textures from Pattern, one per name, kept for the life of the program.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> patterns = new Dictionary<string, Texture2D>();

        // Shared greybox material, pooled by colour.
        public static Material Solid(Color c)
        {
            // A colour seen before returns its existing material, so every box drawn in that
            // colour shares one material.
            if (cache.TryGetValue(c, out Material m))
            {
                return m;
            }
            if (lit == null)
            {
                lit = Resources.Load<Material>("Materials/GreyboxLit");
            }
            // The name records only RGB, so two colours that differ only in alpha get the same
            // name, yet they still stay separate materials in the cache.
            m = new Material(lit) { name = "Greybox " + ColorUtility.ToHtmlStringRGB(c) };
            m.SetColor("_BaseColor", c);
            cache[c] = m;
            return m;
        }

        /// <summary>
        /// A wallpapered wall, pooled by pattern, tint and tiling. Imported
        /// skins are tinted gently toward the colour; the seasonal skins
        /// (pumpkins, snowflakes) keep their own colours.
        /// </summary>
        public static Material Wall(string pattern, Color tint, Vector2 tiling)
        {
            // A null, empty or plain pattern skips texturing altogether and falls back to the
            // shared flat material for the tint.
            if (string.IsNullOrEmpty(pattern) || pattern == "plain")
            {
                return Solid(tint);
            }
            Texture2D skin = Resources.Load<Texture2D>("Textures/Walls/wall_" + pattern);
            // The seasonal names ignore the tint whether or not an imported skin exists; other
            // imported skins keep 35 percent of it, so a black tint becomes a 0.65 grey over the
            // skin; a procedural pattern with no skin keeps the full tint.
            if (pattern == "pumpkins" || pattern == "snowflakes")
            {
                tint = Color.white;
            }
            else if (skin != null)
            {
                tint = Color.Lerp(Color.white, tint, 0.35f);
            }
            // The key uses the tint after that adjustment and tiling rounded to two decimals;
            // stripes with a white tint and tiling (2, 1.5) give stripesFFFFFF2x1.5, and tilings
            // that differ only past the second decimal share one material.
            string key = pattern + ColorUtility.ToHtmlStringRGB(tint) + tiling.x.ToString("0.##") + "x" + tiling.y.ToString("0.##");
            if (walls.TryGetValue(key, out Material m))
            {
                return m;
            }
            if (lit == null)
            {
                lit = Resources.Load<Material>("Materials/GreyboxLit");
            }
            m = new Material(lit) { name = "Wall " + key };
            m.SetColor("_BaseColor", tint);
            // Without an imported skin the texture comes from Pattern, which draws a flat white
            // texture for any name it has no case for.
            m.SetTexture("_BaseMap", skin != null ? skin : Pattern(pattern));
            // Imported skins repeat 1.5 times less often than procedural ones, so tiling (3, 3)
            // becomes a scale of (2, 2).
            m.SetTextureScale("_BaseMap", skin != null ? tiling / 1.5f : tiling);
            if (m.HasProperty("_Smoothness"))
            {
                m.SetFloat("_Smoothness", 0.12f); // paint-like sheen
            }
            walls[key] = m;
            return m;
        }

        /// <summary>
        /// Returns the bare texture for previewing a pattern, untinted; calling it for a name with
        /// no imported skin also builds and caches that procedural texture.
        /// </summary>
        public static Texture2D WallSwatch(string pattern)
        {
            if (string.IsNullOrEmpty(pattern) || pattern == "plain")
            {
                return null;
            }
            return Resources.Load<Texture2D>("Textures/Walls/wall_" + pattern) ?? Pattern(pattern);
        }

        /// <summary>
        /// FloorMaterial looks each of these up as Textures/Floors/floor_ plus the name.
        /// </summary>
        public static readonly string[] FloorStyles = {
            "wood", "herringbone", "checker", "terracotta", "stone", "carpet"
        };

        /// <summary>
        /// The floor style a newly placed room gets: the lobby opens on the
        /// checker floor, every other room on wood.
        /// </summary>
        public static string DefaultFloor(ModuleInstance m)
        {
            // The comparison is against the module's def string, so only a def of exactly lobby
            // gets checker.
            return m.def == "lobby" ? "checker" : "wood";
        }

        public static Material FloorMaterial(string style, Vector2 size)
        {
            // The cache key is style plus size rounded to two decimals, so a wood floor of size
            // (4.8, 2.4) is stored under wood4.8x2.4.
            string path = style + size.x.ToString("0.##") + "x" + size.y.ToString("0.##");
            if (floors.TryGetValue(path, out Material m))
            {
                return m;
            }
            if (lit == null)
            {
                lit = Resources.Load<Material>("Materials/GreyboxLit");
            }
            Texture2D tex = Resources.Load<Texture2D>("Textures/Floors/floor_" + style);
            m = new Material(lit) { name = "Floor " + path };
            // With a loaded texture the colour stays white so the texture shows as authored;
            // without one the procedural wood grain is tinted with the palette Floor colour,
            // whatever style was asked for.
            m.SetColor("_BaseColor", tex != null ? Color.white : Floor);
            m.SetTexture("_BaseMap", tex != null ? tex : Pattern("wood"));
            // An imported floor texture repeats once every 2.4 units of size, so size (4.8, 2.4)
            // gives a scale of (2, 1); the fallback repeats once per unit.
            m.SetTextureScale("_BaseMap", tex != null ? size / 2.4f : size);
            if (m.HasProperty("_Smoothness"))
            {
                // Checker and stone get a glossier finish of 0.32 against 0.18 for every other
                // style.
                m.SetFloat("_Smoothness", style == "checker" || style == "stone" ? 0.32f : 0.18f);
            }
            floors[path] = m;
            return m;
        }
        private static readonly Dictionary<string, Material> walls = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Material> floors = new Dictionary<string, Material>();

        /// <summary>
        /// A procedural wallpaper texture, generated once per pattern name.
        /// </summary>
        private static Texture2D Pattern(string name)
        {
            if (patterns.TryGetValue(name, out Texture2D t))
            {
                return t;
            }
            // Each pattern is a 128 by 128 tile with mipmaps, set to repeat so the cells run on
            // across tile edges.
            const int N = 128;
            t = new Texture2D(N, N, TextureFormat.RGBA32, true) { name = "Wallpaper " + name, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            var px = new Color[N * N];
            // The random source is seeded from the name's hash; only brick and pumpkins draw from
            // it.
            var rng = new System.Random(name.GetHashCode());
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    float v = 1f;
                    Color tint = Color.white; // patterns may draw their own colours
                    switch (name)
                    {
                        case "stripes":
                            // Bands 16 pixels wide alternate between full and 0.82 brightness,
                            // giving four light and four darker bands per tile.
                            v = (x / 16) % 2 == 0 ? 1f : 0.82f;
                            break;
                        case "plaster":
                            v = 0.94f + 0.06f * Mathf.PerlinNoise(x * 0.08f, y * 0.08f) + 0.03f * Mathf.PerlinNoise(x * 0.4f + 7, y * 0.4f);
                            break;
                        case "dots":
                            // Dots sit in 32-pixel cells, every other row of cells shifted by half
                            // a cell; a pixel within radius 6 of the cell centre (squared distance
                            // under 36) is darkened, so x 16, y 16 gives dx 0, dy 0 and a value of
                            // 0.70.
                            int off = ((y / 32) % 2 == 0) ? 0 : 16;
                            float dx = ((x + off) % 32) - 16f, dy = (y % 32) - 16f;
                            v = (dx * dx + dy * dy < 36f) ? 0.70f : 1f;
                            break;
                        case "panels":
                            int px2 = x % 64, py2 = y % 64;
                            bool groove = px2 < 3 || py2 < 3;
                            bool mould = px2 == 8 || py2 == 8 || px2 == 56 || py2 == 56;
                            v = groove ? 0.68f : mould ? 0.86f : 1f;
                            break;
                        case "brick":
                            // Brick courses are 21 pixels tall with odd courses shifted 32 pixels;
                            // the 3-pixel mortar is the brightest part at 1, and each brick pixel
                            // gets its own random value between 0.78 and 0.84.
                            int bo = ((y / 21) % 2 == 0) ? 0 : 32;
                            bool mortar = (y % 21) < 3 || ((x + bo) % 64) < 3;
                            v = mortar ? 1f : 0.78f + (float)rng.NextDouble() * 0.06f;
                            break;
                        case "wood":
                            // Boards are 32 pixels wide with a 2-pixel seam at 0.55; the grain is
                            // a sine between 0.74 and 0.90, phase-shifted by 2.7 per board so
                            // neighbouring boards do not line up.
                            int bi = x / 32;
                            float knot = (x % 32) < 2 ? 0.55f : 0.82f + 0.08f * Mathf.Sin(y * 0.09f + (x % 32) * 0.35f + bi * 2.7f);
                            v = knot;
                            break;
                        case "pumpkins": {
                            // Halloween theme: a field of little jack-o'-lanterns
                            // on dusk purple, a pip of candlelight here and there.
                            tint = new Color(0.23f, 0.13f, 0.31f);
                            int po = ((y / 64) % 2 == 0) ? 0 : 32;
                            float cx = ((x + po) % 64) - 32f, cy = (y % 64) - 30f;
                            // Each pumpkin is an ellipse with half-widths 14 across and 11 down
                            // (196 and 121 are their squares), centred two pixels off the cell's
                            // middle row; ribs are pixels where the horizontal offset modulo 7 is
                            // under 1.2.
                            if (cx * cx / 196f + cy * cy / 121f < 1f)
                            {
                                tint = Mathf.Abs(cx) % 7f < 1.2f
                                    ? new Color(0.85f, 0.38f, 0.05f)
                                    : new Color(1f, 0.55f, 0.1f);
                            }
                            // A 3-pixel-wide stem is drawn over the pumpkin for vertical offsets
                            // between 9 and 15.
                            if (Mathf.Abs(cx) < 2f && cy > 9f && cy < 15f) tint = new Color(0.25f, 0.6f, 0.2f);
                            // About 0.2 percent of pixels, roughly 33 of the 16,384, become light
                            // points wherever they fall.
                            if (rng.NextDouble() < 0.002) tint = new Color(1f, 0.95f, 0.6f);
                            break;
                        }
                        case "snowflakes":
                            // Christmas theme: white snowflakes on soft blue.
                            tint = new Color(0.17f, 0.30f, 0.52f);
                            // Snowflakes sit in 42-pixel cells, odd rows shifted 21; each flake
                            // has straight arms 3 pixels wide reaching 9 from the centre and
                            // diagonal arms reaching 6.
                            int fo = ((y / 42) % 2 == 0) ? 0 : 21;
                            int fx = ((x + fo) % 42) - 21, fy = (y % 42) - 21;
                            int ax = Mathf.Abs(fx), ay = Mathf.Abs(fy);
                            bool arm = (ax <= 1 && ay <= 9) || (ay <= 1 && ax <= 9)
                                || (Mathf.Abs(ax - ay) <= 1 && ax <= 6);
                            if (arm) tint = new Color(0.95f, 0.97f, 1f);
                            break;
                    }
                    // Only the two seasonal patterns keep their colour here; every other name
                    // writes an opaque grey of its brightness v, which the material's tint colours
                    // later.
                    px[y * N + x] = (name == "pumpkins" || name == "snowflakes")
                        ? tint
                        : new Color(v, v, v, 1f);
                }
            }
            t.SetPixels(px);
            // Passing true makes Apply regenerate the mipmap chain the texture was created with.
            t.Apply(true);
            patterns[name] = t;
            return t;
        }

        public static GameObject Box(string name, Transform parent, Vector3 center, Vector3 size, Color color, bool collider = false)
        {
            // The cube primitive arrives with a collider, which is kept only when collider is
            // true.
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = center;
            go.transform.localScale = size;
            // Because the material comes from Solid, editing it would recolour every box of that
            // colour.
            go.GetComponent<Renderer>().sharedMaterial = Solid(color); // shared -> SRP batches all tinted boxes
            if (!collider)
            {
                // Object.Destroy removes the collider at the end of the frame, not at once, so it
                // still exists during the rest of the current frame.
                Object.Destroy(go.GetComponent<Collider>()); // greybox is visual; keep physics cheap
            }
            return go;
        }

        public static GameObject Box(string name, Transform parent, Vector3 center, Vector3 size, Material material, bool collider = false)
        {
            // Builds the box through the colour overload, which also creates or reuses the shared
            // white material, then swaps in the given material.
            var go = Box(name, parent, center, size, Color.white, collider);
            go.GetComponent<Renderer>().sharedMaterial = material;
            return go;
        }
    }

    // ---------------------------------------------------------------------
    // Scene look: key light, ambient light and a quiet post-processing
    // stack (tonemapping, colour adjustments, subtle bloom, faint vignette),
    // following the player's graphics settings.
    // ---------------------------------------------------------------------

    public static class SceneLook
    {
        /// <summary>
        /// Baseline post exposure; Refresh adds the brightness setting on top of it.
        /// </summary>
        private const float Exposure = -0.2f;
        private static Camera cam;
        private static UnityEngine.Rendering.Volume volume;
        private static UnityEngine.Rendering.Universal.Bloom bloom;
        private static UnityEngine.Rendering.Universal.Vignette vignette;
        private static UnityEngine.Rendering.Universal.ColorAdjustments colour;

        /// <summary>
        /// Call once the camera exists: Apply stores it and builds the volume and its effects, and
        /// Refresh can only change the volume after that.
        /// </summary>
        public static void Apply(Camera camera)
        {
            cam = camera;
            // Only directional lights present at this moment are restyled; lights created later
            // keep their own settings.
            foreach (var light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (light.type == LightType.Directional)
                {
                    light.intensity = 1f;
                    light.color = new Color(1f, 0.95f, 0.88f); // warm key
                    light.shadowStrength = 0.7f;
                }
            }
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(0.66f, 0.71f, 0.80f);
            RenderSettings.ambientEquatorColor = new Color(0.56f, 0.52f, 0.48f);
            RenderSettings.ambientGroundColor = new Color(0.30f, 0.26f, 0.23f);
            if (camera != null)
            {
                var data = camera.GetUniversalAdditionalCameraData();
                // Turned on here, then set again right after by Refresh from the player's PostFx
                // setting.
                data.renderPostProcessing = true;
                data.antialiasing = UnityEngine.Rendering.Universal.AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            }

            var go = new GameObject("Scene look");
            volume = go.AddComponent<UnityEngine.Rendering.Volume>();
            volume.isGlobal = true;
            // Volumes with higher priority win, so this global volume at 1 outranks global volumes
            // left at priority 0.
            volume.priority = 1f;
            var profile = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();
            profile.Add<UnityEngine.Rendering.Universal.Tonemapping>(true).mode.Override(UnityEngine.Rendering.Universal.TonemappingMode.Neutral);
            colour = profile.Add<UnityEngine.Rendering.Universal.ColorAdjustments>(true);
            // Contrast and saturation are fixed at 6 and 8; post exposure is the only adjustment
            // Refresh changes afterwards.
            colour.postExposure.Override(Exposure);
            colour.contrast.Override(6f);
            colour.saturation.Override(8f);
            bloom = profile.Add<UnityEngine.Rendering.Universal.Bloom>(true);
            bloom.threshold.Override(1.15f);  // only the brightest points bloom
            bloom.intensity.Override(0.18f);
            bloom.scatter.Override(0.6f);
            vignette = profile.Add<UnityEngine.Rendering.Universal.Vignette>(true);
            vignette.intensity.Override(0.12f); // just tucks the corners
            vignette.smoothness.Override(0.6f);
            volume.sharedProfile = profile;
            // Runs Refresh so the player's settings apply at once and are not left at the defaults
            // set above.
            Refresh();
        }

        /// <summary>Re-read the player's graphics settings.</summary>
        public static void Refresh()
        {
            if (cam != null)
            {
                var data = cam.GetUniversalAdditionalCameraData();
                data.renderPostProcessing = GameSettings.PostFx;
                data.renderShadows = GameSettings.Shadows;
            }
            // Until Apply has made the volume, only the camera flags can change; bloom, vignette
            // and colour are still unset.
            if (volume == null)
            {
                return;
            }
            bloom.active = GameSettings.Bloom;
            vignette.active = GameSettings.Vignette;
            // Each unit of brightness adds 0.6 stops, so a brightness of 0.5 gives 0.1 and a
            // brightness of 0 leaves the baseline of -0.2.
            colour.postExposure.Override(Exposure + GameSettings.Brightness * 0.6f);
        }
    }

    /// <summary>
    /// Which 3D model stands on each profession's station, and how it
    /// animates, by level.
    /// </summary>
    public sealed class StationArt : ScriptableObject
    {
        [System.Serializable]
        public sealed class LightInfo
        {
            public string name;
            public Color color = Color.white;
            public float range = 2f;
        }

        [System.Serializable]
        public sealed class Entry
        {
            public Profession profession;       // which station this belongs to
            public int level;                   // compared against the room's level
            public GameObject model;
            public RuntimeAnimatorController controller;
            /// <summary>
            /// Starts as an empty array, never null, for an entry made in code.
            /// </summary>
            public string[] oneShots = new string[0];    // one-shot action states
            public float speed = 1f;
            public LightInfo[] lights = new LightInfo[0];
        }

        public List<Entry> stations = new List<Entry>();

        /// <summary>The entry for the profession whose level is nearest the
        /// room's (room level minus one, clamped to 0..2); entries without a
        /// model are skipped. Null when none fits.</summary>
        public Entry Find(Profession p, int roomLevel)
        {
            // Room levels 1, 2 and 3 map to wanted levels 0, 1 and 2; level 0 or below also wants
            // 0, and level 4 or above wants 2.
            int want = Mathf.Clamp(roomLevel - 1, 0, 2);
            Entry best = null;
            foreach (var e in stations)
            {
                if (e.profession != p || e.model == null)
                {
                    continue;
                }
                // Only a strictly nearer level replaces the current best, so on a tie the entry
                // earlier in the list wins; with 1 wanted, entries at levels 0 and 2 both sit 1
                // away and the first one listed is returned.
                if (best == null || Mathf.Abs(e.level - want) < Mathf.Abs(best.level - want))
                {
                    best = e;
                }
            }
            return best;
        }
    }

}
