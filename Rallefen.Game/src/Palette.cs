/*
 * Creates, caches and hands out the greybox materials, wall and floor textures and cube primitives
 * used to draw the game. Solid colours share one cached material per exact Color. Walls and floors
 * first look for a drawn texture under Resources and fall back to a procedural pattern if there is
 * none. They get the richer lit material, plus normal, occlusion and metallic maps, only outside
 * classic look and only when a matching "_n" texture exists. Everything is built lazily on first
 * request and kept in static dictionaries or fields, so callers share instances and a change to
 * one shows everywhere it is used.
 */
using System.Collections.Generic;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>Primitivas y materiales grises. Los sólidos comparten un material por color,
    /// creado a partir de "Materials/GreyboxLit"; cada color es un material con su
    /// propio nombre, que es como salen en el Frame Debugger.</summary>
    public static class Palette
    {
        /// <summary>
        /// Parsed once, when the type loads, through Hex; a string it cannot parse would come out
        /// magenta.
        /// </summary>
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
        /// Ok and Bad are the only partly transparent entries, with alpha 0.45.
        /// </summary>
        public static readonly Color Ok = new(0.2f, 0.9f, 0.3f, 0.45f);
        public static readonly Color Bad = new(0.95f, 0.2f, 0.2f, 0.45f);

        /// <summary>
        /// Style names for FloorMaterial; each is looked up as Textures/Floors/floor_&lt;style&gt;.
        /// </summary>
        public static readonly string[] FloorStyles = { "wood", "herringbone", "checker", "terracotta", "stone", "carpet" };

        /// <summary>
        /// Keyed by exact Color value, so colours that differ only by a tiny float or only in alpha
        /// get separate materials.
        /// </summary>
        static readonly Dictionary<Color, Material> cache = new();
        static readonly Dictionary<string, Texture2D> patterns = new();
        /// <summary>
        /// Keyed by pattern, adjusted tint and tiling; floors below are keyed by style and size,
        /// both rounded to two decimals.
        /// </summary>
        static readonly Dictionary<string, Material> walls = new();
        static readonly Dictionary<string, Material> floors = new();
        static Material lit, rich, ghost, scaffold, glass;

        public static Color Hex(string hex)
        {
            // A malformed string yields magenta instead of throwing, so a bad colour is obvious on
            // screen.
            return ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.magenta;
        }

        public static Color ForProfession(Profession p)
        {
            // Any profession besides the four named ones falls to the last colour.
            return p switch
            {
                Profession.Worker => Hex("#3d7bd9"),
                Profession.Builder => Hex("#e8892b"),
                Profession.Cook => Hex("#d63c3c"),
                Profession.Cleaner => Hex("#3fae4f"),
                _ => Hex("#8b4fc9"),
            };
        }

        public static Color ForRarity(Rarity r) => r switch
        {
            Rarity.Common => Hex("#9a9a9a"),
            Rarity.Uncommon => Hex("#3fbf6a"),
            Rarity.Rare => Hex("#3a7bff"),
            _ => Hex("#ffb400"),
        };

        /// <summary>Material sólido de un color. Devuelve siempre la misma instancia para
        /// cada color: compartirlo es lo que permite el lote de dibujado.</summary>
        public static Material Solid(Color c)
        {
            // A hit returns the shared instance, which is why changing a returned material's
            // colour would change every object using it.
            if (cache.TryGetValue(c, out var material))
                return material;
            // The base asset is loaded on first use and kept in a field that SurfaceMaterial also
            // fills.
            if (lit == null)
                lit = Resources.Load<Material>("Materials/GreyboxLit");
            material = new Material(lit)
            {
                // El Frame Debugger muestra el material con su nombre; el color escrito en
                // el propio nombre evita tener que mirar cuál es quién.
                name = "Greybox " + ColorUtility.ToHtmlStringRGB(c),
            };
            material.SetColor("_BaseColor", c);
            // Stored only after its colour is set, so the cache never holds a half-built material.
            cache[c] = material;
            return material;
        }

        static readonly Dictionary<string, Texture2D> surfaceTextures = new();

        static Texture2D SurfaceTexture(string path)
        {
            if (surfaceTextures.TryGetValue(path, out var texture))
                return texture;
            texture = Resources.Load<Texture2D>(path); // null si no existe
            // A null result is cached as well, so a missing file is looked up in Resources only
            // once.
            surfaceTextures[path] = texture;
            return texture;
        }

        /// <summary>Material base de una superficie: el rico solo fuera del modo clásico y
        /// cuando la textura tiene mapa de normales; si no, el gris de siempre.</summary>
        static Material SurfaceMaterial(string path, Texture2D albedo, string name)
        {
            if (lit == null)
                lit = Resources.Load<Material>("Materials/GreyboxLit");
            // The rich base needs all three: non-classic look, an albedo, and a normal map at path
            // + "_n" (for example Textures/Walls/wall_brick_n).
            var useRich = !SceneLook.Classic && albedo != null && SurfaceTexture(path + "_n") != null;
            if (useRich && rich == null)
                rich = Resources.Load<Material>("Materials/GreyboxLitRich");
            // Falls back to the plain lit base if the rich asset fails to load; always returns a
            // new material, so Wall and FloorMaterial do the caching.
            return new Material(useRich && rich != null ? rich : lit) { name = name };
        }

        /// <summary>Enlaza los mapas de normales, oclusión y metalicidad/lisura de la
        /// superficie, activando la palabra clave de cada uno.</summary>
        static void SurfaceMaps(Material material, string path, Texture2D albedo)
        {
            // Same test as the rich choice in SurfaceMaterial, without the check that the rich
            // asset loaded.
            if (SceneLook.Classic || albedo == null || SurfaceTexture(path + "_n") == null)
                return;
            BindSurfaceMap(material, "_BumpMap", "_NORMALMAP", SurfaceTexture(path + "_n"));
            material.SetFloat("_BumpScale", 1f);
            // The occlusion and "_ms" maps are optional; BindSurfaceMap turns their keywords off
            // when the file is absent.
            BindSurfaceMap(material, "_OcclusionMap", "_OCCLUSIONMAP", SurfaceTexture(path + "_ao"));
            material.SetFloat("_OcclusionStrength", 1f);
            // La metalicidad es del material, no de la textura.
            var spec = SurfaceTexture(path + "_ms");
            BindSurfaceMap(material, "_MetallicGlossMap", "_METALLICSPECGLOSSMAP", spec);
            material.SetFloat("_Metallic", 0f);
            // Channel 0 together with the disabled albedo-alpha keyword reads smoothness from the
            // "_ms" map instead of the albedo alpha.
            material.SetFloat("_SmoothnessTextureChannel", 0f);
            material.DisableKeyword("_SMOOTHNESS_TEXTURE_ALBEDO_CHANNEL_A");
            // Con mapa de lisura, la lisura viaja en su A y el _Smoothness multiplica por 1.
            if (spec != null)
                material.SetFloat("_Smoothness", 1f);
        }

        static void BindSurfaceMap(Material material, string property, string keyword, Texture2D texture)
        {
            material.SetTexture(property, texture);
            // The keyword follows the texture, so a shader variant never samples an unbound map.
            if (texture != null)
                material.EnableKeyword(keyword);
            else
                material.DisableKeyword(keyword);
        }

        public static Material Wall(string pattern, Color tint, Vector2 tiling)
        {
            // An empty or "plain" pattern shares the Solid material of the tint and ignores
            // tiling.
            if (string.IsNullOrEmpty(pattern) || pattern == "plain")
                return Solid(tint);
            var path = "Textures/Walls/wall_" + pattern;
            var drawn = SurfaceTexture(path);
            // Pumpkins and snowflakes bake their colours straight into the wallpaper, so the
            // tint must not repaint them.
            if (pattern == "pumpkins" || pattern == "snowflakes")
                tint = Color.white;
            else if (drawn != null)
                // Con dibujo propio, el tinte solo se mezcla en parte con el blanco.
                tint = Color.Lerp(Color.white, tint, SceneLook.Classic ? 0.35f : 0.75f);
            // Built from the tint after adjustment. For example, in non-classic look a drawn
            // pattern with tint (0,0,1) becomes (0.25,0.25,1), so that is what the key and
            // material carry.
            var key = pattern + ColorUtility.ToHtmlStringRGB(tint) + tiling.x.ToString("0.##") + "x" + tiling.y.ToString("0.##");
            if (walls.TryGetValue(key, out var m)) return m;
            m = SurfaceMaterial(path, drawn, "Pared " + key);
            m.SetColor("_BaseColor", tint);
            // A drawn texture wins; otherwise Pattern builds a procedural one, which is plain
            // white for names it does not know.
            m.SetTexture("_BaseMap", drawn != null ? (Texture)drawn : Pattern(pattern));
            // Drawn art is scaled down: tiling (3,3) becomes (1.5⁻¹·3) = (2,2) repeats.
            m.SetTextureScale("_BaseMap", drawn != null ? tiling / 1.5f : tiling);
            if (m.HasProperty("_Smoothness"))
                m.SetFloat("_Smoothness", SceneLook.Classic ? 0.12f : 0.18f);
            // Runs after the smoothness is set, so when an "_ms" map exists, _Smoothness ends at 1
            // and the map supplies the value.
            SurfaceMaps(m, path, drawn);
            return walls[key] = m;
        }

        /// <summary>Textura de muestra de un patrón: lo dibujado prevalece y el patrón de
        /// código queda de respaldo.</summary>
        public static Texture2D WallSwatch(string pattern)
            => string.IsNullOrEmpty(pattern) || pattern == "plain"
                ? null
                : SurfaceTexture("Textures/Walls/wall_" + pattern) ?? Pattern(pattern);

        // Suelo por defecto: ajedrezado en el vestíbulo, madera en el resto.
        public static string DefaultFloor(ModuleInstance m)
            => m.def == "lobby" ? "checker" : "wood";

        public static Material FloorMaterial(string style, Vector2 size)
        {
            // The size acts as the texture scale, so every distinct room size gets its own cached
            // material.
            var key = style + size.x.ToString("0.##") + "x" + size.y.ToString("0.##");
            if (floors.TryGetValue(key, out var m)) return m;
            var path = "Textures/Floors/floor_" + style;
            var drawn = SurfaceTexture(path);
            m = SurfaceMaterial(path, drawn, "Suelo " + key);
            // Without drawn art the style is ignored: the colour is Floor and the texture is the
            // procedural wood.
            m.SetColor("_BaseColor", drawn != null ? Color.white : Floor);
            m.SetTexture("_BaseMap", drawn != null ? (Texture) drawn : Pattern("wood"));
            // A size of (4.8,2.4) gives a scale of (2,1) on drawn art; procedural wood repeats
            // once per unit.
            m.SetTextureScale("_BaseMap", drawn != null ? size / 2.4f : size);
            if (m.HasProperty("_Smoothness"))
                m.SetFloat("_Smoothness", style is "checker" or "stone" ? 0.32f : 0.18f);
            SurfaceMaps(m, path, drawn);
            return floors[key] = m;
        }

        /// <summary>Igual que la caja de color, pero con un material dado.</summary>
        public static GameObject Box(string name, Transform parent, Vector3 center, Vector3 size,
            Material material, bool collider = false)
        {
            // Goes through the colour overload, so a white Solid material is also created and
            // cached before being replaced.
            var g = Box(name, parent, center, size, Color.white, collider);
            g.GetComponent<Renderer>().sharedMaterial = material;
            return g;
        }

        /// <summary>Textura procedural de respaldo para los patrones que no tienen dibujo
        /// propio.</summary>
        static Texture2D Pattern(string name)
        {
            // Each name is generated once; the texture is 128×128 with mipmaps and repeat
            // wrapping, so every pattern period below divides 128 or is chosen to tile across it.
            if (patterns.TryGetValue(name, out var t)) return t;
            t = new Texture2D(128, 128, TextureFormat.RGBA32, true)
            {
                name = "Wallpaper " + name,
                wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear,
            };
            // Cached before its pixels are written; they are filled and applied before this call
            // returns.
            patterns[name] = t;
            var c = new Color[128 * 128];
            // Seeded from the name's hash; only brick and pumpkins draw from it.
            var rng = new System.Random(name.GetHashCode());
            for (var y = 0; y < 128; y++)
            for (var x = 0; x < 128; x++)
            {
                float v = 1f;
                var rgb = Color.white;
                switch (name)
                {
                    // Eight 16-pixel vertical bands alternate between full and 0.82 brightness.
                    case "stripes": v = ((x / 16) % 2 == 0) ? 1f : 0.82f; break;
                    case "plaster":
                        // Two Perlin octaves keep v between roughly 0.94 and 1.03 before the
                        // texture clamps it.
                        v = 0.94f + 0.06f * Mathf.PerlinNoise(x * 0.08f, y * 0.08f)
                          + 0.03f * Mathf.PerlinNoise(x * 0.4f + 7f, y * 0.4f);
                        break;
                    case "dots":
                        // 32-pixel cells with every other row shifted 16 pixels; dx and dy are
                        // offsets from the cell centre.
                        var dx = ((x + ((y / 32) % 2 == 0 ? 0 : 16)) % 32) - 16;
                        var dy = (y % 32) - 16;
                        // A squared distance under 36 makes a dot of radius just under 6 pixels.
                        v = dx * dx + dy * dy < 36 ? 0.7f : 1f;
                        break;
                    case "panels":
                        var px = x % 64; var py = y % 64;
                        var rim = px < 3 || py < 3;                  // hueco entre tablas
                        var miter = px == 8 || py == 8 || px == 56 || py == 56;
                        v = rim ? 0.68f : miter ? 0.86f : 1f;
                        break;
                    case "brick":
                        // Courses are 21 pixels tall, and every second course is offset by half a
                        // 64-pixel brick.
                        var off = ((y / 21) % 2 == 0) ? 0 : 32;
                        // The 3-pixel mortar lines are the bright parts; each brick pixel gets a
                        // random shade between 0.78 and 0.84.
                        v = (y % 21 < 3 || (x + off) % 64 < 3) ? 1f : 0.78f + (float)rng.NextDouble() * 0.06f;
                        break;
                    case "wood":
                        var plank = x / 32;
                        // A 2-pixel dark seam separates 32-pixel planks, and the sine grain gets a
                        // different phase per plank.
                        v = x % 32 < 2 ? 0.55f : 0.82f + 0.08f * Mathf.Sin(y * 0.09f + (x % 32) * 0.35f + plank * 2.7f);
                        break;
                    case "pumpkins":
                        // Calabazas naranjas con rabito verde sobre fondo morado oscuro y
                        // alguna lucecita suelta.
                        rgb = new Color(0.23f, 0.13f, 0.31f);
                        // 64-pixel cells, alternate rows shifted 32; cx and cy are offsets from
                        // each pumpkin's centre.
                        var py0 = ((y / 64) % 2 == 0) ? 0 : 32;
                        var cx = ((x + py0) % 64) - 32;
                        var cy = (y % 64) - 30;
                        // An ellipse with semi-axes 14 and 11 pixels; pixels where |cx| mod 7 is
                        // under 1.2 get the darker rib colour.
                        if (cx * cx / 196f + cy * cy / 121f < 1f)
                        {
                            rgb = Mathf.Abs(cx) % 7f < 1.2f ? new Color(0.85f, 0.38f, 0.05f) : new Color(1f, 0.55f, 0.1f);
                        }
                        // The stem rectangle is painted after the body, so it overrides the
                        // ellipse where they overlap.
                        if (Mathf.Abs(cx) < 2f && cy > 9 && cy < 15)
                            rgb = new Color(0.25f, 0.6f, 0.2f);
                        // About one pixel in 500 becomes a light spark, anywhere in the texture.
                        if (rng.NextDouble() < 0.002)
                            rgb = new Color(1f, 0.95f, 0.6f);
                        break;
                    case "snowflakes":
                        rgb = new Color(0.17f, 0.3f, 0.52f);
                        // 42-pixel cells with every other row shifted 21; a flake is a vertical
                        // and horizontal arm of length 9 plus diagonals up to 6 from the centre.
                        var jx = ((x + ((y / 42) % 2 == 0 ? 0 : 21)) % 42) - 21;
                        var jy = (y % 42) - 21;
                        var ax = Mathf.Abs(jx);
                        var ay = Mathf.Abs(jy);
                        if ((ax <= 1 && ay <= 9) || (ay <= 1 && ax <= 9) || (Mathf.Abs(ax - ay) <= 1 && ax <= 6))
                            rgb = new Color(0.95f, 0.97f, 1f);
                        break;
                }
                // Only these two patterns keep their own colours; all others store grey v, which
                // the material's tint then colours.
                c[y * 128 + x] = (name == "pumpkins" || name == "snowflakes") ? rgb : new Color(v, v, v, 1f);
            }
            t.SetPixels(c);
            // Uploads the pixels and regenerates the mip chain from them.
            t.Apply(true);
            return t;
        }

        public static Material Glass()
        {
            // Glass, Scaffold and Ghost are each a single copy of the GreyboxGhost material, made
            // on first call and shared by every caller afterwards.
            if (glass == null)
            {
                glass = new Material(Resources.Load<Material>("Materials/GreyboxGhost"));
                glass.SetColor("_BaseColor", new Color(0.65f, 0.85f, 1f, 0.22f));
            }
            return glass;
        }

        public static Material Scaffold()
        {
            if (scaffold == null)
            {
                scaffold = new Material(Resources.Load<Material>("Materials/GreyboxGhost"));
                scaffold.SetColor("_BaseColor", new Color(1f, 0.6f, 0.15f, 0.28f));
            }
            return scaffold;
        }

        public static Material Ghost()
        {
            if (ghost == null)
            {
                // Unlike glass and scaffold, it keeps the asset's own colour.
                ghost = new Material(Resources.Load<Material>("Materials/GreyboxGhost"));
            }
            return ghost;
        }

        /// <summary>Cubo primitivo con posición, escala y el material de su color; el
        /// collider se quita salvo que se pida.</summary>
        public static GameObject Box(string name, Transform parent, Vector3 center, Vector3 size, Color color, bool collider = false)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = name;
            // Passing false keeps center and size as local values relative to the parent.
            g.transform.SetParent(parent, false);
            g.transform.localPosition = center;
            g.transform.localScale = size;
            g.GetComponent<Renderer>().sharedMaterial = Solid(color);
            if (!collider)
                Object.Destroy(g.GetComponent<Collider>());
            return g;
        }
    }
}
