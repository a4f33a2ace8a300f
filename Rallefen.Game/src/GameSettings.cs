/*
 * Keeps the player's sound, display, age and key choices in static fields, stores them in
 * PlayerPrefs and pushes them to the engine. Load reads each stored value, falling back to the
 * current field value, and then calls Apply. Bind, ResetKeys, the other Reset methods and SetAge
 * all end in Save, which writes to PlayerPrefs only while Persist is true but always calls Apply.
 * Apply sets volume, vsync and frame rate, refreshes SceneLook and raises Changed. Pressed and
 * Held look up the action's bound key on the current keyboard.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Rallefen.Game
{
    /// <summary>Accioncitas del teclado que el jugador puede volver a poner a su gusto.</summary>
    public enum GameAction
    {
        /// <summary>
        /// Bindings are stored under each member's name, for example "gk.key.PanUp", so renaming a
        /// member drops that action's saved key on the next Load.
        /// </summary>
        PanUp, PanDown, PanLeft, PanRight,
        ViewHouse, ViewRoom, ViewCat,
        Build, Decor, Rotate,
        Album, Bag, Shop, Orders, Pantry, Market, Friends, Debug,
    }

    /// <summary>
    /// Los ajustes de siempre: sonido, vídeo e idioma. Todo lo que el jugador decide
    /// vive aquí y se guarda solo, para que no tenga que repetirlo cada vez que vuelve.
    /// </summary>
    public static class GameSettings
    {
        /// <summary>Avisa cada vez que se aplican los ajustes.</summary>
        public static event Action Changed;

        /// <summary>Si los ajustes se guardan entre partidas.</summary>
        public static bool Persist = true;
        /// <summary>
        /// These start-up values are repeated in ResetSound, so a change here should be made there
        /// too.
        /// </summary>
        public static float Master = 0.8f, Music = 0.6f, Effects = 0.8f, Voices = 0.8f;
        public static bool Mute;

        /// <summary>Repintar a ritmo de pantalla en vez de a tirones fijos.</summary>
        public static bool VSync = true;
        /// <summary>El retoque final de la imagen.</summary>
        public static bool PostFx = true;
        public static bool Bloom = true;
        public static bool Vignette = true;
        /// <summary>Las sombras: en equipos lentos se pueden quitar.</summary>
        public static bool Shadows = true;
        /// <summary>0 = sin límite.</summary>
        public static int FpsLimit = 120;
        /// <summary>
        /// The 0 entry means no cap, which FrameRate turns into -1 for Unity's targetFrameRate.
        /// </summary>
        public static readonly int[] FpsChoices = { 30, 60, 120, 0 };
        /// <summary>El tamaño de la interfaz.</summary>
        public static float UiScale = 1f;
        /// <summary>
        /// On mobile, Load's first-run default of 1.3 is one of these choices.
        /// </summary>
        public static readonly float[] UiScaleChoices = { 0.9f, 1f, 1.15f, 1.3f, 1.5f };

        /// <summary>En lo oscurito nadie ve con comodidad: aquí se aclara todo un poco más.</summary>
        public static float Brightness;

        /// <summary>Se pregunta solo la primera vez que se abre el juego.</summary>
        public static bool AgeAsked;
        /// <summary>
        /// Adult only means something once AgeAsked is true; when Persist is off, Load sets both to
        /// true and the question is skipped.
        /// </summary>
        public static bool Adult;

        // ─── Teclado ─────────────────────────────────────────────────────
        static readonly Dictionary<GameAction, Key> defaults = new Dictionary<GameAction, Key>
        {
            { GameAction.PanUp, Key.W },   { GameAction.PanDown, Key.S },
            { GameAction.PanLeft, Key.A }, { GameAction.PanRight, Key.D },
            { GameAction.ViewHouse, Key.Digit1 }, { GameAction.ViewRoom, Key.Digit2 }, { GameAction.ViewCat, Key.Digit3 },
            { GameAction.Build, Key.B }, { GameAction.Decor, Key.V }, { GameAction.Rotate, Key.R },
            { GameAction.Album, Key.C }, { GameAction.Bag, Key.I }, { GameAction.Shop, Key.T },
            { GameAction.Orders, Key.O }, { GameAction.Pantry, Key.P }, { GameAction.Market, Key.M },
            { GameAction.Friends, Key.G },
            { GameAction.Debug, Key.F1 },
        };

        /// <summary>
        /// Starts as a copy of defaults, so every action has a key before Load runs; Bind and
        /// ResetKeys edit this copy and leave defaults untouched.
        /// </summary>
        static readonly Dictionary<GameAction, Key> keys = new Dictionary<GameAction, Key>(defaults);

        public static readonly Dictionary<GameAction, string> ActionNames = new Dictionary<GameAction, string>
        {
            { GameAction.PanUp, "Mover la cámara arriba" },        { GameAction.PanDown, "Mover la cámara abajo" },
            { GameAction.PanLeft, "Mover la cámara a la izquierda" }, { GameAction.PanRight, "Mover la cámara a la derecha" },
            { GameAction.ViewHouse, "Ver la casa" },       { GameAction.ViewRoom, "Ver la habitación" },
            { GameAction.ViewCat, "Ver el gato" },         { GameAction.Build, "Construir" },
            { GameAction.Decor, "Decorar" },               { GameAction.Rotate, "Girar el mueble" },
            { GameAction.Album, "Álbum de cartas" },       { GameAction.Bag, "Bolso" },
            { GameAction.Shop, "Tienda" },                 { GameAction.Orders, "Pedidos" },
            { GameAction.Pantry, "Despensa" },             { GameAction.Market, "Mercado" },
            { GameAction.Friends, "Amigos" },              { GameAction.Debug, "Ventana de pruebas" },
        };

        /// <summary>
        /// An unbound action gives Key.None, which Pressed and Held treat as never down.
        /// </summary>
        public static Key KeyOf(GameAction a) => keys.TryGetValue(a, out var k) ? k : Key.None;

        public static string KeyName(Key k)
        {
            // The dash is what the settings screen shows for an unbound key.
            if (k == Key.None) return "—";
            // Uses the active layout's display name when a keyboard is connected and falls back to
            // the enum name otherwise; a one-letter name such as "q" is shown as "Q".
            var ctrl = Keyboard.current != null ? Keyboard.current[k] : null;
            string n = ctrl != null && !string.IsNullOrEmpty(ctrl.displayName) ? ctrl.displayName : k.ToString();
            return n.Length == 1 ? n.ToUpperInvariant() : n;
        }

        /// <summary>
        /// Pressed is true only on the frame the key goes down; Held stays true every frame it is
        /// down.
        /// </summary>
        public static bool Pressed(GameAction a) { var kb = Keyboard.current; var k = KeyOf(a); return kb != null && k != Key.None && kb[k].wasPressedThisFrame; }
        public static bool Held(GameAction a) { var kb = Keyboard.current; var k = KeyOf(a); return kb != null && k != Key.None && kb[k].isPressed; }

        /// <summary>Pone una tecla a una acción; si estaba usada por otra, esa se queda con lo que tenía esta.</summary>
        public static void Bind(GameAction a, Key k)
        {
            // Swap example: with ViewHouse=Digit1 and ViewRoom=Digit2, Bind(ViewRoom, Digit1)
            // gives ViewHouse Digit2 and ViewRoom Digit1, so no key is ever shared by two actions.
            var old = KeyOf(a);
            // Looping over a copy of the key list lets the body assign into keys without changing
            // the collection it is looping over.
            foreach (var other in new List<GameAction>(keys.Keys))
                if (other != a && keys[other] == k) keys[other] = old;
            keys[a] = k;
            Save();
        }

        public static void ResetKeys()
        {
            // defaults has an entry for every GameAction, so this restores every binding,
            // including any swapped by Bind.
            foreach (var d in defaults) keys[d.Key] = d.Value;
            Save();
        }

        public static void ResetSound() { Master = 0.8f; Music = 0.6f; Effects = 0.8f; Voices = 0.8f; Mute = false; Save(); }
        public static void ResetDisplay() { VSync = true; PostFx = true; Bloom = true; Vignette = true; Shadows = true; FpsLimit = 120; UiScale = 1f; Brightness = 0f; Save(); }
        public static void SetAge(bool adult) { AgeAsked = true; Adult = adult; Save(); }

        /// <summary>Los frames por segundo con la ventana delante y en media (para cuando el juego no se mira).</summary>
        public static int FrameRate(bool focused) => focused ? (FpsLimit <= 0 ? -1 : FpsLimit) : 15;

        public static void Load()
        {
            // With persistence off, nothing is read and the in-memory values are kept, but they
            // are still applied.
            if (!Persist)
            {
                AgeAsked = true; Adult = true;
                Apply(); return;
            }

            // Each read's fallback is the field's current value, so a missing key leaves the
            // initialiser in place.
            Master = PlayerPrefs.GetFloat("gk.vol.master", Master);
            Music = PlayerPrefs.GetFloat("gk.vol.music", Music);
            Effects = PlayerPrefs.GetFloat("gk.vol.effects", Effects);
            Voices = PlayerPrefs.GetFloat("gk.vol.voices", Voices);
            // Booleans are stored as 0/1 ints; mute defaults to off and the effects default to on.
            Mute = PlayerPrefs.GetInt("gk.vol.mute", 0) == 1;
            VSync = PlayerPrefs.GetInt("gk.fx.vsync", 1) == 1;
            PostFx = PlayerPrefs.GetInt("gk.fx.post", 1) == 1;
            Bloom = PlayerPrefs.GetInt("gk.fx.bloom", 1) == 1;
            Vignette = PlayerPrefs.GetInt("gk.fx.vignette", 1) == 1;
            Shadows = PlayerPrefs.GetInt("gk.fx.shadows", 1) == 1;
            FpsLimit = PlayerPrefs.GetInt("gk.fx.fps", FpsLimit);
            // The mobile default of 1.3 is used only when no scale has ever been saved.
            UiScale = PlayerPrefs.GetFloat("gk.ui.scale", Application.isMobilePlatform ? 1.3f : UiScale);
            Brightness = PlayerPrefs.GetFloat("gk.fx.brightness", Brightness);
            AgeAsked = PlayerPrefs.GetInt("gk.age.asked", 0) == 1;
            Adult = PlayerPrefs.GetInt("gk.age.adult", 0) == 1;

            foreach (GameAction a in Enum.GetValues(typeof(GameAction)))
            {
                string v = PlayerPrefs.GetString("gk.key." + a, "");
                // An empty or unparsable entry keeps the current binding, so a bad stored name
                // cannot leave an action unbound.
                if (v.Length > 0 && Enum.TryParse<Key>(v, out var k)) keys[a] = k;
            }
            Apply();
        }

        public static void Save()
        {
            // When Persist is false, changes last only for this session, but Apply below still
            // makes them take effect.
            if (Persist)
            {
                PlayerPrefs.SetFloat("gk.vol.master", Master);
                PlayerPrefs.SetFloat("gk.vol.music", Music);
                PlayerPrefs.SetFloat("gk.vol.effects", Effects);
                PlayerPrefs.SetFloat("gk.vol.voices", Voices);
                PlayerPrefs.SetInt("gk.vol.mute", Mute ? 1 : 0);
                PlayerPrefs.SetInt("gk.fx.vsync", VSync ? 1 : 0);
                PlayerPrefs.SetInt("gk.fx.post", PostFx ? 1 : 0);
                PlayerPrefs.SetInt("gk.fx.bloom", Bloom ? 1 : 0);
                PlayerPrefs.SetInt("gk.fx.vignette", Vignette ? 1 : 0);
                PlayerPrefs.SetInt("gk.fx.shadows", Shadows ? 1 : 0);
                PlayerPrefs.SetInt("gk.fx.fps", FpsLimit);
                PlayerPrefs.SetFloat("gk.ui.scale", UiScale);
                PlayerPrefs.SetFloat("gk.fx.brightness", Brightness);
                PlayerPrefs.SetInt("gk.age.asked", AgeAsked ? 1 : 0);
                PlayerPrefs.SetInt("gk.age.adult", Adult ? 1 : 0);
                // Each key is written by enum name, for example "gk.key.Build" = "B".
                foreach (var kv in keys) PlayerPrefs.SetString("gk.key." + kv.Key, kv.Value.ToString());
                // Flushes to disk right away, so choices survive a crash.
                PlayerPrefs.Save();
            }
            Apply();
        }

        public static void Apply()
        {
            // Mute takes priority over Master; this is the global listener volume.
            AudioListener.volume = Mute ? 0f : Master;
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            // Mobile is always capped at 60. Elsewhere FrameRate(true) gives FpsLimit, or -1 when
            // it is 0 or less; Unity ignores this while vSyncCount is nonzero.
            Application.targetFrameRate = Application.isMobilePlatform ? 60 : FrameRate(true);
            SceneLook.Refresh();
            // Fires on every Load and Save, even when no value changed, and only after the engine
            // and scene are updated.
            Changed?.Invoke();
        }
    }
}
