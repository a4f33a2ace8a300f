/*
 * Draws part of the game's IMGUI menu layer. It covers the sound, display, controls, game and
 * content tabs of the options menu, the need bubbles floating over the selected and hovered cats,
 * and the kit drawing helpers those use. The tabs read and write GameSettings or go through
 * game.Backend. Sliders mark settingsDirty and call Apply, while checkboxes and choices call Save
 * at once. Every kit helper looks its texture up through Icon's cache, nine-slices it with Slice
 * and draws only on Repaint. It reports whether the piece exists on every event, so callers take
 * the same fallback branch in layout and input passes alike. Fonts load lazily, and MakePaper
 * builds the rounded paper texture pixel by pixel.
 */
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using Key = UnityEngine.InputSystem.Key;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// The paper-garden user interface: cream paper with an ink edge (MakePaper), Baloo 2
    /// lettering and round icon discs, drawn with IMGUI.
    /// </summary>
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Backing fields for the lazy font properties below; each starts null and is filled on
        /// first access.
        /// </summary>
        static Font bodyFont, boldFont, titleFont, genderFont;

        /// <summary>
        /// Loads once and caches; if Resources.Load finds nothing the field stays null, so the next
        /// access tries the load again.
        /// </summary>
        internal static Font BodyFont => bodyFont != null ? bodyFont : (bodyFont = Resources.Load<Font>("Fonts/Baloo2-SemiBold"));
        internal static Font BoldFont => boldFont != null ? boldFont : (boldFont = Resources.Load<Font>("Fonts/Baloo2-Bold"));
        internal static Font TitleFont => titleFont != null ? titleFont : (titleFont = Resources.Load<Font>("Fonts/Baloo2-ExtraBold"));
        /// <summary>
        /// Gender marks: the body font when it carries both ♂ and ♀, otherwise Unity's
        /// built-in font.
        /// </summary>
        internal static Font GenderFont => genderFont != null
            ? genderFont
            : (genderFont = BodyFont != null && BodyFont.HasCharacter('♂') && BodyFont.HasCharacter('♀')
                ? BodyFont
                : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"));
        /// <summary>
        /// Same id gives the same accent on every run, because the 32-bit hash is computed here and
        /// not taken from string hashing; the result is one of six enum values with underlying
        /// values 2 to 7, so values 0 and 1 are never picked.
        /// </summary>
        static Accent IconAccent(string id)              // stable icon -> disc colour
        {
            // In an unchecked context the multiply wraps modulo 2^32; a null id keeps the starting
            // value 2166136261, whose remainder mod 6 is 1, giving (Accent)3.
            uint h = 2166136261u;                        // FNV-1a
            if (id != null) foreach (char c in id) h = (h ^ c) * 16777619u;
            return (Accent)(2 + (int)(h % 6u));
        }

        /// <summary>One roundel disc. A selected tab gets a lit ring; hover grows it a little;
        /// a disabled disc is dimmed.</summary>
        Rect RoundDisc(Rect r, Accent accent, bool on = false, bool hover = false, bool enabled = true)
        {
            // Grows by 4% about the same centre: a 40×40 disc becomes 41.6×41.6 with its origin
            // moved 0.8 left and up; the grown rect is what the method returns.
            if (hover && enabled) r = new Rect(r.center.x - r.width * 0.52f, r.center.y - r.height * 0.52f, r.width * 1.04f, r.height * 1.04f);
            // Auto is resolved to Cream before it is used as an index into AccentPieces and
            // AccentColors.
            if (accent == Accent.Auto) accent = Accent.Cream;
            if (on)
            {
                // The ring extends 3 px past each side, and a radius of half its height keeps it
                // round; a disabled tab gets a fainter ring.
                GUI.DrawTexture(new Rect(r.x - 3, r.y - 3, r.width + 6, r.height + 6), Texture2D.whiteTexture, ScaleMode.StretchToFill, true,
                    0, new Color(1f, 0.88f, 0.56f, enabled ? 0.35f : 0.14f), 0, r.height * 0.5f);
            }
            // A tone above 1 brightens the disc on hover, and alpha 0.4 dims a disabled one.
            var tone = new Color(hover && enabled ? 1.06f : 1f, hover && enabled ? 1.06f : 1f, hover && enabled ? 1.06f : 1f, enabled ? 1f : 0.4f);
            // ON has its own piece, lit by the ring above
            string piece = on ? "ui_round_tab_on" : AccentPieces[(int)accent];
            if (HasIcon(piece)) DrawIcon(r, piece, tone);
            else
            {
                // Fallback without the kit piece: a flat accent disc with a 3 px ink outline, both
                // taking the tone's alpha so disabled discs still dim.
                var fill = AccentColors[(int)accent];
                fill.a = tone.a;
                GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, fill, 0, r.height * 0.5f);
                GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(Ink.r, Ink.g, Ink.b, tone.a), 3, r.height * 0.5f);
            }
            // Callers get the possibly grown rect so they can place icons over the disc as drawn.
            return r;
        }
        void SoundTab(Rect pane, float y)
        {
            // Each row writes straight into its GameSettings field through ref and moves y down by
            // DockToggle.
            VolumeRow(pane, ref y, "menu_volume", "General", ref GameSettings.Master, "El volumen de todo el juego");
            VolumeRow(pane, ref y, "menu_music", "Música",ref GameSettings.Music,
                game.Music != null && game.Music.Track != null ? "Suena: " + game.Music.Track : "La música de fondo del juego");
            VolumeRow(pane, ref y, "menu_effects", "Efectos de sonido",ref GameSettings.Effects, "Las páginas del álbum y los efectos de la casa");
            VolumeRow(pane, ref y, "menu_voices", "Voces de los gatos",ref GameSettings.Voices, "Se oye más el gato que mira a la cámara, y nunca todos a la vez");
            // The Probar button is placed against the running y, offset upward by DockS, at the
            // pane's right edge.
            if (GUI.Button(new Rect(pane.xMax - 150f, y - DockS, 150f, 50f), "Probar", keyCap)) game.Audio.Preview();
            y += 14f;
            DrawIcon(new Rect(pane.x, y + 4f, 52f, 52f), "menu_mute");
            bool m = PaperCheck(new Rect(pane.x + DockS, y, 460f, 60f), GameSettings.Mute, "Silenciar todo");
            // Unlike the sliders, the mute checkbox saves as soon as it flips.
            if (m != GameSettings.Mute) { GameSettings.Mute = m; GameSettings.Save(); }
        }

        /// <summary>
        /// Shared by all four volume rows. The ref parameter lets one method edit any of the
        /// settings fields, and ref y chains the rows down the pane.
        /// </summary>
        void VolumeRow(Rect pane, ref float y, string icon, string text, ref float value, string tooltip)
        {
            var row = new Rect(pane.x, y, pane.width, 60f);
            DrawIcon(new Rect(row.x, row.y + 4f, 52f, 52f), icon);
            GUI.Label(new Rect(row.x + DockS, row.y, 250f, 60f), text, new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft });
            // The tooltip covers the whole row, not just the slider.
            if (row.Contains(HudMouse)) tip = tooltip;
            // The slider takes whatever width is left after the icon, the 250 px label and 260 px
            // kept for margins and the percentage.
            float w = row.width - DockS - 250f - 260f;
            float v = PaperSlider(new Rect(row.x + 330f, row.y + 22f, w, DockGap), value, 0f, 1f);
            // Shows the live slider value as a whole percent, so 0.456 reads 46 %.
            GUI.Label(new Rect(row.x + 330f + w + 24f, row.y, 80f, 60f), Mathf.RoundToInt(v * 100f) + " %", new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft, font = BoldFont, fontStyle = FontStyle.Normal });
            // Only a real change writes back. It sets settingsDirty and calls Apply rather than
            // Save, so dragging does not save on every frame.
            if (!Mathf.Approximately(v, value)) { value = v; settingsDirty = true; GameSettings.Apply(); }
            y += DockToggle;
        }

        void DisplayTab(Rect pane, float y)
        {
            // Any mode other than Windowed counts as fullscreen.
            bool full = Screen.fullScreenMode != FullScreenMode.Windowed;
            // On touch devices the fullscreen checkbox is not drawn and f stays equal to full, so
            // the mode never changes; the same rect shows the touch-marker toggle instead.
            bool f = TouchInput.Active ? full : PaperCheck(new Rect(pane.x, y, 520f, 58f), full, "Pantalla completa");
            if (TouchInput.Active) TouchInput.ShowTouches = PaperCheck(new Rect(pane.x, y, 520f, 58f), TouchInput.ShowTouches, "Ver toques (prueba)", "Marca dónde cae cada toque");
            // The demo never changes the screen mode; turning fullscreen on picks
            // FullScreenWindow.
            if (f != full && !game.demo) Screen.fullScreenMode = f ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            bool v = PaperCheck(new Rect(pane.x + 540f, y, pane.width - 540f, 58f), GameSettings.VSync, "Sincronización vertical", "Evita cortes en la imagen");
            if (v != GameSettings.VSync) { GameSettings.VSync = v; GameSettings.Save(); }
            y += 66f;
            GUI.Label(new Rect(pane.x, y, 330f, 58f), "Imágenes por segundo", new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft });
            // The segment labels match FpsChoices by position. A stored limit that is not in the
            // list gives -1, and the third segment is then shown as selected.
            int choice = System.Array.IndexOf(GameSettings.FpsChoices, GameSettings.FpsLimit);
            int pick = Segments(new Rect(pane.x + 330f, y + 6f, pane.width - 330f, 46f), new[] { "30", "60", "120", "Sin límite" }, choice < 0 ? 2 : choice);
            if (pick != choice) { GameSettings.FpsLimit = GameSettings.FpsChoices[pick]; GameSettings.Save(); }
            y += 66f;
            GUI.Label(new Rect(pane.x, y, 330f, 58f), "Tamaño de la interfaz", new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft });
            int ui = System.Array.IndexOf(GameSettings.UiScaleChoices, GameSettings.UiScale);
            // A UiScale not in the list is treated as the second choice, so the buttons still step
            // from somewhere.
            if (ui < 0) ui = 1;
            float bx = pane.x + 340f;
            // Each button moves one entry through UiScaleChoices; minus is disabled at the first
            // entry and plus at the last, so ui±1 stays in range.
            if (IconButton(new Rect(bx, y + 7f, 44f, 44f), "minus", "Interfaz más pequeña", false, ui > 0))
            {
                GameSettings.UiScale = GameSettings.UiScaleChoices[ui - 1]; GameSettings.Save();
            }
            // Shows the stored scale rather than the index, so 1.25 reads 125 %.
            GUI.Label(new Rect(bx + 54f, y, 120f, 58f), Mathf.RoundToInt(GameSettings.UiScale * 100f) + " %", new GUIStyle(menuText) { alignment = TextAnchor.MiddleCenter });
            if (IconButton(new Rect(bx + 184f, y + 7f, 44f, 44f), "plus", "Interfaz más grande", false, ui < GameSettings.UiScaleChoices.Length - 1))
            {
                GameSettings.UiScale = GameSettings.UiScaleChoices[ui + 1]; GameSettings.Save();
            }
            y += 76f;
            // Master switch for the image effects. The indented bloom, vignette and brightness
            // controls below receive PostFx as their enabled flag.
            bool post = PaperCheck(new Rect(pane.x, y, pane.width, 58f), GameSettings.PostFx, "Efectos de imagen (color y luces suaves que no queman)",
                "Tonos, color y exposición de la escena");
            if (post != GameSettings.PostFx) { GameSettings.PostFx = post; GameSettings.Save(); }
            y += 66f;
            bool bloom = PaperCheck(new Rect(pane.x + 30f, y, 500f, 58f), GameSettings.Bloom, "Brillo en las luces",
                "Bloom suave en las luces fuertes", GameSettings.PostFx);
            if (bloom != GameSettings.Bloom) { GameSettings.Bloom = bloom; GameSettings.Save(); }
            // vignette: dark corners
            bool vig = PaperCheck(new Rect(pane.x + 540f, y, pane.width - 540f, 58f), GameSettings.Vignette, "Bordes oscuros", "Viñeta", GameSettings.PostFx);
            if (vig != GameSettings.Vignette) { GameSettings.Vignette = vig; GameSettings.Save(); }
            // brightness: -100 % .. +100 %, centre neutral; only with the image effects on
            y += 66f;
            GUI.Label(new Rect(pane.x + 30f, y, 300f, 58f), "Brillo de la escena", new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft,
                normal = { textColor = GameSettings.PostFx ? Ink : new Color(Ink.r, Ink.g, Ink.b, 0.4f) } });
            float bri = PaperSlider(new Rect(pane.x + 330f, y + 20f, pane.width - 450f, 18f), GameSettings.Brightness, -1f, 1f, GameSettings.PostFx);
            // The sign comes from the value: -0.35 reads −35 %, and 0 reads +0 %.
            GUI.Label(new Rect(pane.xMax - 96f, y, 96f, 58f), (bri >= 0 ? "+" : "−") + Mathf.RoundToInt(Mathf.Abs(bri) * 100f) + " %",
                new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft, font = BoldFont, fontStyle = FontStyle.Normal });
            // Like the volume sliders, brightness applies live and only marks settingsDirty.
            if (!Mathf.Approximately(bri, GameSettings.Brightness)) { GameSettings.Brightness = bri; settingsDirty = true; GameSettings.Apply(); }
            y += 76f;
            bool sh = PaperCheck(new Rect(pane.x, y, pane.width, 58f), GameSettings.Shadows, "Sombras", "Apagarlas ayuda en equipos lentos");
            if (sh != GameSettings.Shadows) { GameSettings.Shadows = sh; GameSettings.Save(); }
        }

        void ControlsTab(Rect pane, float y)
        {
            // On a phone the game keys do not exist - the jump button and a tap do - so a
            // remap table here would invite setting up something untypeable
            if (TouchInput.Active) return;
            // two columns in the binding order; the debug key is not listed
            var names = new List<GameAction>(GameSettings.ActionNames.Keys.Where(a => a != GameAction.Debug));
            // Rounding up puts the extra entry in the left column.
            int rows = (names.Count + 1) / 2;                 // 11 -> 6 + 5
            float half = (pane.width - 40f) * 0.5f;
            for (int i = 0; i < names.Count; i++)
            {
                var a = names[i];
                // Integer division picks the column: with 6 rows, entry 7 goes to column 1 and row
                // 1.
                float x = pane.x + (i / rows) * (half + 40f);
                float row = y + (i % rows) * 54f;
                GUI.Label(new Rect(x, row, half - 150f, 48f), GameSettings.ActionNames[a], new GUIStyle(menuText) { fontSize = 18, alignment = TextAnchor.MiddleLeft });
                var r = new Rect(x + half - 140f, row + 4f, 140f, 42f);
                // Each key cap's rect is added to uiRects.
                uiRects.Add(r);
                bool listening = rebinding == a;
                // A toggle that differs from listening means a click. Clicking the listening cap
                // clears rebinding, and clicking another cap moves listening to it; rebinding
                // holds one action, so only one cap listens at a time.
                if (GUI.Toggle(r, listening, listening ? "Pulsa una tecla" : GameSettings.KeyName(GameSettings.KeyOf(a)), keyCap) != listening)
                    rebinding = listening ? null : a;
                if (r.Contains(HudMouse)) tip = listening ? "Pulsa la tecla nueva (Esc cancela)" : "Clic para cambiar la tecla";
            }
            // Moves below the left column, which is the taller one.
            y += rows * 54f + 18f;
            DrawIcon(new Rect(pane.x, y + 6f, 56f, 56f), "menu_mouse");
            GUI.Label(new Rect(pane.x + 72f, y, pane.width - 72f, 110f), "Clic izquierdo: elegir, y arrastrar gatos.  Clic derecho y arrastrar: girar la cámara.  Rueda: acercar (al colocar un mueble, lo gira).  Botón central: desplazar.\nLas flechas también mueven la cámara.  Esc cierra lo que esté abierto y abre la pausa.",
                new GUIStyle(menuSmall) { fontSize = 16 });
        }

        void GameTab(Rect pane, float y)
        {
            bool auto = PaperCheck(new Rect(pane.x, y, pane.width, 58f), S.autoAssign, "Trabajo automático", "Los gatos libres ocupan las estaciones disponibles");
            // The change goes through the backend instead of writing S, and the checkbox shows
            // S.autoAssign again on the next frame.
            if (auto != S.autoAssign) game.Backend.SetAutoAssign(auto);
            y += 86f;
            DrawIcon(new Rect(pane.x, y, 56f, 56f), "house");
            // Built from the current bindings, so the text follows any rebinding made in
            // Controles.
            GUI.Label(new Rect(pane.x + 74f, y, pane.width - 74f, 120f), "Cámara: Casa (" + GameSettings.KeyName(GameSettings.KeyOf(GameAction.ViewHouse))
                + "), Habitación (" + GameSettings.KeyName(GameSettings.KeyOf(GameAction.ViewRoom)) + ") y Gato ("
                + GameSettings.KeyName(GameSettings.KeyOf(GameAction.ViewCat)) + ").\nPuedes cambiar estas teclas en Controles.", menuText);
        }

        void ContentTab(Rect pane, float y)
        {
            DrawIcon(new Rect(pane.x, y, 72f, 72f), "menu_content");
            GUI.Label(new Rect(pane.x + 90f, y, pane.width - 90f, 90f),
                "Rallefen tiene humor pícaro para adultos y escenas cómicas de cría entre gatos, sugeridas y sin desnudos.", menuText);
            y += 110f;
            // only adults may switch the cheeky scenes on; otherwise they stay behind the curtain
            if (GameSettings.Adult)
            {
                // The checkbox shows the inverse of safeBreeding.
                bool on = PaperCheck(new Rect(pane.x, y, pane.width, 58f), !S.safeBreeding, "Escenas de cría pícaras");
                // on equals safeBreeding only when the user has flipped the box. For example, with
                // safeBreeding true the box shows off, a click makes on true, and
                // SetSafeBreeding(false) is called.
                if (on == S.safeBreeding) game.Backend.SetSafeBreeding(!on);
                GUI.Label(new Rect(pane.x + 54f, y + 58f, pane.width - 54f, 50f), "Apagadas, los gatos juegan y se esconden tras la cortina del amor.", menuSmall);
            }
            else
            {
                // Without the adult flag, no switch is drawn, so safeBreeding cannot be changed
                // from this tab.
                DrawIcon(new Rect(pane.x, y + 6f, 44f, 44f), "lock");
                GUI.Label(new Rect(pane.x + 58f, y, pane.width - 58f, 60f), "En este equipo las escenas de cría se muestran con la cortina del amor.", new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft });
            }
            y += 130f;
            // language: Spanish only for now
            DrawIcon(new Rect(pane.x, y, 56f, 56f), "menu_language");
            GUI.Label(new Rect(pane.x + 72f, y, 400f, 56f), "Idioma: Español", new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft });
            GUI.Label(new Rect(pane.x + 72f, y + 46f, pane.width - 72f, 30f), "Más idiomas más adelante.", menuSmall);
            y += 110f;
            GUI.Label(new Rect(pane.x, y, pane.width, 60f), "La fecha de nacimiento no se guarda: el juego solo recuerda qué versión de las escenas mostrar.", menuSmall);
        }
        /// <summary>Demo hook: fills the birthday fields with the given values.</summary>
        public void DemoAgeDate(string day, string month, string year) { birthDay = day; birthMonth = month; birthYear = year; }
        /// <summary>
        /// The demo hooks drive private menu state directly, with no input events.
        /// </summary>
        public void DemoOptionsTab(int tab) { optionsTab = tab; }
        /// <summary>
        /// Passing null stops listening for a key.
        /// </summary>
        public void DemoRebind(GameAction? a) => rebinding = a;
        public void DemoBind(GameAction a, Key k) => BindKey(a, k);
        public void DemoBack() => MenuBack();
        public void DemoClose() => CloseMenu();

        /// <summary>
        /// Draws at most two bubbles, and skips the hovered cat when it is also the selected one so
        /// no bubble is drawn twice.
        /// </summary>
        void NeedsBubbles(Camera cam, float right)
        {
            string selected = game.Interaction.SelectedCatId;
            string hover = game.Interaction.HoverCatId;
            if (selected != null) NeedsBubble(cam, selected, right);
            if (hover != null && hover != selected) NeedsBubble(cam, hover, right);
        }

        void NeedsBubble(Camera cam, string catId, float right)
        {
            // Linear search through S.cats on every call.
            var cat = S.cats.Find(c => c.id == catId);
            var a = game.Crowd.Get(catId);
            // No bubble when the cat is unknown, has no crowd agent or active GameObject, or has
            // no moduleId.
            if (cat == null || a == null || a.go == null || !a.go.activeInHierarchy || cat.moduleId == null) return;
            var p = cam.WorldToScreenPoint(a.go.transform.position + Vector3.up * 1.15f);
            // A point behind the camera has z ≤ 0 and would project mirrored.
            if (p.z <= 0) return;
            var c = ToGui(p);
            float w = 254f, rowH = 38f, panelBottom = 14.8f;
            // The panel is 276 wide and 268.8 tall, centred on the point, with its bottom 2 px
            // above it. For a point at (500, 400) the panel runs from x 362 and y 129.2 down to y
            // 398.
            var panel = new Rect(c.x - 138f, c.y - 2f - w - panelBottom, 276f, w + panelBottom);
            // A bubble that would cross the right limit or come within 70 px of the top is skipped
            // rather than clipped.
            if (panel.xMax > right || panel.y < 70f) return;          // would clip: better absent
            // The six values follow the same index order as NeedAccents, NeedIcons and NeedNames.
            needValues[0] = Wellbeing.Hunger(R, S, cat);
            needValues[1] = Wellbeing.Thirst(R, S, cat);
            needValues[2] = Wellbeing.Energy(R, S, cat);
            needValues[3] = cat.hygiene;
            needValues[4] = cat.fun;
            needValues[5] = Wellbeing.Mood(R, S, cat);
            var box = new Rect(panel.x, panel.y, 276f, w);   // the panel without its bottom strip
            // tip texts are cached per cat and rebuilt only when a percentage changes
            if (!needTips.TryGetValue(catId, out var tips)) needTips[catId] = tips = new NeedTips();
            // First the shaped status panel, then the generic tooltip piece over the box without
            // its strip, and a plain GUI.Box only when the kit has neither.
            if (!StatusFrame(panel))
                if (!KitFrame(box, "ui_tooltip", default)) GUI.Box(box, GUIContent.none);
            for (int i = 0; i < 6; i++)
            {
                // Rows are 38 apart from 15 below the top, so the sixth 36 px token ends at 241,
                // inside the 254 px box.
                float y = panel.y + 15f + i * rowH;
                var token = new Rect(panel.x + 15f, y, 36f, 36f);
                RoundDisc(token, NeedAccents[i]);
                DrawIcon(new Rect(token.x + 3, token.y + 3, token.width - 6, token.height - 6), NeedIcons[i]);
                // The bar fills from 8 px after the token to 15 px short of the panel's right
                // edge.
                float x = token.xMax + 8f, bw = panel.xMax - 15f - x;
                var bar = new Rect(x, y + 8f, bw, 20f);
                float v = Mathf.Clamp01((float)needValues[i]);
                NeedBar(bar, v);
                int pct = Mathf.RoundToInt(v * 100f);
                // The string is rebuilt only when the rounded percent changes, not on every frame.
                if (tips.percent[i] != pct) { tips.percent[i] = pct; tips.text[i] = NeedNames[i] + " " + pct + " %"; }
                if (token.Contains(HudMouse) || bar.Contains(HudMouse)) tip = tips.text[i];
                // anchor on the selected cat's hunger bar
                if (catId == game.Interaction.SelectedCatId && i == 0) Anchor("cat.hunger", bar);
            }
            // The panel rect is added to labelRects.
            labelRects.Add(panel);
            if (catId == game.Interaction.SelectedCatId) Anchor("cat.status", panel);
        }

        /// <summary>Draws a kit piece stretched over a rect; false when the kit lacks it.</summary>
        bool KitImage(Rect r, string piece)
        {
            var t = Icon(piece);
            // Draws only on Repaint, but the result depends only on the texture, so callers branch
            // the same way on every event.
            if (t != null && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(r, t, ScaleMode.StretchToFill, true);
            return t != null;
        }

        /// <summary>Draws a kit piece nine-sliced over a rect: the borders keep the piece's scale
        /// (KitScales, or the one given) while the middle stretches; false when the kit lacks it,
        /// so callers draw their fallback.</summary>
        bool KitFrame(Rect r, string piece, Color? tint = null, float scale = 0f)
        {
            var t = Icon(piece);
            // As in KitImage, the return value does not depend on the event type.
            if (t == null || Event.current.type != EventType.Repaint) return t != null;
            // Scale comes from the caller if positive, else from KitScales, else 0.3.
            if (scale <= 0f) scale = KitScales.GetValueOrDefault(piece, 0.3f);
            var b = KitBorders.GetValueOrDefault(piece, new Vector4(0.2f, 0.2f, 0.2f, 0.2f));
            float tw = t.width, th = t.height;
            // Borders in texels: x and z are fractions of the width, y and w of the height. The
            // scale shrinks when the rect is smaller than its two borders.
            float left = b.x * tw, right = b.z * tw, top = b.y * th, bottom = b.w * th;
            // Example: a 100×60 texture with 20% borders has 20-texel sides and 12-texel top and
            // bottom. A 30×20 rect gives min(0.3, 0.75, 0.83) = 0.3, so corners draw 6×3.6 px. A
            // rect only 10 wide gives 0.25, so the borders meet exactly. Max(1, …) guards against
            // zero borders.
            float k = Mathf.Min(scale, r.width / Mathf.Max(1f, left + right), r.height / Mathf.Max(1f, top + bottom));
            // Screen and texel grid lines share their order, so cell (col, row) maps one onto the
            // other.
            float[] xs = { r.x, r.x + left * k, r.xMax - right * k, r.xMax };
            float[] us = { 0f, left, tw - right, tw };
            float[] ys = { r.y, r.y + top * k, r.yMax - bottom * k, r.yMax };
            float[] vs = { 0f, top, th - bottom, th };
            // The tint multiplies GUI.color, which is restored for whatever draws next.
            var prior = GUI.color;
            if (tint.HasValue) GUI.color = prior * tint.Value;
            for (int col = 0; col < 3; col++)
                for (int row = 0; row < 3; row++)
                    Slice(t, xs[col], xs[col + 1], ys[row], ys[row + 1], us[col], us[col + 1], vs[row], vs[row + 1], col < 2, row < 2);
            GUI.color = prior;
            return true;
        }

        /// <summary>Need bubble panel: the kit picture nine-sliced at a fixed scale, with the
        /// tail kept at the centre of the bottom edge.</summary>
        bool StatusFrame(Rect r)
        {
            var t = Icon("ui_status_panel");
            if (t == null || Event.current.type != EventType.Repaint) return t != null;
            float tw = t.width, th = t.height;
            // k is the smallest of PanelScale and the rect's width and height ratios, so a small
            // bubble shrinks its corners rather than overlapping them.
            float k = Mathf.Min(PanelScale, r.width / 230f, r.height / 180f);
            float corner = PanelCorner * k, bottom = PanelBottom * k, tail = TailHalf * k;
            float cx = r.center.x;
            float[] xs = { r.x, r.x + corner, r.xMax - corner, r.xMax };
            float[] us = { 0f, PanelCorner, tw - PanelCorner, tw };
            float[] ys = { r.y, r.y + corner, r.yMax - bottom, r.yMax };
            float[] vs = { 0f, PanelCorner, th - PanelBottom, th };
            // The top two rows use the usual three columns.
            for (int col = 0; col < 3; col++)
                for (int row = 0; row < 2; row++)
                    Slice(t, xs[col], xs[col + 1], ys[row], ys[row + 1], us[col], us[col + 1], vs[row], vs[row + 1], col < 2, true);
            // bottom band: corners, edges and the tail piece in the middle
            float[] bx = { r.x, r.x + corner, cx - tail, cx + tail, r.xMax - corner, r.xMax };
            // The bottom band maps the texture's centre strip, TailHalf each side, to a
            // fixed-width strip at the rect's centre, so the tail never stretches; only the two
            // edge pieces beside it do.
            float[] bu = { 0f, PanelCorner, tw * 0.5f - TailHalf, tw * 0.5f + TailHalf, tw - PanelCorner, tw };
            for (int col = 0; col < 5; col++)
                Slice(t, bx[col], bx[col + 1], ys[2], ys[3], bu[col], bu[col + 1], vs[2], vs[3], col < 4, false);
            return true;
        }

        /// <summary>One piece of a sliced texture (texel coordinates from the top left); grows a
        /// pixel where it meets the next piece so no seam shows.</summary>
        static void Slice(Texture2D tex, float x0, float x1, float y0, float y1, float u0, float u1, float v0, float v1, bool growX, bool growY)
        {
            // Growing by one pixel overlaps the next piece and hides seams.
            var r = new Rect(x0, y0, x1 - x0 + (growX ? 1f : 0f), y1 - y0 + (growY ? 1f : 0f));
            // Empty or inverted pieces, from a rect smaller than its borders, are skipped.
            if (r.width <= 0f || r.height <= 0f || u1 <= u0 || v1 <= v0) return;
            float w = tex.width, h = tex.height;
            u0 += 0.5f; u1 -= 0.5f; v0 += 0.5f; v1 -= 0.5f;   // half-texel inset against bleeding
            // Texture coordinates count from the bottom, so v is flipped. With h = 100 and v
            // 0..20, the inset gives 0.5..19.5 and a coordinate rect at y 0.805, height 0.19.
            GUI.DrawTextureWithTexCoords(r, tex, new Rect(u0 / w, 1f - v1 / h, (u1 - u0) / w, (v1 - v0) / h), true);
        }

        void NeedBar(Rect bar, float v)
        {
            // Above 0.6 is green, above 0.3 yellow, otherwise red; exactly 0.3 is red.
            string fill = v > 0.6f ? "ui_status_green" : (v > 0.3f ? "ui_status_yellow" : "ui_status_red");
            if (KitFrame(bar, "ui_status_track"))
            {
                // the fill is never narrower than its height, so its rounded ends keep their shape
                if (v > 0.02f) KitFrame(new Rect(bar.x, bar.y, Mathf.Max(bar.height, bar.width * v), bar.height), fill);
                return;
            }
            // without the kit: flat bars
            if (Event.current.type != EventType.Repaint) return;
            var prior = GUI.color;
            GUI.color = new Color(0.25f, 0.18f, 0.22f, 0.35f);
            GUI.DrawTexture(bar, Texture2D.whiteTexture);
            // Same thresholds as the kit pieces.
            GUI.color = v > 0.6f ? Palette.Hex("#6cc04a") : (v > 0.3f ? Palette.Hex("#e8b830") : Palette.Hex("#d9503a"));
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * v, bar.height), Texture2D.whiteTexture);
            GUI.color = prior;
        }

        /// <summary>A kit progress bar filled 0..1, its fill tinted when a colour is given; a paper
        /// bar where the kit lacks the pieces.</summary>
        void KitBar(Rect r, float fill, Color? colour = null)
        {
            float v = Mathf.Clamp01(fill);
            if (KitFrame(r, "ui_bar"))
            {
                // As in NeedBar, the fill is never narrower than its height.
                if (v > 0.02f) KitFrame(new Rect(r.x, r.y, Mathf.Max(r.height, r.width * v), r.height), "ui_bar_fill", colour);
                return;
            }
            // Without the ui_bar piece, the paper bar is used, in Good unless a colour was given.
            PaperBar(r, v, colour ?? Good);
        }

        /// <summary>A short count on the kit's badge piece, or on a cream pill with an ink rim.</summary>
        void KitBadge(Rect r, string text)
        {
            if (!KitFrame(r, "ui_badge")) MockBox(r, Cream, Ink, 2f, r.height * 0.5f);
            // Text is 55% of the badge height, at least 11. A 16 px badge gets 11, and a 40 px one
            // gets 22.
            CentredText(r, text, KitLabel(Mathf.Max(11, Mathf.RoundToInt(r.height * 0.55f)), BoldFont, TextAnchor.MiddleCenter, true));
        }

        /// <summary>Icon texture from Resources/HUD, cached by id (a missing one is cached as
        /// null as well).</summary>
        UnityEngine.Texture2D Icon(string id)
        {
            // Null or empty ids return null without touching the cache.
            if (string.IsNullOrEmpty(id)) return null;
            // A failed load is cached as null too, so a missing icon is not reloaded every frame.
            if (!icons.TryGetValue(id, out var t)) icons[id] = t = Resources.Load<Texture2D>("HUD/" + id);
            return t;
        }

        /// <summary>Cream paper with an ink edge: a 48 px rounded square with a light grain,
        /// generated in code.</summary>
        static Texture2D MakePaper(Color fill, Color edge, float line)
        {
            // A 48-px square with corner radius 11.
            const int n = 48; const float rr = 11f;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // ex and ey are the distances from a pixel centre to the core square 12..36;
                    // both are zero inside it.
                    float ex = Mathf.Max(0f, Mathf.Max(12 - x - 0.5f, x + 0.5f - 36f));
                    float ey = Mathf.Max(0f, Mathf.Max(12 - y - 0.5f, y + 0.5f - 36f));
                    // Signed distance to the rounded outline, which lies 1 px in from the texture
                    // border. Pixel x = 0, y = 24 gives ex 11.5 and d 0.5, so it is transparent.
                    float d = Mathf.Sqrt(ex * ex + ey * ey) - rr;
                    // Coverage for anti-aliasing: 1 a half pixel inside the outline, 0 a half
                    // pixel outside.
                    float inside = Mathf.Clamp01(0.5f - d);
                    float rim = Mathf.Min(Mathf.Min(x + 0.5f, n - x - 0.5f), Mathf.Min(y + 0.5f, n - y - 0.5f));
                    Color c = d > -line || (ex == 0 && ey == 0 && rim < line + 1) ? edge : fill;
                    // Perlin grain darkens by at most 3.5%.
                    float grain = 1f - 0.035f * Mathf.PerlinNoise(x * 0.37f, y * 0.41f);
                    px[y * n + x] = new Color(c.r * grain, c.g * grain, c.b * grain, inside * c.a);
                }
            // No mipmaps. Passing true frees the CPU copy, so the pixels cannot be read back
            // afterwards.
            t.SetPixels32(px); t.Apply(false, true);
            return t;
        }
    }
}
