/*
 * Draws the HUD's immediate-mode widgets in the paper look: it builds the shared paper GUIStyles
 * and skin once, then offers icon and kit buttons, tabs, badges, progress bars, price chips, a
 * scrollbar and the build tray. Most widgets first try a kit piece through KitFrame and, when that
 * returns false, paint a procedural fallback with MockBox, MockTab or a paper style. Every
 * interactive widget adds its rect to uiRects, and hovered widgets write their text into the
 * shared tip field, which Tooltip draws once per repaint and then clears. Label styles and text
 * fits are cached in kitLabels, wrapLabels and textFits, so callers that change a cached style
 * must restore it.
 */
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Builds the paper styles and restyles the shared GUI.skin. It does the work once: later
        /// calls return straight away.
        /// </summary>
        void PaperStyles()
        {
            // paperCard doubles as the "already built" flag, so every later call returns here and
            // the skin edits below are applied only once.
            if (paperCard != null) return;
            // Sets the body font on four built-in skin styles before the copies below are made, so
            // paperCard (from box), paperButton (from button) and number (from label) start from
            // BodyFont.
            foreach (var s in new[]
            {
                GUI.skin.label, GUI.skin.box, GUI.skin.button, GUI.skin.textField,
            })
            {
                s.font = BodyFont;
                s.fontStyle = FontStyle.Normal;
            }
            // With the paper_card artwork, a 60-unit border keeps its corners unstretched; without
            // it, a MakePaper texture with a 16-unit border is used instead.
            var bg = Icon("paper_card");
            paperCard = new GUIStyle(GUI.skin.box)
            {
                border = bg != null
                    ? new RectOffset(60, 60, 60, 60) : new RectOffset(16, 16, 16, 16),
                padding = new RectOffset(10, 10, 8, 8),
            };
            paperCard.normal.background = bg != null ? bg : MakePaper(Cream, Ink, 2.2f);
            paperCard.normal.textColor = Ink;
            var tag = Icon("paper_tag");
            // paperTag copies paperCard's padding and text colour and swaps only its border and
            // background.
            paperTag = new GUIStyle(paperCard)
            {
                border = tag != null
                    ? new RectOffset(30, 30, 30, 30) : new RectOffset(16, 16, 16, 16),
            };
            paperTag.normal.background = tag != null ? tag : MakePaper(Cream, Ink, 2f);
            // Toggle-able paper button: each of the six states gets a paper texture, and each fill
            // is a shade darker than the last.
            paperButton = new GUIStyle(GUI.skin.button)
            {
                contentOffset = new Vector2(0, -2),
                border = new RectOffset(16, 16, 16, 16),
                fontSize = 15, wordWrap = true,
            };
            paperButton.normal.background = MakePaper(Cream, Ink, 2f);
            paperButton.hover.background = MakePaper(new Color(0.99f, 0.93f, 0.8f), Ink, 2f);
            paperButton.active.background = MakePaper(new Color(0.96f, 0.86f, 0.62f), Ink, 2.4f);
            paperButton.onNormal.background = MakePaper(new Color(0.98f, 0.85f, 0.5f), Ink,
                2.6f);
            // On-hover reuses the on-normal texture and on-active reuses the pressed one, so a
            // toggled button does not change look under the pointer.
            paperButton.onHover.background = paperButton.onNormal.background;
            paperButton.onActive.background = paperButton.active.background;
            foreach (var state in new[] { paperButton.normal, paperButton.hover,
                paperButton.active,
                paperButton.onNormal, paperButton.onHover, paperButton.onActive })
            {
                state.textColor = Ink;
            }

            // paperOn looks permanently toggled, because its normal state shows the onNormal
            // texture; "on" tabs and primary buttons use it as their fallback.
            paperOn = new GUIStyle(paperButton);
            paperOn.normal.background = paperButton.onNormal.background;
            // Overflow clipping lets digits run past the rect edge instead of being cut off, and
            // wordWrap is off so a number stays on one line.
            number = new GUIStyle(GUI.skin.label)
            {
                contentOffset = new Vector2(0, -2), fontSize = 22, font = BoldFont,
                fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft, wordWrap = false,
                clipping = TextClipping.Overflow,
            };
            number.normal.textColor = Ink;
            numberSmall = new GUIStyle(number) { fontSize = 15 };
            // The tooltip style copies paperTag but wraps its text; Tooltip measures it to size
            // the box.
            tipStyle = new GUIStyle(paperTag)
            {
                fontSize = 15, wordWrap = true,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(12, 12, 8, 8),
            };
            tipStyle.normal.textColor = Ink;
            // From here on, the shared skin itself is changed, so any plain GUI.Box, GUI.Button,
            // label or text field elsewhere picks up the paper look. The box uses a lighter paper
            // with its ink outline at 55% opacity.
            var skin = GUI.skin;
            skin.box.normal.background = MakePaper(new Color(0.97f, 0.93f, 0.85f),
                new Color(Ink.r, Ink.g, Ink.b, 0.55f), 1.4f);
            skin.box.border = new RectOffset(16, 16, 16, 16);
            skin.box.normal.textColor = Ink;
            foreach (var s in new[] { skin.button.normal,
                skin.button.hover, skin.button.active,
                skin.button.onNormal, skin.button.onHover, skin.button.onActive })
            {
                s.textColor = Ink;
            }

            // Skin buttons share paperButton's textures rather than painting new ones.
            skin.button.normal.background = paperButton.normal.background;
            skin.button.hover.background = paperButton.hover.background;
            skin.button.active.background = paperButton.active.background;
            skin.button.onNormal.background = paperButton.onNormal.background;
            skin.button.onHover.background = paperButton.onNormal.background;
            skin.button.border = new RectOffset(16, 16, 16, 16);
            skin.label.normal.textColor = Ink;
            // Text fields use white paper, and their focused state switches to an orange outline 2
            // units wide.
            skin.textField.normal.background = MakePaper(Color.white, Ink, 1.6f);
            skin.textField.focused.background = MakePaper(Color.white,
                new Color(0.85f, 0.55f, 0.15f), 2f);
            skin.textField.border = new RectOffset(12, 12, 12, 12);
            skin.textField.normal.textColor = skin.textField.focused.textColor = Ink;
            skin.textField.padding = new RectOffset(8, 8, 6, 6);
            // Called last, after every skin change above has been made.
            KitStyles();
        }

        /// <summary>Recurso de icono de un objeto de la mochila: apero por profesión o
        /// plano.</summary>
        string ItemIconId(string key)
        {
            // A null or empty key yields a null id.
            if (string.IsNullOrEmpty(key)) return null;
            // Tool keys take their icon from the parsed profession, lowercased after the
            // item_tool_ prefix.
            if (Bag.TryParseTool(key, out var prof, out _))
                return "item_tool_" + prof.ToString().ToLowerInvariant();
            // Every blueprint_ key shares one icon, and any other key just gets the item_ prefix,
            // e.g. "wood" becomes "item_wood".
            return key.StartsWith("blueprint_") ? "item_blueprint" : "item_" + key;
        }

        bool HasIcon(string id) => Icon(id) != null;

        /// <summary>
        /// A missing icon draws an 11px "?" in its place, so the gap stays visible.
        /// </summary>
        void DrawIcon(Rect r, string id, Color? tint = null)
        {
            var t = Icon(id);
            if (t != null) DrawArtwork(r, t, tint);
            else GUI.Label(r, "?", KitLabel(11, BodyFont, TextAnchor.MiddleCenter, true));
        }

        /// <summary>Dibuja arte final sin heredar el tinte del panel del que cuelga.</summary>
        void DrawArtwork(Rect r, Texture texture, Color? tint = null,
            ScaleMode mode = ScaleMode.ScaleToFit)
        {
            // GUI.color and GUI.enabled are saved and then forced to white and true, so a tinted
            // or disabled parent does not recolour or grey the art. Both are restored after the
            // draw.
            var previous = GUI.color;
            var wasEnabled = GUI.enabled;
            GUI.color = Color.white;
            GUI.enabled = true;
            // ScaleToFit keeps the texture's aspect inside r. The optional tint becomes the draw
            // colour, and the border width and radius are zero.
            GUI.DrawTexture(r, texture, mode, true, 0f, tint ?? Color.white, 0f, 0f);
            GUI.enabled = wasEnabled;
            GUI.color = previous;
        }

        /// <summary>Botón sin texto, con su icono del atlas.</summary>
        bool IconButton(Rect r, string id, string tooltip, bool on = false, bool enabled = true,
            Accent accent = Accent.Auto, bool square = false)
        {
            // The rect is added to uiRects even when the button is disabled.
            uiRects.Add(r);
            // Clicking a disabled button that has a tooltip shows the tooltip as a toast and
            // consumes the MouseDown, so nothing underneath gets the click.
            if (!enabled && Event.current.type == EventType.MouseDown
                && r.Contains(Event.current.mousePosition) && !string.IsNullOrEmpty(tooltip))
            {
                Toast(tooltip); Event.current.Use();
            }
            var was = GUI.enabled;
            GUI.enabled = was && enabled;
            // A rect counts as round when its width-to-height ratio is between 0.8 and 1.25 and
            // square is not requested. For example, 60x54 (1.11) becomes a disc, while 100x40
            // (2.5) stays a paper button.
            bool round = !square && r.width / r.height is >= 0.8f and <= 1.25f;
            bool hot = r.Contains(HudMouse);
            // The icon is centred on the rect that RoundDisc returns, not on r. An Auto accent is
            // resolved from the icon id.
            Rect disc = round ? RoundDisc(r, accent == Accent.Auto ? IconAccent(id) : accent,
                on, hot, was && enabled) : r;
            // Round buttons use GUIStyle.none, so the button is an invisible hit area over the
            // disc. Other buttons use paperOn when on and paperButton otherwise.
            bool pressed = GUI.Button(r, GUIContent.none, round ? GUIStyle.none : on ? paperOn : paperButton);
            // The icon takes 62% of the disc's shorter side and is centred on it. A 50x50 disc
            // gets a 31px icon inset 9.5 on each side.
            float size = Mathf.Min(disc.width, disc.height) * 0.62f;
            var iconRect = new Rect(disc.center.x - size * 0.5f, disc.center.y - size * 0.5f,
                size, size);
            // When disabled, the icon is drawn with PanelScale as its alpha.
            DrawIcon(iconRect, id, was && enabled ? null : new Color(1f, 1f, 1f, PanelScale));
            GUI.enabled = was;
            if (r.Contains(HudMouse)) tip = tooltip;
            return pressed && enabled;
        }

        /// <summary>Botón del kit: su pieza (o la deshabilitada) bajo el icono y el rótulo; el botón
        /// de papel donde el kit no la tiene.</summary>
        bool KitButton(Rect r, string icon, string text, string tooltip = null, bool enabled = true,
            string piece = "ui_button")
        {
            // When KitFrame returns false, a paper box stands in: paperOn for an enabled primary
            // piece, paperButton otherwise. A disabled button always asks for ui_button_disabled.
            uiRects.Add(r);
            if (!KitFrame(r, enabled ? piece : "ui_button_disabled"))
                GUI.Box(r, GUIContent.none, enabled && piece == "ui_button_primary" ? paperOn : paperButton);
            // The icon is at most 40px and 12px shorter than the button; with no text it sits
            // alone in the centre.
            float size = Mathf.Min(40f, r.height - 12f);
            // The label size is 40% of the height, clamped to 13–22. A 50px button gets 20, and a
            // 30px one gets 12, raised to 13. A null text becomes "", so the icon is centred
            // alone.
            PillContent(r, icon, text ?? "", KitLabel(Mathf.Clamp(Mathf.RoundToInt(r.height * 0.4f), 13, 22),
                BoldFont, TextAnchor.MiddleLeft, true), size, 8f);
            if (tooltip != null && r.Contains(HudMouse)) tip = tooltip;
            // The invisible button is laid over the frame and content to catch the click.
            // GUI.enabled is not lowered here, so a disabled KitButton still takes the click but
            // reports false.
            return GUI.Button(r, GUIContent.none, GUIStyle.none) & enabled;
        }

        /// <summary>Pestaña del kit con icono y rótulo; true al pulsarla.</summary>
        bool KitTab(Rect r, bool on, string icon, string label)
        {
            // The tab icon is 70% of the tab's height, with a 6-unit gap before the label.
            uiRects.Add(r);
            if (!KitFrame(r, on ? "ui_tab_on" : "ui_tab_off"))
                GUI.Box(r, GUIContent.none, on ? paperOn : paperButton);
            PillContent(r, icon, label, KitLabel(17, BoldFont, TextAnchor.MiddleLeft, true),
                r.height * 0.7f, 6f);
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>Pestaña de arriba de la tienda y el mercado: su imagen lleva el rótulo, y el
        /// número va en la esquina.</summary>
        bool TopTab(Rect r, string icon, string tooltip, bool on, int badge = 0)
        {
            // The label is part of the tab artwork. The fallback tab is butter when on and light
            // lilac when off, and the icon is inset 4 units on every side.
            uiRects.Add(r);
            if (!KitFrame(r, on ? "ui_top_tab_on" : "ui_top_tab"))
                MockTab(r, on ? AccentColors[(int)Accent.Butter] : LightLilac, 1f);
            DrawIcon(new Rect(r.x + 4f, r.y + 4f, r.width - 8f, r.height - 8f), icon);
            // Badge draws nothing for a count of zero or below.
            Badge(r, badge, Good);
            if (r.Contains(HudMouse)) tip = tooltip;
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>Pestaña redonda: el disco de IconButton, encendido cuando está elegida.</summary>
        bool RoundTab(Rect r, string icon, string tooltip, bool on, Accent accent = Accent.Auto) =>
            IconButton(r, icon, tooltip, on, true, accent);

        /// <summary>Celda icono+valor de la barra: la medalla no va encerrada y flota a la
        /// izquierda del texto.</summary>
        bool IconValue(Rect r, string id, string text, string tooltip,
            Color? mark = null)
        {
            // Unlike the buttons, this cell reacts to the MouseDown itself instead of to a
            // GUI.Button.
            uiRects.Add(r);
            if (!KitFrame(r, "ui_button"))
                GUI.Box(r, GUIContent.none, paperTag);
            // Cookie icons are 48 units, and the others use TailHalf. Cookie and cat values use a
            // 22px title label, and the others use the shared number style.
            float size = id == "cookie" ? 48 : TailHalf;
            var style = id == "cookie" || id == "cat"
                ? KitLabel(22, TitleFont, TextAnchor.MiddleLeft, true) : number;
            // iconValueContent is one GUIContent field reused for each cell, so measuring does not
            // allocate a new one.
            iconValueContent.text = text;
            // The text width is capped so that the icon and a DockLabelH margin still fit in the
            // cell.
            float wText = string.IsNullOrEmpty(text)
                ? 0 : Mathf.Min(style.CalcSize(iconValueContent).x, r.width - size - DockLabelH);
            // Icon, 8-unit gap and text are centred as one block, but the block never starts
            // closer than 8 units to the left edge.
            float x = r.x + Mathf.Max(8f, (r.width - (size + 8f + wText)) * 0.5f);
            DrawIcon(new Rect(x, r.y + (r.height - size) * 0.5f, size, size), id);
            // The mark is a 12x12 dot with radius 6, which makes it a circle, placed over the
            // icon's lower right corner.
            if (mark != null)
                GUI.DrawTexture(new Rect(x + size - 8f, r.y + r.height - DockGap, 12f, 12f),
                    Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, mark.Value,
                    0, 6);
            if (!string.IsNullOrEmpty(text))
            {
                // The style is shared through the number field or the KitLabel cache, so its
                // alignment is set for this draw and then put back.
                var old = style.alignment;
                style.alignment = TextAnchor.MiddleLeft;
                GUI.Label(new Rect(x + size + 8f, r.y, wText + 4f, r.height), iconValueContent,
                    style);
                style.alignment = old;
            }
            var hit = r.Contains(HudMouse);
            if (hit) tip = tooltip;
            // Returns true only for a left MouseDown inside the rect. Use() runs last in the
            // chain, so the event is consumed only when the earlier tests pass.
            return hit && Event.current.type == EventType.MouseDown
                && Event.current.button == 0 && Use();
        }

        /// <summary>
        /// Consumes the current event and always returns true, so it can sit at the end of a
        /// boolean chain.
        /// </summary>
        static bool Use()
        {
            Event.current.Use();
            return true;
        }

        /// <summary>
        /// The badge is a 26-unit circle (radius 13) hanging 4 units past the right edge and 6
        /// units above the top. Counts above 99 show as "99".
        /// </summary>
        void Badge(Rect r, int count, Color colour)
        {
            if (count <= 0) return;
            var b = new Rect(r.xMax - 22, r.y - 6, 26, 26);
            // The first draw fills the circle. The second draw has a border width of 2, so it adds
            // only the ink rim.
            GUI.DrawTexture(b, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                colour, 0, 13);
            GUI.DrawTexture(b, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                Ink, 2f, 13);
            GUI.Label(b, count > 99 ? "99" : count.ToString(),
                KitLabel(13, BoldFont, TextAnchor.MiddleCenter, true, true));
        }

        /// <summary>A round count that fills its rect, butter with an ink rim; nothing for zero.</summary>
        void NumberBadge(Rect r, int n)
        {
            // The radius is half the height, so the badge is a pill or circle. The font is half
            // the height with a minimum of 11, so a 30px badge uses 15.
            if (n <= 0) return;
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                AccentColors[(int)Accent.Butter], 0, r.height * 0.5f);
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                Ink, 2f, r.height * 0.5f);
            GUI.Label(r, n > 99 ? "99" : n.ToString(),
                KitLabel(Mathf.Max(11, Mathf.RoundToInt(r.height * 0.5f)), BoldFont, TextAnchor.MiddleCenter, true));
        }

        /// <summary>The "×n" mark of a lot or a pack on its tile.</summary>
        void CountMark(Rect r, int count)
        {
            // Negative counts show their absolute value. The font is 60% of the height with a
            // minimum of 11.
            if (!KitFrame(r, "ui_price")) MockBox(r, Cream, Ink, 2f, r.height * 0.5f);
            CentredText(r, "×" + Mathf.Abs(count),
                KitLabel(Mathf.Max(11, Mathf.RoundToInt(r.height * 0.6f)), BoldFont, TextAnchor.MiddleCenter, true));
        }

        void PaperBar(Rect r, float fill, Color colour)
        {
            // The hover text shows the clamped fill as a whole percentage, e.g. 0.456 becomes 46%.
            if (r.Contains(HudMouse)) tip = $"Progreso: {Mathf.Clamp01(fill):P0}";
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                new Color(0.93f, 0.89f, 0.8f), 0, r.height * 0.5f);
            // A fill of 0.01 or less draws only the track and the outline. Fills above 1 are
            // clamped to the full width.
            if (fill > 0.01f)
                GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(fill), r.height),
                    Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, colour, 0,
                    r.height * 0.5f);
            // The outline is drawn last so that it lies over the fill's edge.
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, Ink,
                1.6f, r.height * 0.5f);
        }

        void Tooltip()
        {
            // DrawCloses runs before the tooltip, on every event.
            DrawCloses();
            // On events other than Repaint, tip is kept so the coming repaint pass can still draw
            // it. On a repaint with no tip, the field is simply cleared.
            if (string.IsNullOrEmpty(tip) || Event.current.type != EventType.Repaint)
            {
                if (Event.current.type == EventType.Repaint) tip = null;
                return;
            }
            var p = HudMouse;
            // The width is the measured text plus 4, capped at 420. The height comes from wrapping
            // the text at that width.
            float w = Mathf.Min(420f, tipStyle.CalcSize(new GUIContent(tip)).x + 4f);
            float h = tipStyle.CalcHeight(new GUIContent(tip), w);
            GUI.Box(PointerHintRect(p, w, h), tip, tipStyle);
            // Cleared after drawing, so a tooltip shows only while some widget sets tip again
            // during each repaint.
            tip = null;
        }

        /// <summary>
        /// Scale from the 1672x941 mock to the screen. It is the smallest of MockToCanvas (about
        /// 1.148), vw/1672 and vh/941, so the mock fits both ways. At 1920x1080 all three are about
        /// 1.148, while a 1600-wide view drops it to about 0.957.
        /// </summary>
        float TrayK => Mathf.Min(MockToCanvas, vw / 1672f, vh / 941f);
        /// <summary>
        /// The mock-ups are 1672 wide and the canvas 1920 design units.
        /// </summary>
        const float MockToCanvas = 1920f / 1672f;
        /// <summary>
        /// Anchors the scaled mock to the bottom of the view: its origin is at x 0 and y = vh -
        /// 941·k.
        /// </summary>
        Mock TrayMock => new Mock(new Vector2(0, vh - 941f * TrayK), TrayK);
        /// <summary>
        /// Anchors a mock rect to the right edge by measuring x from the mock's right side. With x
        /// 1608 and k 1, the rect starts at vw - 64.
        /// </summary>
        Rect TrayRight(float x, float y, float w, float h)
        {
            var m = TrayMock;
            return new Rect(vw - (1672f - x) * m.k, m.o.y + y * m.k, w * m.k, h * m.k);
        }
        static float EarScale(float k) => 0.78f * k;
        /// <summary>
        /// Without the window artwork, the fallback card starts 32·scale lower, so the band above
        /// is left free.
        /// </summary>
        Rect EarWindow(Rect r, float scale)
        {
            uiRects.Add(r);
            if (!KitFrame(r, "ui_window", null, scale))
                GUI.Box(new Rect(r.x, r.y + 32 * scale, r.width, r.height - 32 * scale),
                    GUIContent.none, paperCard);
            return r;
        }

        void CatEar(Rect r, bool right)
        {
            if (Event.current.type != EventType.Repaint) return;
            var ear = Icon("ui_window");
            if (ear == null) { RedesignEar(r); return; }
            float u0 = right ? 360f / 510f : 58f / 510f;
            float u1 = right ? 452f / 510f : 150f / 510f;
            var oldColor = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTextureWithTexCoords(r, ear, new Rect(u0, 815f / 910f, u1 - u0, 95f / 910f));
            GUI.color = oldColor;
        }

        /// <summary>
        /// Repaint-only rounded box: the fill first, then an optional outline with the same radius
        /// on top.
        /// </summary>
        static void MockBox(Rect r, Color fill, Color? line = null, float width = 2f,
            float radius = 12f)
        {
            if (Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, fill,
                0, radius);
            if (line != null)
                GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                    line.Value, width, radius);
        }

        static void DrawSolid(Rect r, Color c)
        {
            if (Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, c, 0, 0);
        }

        /// <summary>
        /// The halo extends 7·k past each side, and its radius grows by the same amount so the
        /// corners stay concentric with r.
        /// </summary>
        static void GlowHalo(Rect r, float radius, float k)
        {
            if (Event.current.type != EventType.Repaint) return;
            float halo = 7f * k;
            GUI.DrawTexture(new Rect(r.x - halo, r.y - halo, r.width + 2 * halo,
                r.height + 2 * halo), Texture2D.whiteTexture, ScaleMode.StretchToFill, true,
                0f, GlowHaloColour, 0f, radius + halo);
        }

        /// <summary>
        /// A ring 4·k wide whose outer edge sits 2·k outside r, with its radius grown to match.
        /// </summary>
        static void MintLine(Rect r, float radius, float k)
        {
            if (Event.current.type != EventType.Repaint) return;
            float out2 = 2f * k;
            GUI.DrawTexture(new Rect(r.x - out2, r.y - out2, r.width + 2 * out2,
                r.height + 2 * out2), Texture2D.whiteTexture, ScaleMode.StretchToFill, true,
                0f, GlowMint, 4f * k, radius + out2);
        }

        /// <summary>
        /// Moves the text down by 2 plus 3% of the font size, e.g. 2.6 for a 20px font.
        /// </summary>
        static void CentredText(Rect r, string text, GUIStyle style)
        {
            GUI.Label(new Rect(r.x, r.y + 2 + style.fontSize * 0.03f, r.width, r.height), text,
                style);
        }

        /// <summary>
        /// Measures through the shared measured GUIContent instead of a new one for each call.
        /// </summary>
        float TextWidth(string text, GUIStyle style) { measured.text = text; return style.CalcSize(measured).x; }

        /// <summary>Rótulo del kit, guardado por tamaño, letra y alineado: tinta, o blanco para el
        /// texto que va sobre un contorno o un tinte.</summary>
        GUIStyle KitLabel(int px, Font font, TextAnchor anchor, bool clip = false, bool outline = false)
        {
            // One style is cached for each combination of size, font, anchor, clipping and
            // outline. Outline styles get white text and the rest get ink; all have zero padding,
            // rich text and no wrap.
            var key = (px, font, anchor, clip, outline);
            if (!kitLabels.TryGetValue(key, out var style))
            {
                kitLabels[key] = style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = px, font = font, fontStyle = FontStyle.Normal, alignment = anchor,
                    wordWrap = false, richText = true, padding = new RectOffset(0, 0, 0, 0),
                    clipping = clip ? TextClipping.Clip : TextClipping.Overflow,
                };
                style.normal.textColor = outline ? Color.white : Ink;
            }
            return style;
        }

        /// <summary>Encaje de un texto a un ancho dado, medido. Cache por cadena y ancho
        /// entero, pagado una vez.</summary>
        (int, string) FitText(string text, Font font, int max, int min, float width)
        {
            // The cache key rounds the width to a whole number, so nearby widths share one entry.
            // A null text is treated as "".
            var key = (text ?? "", Mathf.RoundToInt(width), font, max, min);
            if (textFits.TryGetValue(key, out var cached)) return cached;
            var value = key.Item1;
            // The size shrinks in steps of 2 until the text fits or reaches min. With max 22 and
            // min 13, a stubborn text goes 22, 20 … 14, 12, and the clamp below lifts 12 back to
            // 13.
            int size = max;
            while (size > min && TextWidth(value,
                KitLabel(size, font, TextAnchor.MiddleLeft, true)) > width)
                size -= 2;
            size = Mathf.Max(size, min);
            var style = KitLabel(size, font, TextAnchor.MiddleLeft, true);
            var shown = value;
            // If the text still overflows at that size, it loses characters from the end one at a
            // time, with trailing spaces trimmed before "…" is added. At least one character is
            // kept even if that still overflows.
            if (TextWidth(shown, style) > width)
            {
                // A carácter a ras del ancho: sólo asoma cuando el tamaño mínimo aún rebosa.
                int n = value.Length;
                while (n > 1 && TextWidth(value.Substring(0, n).TrimEnd() + "…", style) > width)
                    n--;
                shown = value.Substring(0, n).TrimEnd() + "…";
            }
            // Past 256 entries the whole cache is dropped, and the new result is stored in the
            // emptied cache.
            if (textFits.Count > 256) textFits.Clear();
            return textFits[key] = (size, shown);
        }

        /// <summary>
        /// Wrapping copy of the clipped KitLabel. A null font resolves to BodyFont before the
        /// lookup, so null and BodyFont share one cache entry.
        /// </summary>
        GUIStyle WrapLabel(int size, Font font = null, TextAnchor align = TextAnchor.MiddleLeft)
        {
            var key = (size, font ?? BodyFont, align);
            if (!wrapLabels.TryGetValue(key, out var style))
                wrapLabels[key] = style = new GUIStyle(KitLabel(size, key.Item2, align, true))
                {
                    wordWrap = true, clipping = TextClipping.Clip,
                };
            return style;
        }

        /// <summary>Sub-rectángulo en coordenadas del canvas-mock.</summary>
        static Rect Sub(Rect parent, float k, float x, float y, float w, float h) =>
            new Rect(parent.x + x * k, parent.y + y * k, w * k, h * k);

        /// <summary>Icono + texto centrado como bloque, con su tinta.</summary>
        void PillContent(Rect r, string icon, string text, GUIStyle style, float iconSize,
            float gap)
        {
            // The icon only takes space when it exists. Block width is the icon plus the gap plus
            // the text, centred. With centre 100, icon 20, gap 8 and text 52, the block starts at
            // 60 and the text at 88.
            bool iconShown = !string.IsNullOrEmpty(icon) && HasIcon(icon);
            float w = TextWidth(text, style);
            float x = r.center.x - ((iconShown ? iconSize + gap : 0f) + w) * 0.5f;
            if (iconShown)
            {
                DrawIcon(new Rect(x, r.center.y - iconSize * 0.5f, iconSize, iconSize), icon);
                x += iconSize + gap;
            }
            CentredText(new Rect(x, r.y, w + 2f, r.height), text, style);
        }

        /// <summary>Disco grande de acento con su icono encima; crece un poco bajo el ratón.</summary>
        bool BigDisc(Rect r, Accent accent, string icon, float share, string tooltip,
            bool enabled = true, float lift = 0f, float fade = 0.4f)
        {
            // When enabled and hovered, the disc grows 4% about its centre, so a 100-unit rect
            // draws at 104 and shifts 2 units up and left.
            uiRects.Add(r);
            bool hot = enabled && r.Contains(HudMouse);
            var disc = hot
                ? new Rect(r.center.x - r.width * 0.52f, r.center.y - r.height * 0.52f,
                    r.width * 1.04f, r.height * 1.04f)
                : r;
            float alpha = enabled ? 1f : fade;
            float light = hot ? 1.06f : 1f;
            // Auto has no disc of its own here and falls back to Cream. If the accent's kit piece
            // exists, it is drawn tinted by the hover lightness and the alpha; otherwise a round
            // MockBox with an ink rim is drawn.
            if (accent == Accent.Auto) accent = Accent.Cream;
            var piece = AccentPieces[(int)accent];
            if (HasIcon(piece))
                DrawIcon(disc, piece, new Color(light, light, light, alpha));
            else
            {
                var fill = AccentColors[(int)accent];
                fill.a = alpha;
                MockBox(disc, fill, new Color(Ink.r, Ink.g, Ink.b, alpha), 3f,
                    disc.height * 0.5f);
            }
            // The icon is a share of the disc width and is raised by lift. A disabled icon keeps
            // an alpha of at least 0.5, even when fade is lower.
            float size = disc.width * share;
            if (!string.IsNullOrEmpty(icon))
                DrawIcon(new Rect(disc.center.x - size * 0.5f, disc.center.y - size * 0.5f - lift,
                    size, size), icon,
                    enabled ? null : new Color(1f, 1f, 1f, Mathf.Max(alpha, 0.5f)));
            if (tooltip != null && r.Contains(HudMouse)) tip = tooltip;
            return GUI.Button(r, GUIContent.none, GUIStyle.none) & enabled;
        }

        static void MockTab(Rect r, Color fill, float k)
        {
            // Unity's radius vector runs top-left, top-right, bottom-right, bottom-left, so the
            // first two values round the roof.
            if (Event.current.type != EventType.Repaint) return;
            // Techo redondeado y base casi plana.
            float round = DockGap * k, base1 = 6f * k;
            Vector4 radii = new Vector4(round, round, base1, base1);
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                fill, Vector4.zero, radii);
            // La luz que baja por el techo, sin rebasar al de abajo.
            GUI.DrawTexture(new Rect(r.x + 6f * k, r.y + 4f * k, r.width - 12f * k,
                r.height * 0.36f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                new Color(1f, 1f, 1f, 0.35f), Vector4.zero,
                new Vector4(round - 4f * k, round - 4f * k, 6f * k, 6f * k));
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, Ink,
                Vector4.one * (2.5f * k), radii);
        }

        /// <summary>La cinta: silueta de ondas a los lados y el rótulo en el centro.</summary>
        void Ribbon(Rect r, Color fill, string text, int size, float k)
        {
            // The wave is a triangle: x = amp·(1 - |2t - 1|) is 0 at the top and bottom and
            // reaches amp, 42% of the height, at mid-height. Cream slices cut notches out of the
            // box sides, and ink slices redraw the edge along the cut.
            if (Event.current.type == EventType.Repaint)
            {
                MockBox(r, fill, Ink, 2.5f * k, 5f * k);
                // Onda que entra y sale por los lados, dibujada en rebanadas de la fila entera.
                float amp = r.height * 0.42f;
                float step = r.height / DockLabelH;
                for (int i = 0; i < 24; i++)
                {
                    float t = (i + 0.5f) / DockLabelH;
                    float x = amp * (1f - Mathf.Abs(2f * t - 1f));
                    float y = r.y + i * step;
                    DrawSolid(new Rect(r.x - 1, y, x + 1, step + 0.5f), PanelCream);
                    DrawSolid(new Rect(r.xMax - x, y, x + 1, step + 0.5f), PanelCream);
                    DrawSolid(new Rect(r.x + x - 2.5f * k, y, 2.5f * k, step + 0.5f), Ink);
                    DrawSolid(new Rect(r.xMax - x, y, 2.5f * k, step + 0.5f), Ink);
                }
            }
            // The label is drawn on every event, while the shape is drawn only on Repaint.
            CentredText(r, text, KitLabel(size, BoldFont, TextAnchor.MiddleCenter, true));
        }

        /// <summary>
        /// Uses id when its icon exists, and fallback otherwise.
        /// </summary>
        string RedesignIcon(string id, string fallback) => HasIcon(id) ? id : fallback;
        void RedesignPill(Rect r, string text, Accent accent, int size = 16)
        {
            // The kit price frame is tinted with the accent colour. Without it, a flat accent pill
            // is drawn.
            if (!KitFrame(r, "ui_price", AccentColors[(int)accent]))
                GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                    AccentColors[(int)accent], 0, r.height * 0.5f);
            CentredText(r, text, KitLabel(size, BoldFont, TextAnchor.MiddleCenter, true));
        }
        /// <summary>Fondo de la casilla de una pieza: elegida, bloqueada o normal.</summary>
        void PieceTile(Rect r, bool selected = false, bool locked = false)
        {
            // Selected takes precedence over locked. In the fallback, locked tiles get the well
            // cream fill and selected ones a 3-unit mint outline.
            if (!KitFrame(r, selected ? "ui_tile_on" : locked ? "ui_tile_locked" : "ui_tile"))
                MockBox(r, locked ? WellCream : CardCream, selected ? GlowMint : Ink, selected ? 3f : 2f, 14f);
        }

        /// <summary>La píldora del precio con su moneda; trend -1 o 1 añade la flecha de más barato
        /// o más caro que el mercado, y sin enabled se apaga.</summary>
        void PriceChip(Rect r, string icon, string text, int trend = 0, bool enabled = true)
        {
            // For a disabled chip, the GUI.color alpha is scaled to 55%, and the prior colour is
            // put back at the end.
            var prior = GUI.color;
            if (!enabled) GUI.color = new Color(prior.r, prior.g, prior.b, prior.a * 0.55f);
            if (!KitFrame(r, "ui_price")) MockBox(r, Cream, Ink, 2f, r.height * 0.5f);
            float size = r.height * 0.74f;
            // When a trend is given, the content area loses an icon-sized strip on the right for
            // the arrow.
            float arrow = trend != 0 ? size : 0f;
            PillContent(new Rect(r.x, r.y, r.width - arrow, r.height), icon, text,
                KitLabel(Mathf.Max(11, Mathf.RoundToInt(r.height * 0.5f)), BoldFont, TextAnchor.MiddleLeft, true), size, 4f);
            if (trend != 0)
            {
                // The arrow square sits 4 units in from the right edge, centred vertically.
                var a = new Rect(r.xMax - size - 4f, r.center.y - size * 0.5f, size, size);
                string id = trend < 0 ? "arrow_cheaper" : "arrow_dearer";
                if (HasIcon(id)) DrawIcon(a, id);
                else
                {
                    // Green points down for cheaper, red up for dearer.
                    GUI.color = trend < 0 ? Good : Bad;
                    // The fallback arrow uses a white outline label, so the green or red GUI.color
                    // set above gives its colour.
                    GUI.Label(a, trend < 0 ? "▼" : "▲", KitLabel(Mathf.RoundToInt(size), BoldFont, TextAnchor.MiddleCenter, true, true));
                }
            }
            GUI.color = prior;
        }

        /// <summary>El carrito pequeño junto al precio.</summary>
        bool CartButton(Rect r, string tooltip, bool enabled) =>
            KitButton(r, "act_cart", null, tooltip, enabled, "ui_button_primary");

        /// <summary>El carrito ancho con el total.</summary>
        bool CartWide(Rect r, string price, string tooltip, bool enabled) =>
            KitButton(r, "act_cart", price, tooltip, enabled, "ui_cart_wide");

        /// <summary>Barra horizontal del kit bajo una tira: devuelve el desplazamiento tras pulsarla
        /// o arrastrarla.</summary>
        float KitScrollbar(Rect r, float value, float content, float view)
        {
            // The furthest scroll is content minus view, never below 0.
            float max = Mathf.Max(0f, content - view);
            // The thumb shows the visible share, never shorter than twice the bar's height.
            float thumbW = Mathf.Min(r.width, Mathf.Max(r.height * 2f, r.width * view / Mathf.Max(1f, content)));
            // IMGUI control ids must be requested in the same order on every event, so this call
            // comes before any early exit.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            var e = Event.current;
            uiRects.Add(r);
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    // A left press on the bar takes hot control. The block after the switch then
                    // jumps the thumb there on the same event.
                    if (e.button == 0 && r.Contains(e.mousePosition)) GUIUtility.hotControl = id;
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.Repaint:
                    // The thumb slides over width minus thumb width in proportion to value/max.
                    // Value 450 of max 900 on that bar places it 150 in.
                    var thumb = new Rect(r.x + (r.width - thumbW) * (max > 0f ? value / max : 0f), r.y, thumbW, r.height);
                    if (!KitFrame(r, "ui_scroll_track")) MockBox(r, WellCream, null, 0f, r.height * 0.5f);
                    if (!KitFrame(thumb, "ui_scroll_thumb")) MockBox(thumb, AccentColors[4], Ink, 1.5f, r.height * 0.5f);
                    break;
            }
            // While held, the thumb's centre follows the pointer.
            if (GUIUtility.hotControl == id && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag))
            {
                // Inverse of the thumb placement. The pointer at r.x + 250 gives (250 - 50) / 300
                // ≈ 0.667, so value ≈ 600 of 900. The Max(1, …) guards the case where the thumb
                // fills the bar.
                value = max * Mathf.Clamp01((e.mousePosition.x - r.x - thumbW * 0.5f) / Mathf.Max(1f, r.width - thumbW));
                e.Use();
            }
            return value;
        }

        void RedesignCheck(Rect r)
        {
            // A mint disc, neither on nor hot, with the check icon at 64% of its size centred on
            // it.
            RoundDisc(r, Accent.Mint, false, false, true);
            DrawIcon(new Rect(r.x + r.width * 0.18f, r.y + r.height * 0.18f, r.width * 0.64f, r.height * 0.64f),
                "check");
        }

        /// <summary>
        /// The fallback ear is 12 rows widening from 1/12 of the width to the full width, which
        /// makes a triangle. Each row is ink, with an accent fill inset 3 units once the row is
        /// wider than 6.
        /// </summary>
        static void RedesignEar(Rect r)
        {
            if (Event.current.type != EventType.Repaint) return;
            for (int i = 0; i < 12; i++)
            {
                float w = r.width * (i + 1) / 12f;
                var row = new Rect(r.center.x - w * 0.5f, r.y + i * r.height / 12f,
                    w, r.height / 12f + 1f);
                DrawSolid(row, Ink);
                if (w > 6) DrawSolid(new Rect(row.x + 3, row.y + 1, w - 6, row.height),
                    AccentColors[6]);
            }
        }

        /// <summary>Imagen grande y nombre de cada tipo de sala.</summary>
        static (string icon, string name) BuildPicture(ModuleDef d)
        {
            // Known ids are matched first. Otherwise the connector decides, then the size; width 3
            // is tested before height 2, so a 3x2 module shows as the long room.
            switch (d.id)
            {
                case "small": return ("room_small", "Pequeña 1x1");
                case "large": return ("room_large", "Grande 2x1");
                case "long": return ("room_long", "Larga 3x1");
                case "hall": return ("room_hall", "Salón 2x2");
                case "stairs": return ("room_stairs", "Escalera");
                case "elevator": return ("room_elevator", "Ascensor");
            }
            if (d.connector == "stairs") return ("room_stairs", "Escalera");
            if (d.connector == "elevator") return ("room_elevator", "Ascensor");
            if (d.width == 3) return ("room_long", "Larga 3x1");
            if (d.height == 2) return ("room_hall", "Salón 2x2");
            return d.width == 2 ? ("room_large", "Grande 2x1") : ("room_small", "Pequeña 1x1");
        }

        /// <summary>
        /// Draws the build tray with its ears, tab, title, close and rotate buttons, and one card
        /// for each buyable module.
        /// </summary>
        void BuildTray(Rect tray)
        {
            var m = TrayMock;
            var gm = game.Interaction;
            CatEar(m.R(60, 456, 64, TailHalf), false);
            CatEar(m.R(248, 456, 64, TailHalf), true);
            var tab = m.R(55, 489, 262, 52);
            uiRects.Add(tab);
            if (!KitFrame(tab, "ui_top_tab"))
                MockTab(tab, CardCream, m.k);
            CentredText(m.R(55, 489, 262, TailHalf), "Construir",
                KitLabel(m.Font(33), TitleFont, TextAnchor.MiddleCenter, true));
            // Closing switches back to play mode and returns at once, so no cards are drawn this
            // frame.
            if (CloseButton(TrayRight(1608, 506, 54, 54), "Volver a jugar"))
            { gm.SetMode(Mode.Play); return; }
            // Gira el par del ascensor en táctil.
            if (TouchInput.Active && R.Module(gm.BuildDefId)?.connector == "elevator")
            {
                // The rotate button appears only with touch input and only while the selected
                // build module has the elevator connector.
                var rotate = TrayRight(1470, 489, 62, 62);
                if (IconButton(rotate, RedesignIcon("icon_rotate", "act_sort"),
                        "Girar el par del ascensor", accent: Accent.Butter))
                    gm.Rotate();
            }
            var buyable = R.modules.Where(d => d.buyable).ToList();
            // The count is at least 1, so the card width below never divides by zero when nothing
            // is buyable.
            int n = Mathf.Max(1, buyable.Count);
            float x0 = m.F(52), right = vw - m.F(50), gap = m.F(10);
            // The span is split evenly after the gaps. A span of 1570 with gap 10 and five cards
            // gives (1570 - 40) / 5 = 306 each.
            float card = (right - x0 - gap * (n - 1)) / n;
            // Each card also receives its width divided by k, in mock units.
            for (int i = 0; i < buyable.Count; i++)
                BuildCard(new Rect(x0 + i * (card + gap), m.o.y + m.F(549),
                    card, m.F(334)),
                    card / m.k, buyable[i], m);
        }

    }
}
