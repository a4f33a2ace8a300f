/*
 * Draws the options menu, the needs panel over cats, and the paper-style textures and icons the
 * HUD is built from, all with immediate-mode GUI. OptionsScreen lays out the tab column and hands
 * a content pane to one of four tab methods; each tab reads a GameSettings field, draws a control,
 * and writes back only when the value changed. Sliders call Apply and set settingsDirty, while
 * checkboxes and choice strips call Save at once. Shared fields such as optionsTab, rebinding, tip
 * and menuNotice carry state between frames. PaperStyles has to run before DrawIcon's fallback
 * label, which copies numberSmall.
 */
using System;
using System.Collections.Generic;
using Rallefen.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;

namespace Rallefen.Game
{
    public sealed partial class Hud : MonoBehaviour
    {
        void OptionsScreen()
        {
            // Shared card, bigger than the rest: it holds a list of settings and explains each
            // one, and the sections below talk to the services directly.
            Rect card = MenuCard(Mathf.Min(1260f, vw - 60f), Mathf.Min(840f, vh - 60f));
            float x = card.x + 22, y = card.y + 24f, tabW = 270f;
            for (int i = 0; i < TabNames.Length; i++)
            {
                // Choosing a tab also clears a pending key capture and any notice, so a
                // half-finished rebind cannot carry over into another tab.
                if (MenuButton(new Rect(x, y, tabW, 66), TabIcons[i], TabNames[i], null, true, menuTab, optionsTab == i))
                {
                    optionsTab = i; rebinding = null; menuNotice = null;
                }
                y += 76f;
            }
            // The reset has a branch for tabs 0 to 2 only, so on the content tab it does nothing;
            // only the key reset posts a notice.
            if (MenuButton(new Rect(x, card.yMax - 160f, tabW, 56), "menu_new", "Restablecer",
                    "Vuelve a los valores de fábrica de esta pestaña", true, menuTab, false))
            {
                if (optionsTab == 0) GameSettings.ResetSound();
                else if (optionsTab == 1) GameSettings.ResetDisplay();
                else if (optionsTab == 2) { GameSettings.ResetKeys(); MenuNotice("Teclas de fábrica."); }
            }
            if (MenuButton(new Rect(x, card.yMax - 92f, tabW, 68), "menu_back", "Volver", "Esc")) MenuBack();

            // The pink strip: a rule between the tab column and the settings.
            GUI.DrawTexture(new Rect(card.x + tabW + 44f, card.y + 24f, 2f, card.height - 48f),
                Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
                new Color(Ink.r, Ink.g, Ink.b, 0.25f), 0f, 0f);

            // The pane starts 70 px right of the tab column and keeps a 30 px right margin; with a
            // 1260 px card it is 1260 - 270 - 100 = 890 px wide.
            Rect pane = new Rect(card.x + tabW + 70f, card.y + 24f, card.width - tabW - 100f, card.height - 48f);
            GUI.Label(new Rect(pane.x, pane.y, pane.width, 40f), TabNames[optionsTab], menuHeading);
            float py = pane.y + 62f;
            switch (optionsTab)
            {
                case 0: SoundTab(pane, py); break;
                case 1: DisplayTab(pane, py); break;
                case 2: ControlsTab(pane, py); break;
                case 3: ContentTab(pane, py); break;
            }
            MenuNoticeLine(new Rect(pane.x, card.yMax - 52f, pane.width, 30f), Ink);
        }

        /// <summary>
        /// Each VolumeRow takes y by reference and moves it down 84 px, so the rows stack in call
        /// order.
        /// </summary>
        void SoundTab(Rect pane, float y)
        {
            VolumeRow(pane, ref y, "menu_volume", "General", ref GameSettings.Master, "El volumen de todo el juego");
            // The tooltip names the playing track when the music service has one, and a fixed
            // description otherwise.
            VolumeRow(pane, ref y, "menu_music", "Música",
                ref GameSettings.Music, game.Music != null && game.Music.Track != null
                    ? "Suena: " + game.Music.Track : "La música de fondo del juego");
            VolumeRow(pane, ref y, "menu_effects", "Efectos de sonido",
                ref GameSettings.Effects, "Las páginas del álbum y los efectos de la casa");
            // After this call y is 84 px past this row's top, so the Probar button placed at y -
            // 70 sits 14 px into this last row at its right edge.
            VolumeRow(pane, ref y, "menu_voices", "Voces de los gatos",
                ref GameSettings.Voices, "Se oye más el gato que mira a la cámara, y nunca todos a la vez");
            // Preview the NEW volume: operate may run from the menu with the scene city idle, and
            // the dial you just moved is the thing you want to hear.
            if (GUI.Button(new Rect(pane.xMax - 150f, y - 70f, 150f, 50f), "Probar", keyCap))
                game.Audio.Preview();
            y += 14f;
            DrawIcon(new Rect(pane.x, y + 4f, 52f, 52f), "menu_mute");
            bool mute = PaperCheck(new Rect(pane.x + 70f, y, 460f, 60f), GameSettings.Mute, "Silenciar todo");
            // Unlike the sliders, the mute box saves at once instead of only applying and marking
            // settings dirty.
            if (mute != GameSettings.Mute) { GameSettings.Mute = mute; GameSettings.Save(); }
        }

