/*
 * Static lookup tables and small helpers for the HUD, with no per-frame state. Most tables are
 * parallel arrays read at the same index: NeedIcons, NeedAccents and NeedNames have six entries;
 * UtilityIcons and UtilityAccents have four; SurfaceNames, SurfaceIcons and SurfaceFallbacks have
 * three; SplashNames and SplashPaper have three; TabIcons, TabNames and the OptionsTab enum have
 * five; AccentColors and AccentPieces have eight. Changing one array without its partners would
 * shift or break the pairing. Mock converts mockup coordinates to pixels, and ClampOnScreen moves
 * a rectangle back inside the screen while keeping its size. GuideTopics holds the guide text,
 * with one anchor per page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>The game's on-screen interface.</summary>
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// A static constructor body runs after every static field initializer of the class,
        /// including those in other partial files. So MakeSlowTips can read any table declared here
        /// and find it already filled.
        /// </summary>
        static Hud()
        {
            // SlowTips is assigned here rather than in its own declaration, so this call runs only
            // after all the initializers above have finished.
            SlowTips = MakeSlowTips();
        }

        /// <summary>The tooltip of each SlowCause mask, indexed by its value.</summary>
        private static readonly string[] SlowTips;

        // ==== Decoration and rooms ==============================================

        private static readonly string[] WallSwatches =
        {
            "#d9d2c3", "#f1e3c6", "#c9dbe8", "#e8c9d6", "#cfe3c4", "#6e7f99", "#3f3a4a", "#b8695a",
        };

        /// <summary>
        /// Each row holds a kind key, two sprite names and a Spanish tooltip. The two sprite names
        /// are the same in three of the four rows and differ only in the Decor row ("tab_furniture"
        /// against "roller").
        /// </summary>
        private static readonly (string, string, string, string)[] DecorKinds =
        {
            ("Station", "job",           "job",       "Estaciones de trabajo"),
            ("Need",    "bed",           "bed",       "Necesidades: camas, areneros, baños, juegos"),
            ("Decor",   "tab_furniture", "roller",    "Muebles y decoración"),
            ("Portal",  "door_open",     "door_open", "Portales"),
        };

        /// <summary>
        /// Read at the same index as UtilityAccents. Both arrays have four entries, so index 2
        /// pairs "pantry" with Accent.Peach.
        /// </summary>
        private static readonly string[] UtilityIcons = { "bulb", "drop", "pantry", "broom" };
        /// <summary>
        /// Must stay in step with UtilityIcons. Adding an icon without an accent here would leave
        /// the last index without a partner.
        /// </summary>
        private static readonly Accent[] UtilityAccents = { Accent.Butter, Accent.Sky, Accent.Peach, Accent.Mint };

        /// <summary>
        /// Palette.Hex turns each hex string into a Color once, when the class is initialised, so
        /// drawing code reuses the value instead of parsing it again.
        /// </summary>
        private static readonly Color PortraitTeal = Palette.Hex("#7FD6C2");
        private static readonly Color SlotCream = Palette.Hex("#FBF1E3");
        private static readonly Color StatusCream = Palette.Hex("#F6E9D7");
        private static readonly Color MaleBlue = Palette.Hex("#4A90E2");
        private static readonly Color FemalePink = Palette.Hex("#E8649A");

        /// <summary>
        /// Holds four ribbon colours, so any index used with it has to stay within 0 to 3.
        /// </summary>
        private static readonly Color[] RarityRibbons =
        {
            Palette.Hex("#9FE3A8"), Palette.Hex("#A9D8F3"), Palette.Hex("#CAB8EC"), Palette.Hex("#F7DC86"),
        };

        /// <summary>
        /// Five profession labels, in the same order the "stations" guide page lists the roles:
        /// worker, builder, cook, recycler, explorer.
        /// </summary>
        private static readonly string[] ProfessionNames = { "Trabajador", "Constructor", "Cocinero", "Reciclador", "Explorador" };

        private static readonly (string, string, string, string)[] DecorRooms =
        {
            (null,         "all_items",       "roller",                          "Todo"),
            ("cocina",     "room_cocina",     "item_rounded_refrigerator",       "Cocina"),
            ("sala",       "room_sala",       "item_cozy_three_seat_sofa",       "Sala de estar"),
            ("dormitorio", "room_dormitorio", "item_raised_single_bed",          "Dormitorio"),
            ("oficina",    "room_oficina",    "item_roll_top_secretary",         "Oficina"),
            ("juegos",     "room_juegos",     "item_cat_climbing_tower",         "Sala de juegos"),
            ("comedor",    "room_comedor",    "item_family_dining_table",        "Comedor"),
            ("bano",       "room_bano",       "item_bathroom_washbasin_vanity",  "Baño"),
            ("biblioteca", "room_biblioteca", "item_arched_library_bookcase",    "Biblioteca"),
            ("jardin",     "room_jardin",     "item_seedling_nursery_rack",      "Jardín interior"),
            ("comun",      "room_comun",      "item_chunky_coat_rack",           "Para cualquier sala"),
            ("otros",      "tab_furniture",   "item_armchair",                   "Otros"),
        };

        // ==== Screen helpers =====================================================

        /// <summary>Whether a rectangle lies wholly inside the screen area.</summary>
        private static bool FitsOnScreen(Rect g, Rect screen) => g.xMin >= screen.xMin && g.xMax <= screen.xMax
            && g.yMin >= screen.yMin && g.yMax <= screen.yMax;

        /// <summary>A rectangle keeps its own size; only its position shifts until it is on screen.</summary>
        private static Rect ClampOnScreen(Rect g, Rect screen) => new Rect(
            Mathf.Clamp(g.x, screen.xMin, screen.xMax - g.width),
            Mathf.Clamp(g.y, screen.yMin, screen.yMax - g.height), g.width, g.height);

        /// <summary>Scales positions, sizes and fonts from mockup units to pixels.</summary>
        private readonly struct Mock
        {
            /// <summary>
            /// o is the pixel origin of the mockup and k is pixels per mockup unit. Both are
            /// readonly, so a Mock is fixed once it is built.
            /// </summary>
            public readonly Vector2 o; public readonly float k;
            public Mock(Vector2 origin, float scale) { o = origin; k = scale; }
            /// <summary>
            /// Offsets from the origin and scales the size. With o = (100, 50) and k = 2, R(10, 20,
            /// 30, 40) gives the rectangle (120, 90, 60, 80).
            /// </summary>
            public Rect R(float x, float y, float w, float h) => new Rect(o.x + x * k, o.y + y * k, w * k, h * k);
            /// <summary>
            /// Scales a single length without any origin offset. This suits gaps, radii and line
            /// widths.
            /// </summary>
            public float F(float px) => px * k;
            /// <summary>
            /// Font sizes never go below 11. For px = 14, k = 0.5 gives 7 and is raised to 11,
            /// while k = 1.5 gives 21.
            /// </summary>
            public int Font(float px) => Mathf.Max(11, Mathf.RoundToInt(px * k));
        }

        // ==== Shop and settings ==================================================

        /// <summary>Each shop tab: its id, its icon and its label.</summary>
        private static readonly (string, string, string)[] ShopTabs =
        {
            ("tab_packs",     "pack_open", "Sobres"),
            ("tab_food",      "feed",      "Comida y bebida"),
            ("tab_furniture", "roller",    "Muebles"),
            ("tab_cookies",   "coins",     "Cookies"),
            ("tab_wallpaper", "roller",    "Papel tapiz"),
        };

        /// <summary>A coin flying along a curve.</summary>
        private sealed class Coin
        {
            /// <summary>
            /// Coin is a class rather than a struct, so code holding a reference changes the same
            /// instance it found in a collection.
            /// </summary>
            public Vector2 from, bend;
            /// <summary>
            /// The class has no constructor, so every float stays 0 until it is set.
            /// </summary>
            public float start, length, size;
        }

        /// <summary>Whether the cat is the one currently selected.</summary>
        private bool IsSelectedCat(CatInstance c) => c.id == game.Interaction.SelectedCatId;

        /// <summary>Whether the bag holds the blueprint the recipe asks for.</summary>
        private bool HasBlueprint(RecipeDef rc) => Bag.Count(S, rc.inputs.Keys.First(k => k.StartsWith("blueprint_"))) > 0;

        /// <summary>
        /// Read at the same index as TabNames, which the OptionsTab enum follows. Casting an
        /// OptionsTab to int picks its icon here; for example, Game (4) gives "paw".
        /// </summary>
        private static readonly string[] TabIcons =
        {
            "menu_volume", "menu_display", "menu_keyboard", "menu_content", "paw",
        };

        /// <summary>
        /// Five labels, one per OptionsTab member. Reordering either array or the enum would put
        /// labels on the wrong tabs.
        /// </summary>
        private static readonly string[] TabNames = { "Sonido", "Pantalla y efectos", "Controles", "Contenido", "Juego" };

        /// <summary>The settings tabs, in the order of TabNames.</summary>
        private enum OptionsTab { Sound, Display, Controls, Content, Game }

        // ==== Guide ==============================================================

        /// <summary>Display names of the guide cats.</summary>
        private static readonly Dictionary<string, string> GuideNames = new Dictionary<string, string>
        {
            { "miga", "Miga" }, { "bigotes", "Sr. Bigotes" }, { "rayas", "Rayas" },
        };

        /// <summary>One topic of the guide: its icon, tooltip, mood, the cat who tells it and its pages.</summary>
        private sealed class GuideTopic
        {
            /// <summary>
            /// mood is stored as a string. The shown topics use only "5", "7" and "8".
            /// </summary>
            public string id, icon, tip, mood;
            /// <summary>
            /// Topics that don't set who fall back to "miga", a key of GuideNames. This covers the
            /// needs, bars, friends and decorate topics.
            /// </summary>
            public string who = "miga";
            /// <summary>
            /// In every shown topic, anchors has exactly as many entries as pages. A new topic
            /// should keep the two lengths equal, so each page has a node to point at.
            /// </summary>
            public (string icon, string text)[] pages;
            /// <summary>The node each page points at, in page order.</summary>
            public string[] anchors;
        }

        /// <summary>The guide's topics, in order.</summary>
        private static readonly GuideTopic[] GuideTopics =
        {
            new GuideTopic { id = "stations", anchors = new[]{ "station", "station", "station", "station" }, icon = "job", tip = "Las estaciones",
                mood = "5", who = "rayas", pages = new[]
                {
                    ("job",       "Las estaciones son los puestos de trabajo. Arrastra un gato a una estación, o tócalo y pulsa Trabajar, y se pone a ello."),
                    ("jar_full",  "El trabajador gana galletas: se apilan en la mesa hasta que la torre tapa la pantalla. Haz clic en la torre para recogerlas."),
                    ("hammer",    "El constructor levanta habitaciones y fabrica herramientas, el cocinero prepara platos que dan mejoras, el reciclador limpia y recicla, y el explorador sale de expedición."),
                    ("queue",     "Haz clic en una estación para ver su cola: hasta 3 trabajos. Con mejor herramienta el gato hace más a la vez, y unos cuantos clics seguidos la aceleran un rato."),
                } },
            new GuideTopic { id = "needs", anchors = new[]{ "room.panel", "room.panel", "room.panel" }, icon = "bed", tip = "Las necesidades de cada habitación",
                mood = "8", pages = new[]
                {
                    ("bed",       "Cada habitación necesita cosas para sus gatos: camas, areneros, un baño o una ducha, algo para jugar y un botiquín."),
                    ("warning",   "En el panel de la habitación cada necesidad tiene su barra: a cuántos gatos atiende. Si falta algo, la habitación produce menos."),
                    ("feed",      "La comida va en los comederos: arrastra las croquetas desde la barra de abajo. El agua sale del dispensador, mientras la luz y el agua estén pagadas."),
                } },
            new GuideTopic { id = "bars", anchors = new[]{ "cat.status", "cat.status", "cat.status" }, icon = "need_mood", tip = "Las barras de un gato",
                mood = "7", pages = new[]
                {
                    ("need_hunger", "Al tocar un gato ves su globo de estado: hambre, sed, energía, higiene, diversión y ánimo."),
                    ("ui_status_green", "Verde es que va bien, amarillo que empieza a faltar y rojo que es urgente. Un gato en rojo trabaja peor y se enfada."),
                    ("mischief",  "Un gato muy enfadado hace travesuras: muerde cables, rompe tuberías o se come todo el comedero."),
                } },
            new GuideTopic { id = "market", anchors = new[]{ "market.tabs", "market.first", "market.sell", "market.clock" }, icon = "market", tip = "El mercado",
                mood = "5", who = "bigotes", pages = new[]
                {
                    ("mk_buy",    "En el mercado compras lo que venden otros jugadores. Cada oferta dice cuántas unidades son, quién la vende y el precio de cada una."),
                    ("arrow_cheaper", "La flecha verde avisa de que está más barato que el mercado, y la roja de que está más caro. El carrito te dice el total."),
                    ("mk_sell",   "Para vender, elige algo de tu bolso, la cantidad y el precio, entre la mitad y el triple de su valor. Más barato se vende antes, y no hay comisión."),
                    ("clock",     "Las ofertas se renuevan cada 4 horas. Si hay mucho de algo, su precio baja; si escasea, sube."),
                } },
            new GuideTopic { id = "shop", anchors = new[]{ "shop.tab0", "shop.tab1", "shop.tab2", "shop.tab4" }, icon = "shop", tip = "La tienda",
                mood = "5", who = "bigotes", pages = new[]
                {
                    ("tab_packs", "En la tienda compras sobres: cada uno trae un gato para tu libro, y a veces una herramienta o un plano."),
                    ("tab_food",  "También comida y bebida, para los comederos o para dársela a un gato."),
                    ("tab_furniture", "Los muebles van por salas. Al comprarlos van a tu bolso, y los colocas en modo Decorar."),
                    ("tab_wallpaper", "Y papeles tapiz de temporada. Las cookies con dinero real llegarán con Steam."),
                } },
            new GuideTopic { id = "orders", anchors = new[]{ "window", "window", "window" }, icon = "orders", tip = "El tablón de encargos",
                mood = "8", who = "bigotes", pages = new[]
                {
                    ("orders",    "En el tablón de encargos los vecinos piden cosas: materiales, comida, herramientas."),
                    ("ticket",    "Cuando lo tienes todo, lo entregas y cobras una vez y media lo que vale. Los encargos dorados pagan el doble."),
                    ("ui_note",   "Cada habitación nueva añade un sitio al tablón, hasta 9. Un gato del barrio viene a clavar los encargos nuevos."),
                } },
            new GuideTopic { id = "friends", anchors = new[]{ "window", "window", "window", "window" }, icon = "friends", tip = "Regalos y sabotajes",
                mood = "7", pages = new[]
                {
                    ("gift",      "Con tus amigos puedes enviar un regalo de cookies o ayudar con materiales, una vez al día a cada uno. La mafia de Rallefens lo entrega en el buzón."),
                    ("house",     "También puedes visitar sus mansiones, solo para mirar."),
                    ("warning",   "Un sabotaje cuesta 50 cookies: la mafia reparte 5 cartas y das la vuelta a una. Hay 3 de ataque (suciedad, apagón o robo), 1 perdedora, que te sabotea a ti, y 1 de defensa: 2 guardias cuidan tu casa."),
                    ("lock",      "Si te sabotean, la casa se paraliza y los gatos se esconden hasta que lo arreglas y les das de comer. Las cajas fuertes guardan tus cookies de los robos."),
                } },
            new GuideTopic { id = "breakdowns", anchors = new[]{ "breakdown", "breakdown", "breakdown", "breakdown" }, icon = "alert_cable", tip = "Las averías",
                mood = "7", who = "rayas", pages = new[]
                {
                    ("alert_cable", "A veces se rompe un cable: la habitación se queda a oscuras y sus máquinas se paran."),
                    ("alert_pipe", "O revienta una tubería: el suelo se inunda, se trabaja más lento y los gatos se ponen de mal humor."),
                    ("tools",     "El reciclador las arregla, cada uno la suya. Si tienes prisa, haz clic en el aviso y queda arreglada al momento."),
                    ("mischief",  "Los gatos infelices también rompen cosas: mantén sus barras en verde."),
                } },
            new GuideTopic { id = "decorate", anchors = new[]{ "decor.tiles", "decor.tiles" }, icon = "roller", tip = "Decorar",
                mood = "5", pages = new[]
                {
                    ("tab_furniture", "En Decorar colocas lo que tienes en el bolso: elige la sala y la pieza abajo, y haz clic en el suelo o en la pared. La rueda del ratón la gira."),
                    ("btn_move", "Mantén pulsado un mueble colocado para girarlo, moverlo, guardarlo o venderlo."),
                } },
        };

        /// <summary>A percentage and a text for each of the six needs; -1 means none.</summary>
        private sealed class NeedTips
        {
            /// <summary>
            /// Every new NeedTips gets its own arrays, because field initializers run for each
            /// instance. Each of the six slots starts at -1, meaning no percentage.
            /// </summary>
            public readonly int[] percent = { -1, -1, -1, -1, -1, -1 };
            /// <summary>
            /// Six slots, the same width as NeedIcons. The reference is readonly but the elements
            /// are not, so entries begin as null and are filled in place.
            /// </summary>
            public readonly string[] text = new string[6];
        }

        /// <summary>
        /// Eight entries built from four frame names: "2" appears three times, "1" and "3" twice,
        /// and "4" once. Stepping through the array in a loop plays that sequence.
        /// </summary>
        private static readonly string[] GuideTalkFrames = { "1", "2", "3", "2", "4", "3", "2", "1" };

        /// <summary>The splash screens in order, and the background colour of each.</summary>
        private static readonly string[] SplashNames = { "splash-qualator", "splash-evlevik", "splash-rallefen" };
        /// <summary>
        /// Background colour for each splash, read at the same index as SplashNames. The first is a
        /// dark shade and the other two are light.
        /// </summary>
        private static readonly Color[] SplashPaper = { Palette.Hex("#120E22"), Palette.Hex("#F6F3EE"), Palette.Hex("#FFF8EC") };

        // ==== Kit sprites ========================================================

        /// <summary>Nine-slice borders of the kit sprites, as fractions of their size.</summary>
        private static readonly Dictionary<string, Vector4> KitBorders = new Dictionary<string, Vector4>
        {
            { "ui_window",           new Vector4(0.3f, 0.26f, 0.3f, 0.25f) },
            { "ui_card",             new Vector4(0.14f, 0.18f, 0.14f, 0.18f) },
            { "ui_cloud",            new Vector4(0.24f, 0.45f, 0.24f, 0.45f) },
            { "ui_tooltip",          new Vector4(0.12f, 0.24f, 0.12f, 0.24f) },
            { "ui_button",           new Vector4(0.1537f, 0.45f, 0.1537f, 0.45f) },
            { "ui_button_primary",   new Vector4(0.1576f, 0.45f, 0.1576f, 0.45f) },
            { "ui_button_disabled",  new Vector4(0.1597f, 0.45f, 0.1597f, 0.45f) },
            { "ui_button_danger",    new Vector4(0.1546f, 0.45f, 0.1546f, 0.45f) },
            { "ui_tab_on",           new Vector4(0.16f, PanelScale, 0.16f, 0.1f) },
            { "ui_tab_off",          new Vector4(0.16f, PanelScale, 0.16f, 0.1f) },
            { "ui_slot",             new Vector4(0.2f, 0.2f, 0.2f, 0.2f) },
            { "ui_slot_on",          new Vector4(0.24f, 0.24f, 0.24f, 0.24f) },
            { "ui_bar",              new Vector4(0.1039f, 0.45f, 0.1039f, 0.45f) },
            { "ui_bar_fill",         new Vector4(0.0966f, 0.45f, 0.0966f, 0.45f) },
            { "ui_search",           new Vector4(0.2f, PanelScale, 0.1f, PanelScale) },
            { "ui_cork",             new Vector4(0.13f, 0.13f, 0.13f, 0.13f) },
            { "ui_postcard",         new Vector4(0.12f, 0.16f, 0.12f, 0.16f) },
            { "ui_status_track",     new Vector4(0.104f, 0.45f, 0.104f, 0.45f) },
            { "ui_status_green",     new Vector4(0.11f, 0.45f, 0.11f, 0.45f) },
            { "ui_status_yellow",    new Vector4(0.106f, 0.45f, 0.106f, 0.45f) },
            { "ui_status_red",       new Vector4(0.105f, 0.45f, 0.105f, 0.45f) },
            { "ui_tile",             new Vector4(0.16f, 0.16f, 0.16f, 0.16f) },
            { "ui_tile_on",          new Vector4(0.2f, 0.2f, 0.2f, 0.2f) },
            { "ui_tile_locked",      new Vector4(0.16f, 0.16f, 0.16f, 0.16f) },
            { "ui_price",            new Vector4(0.191f, 0.45f, 0.191f, 0.45f) },
            { "ui_cart_wide",        new Vector4(0.36f, 0.42f, 0.16f, 0.42f) },
            { "ui_top_tab",          new Vector4(0.2f, 0.42f, 0.2f, 0.1f) },
            { "ui_top_tab_on",       new Vector4(0.2f, 0.42f, 0.2f, 0.1f) },
            { "ui_tray",             new Vector4(0.1155f, 0.45f, 0.1155f, 0.45f) },
            { "ui_scroll_track",     new Vector4(0.05f, 0.45f, 0.05f, 0.45f) },
            { "ui_handle_up",        Vector4.zero },
            { "ui_handle_down",      Vector4.zero },
            { "ui_round_mint",       Vector4.zero },
            { "ui_round_peach",      Vector4.zero },
            { "ui_round_lilac",      Vector4.zero },
            { "ui_round_sky",        Vector4.zero },
            { "ui_round_butter",     Vector4.zero },
            { "ui_round_strawberry", Vector4.zero },
            { "ui_scroll_thumb",     new Vector4(0.14f, 0.45f, 0.14f, 0.45f) },
        };

        /// <summary>The scale each kit sprite is drawn at.</summary>
        private static readonly Dictionary<string, float> KitScales = new Dictionary<string, float>
        {
            { "ui_window", 0.3f }, { "ui_card", 0.3f }, { "ui_cloud", 0.3f }, { "ui_tooltip", 0.3f },
            { "ui_button", 0.3f }, { "ui_button_primary", 0.3f }, { "ui_button_danger", 0.3f }, { "ui_button_disabled", 0.3f },
            { "ui_slot", 0.3f }, { "ui_slot_on", 0.3f }, { "ui_badge", 0.3f },
            { "ui_bar", 0.35f }, { "ui_bar_fill", 0.35f },
            { "ui_cork", 0.55f }, { "ui_postcard", 0.45f },
            { "ui_status_track", 0.2f }, { "ui_status_green", 0.2f }, { "ui_status_yellow", 0.2f }, { "ui_status_red", 0.2f },
            { "ui_tile", 0.36f }, { "ui_tile_on", 0.36f }, { "ui_tile_locked", 0.36f },
            { "ui_price", 0.3f }, { "ui_cart_wide", 0.32f },
            { "ui_top_tab", 0.34f }, { "ui_top_tab_on", 0.34f },
            { "ui_tray", 0.3f }, { "ui_scroll_track", 0.3f }, { "ui_scroll_thumb", 0.3f },
        };

        // ==== Needs ==============================================================

        private static readonly string[] NeedIcons = { "need_hunger", "need_thirst", "need_energy", "need_hygiene", "need_fun", "need_mood" };
        /// <summary>
        /// Six accents in need order; index 5 (mood) gets Accent.Strawberry.
        /// </summary>
        private static readonly Accent[] NeedAccents = { Accent.Peach, Accent.Sky, Accent.Butter, Accent.Mint, Accent.Lilac, Accent.Strawberry };
        /// <summary>
        /// Spanish display names in the same order as NeedIcons and NeedAccents. Index 0 is hunger
        /// and index 5 is mood.
        /// </summary>
        private static readonly string[] NeedNames = { "Hambre", "Sed", "Energía", "Higiene", "Diversión", "Ánimo" };

        // ==== Palette ============================================================

        private static readonly Color Ink = new Color(0.23f, 0.16f, 0.25f);
        /// <summary>
        /// Built from floats in the 0 to 1 range. In bytes this is roughly 255, 248, 234.
        /// </summary>
        private static readonly Color Cream = new Color(1f, 0.973f, 0.918f);
        /// <summary>
        /// Good and Bad are a green and a red. Gold is a separate warm yellow.
        /// </summary>
        private static readonly Color Good = new Color(0.55f, 0.8f, 0.51f);
        private static readonly Color Bad = new Color(0.9f, 0.36f, 0.32f);
        private static readonly Color Gold = new Color(0.96f, 0.83f, 0.37f);

        /// <summary>
        /// Eight colours, one for each entry of AccentPieces at the same index. For example, index
        /// 2 is a mint colour and pairs with "ui_round_mint". The first two entries both reuse
        /// Cream.
        /// </summary>
        private static readonly Color[] AccentColors =
        {
            Cream, Cream, Palette.Hex("#A9DFC8"), Palette.Hex("#FFC4A8"), Palette.Hex("#CAB8EC"),
            Palette.Hex("#A9D8F3"), Palette.Hex("#F7DC86"), Palette.Hex("#F49CAC"),
        };

        /// <summary>
        /// The first two entries both name "ui_round_tab", matching the two Cream entries at the
        /// start of AccentColors.
        /// </summary>
        private static readonly string[] AccentPieces =
        {
            "ui_round_tab", "ui_round_tab", "ui_round_mint", "ui_round_peach", "ui_round_lilac",
            "ui_round_sky", "ui_round_butter", "ui_round_strawberry",
        };

        private static readonly Color CardCream = Palette.Hex("#FDF6EA");
        private static readonly Color WellCream = Palette.Hex("#F5EADB");
        /// <summary>
        /// Color32 converts implicitly to Color by dividing each channel by 255. 252 becomes about
        /// 0.988, 243 about 0.953 and 225 about 0.882, with full alpha.
        /// </summary>
        private static readonly Color PanelCream = new Color32(252, 243, 225, 255);
        private static readonly Color DividerTan = Palette.Hex("#E9D8BC");
        private static readonly Color GlowMint = Palette.Hex("#57E3B5");
        /// <summary>
        /// The alpha of 0.45 makes this colour translucent, so whatever is behind it shows through.
        /// GlowMint above it is opaque.
        /// </summary>
        private static readonly Color GlowHaloColour = new Color(0.66f, 0.94f, 0.83f, 0.45f);
        private static readonly Color TimeRim = Palette.Hex("#F2A68C");
        private static readonly Color FreeMint = Palette.Hex("#7FE0B0");
        private static readonly Color LightLilac = Palette.Hex("#ECE3F8");
        private static readonly Color Silver = new Color(0.88f, 0.88f, 0.92f);
        /// <summary>
        /// A rose red, separate from Bad and SabotageRed.
        /// </summary>
        private static readonly Color MissingRed = Palette.Hex("#C74C68");

        // ==== Decorate surfaces and market =======================================

        private static readonly string[] SurfaceNames = { "Muebles", "Paredes", "Suelos" };
        /// <summary>
        /// Sprite per surface tab, read at the same index as SurfaceNames: furniture, walls,
        /// floors.
        /// </summary>
        private static readonly string[] SurfaceIcons = { "tab_furniture", "tab_walls", "tab_floors" };
        /// <summary>
        /// A second sprite for each of the three surfaces, again at the same index. The floors
        /// entry is "house".
        /// </summary>
        private static readonly string[] SurfaceFallbacks = { "item_armchair", "roller", "house" };

        /// <summary>
        /// Each row holds a tab id, an icon and a Spanish tooltip. The ids "mk_buy" and "mk_sell"
        /// are also used as page icons in the market guide topic.
        /// </summary>
        private static readonly (string, string, string)[] MarketTabs =
        {
            ("mk_buy",  "act_cart", "Comprar: anuncios de otros jugadores"),
            ("mk_sell", "sell",     "Vender: publica un anuncio con lo que tienes"),
            ("mk_mine", "market",   "Mis anuncios"),
        };

        private static readonly (string, string, string)[] MarketFilters =
        {
            ("all_items",    "act_all", "Todo"),
            ("mk_materials", "sack",    "Materiales"),
            ("mk_food",      "feed",    "Comida y bebida"),
            ("mk_tools",     "tools",   "Herramientas"),
            ("mk_maps",      "map",     "Planos y lo demás"),
        };

        /// <summary>
        /// Four accents, so any index used with it has to stay within 0 to 3.
        /// </summary>
        private static readonly Accent[] FeedAccents = { Accent.Sky, Accent.Mint, Accent.Butter, Accent.Strawberry };

        /// <summary>
        /// A darker red than Bad, used as its own colour.
        /// </summary>
        private static readonly Color SabotageRed = Palette.Hex("#B8352A");
        private static readonly Color ChecklistButter = Palette.Hex("#FFF1D6");

        /// <summary>
        /// Fractions in increasing order, ending with the whole amount. Applied to 200, they give
        /// 20, 50, 100 and 200.
        /// </summary>
        private static readonly double[] InvestmentShares = { 0.1, 0.25, 0.5, 1d };

        /// <summary>
        /// GetCultureInfo returns a cached, read-only culture. Formatting with es-ES uses a comma
        /// for decimals and a period for grouping, so 1234.5 formatted with "N1" prints as
        /// "1.234,5".
        /// </summary>
        private static readonly CultureInfo StationSpanish = CultureInfo.GetCultureInfo("es-ES");

        /// <summary>
        /// Floats in the 0 to 1 range; in bytes this is about 58, 154, 85.
        /// </summary>
        private static readonly Color UpgradeGreen = new Color(0.227f, 0.604f, 0.333f);
    }
}