        /// <summary>
        /// Layout: 52 px icon, 250 px label from +70, slider from +330, and 260 px kept on the
        /// right for the percentage. With an 890 px pane the slider is 890 - 70 - 250 - 260 = 310
        /// px wide and the percentage starts at 330 + 310 + 24 = 664.
        /// </summary>
        void VolumeRow(Rect pane, ref float y, string icon, string text, ref float value, string tooltip)
        {
            Rect row = new Rect(pane.x, y, pane.width, 60f);
            DrawIcon(new Rect(row.x, row.y + 4f, 52f, 52f), icon);
            GUI.Label(new Rect(row.x + 70f, row.y, 250f, 60f), text,
                new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft });
            // Hovering anywhere on the row, not only the slider, sets the shared tip.
            if (row.Contains(Event.current.mousePosition)) tip = tooltip;
            float sw = row.width - 70f - 250f - 260f;
            float v = PaperSlider(new Rect(row.x + 330f, row.y + 22f, sw, 18f), value, 0f, 1f);
            // The readout rounds the slider value to a whole percentage, so 0.456 shows as "46 %".
            GUI.Label(new Rect(row.x + 330f + sw + 24f, row.y, 80f, 60f), Mathf.RoundToInt(v * 100f) + " %",
                new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold });
            // value is a reference to the GameSettings field itself. Approximately keeps tiny
            // float drift from re-applying every frame, and a change is applied live and marked
            // dirty rather than saved here.
            if (!Mathf.Approximately(v, value)) { value = v; settingsDirty = true; GameSettings.Apply(); }
            y += 84f;
        }

        void DisplayTab(Rect pane, float y)
        {
            // Every mode other than Windowed counts as full screen, so exclusive and borderless
            // modes both show the box ticked.
            bool full = Screen.fullScreenMode != FullScreenMode.Windowed;
            bool f = PaperCheck(new Rect(pane.x, y, 520f, 58f), full, "Pantalla completa");
            // In demo mode the box still draws but changes are ignored; turning it on picks
            // borderless FullScreenWindow. The state lives in Screen, not in GameSettings.
            if (f != full && !game.demo) Screen.fullScreenMode = f ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            bool vsync = PaperCheck(new Rect(pane.x + 540f, y, pane.width - 540f, 58f), GameSettings.VSync, "Sincronización vertical",
                "Evita cortes en la imagen");
            if (vsync != GameSettings.VSync) { GameSettings.VSync = vsync; GameSettings.Save(); }
            y += 66f;
            GUI.Label(new Rect(pane.x, y, 330f, 58f), "Imágenes por segundo", new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft });
            // IndexOf gives -1 when the stored limit is not one of FpsChoices.
            int fpsi = Array.IndexOf(GameSettings.FpsChoices, GameSettings.FpsLimit);
            // An unlisted limit is shown as the third choice, "120".
            int fpsn = Segments(new Rect(pane.x + 330f, y + 6f, pane.width - 330f, 46f),
                new[]{"30","60","120","Sin límite"}, fpsi < 0 ? 2 : fpsi);
            // When fpsi is -1, any index Segments returns other than -1 differs from it, so an
            // unlisted limit is replaced by a listed one and saved.
            if (fpsn != fpsi) { GameSettings.FpsLimit = GameSettings.FpsChoices[fpsn]; GameSettings.Save(); }
            y += 66f;
            GUI.Label(new Rect(pane.x, y, 330f, 58f), "Tamaño de la interfaz", new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft });
            // Same pattern as the frame limit: an unlisted scale shows as "100 %" and is then
            // replaced by a listed value and saved.
            int ui = Array.IndexOf(GameSettings.UiScaleChoices, GameSettings.UiScale);
            int un = Segments(new Rect(pane.x + 330f, y + 6f, pane.width - 330f, 46f),
                new[] { "90 %", "100 %", "115 %", "130 %", "150 %" }, ui < 0 ? 1 : ui);
            if (un != ui) { GameSettings.UiScale = GameSettings.UiScaleChoices[un]; GameSettings.Save(); }
            y += 76f;

            bool fx = PaperCheck(new Rect(pane.x, y, pane.width, 58f), GameSettings.PostFx,
                "Efectos de imagen (color y luces suaves que no queman)", "Tonos, color y exposición de la escena");
            if (fx != GameSettings.PostFx) { GameSettings.PostFx = fx; GameSettings.Save(); }
            y += 66f;
            // Bloom and vignette are indented under the post effects box, and PostFx is passed to
            // them. The brightness label below is dimmed to 40 % alpha when PostFx is off.
            bool bloom = PaperCheck(new Rect(pane.x + 30f, y, 500f, 58f), GameSettings.Bloom, "Brillo en las luces",
                "Bloom suave en las luces fuertes", GameSettings.PostFx);
            if (bloom != GameSettings.Bloom) { GameSettings.Bloom = bloom; GameSettings.Save(); }
            bool vig = PaperCheck(new Rect(pane.x + 540f, y, pane.width - 540f, 58f), GameSettings.Vignette, "Bordes oscuros",
                "Viñeta", GameSettings.PostFx);
            if (vig != GameSettings.Vignette) { GameSettings.Vignette = vig; GameSettings.Save(); }
            y += 66f;
            GUI.Label(new Rect(pane.x + 30f, y, 300f, 58f), "Brillo de la escena",
                new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft,
                    normal = { textColor = GameSettings.PostFx ? Ink : new Color(Ink.r, Ink.g, Ink.b, 0.4f) } });
            float bright = PaperSlider(new Rect(pane.x + 330f, y + 20f, pane.width - 450f, 18f),
                GameSettings.Brightness, -1f, 1f, GameSettings.PostFx);
            // The sign is written by hand with a typographic minus, so -0.25 shows "−25 %" and 0
            // shows "+0 %".
            GUI.Label(new Rect(pane.xMax - 96f, y, 96f, 58f),
                (bright >= 0 ? "+" : "−") + Mathf.RoundToInt(Mathf.Abs(bright) * 100f) + " %",
                new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold });
            // Brightness follows the slider path: applied live and marked dirty, not saved here.
            if (!Mathf.Approximately(bright, GameSettings.Brightness))
            { GameSettings.Brightness = bright; settingsDirty = true; GameSettings.Apply(); }
            y += 76f;
            bool shd = PaperCheck(new Rect(pane.x, y, pane.width, 58f), GameSettings.Shadows, "Sombras",
                "Apagarlas ayuda en equipos lentos");
            if (shd != GameSettings.Shadows) { GameSettings.Shadows = shd; GameSettings.Save(); }
        }

        /// Binding screen. What a key is called on this keyboard is answered by GameSettings.KeyName.
        void ControlsTab(Rect pane, float y)
        {
            // Actions appear in the enumeration order of ActionNames' keys.
            List<GameAction> all = new List<GameAction>(GameSettings.ActionNames.Keys);
            // per is the count divided by two, rounded up, so the left column is the longer one; 9
            // actions give per = 5, with items 0–4 on the left and 5–8 on the right.
            int per = (all.Count + 1) / 2;               // two columns
            float colW = (pane.width - 40f) * 0.5f;
            for (int i = 0; i < all.Count; i++)
            {
                GameAction a = all[i];
                // i / per picks the column and i % per the row, 54 px apart.
                float cx = pane.x + (i / per) * (colW + 40f), cy = y + (i % per) * 54f;
                GUI.Label(new Rect(cx, cy, colW - 150f, 48f), GameSettings.ActionNames[a],
                    new GUIStyle(menuText) { fontSize = 18, alignment = TextAnchor.MiddleLeft });
                Rect cap = new Rect(cx + colW - 140f, cy + 4f, 140f, 42f);
                uiRects.Add(cap);
                bool waiting = rebinding == a;
                // The toggle returns a new state only when clicked. Clicking the waiting cap
                // cancels the capture, and clicking another cap moves the capture to that action,
                // so only one action waits at a time. Storing the new key is done elsewhere,
                // through BindKey.
                if (GUI.Toggle(cap, waiting, waiting ? "Pulsa una tecla" : GameSettings.KeyName(GameSettings.KeyOf(a)), keyCap) != waiting)
                    rebinding = waiting ? (GameAction?)null : a;
                if (cap.Contains(Event.current.mousePosition))
                    tip = waiting ? "Pulsa la tecla nueva (Esc cancela)" : "Clic para cambiar la tecla";
            }
            // y moves below the left column, which is the taller one.
            y += per * 54f + 18f;
            DrawIcon(new Rect(pane.x, y + 6f, 56f, 56f), "menu_mouse");
            GUI.Label(new Rect(pane.x + 72f, y, pane.width - 72f, 110f),
                "Clic izquierdo: elegir, y arrastrar gatos.  Clic derecho y arrastrar: girar la cámara.  Rueda: acercar (al colocar un mueble, lo gira).  Botón central: desplazar.\n" +
                "Las flechas también mueven la cámara.  Esc cierra lo que esté abierto y abre la pausa.",
                new GUIStyle(menuSmall) { fontSize = 16 });
        }

        void ContentTab(Rect pane, float y)
        {
            DrawIcon(new Rect(pane.x, y, 72f, 72f), "menu_content");
            GUI.Label(new Rect(pane.x + 90f, y, pane.width - 90f, 90f),
                "Rallefen tiene humor pícaro para adultos y escenas cómicas de cría entre gatos, sugeridas y sin desnudos.", menuText);
            y += 110f;
            if (GameSettings.Adult)
            {
                // The box is ticked when safeBreeding is false, so ticked means the suggestive
                // scenes are shown.
                bool seen = PaperCheck(new Rect(pane.x, y, pane.width, 58f), !S.safeBreeding, "Escenas de cría pícaras");
                // Because the box was drawn with !safeBreeding, seen equals safeBreeding only when
                // the user just flipped it. For example, with safe on the box draws unticked;
                // ticking gives seen = true, which equals safe, so the backend is told
                // SetSafeBreeding(false).
                if (seen == S.safeBreeding) game.Backend.SetSafeBreeding(!seen);
                GUI.Label(new Rect(pane.x + 54f, y + 58f, pane.width - 54f, 50f),
                    "Apagadas, los gatos juegan y se esconden tras la cortina del amor.", menuSmall);
            }
            else
            {
                DrawIcon(new Rect(pane.x, y + 6f, 44f, 44f), "lock");
                GUI.Label(new Rect(pane.x + 58f, y, pane.width - 58f, 60f),
                    "En este equipo las escenas de cría se muestran con la cortina del amor.",
                    new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft });
            }
            y += 130f;
            DrawIcon(new Rect(pane.x, y, 56f, 56f), "menu_language");
            GUI.Label(new Rect(pane.x + 72f, y, 400f, 56f), "Idioma: Español",
                new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft });
            GUI.Label(new Rect(pane.x + 72f, y + 46f, pane.width - 72f, 30f), "Más idiomas más adelante.", menuSmall);
            y += 110f;
            GUI.Label(new Rect(pane.x, y, pane.width, 60f),
                "La fecha de nacimiento no se guarda: el juego solo recuerda qué versión de las escenas mostrar.", menuSmall);
        }

        // --- Demo drivers -----------------------------------------------------
        public void DemoAgeDate(string day, string month, string year)
        { birthDay = day; birthMonth = month; birthYear = year; }
        /// <summary>
        /// The demo drivers set the same fields a user's clicks would, and DemoBind goes through
        /// BindKey like a live capture.
        /// </summary>
        public void DemoOptionsTab(int tab) { optionsTab = tab; }
        public void DemoRebind(GameAction? a) { rebinding = a; }
        public void DemoBind(GameAction a, Key k) { BindKey(a, k); }
        public void DemoBack() { MenuBack(); }
        public void DemoClose() { CloseMenu(); }

        // --- Needs bubbles ----------------------------------------------------

        void NeedsBubbles(Camera cam, float right)
        {
            // At most two panels are drawn: the selected cat and, if it is a different cat, the
            // hovered one.
            string selected = game.Interaction.SelectedCatId, hover = game.Interaction.HoverCatId;
            if (selected != null) NeedsBubble(cam, selected, right);
            if (hover != null && hover != selected) NeedsBubble(cam, hover, right);
        }

        void NeedsBubble(Camera cam, string catId, float right)
        {
            // The cat is found by a linear search of the cat list by id.
            CatInstance c = S.cats.Find(x => x.id == catId);
            CatCrowd.Agent agent = game.Crowd.Get(catId);
            // Nothing is drawn for an unknown cat, a missing or inactive crowd object, or a cat
            // with no moduleId.
            if (c == null || agent == null || agent.go == null || !agent.go.activeInHierarchy
                || c.moduleId == null) return;
            // The anchor point is 1.15 world units above the agent's position.
            Vector3 head = cam.WorldToScreenPoint(agent.go.transform.position + Vector3.up * 1.15f);
            // A point behind the camera has z ≤ 0 and would project to a mirrored spot, so the
            // panel is skipped.
            if (head.z <= 0f) return;
            Vector2 s = ToGui(head);
            // One framed panel with the six needs drawn on top of it: an icon slot and a bar each.
            const float H = 176f, arrow = 14.8f;
            // The panel is 196 px wide and centred on the head. Its 176 px body plus the 14.8 px
            // tail end 2 px above the head point.
            Rect panel = new Rect(s.x - 98f, s.y - 2f - H - arrow, 196f, H + arrow);
            // The panel is not clamped: if it would cross the right limit or come within 70 px of
            // the top, it is not drawn.
            if (panel.xMax > right || panel.y < 70f) return;
            // needValues is a shared buffer filled again on every call. Four needs are computed by
            // Wellbeing, and hygiene and fun are read straight from the cat.
            needValues[0] = Wellbeing.Hunger(R, S, c);
            needValues[1] = Wellbeing.Thirst(R, S, c);
            needValues[2] = Wellbeing.Energy(R, S, c);
            needValues[3] = c.hygiene;
            needValues[4] = c.fun;
            needValues[5] = Wellbeing.Mood(R, S, c);
            Rect body = new Rect(panel.x, panel.y, 196f, H);
            // Fallback chain: the sliced status panel with its tail, then the kit tooltip frame on
            // the body only, then a default box.
            if (!StatusFrame(panel) && !KitFrame(body, "ui_tooltip"))
                GUI.Box(body, GUIContent.none);
            for (int k = 0; k < 6; k++)
            {
                // Rows are 25 px apart from 15 px down, so the sixth row's 24 px icon ends at 164,
                // inside the 176 px body.
                float ly = panel.y + 15f + k * 25f;
                Rect icon = new Rect(panel.x + 15f, ly, 24f, 24f);
                KitImage(icon, "ui_status_slot");
                DrawIcon(new Rect(icon.x + 3f, icon.y + 3f, icon.width - 6f, icon.height - 6f), NeedIcons[k]);
                float bx = icon.xMax + 8f;
                // The bar runs from 8 px after the icon to 15 px short of the right edge: 196 - 15
                // - 47 = 134 px.
                NeedBar(new Rect(bx, ly + 5.5f, panel.xMax - 15f - bx, 13f), Mathf.Clamp01((float)needValues[k]));
            }
            labelRects.Add(panel);
            // Only the selected cat's panel is published as the "cat.status" anchor.
            if (catId == game.Interaction.SelectedCatId) Anchor("cat.status", panel);
        }

        /// <summary>
        /// The limits are strict: exactly 0.6 is yellow and exactly 0.3 is red.
        /// </summary>
        void NeedBar(Rect bar, float v)
        {
            // Fill colour by range: green -> yellow -> red.
            string fill = v > 0.6f ? "ui_status_green" : v > 0.3f ? "ui_status_yellow" : "ui_status_red";
            if (KitFrame(bar, "ui_status_track"))
            {
                // The fill is never narrower than the bar is tall.
                if (v > 0.02f) KitFrame(new Rect(bar.x, bar.y, Mathf.Max(bar.height, bar.width * v), bar.height), fill);
                return;
            }
            // The flat-colour fallback draws only during Repaint, and its fill has no minimum
            // width.
            if (Event.current.type != EventType.Repaint) return;
            Color was = GUI.color;
            GUI.color = new Color(0.25f, 0.18f, 0.22f, 0.35f);
            GUI.DrawTexture(bar, Texture2D.whiteTexture);
            GUI.color = v > 0.6f ? Palette.Hex("#6cc04a") : v > 0.3f ? Palette.Hex("#e8b830") : Palette.Hex("#d9503a");
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * v, bar.height), Texture2D.whiteTexture);
            GUI.color = was;
        }

        /// A kit piece by name ("ui_status_slot", ...), stretched to the target rect;
        /// false when the piece is absent so callers can draw a fallback.
        bool KitImage(Rect r, string piece)
        {
            Texture2D tex = Kit(piece);
            // The texture is drawn only on Repaint, but the return value depends only on whether
            // it exists. Callers therefore pick the same branch on every GUI event.
            if (tex != null && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(r, tex, ScaleMode.StretchToFill, true);
            return tex != null;
        }

        /// Status frame: the kit's panel with its tail, drawn in slices so corners and
        /// tail keep their proportions while the body stretches to the rect.
        bool StatusFrame(Rect r)
        {
            Texture2D tex = Kit("ui_status_panel");
            // Like KitImage, this reports whether the panel exists, even on events where nothing
            // is drawn.
            if (tex == null || Event.current.type != EventType.Repaint) return tex != null;
            float iw = tex.width, ih = tex.height;
            // The scale never exceeds PanelScale and shrinks so the corners fit a 230×180
            // reference. For the 196×190.8 needs panel, 196 / 230 ≈ 0.852 is the smaller ratio.
            float scale = Mathf.Min(PanelScale, r.width / 230f, r.height / 180f);
            // cs is the on-screen corner size, px is the height of the bottom band that holds the
            // tail, and tq is half the tail's width.
            float cs = PanelCorner * scale, px = PanelBottom * scale, tq = TailHalf * scale;
            float cx = r.center.x;
            // x, y are screen cut lines and u, v the matching texture pixel lines; only the cut
            // lines scale, so corners keep their proportions.
            float[] x = { r.x, r.x + cs, r.xMax - cs, r.xMax };
            float[] u = { 0f, PanelCorner, iw - PanelCorner, iw };
            float[] y = { r.y, r.y + cs, r.yMax - px, r.yMax };
            float[] v = { 0f, PanelCorner, ih - PanelBottom, ih };
            // Body: three columns by two rows.
            for (int a = 0; a < 3; a++) for (int b = 0; b < 2; b++)
                Slice(tex, x[a], x[a + 1], y[b], y[b + 1], u[a], u[a + 1], v[b], v[b + 1], a < 2, true);
            // Bottom row: the tail gets its own centre columns.
            float[] x2 = { r.x, r.x + cs, cx - tq, cx + tq, r.xMax - cs, r.xMax };
            // The tail is cut from the texture's horizontal centre and placed at the rect's
            // centre, so it stays centred however wide the rect is.
            float[] u2 = { 0f, PanelCorner, iw * 0.5f - TailHalf, iw * 0.5f + TailHalf, iw - PanelCorner, iw };
            // The bottom row has five cells, the edge, the tail and the stretched pieces between.
            // growY is false because nothing lies below it, and the last column never grows.
            for (int a = 0; a < 5; a++)
                Slice(tex, x2[a], x2[a + 1], y[2], y[3], u2[a], u2[a + 1], v[2], v[3], a < 4, false);
            return true;
        }

        /// One slice cell: rect (x0,y0)-(x1,y1) on screen, texture pixels u0..u1
        /// and v0..v1 counted from the top and flipped into the bottom-left uvRect.
        /// growX/growY add one pixel so the cell overlaps its neighbour.
        static void Slice(Texture2D tex, float x0, float x1, float y0, float y1,
            float u0, float u1, float v0, float v1, bool growX, bool growY)
        {
            // The extra pixel overlaps the next cell to hide seams between neighbouring slices.
            Rect r = new Rect(x0, y0, x1 - x0 + (growX ? 1f : 0f), y1 - y0 + (growY ? 1f : 0f));
            // Cells that collapse, for example when corners are wider than a narrow rect, are
            // skipped.
            if (r.width <= 0f || r.height <= 0f || u1 <= u0 || v1 <= v0) return;
            float iw = tex.width, ih = tex.height;
            // Half-texel inset on every edge keeps bilinear sampling inside the cell.
            u0 += 0.5f; u1 -= 0.5f; v0 += 0.5f; v1 -= 0.5f;
            // uvRect has its origin at the bottom-left. For ih = 64 and v 0..16, the inset gives
            // 0.5..15.5, so y = 1 - 15.5/64 ≈ 0.758 and height = 15/64.
            GUI.DrawTextureWithTexCoords(r, tex,
                new Rect(u0 / iw, 1f - v1 / ih, (u1 - u0) / iw, (v1 - v0) / ih),
                true);
        }
        // --- 2D icons -----------------------------------------------------

        Texture2D Icon(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            Texture2D t;
            // Whatever Resources.Load returns is cached, null included, so a missing icon is
            // looked up on disk only once per id.
            if (!icons.TryGetValue(id, out t)) icons[id] = t = Resources.Load<Texture2D>("HUD/" + id);
            return t;
        }

        static Texture2D MakePaper(Color fill, Color edge, float line)
        {
            // A 48×48 procedural paper tile with no mipmaps; clamp wrap keeps the edges from
            // sampling the opposite side.
            Texture2D t = new Texture2D(48, 48, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[48 * 48];
            // A rounded rectangle outlined with `line` pixels of ink, under a faint grain.
            const float hx = 12f, hy = 12f, r = 11f;
            for (int y = 0; y < 48; y++) for (int x = 0; x < 48; x++)
            {
                // dx and dy are the distances outside the inner square 12..36, so d is the signed
                // distance to a rounded rectangle of radius 11. At x = 0, dx = 11.5 and d = 0.5,
                // which gives transparent; at x = 1, d = -0.5, which is opaque. This leaves a 1 px
                // clear margin.
                float dx = Mathf.Max(0f, Mathf.Max(hx - (x + .5f), (x + .5f) - (48 - hx)));
                float dy = Mathf.Max(0f, Mathf.Max(hy - (y + .5f), (y + .5f) - (48 - hy)));
                float d = Mathf.Sqrt(dx * dx + dy * dy) - r;
                float edgeX = Mathf.Min(x + .5f, 48 - x - .5f);
                float edgeY = Mathf.Min(y + .5f, 48 - y - .5f);
                float darker = Mathf.Min(edgeX, edgeY);
                // shape gives about one pixel of antialiased edge around d = 0.5.
                float shape = Mathf.Clamp01(.5f - d);
                // Pixels within line of the outline are inked with the edge colour.
                bool pen = d > -line || (dx == 0 && dy == 0 && darker < line + 1f);
                Color c = pen ? edge : fill;
                // Perlin grain darkens the colour by up to 3.5 %, and alpha takes the shape
                // coverage.
                float grain = 1f - .035f * Mathf.PerlinNoise(x * .37f, y * .41f);
                px[y * 48 + x] = new Color(c.r * grain, c.g * grain, c.b * grain, shape * c.a);
            }
            t.SetPixels32(px);
            // Apply uploads without mipmaps and frees the CPU copy, so the pixels cannot be read
            // back later.
            t.Apply(false, true);
            return t;
        }

        void PaperStyles()
        {
            // The styles are built once; paperCard being set marks that done. The method reads and
            // changes GUI.skin, so it runs from OnGUI.
            if (paperCard != null) return;
            // The card and the tag use their HUD art when it is there and drawn paper otherwise;
            // buttons are always drawn paper.
            Texture2D card = Icon("paper_card"), tag = Icon("paper_tag");
            // Art borders are 60 px. The generated 48 px tile uses 16, leaving a 16 px centre to
            // stretch.
            paperCard = new GUIStyle(GUI.skin.box)
            {
                border = card != null ? new RectOffset(60, 60, 60, 60) : new RectOffset(16, 16, 16, 16),
                padding = new RectOffset(10, 10, 8, 8),
            };
            paperCard.normal.background = card != null ? card : MakePaper(Cream, Ink, 2.2f);
            paperCard.normal.textColor = Ink;
            // The tag copies the card style and changes only its border and background.
            paperTag = new GUIStyle(paperCard)
            {
                border = tag != null ? new RectOffset(30, 30, 30, 30) : new RectOffset(16, 16, 16, 16),
            };
            paperTag.normal.background = tag != null ? tag : MakePaper(Cream, Ink, 2f);

            paperButton = new GUIStyle(GUI.skin.button)
            {
                border = new RectOffset(16, 16, 16, 16),
                fontSize = 15,
                wordWrap = true
            };
            // Each state gets its own generated texture; since this method runs once, these
            // textures are created once.
            paperButton.normal.background = MakePaper(Cream, Ink, 2f);
            paperButton.hover.background = MakePaper(new Color(.99f, .93f, .80f), Ink, 2f);
            paperButton.active.background = MakePaper(new Color(.96f, .86f, .62f), Ink, 2.4f);
            // A latched toggle gets its own, warmer fill.
            paperButton.onNormal.background = MakePaper(new Color(.98f, .85f, .5f), Ink, 2.6f);
            // Hovering a latched toggle keeps the latched fill, and pressing it shows the normal
            // pressed fill.
            paperButton.onHover.background = paperButton.onNormal.background;
            paperButton.onActive.background = paperButton.active.background;
            foreach (GUIStyleState st in new[]
                     { paperButton.normal, paperButton.hover, paperButton.active,
                       paperButton.onNormal, paperButton.onHover, paperButton.onActive }) st.textColor = Ink;

            // paperOn looks latched even in its normal state, for buttons drawn as already
            // selected.
            paperOn = new GUIStyle(paperButton);
            paperOn.normal.background = paperButton.onNormal.background;

            // Overflow clipping lets numbers spill past their rect instead of being cut off.
            number = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow };
            number.normal.textColor = Ink;
            numberSmall = new GUIStyle(number) { fontSize = 15 };

            // The hover tip uses the tag's frame.
            tipStyle = new GUIStyle(paperTag)
            {
                fontSize = 15, wordWrap = true, alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(12, 12, 8, 8)
            };
            tipStyle.normal.textColor = Ink;

            // The default skin, restyled to match.
            GUISkin s = GUI.skin;
            // The default skin is changed in place, so every later control drawn with the default
            // styles takes the paper look.
            s.box.normal.background = MakePaper(new Color(.97f, .93f, .85f), new Color(Ink.r, Ink.g, Ink.b, .55f), 1.4f);
            s.box.border = new RectOffset(16, 16, 16, 16);
            s.box.normal.textColor = Ink;
            foreach (GUIStyleState st in new[] { s.button.normal, s.button.hover, s.button.active, s.button.onNormal, s.button.onHover, s.button.onActive }) st.textColor = Ink;
            s.button.normal.background = paperButton.normal.background;
            s.button.hover.background = paperButton.hover.background;
            s.button.active.background = paperButton.active.background;
            s.button.onNormal.background = paperButton.onNormal.background;   // a Toggle latched on
            s.button.onHover.background = paperButton.onNormal.background;
            s.button.border = new RectOffset(16, 16, 16, 16);
            s.label.normal.textColor = Ink;
            s.textField.normal.background = MakePaper(Color.white, Ink, 1.6f);
            s.textField.focused.background = MakePaper(Color.white, new Color(.85f, .55f, .15f), 2f);
            s.textField.border = new RectOffset(12, 12, 12, 12);
            s.textField.normal.textColor = s.textField.focused.textColor = Ink;
            s.textField.padding = new RectOffset(8, 8, 6, 6);
            // KitStyles runs last, after the default skin has been restyled.
            KitStyles();
        }

        /// The Ready-UP item icon is keyed by what the stock is: a tool icon by profession,
        /// the paper blueprint box for study items, and the item's own drawing otherwise.
        string ItemIconId(string key)
        {
            // Tools are checked first: a key parsed as a tool maps to its profession in lower
            // case, and the level is ignored. "blueprint_" keys share one icon, and anything else
            // becomes "item_" + key.
            if (string.IsNullOrEmpty(key)) return null;
            Profession p; int level;
            if (Bag.TryParseTool(key, out p, out level)) return "item_tool_" + p.ToString().ToLowerInvariant();
            if (key.StartsWith("blueprint_")) return "item_blueprint";
            return "item_" + key;
        }

        bool HasIcon(string id)
        {
            // This goes through the same cache, so repeated checks for a missing icon do not
            // reload it.
            return Icon(id) != null;
        }

        void DrawIcon(Rect r, string id, Color? tint = null)
        {
            Texture2D t = Icon(id);
            // ScaleToFit keeps the icon's aspect ratio inside r, and the tint defaults to white. A
            // missing texture draws the id itself in 11 pt text, so a gap shows which name was not
            // found.
            if (t != null) GUI.DrawTexture(r, t, ScaleMode.ScaleToFit, true, 0f, tint ?? Color.white, 0f, 0f);
            else GUI.Label(r, id, new GUIStyle(numberSmall) { fontSize = 11, alignment = TextAnchor.MiddleCenter, wordWrap = true });
        }
    }
}
