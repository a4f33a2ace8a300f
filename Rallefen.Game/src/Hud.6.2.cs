/*
 * Draws the order cards and the whole menu layer with Unity's immediate-mode GUI: intro, age gate,
 * title, pause, options, credits and new-game confirmation. Menu holds the current screen and
 * optionsReturn the screen that Options was opened from. OpenMenu, CloseMenu and MenuBack change
 * these, and each stamps MenuChangedFrame so that MenuUpdate ignores the Escape or click that
 * caused the change in that same frame. MenuUpdate runs per frame for camera sway, deferred
 * settings saving, intro skipping and key capture. MenuGUI calls MenuStyles before any screen uses
 * the shared styles, and the menu widgets each add their rects to uiRects.
 */
using System;
using System.IO;
using System.Linq;
using Rallefen.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Rallefen.Game
{
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Draws one order: a countdown placeholder while the order has no lines, otherwise the
        /// reward, an optional bonus item, one progress row per line, and Deliver and Discard
        /// buttons. Setting tip on hover is how this card feeds the shared tooltip.
        /// </summary>
        void OrderCard(Rect cell, OrderInstance o)
        {
            // Gold orders get a warm tint on the card frame; the others pass null and keep the
            // frame's default colour.
            KitFrame(cell, "ui_card", o.gold ? new Color(1f, 0.9f, 0.55f) : (Color?)null);
            if (o.lines.Count == 0)
            {
                // Game hours are turned into minutes and clamped at zero for display, so a slot
                // that is already due reads 0 rather than a negative number. For example,
                // availableAt 10.5 with gameHours 10.25 gives 0.25 × 60 = 15 min.
                double minutes = (o.availableAt - S.gameHours) * 60d;
                if (HasIcon("clock")) DrawIcon(new Rect(cell.x + 20f, cell.y + 20f, 36f, 36f), "clock", null);
                GUI.Label(new Rect(cell.x + 64f, cell.y + 20f, cell.width - 80f, 36f), $"Nuevo encargo en {Math.Max(0d, minutes):0} min", kitText);
                return;
            }
            float x = cell.x + 20f, y = cell.y + 16f;
            if (o.gold && HasIcon("crown"))
            {
                DrawIcon(new Rect(x, y, 34f, 34f), "crown", null);
                // The crown takes the first slot, so the coins and everything positioned from x
                // shift right by TailHalf.
                x += TailHalf;
            }
            if (HasIcon("coins")) DrawIcon(new Rect(x, y, 34f, 34f), "coins", null);
            GUI.Label(new Rect(x + TailHalf, y, 140f, 34f), o.reward.ToString("N0"), new GUIStyle(kitText) { fontSize = 22, fontStyle = FontStyle.Bold });
            if (o.bonus != null)
            {
                string bonusIcon = ItemIconId(o.bonus);
                if (HasIcon(bonusIcon)) DrawIcon(new Rect(x + 140f, y, 34f, 34f), bonusIcon, null);
                // The label width is whatever remains of the card after x + 180 and a 190-pixel
                // right margin, which keeps the bonus name clear of the Deliver button's column.
                GUI.Label(new Rect(x + 180f, y, cell.width - (x + 180f - cell.x) - 190f, 34f), "+ " + Bag.Name(R, o.bonus), new GUIStyle(kitText) { fontSize = 15 });
                // The hover area is a fixed 200-pixel strip starting at the bonus icon, not the
                // label's own width.
                if (new Rect(x + 140f, y, 200f, 34f).Contains(Event.current.mousePosition)) tip = "Premio extra: " + Bag.Name(R, o.bonus);
            }
            y += 44f;
            // Rows stop 230 pixels short of the card's right edge, leaving room for the Deliver
            // and Discard buttons drawn there.
            float lineWidth = cell.width - 230f;
            foreach (OrderLine line in o.lines)
            {
                int have = Bag.Count(S, line.item);
                string icon = ItemIconId(line.item);
                if (HasIcon(icon)) DrawIcon(new Rect(cell.x + 20f, y - 2f, 30f, 30f), icon, null);
                var row = new Rect(cell.x + 56f, y, lineWidth - 56f, 26f);
                if (row.Contains(Event.current.mousePosition)) tip = Bag.Name(R, line.item) + $": tienes {have} de {line.qty}";
                var bar = new Rect(row.x, row.y + 4f, row.width - 64f, 18f);
                // The fill is have divided by qty, with qty floored at 1 so a zero quantity cannot
                // divide by zero. A short line gets an orange tint. With 3 of 5 held, the bar is
                // 0.6 full and tinted.
                KitBar(bar, have / (float)Mathf.Max(1, line.qty), have < line.qty ? new Color(1f, 0.8f, 0.5f) : (Color?)null);
                // The count is capped at qty, so holding 7 of 5 still reads 5/5, while the text
                // colour flips from red to green once have reaches qty.
                GUI.Label(new Rect(row.xMax - 58f, y, 60f, 26f), $"{Mathf.Min(have, line.qty)}/{line.qty}",
                    new GUIStyle(kitText) { fontSize = 15, fontStyle = FontStyle.Bold, normal = { textColor = have >= line.qty ? new Color(0.18f, 0.49f, 0.2f) : new Color(0.72f, 0.21f, 0.16f) } });
                y += 30f;
            }
            bool ready = Orders.CanDeliver(S, o);
            var deliver = new Rect(cell.xMax - 186f, cell.y + 58f, 166f, 52f);
            // The button stays drawn when the order cannot be delivered, but it is disabled and
            // its tooltip explains why.
            if (KitButton(deliver, Act("deliver", "check"), "Entregar", ready ? "Entregar y cobrar" : "Faltan cosas en el bolso", ready, "ui_button_primary"))
            {
                // The coin effect starts from the button's centre, converted from GUI space to
                // screen space and divided by scale.
                CoinsFromGui(GUIUtility.GUIToScreenPoint(deliver.center) / scale);
                Toast(game.Backend.DeliverOrder(o.id).message, "coins");
            }
            var discard = new Rect(cell.xMax - 70f, cell.yMax - 56f, 50f, 42f);
            // Falls back to the plain button sprite when no danger-button icon is loaded.
            if (KitButton(discard, Act("discard", "cross"), null, "Descartar el encargo", true, HasIcon("ui_button_danger") ? "ui_button_danger" : "ui_button"))
                Toast(game.Backend.DiscardOrder(o.id).message, "orders");
        }

        /// <summary>
        /// Any screen other than None counts as open, including Intro and AgeGate.
        /// </summary>
        public bool MenuOpen => Menu != MenuScreen.None;

        /// <summary>
        /// Switches to a menu screen and resets the transient menu state. Callers from the widgets
        /// below rely on the frame stamp so that the same key press is not handled twice.
        /// </summary>
        public void OpenMenu(MenuScreen m)
        {
            // Remembers where Options was opened from, so that MenuBack can return there; opened
            // from gameplay it stays None.
            if (m == MenuScreen.Options) optionsReturn = Menu == MenuScreen.None ? MenuScreen.None : Menu;
            if (m == MenuScreen.Pause || m == MenuScreen.Title)
            {
                // Pause and Title also close any HUD window and the settings panel, so these do
                // not reappear when the menu closes.
                Window = HudWindow.None;
                settingsOpen = false;
            }
            Menu = m;
            // Any key capture in progress is dropped, because it belongs to the screen being left.
            rebinding = null;
            MenuChangedFrame = Time.frameCount;
            // Clears keyboard focus so a text field such as the date fields does not keep
            // keystrokes after the screen changes.
            GUIUtility.keyboardControl = 0;
        }

        void CloseMenu()
        {
            // Focusing the house only happens when the screen being closed is not Pause and the
            // recorded Options origin is neither None nor Pause. optionsReturn is not reset here,
            // so it keeps the value from the last time Options was opened.
            bool back = Menu != MenuScreen.Pause && optionsReturn != MenuScreen.None && optionsReturn != MenuScreen.Pause;
            Menu = MenuScreen.None;
            rebinding = null;
            MenuChangedFrame = Time.frameCount;
            if (back) game.Interaction.FocusHouse(); // Opciones opened from gameplay: back to the house, no click to resume
        }

        /// <summary>
        /// Handles Escape and the Back buttons. Options returns to its origin or closes, Credits
        /// and ConfirmNew return to Title, and Pause closes. Intro, Title and AgeGate ignore it.
        /// </summary>
        void MenuBack()
        {
            switch (Menu)
            {
                case MenuScreen.Options:
                    if (optionsReturn != MenuScreen.None) { Menu = optionsReturn; MenuChangedFrame = Time.frameCount; }
                    else CloseMenu();
                    break;
                case MenuScreen.Credits:
                case MenuScreen.ConfirmNew: Menu = MenuScreen.Title; MenuChangedFrame = Time.frameCount; break;
                case MenuScreen.Pause: CloseMenu(); break;
            }
        }

        void MenuUpdate()
        {
            // The card sways behind the title-side menus; written every frame.
            if (Menu is MenuScreen.Intro or MenuScreen.Title or MenuScreen.AgeGate or MenuScreen.Credits
                or MenuScreen.ConfirmNew || (Menu == MenuScreen.Options && optionsReturn == MenuScreen.Title))
            {
                // The yaw swings ±18° on a sine wave of about 52 seconds (2π / 0.12). Unscaled
                // time keeps it moving while the game is paused.
                game.Rig.yaw = Mathf.Sin(Time.unscaledTime * 0.12f) * 18f;
                game.Rig.pitch = 9f;
            }
            Mouse mouseNow = Mouse.current;
            // Settings are saved once the mouse is released, not every drag frame.
            if (settingsDirty && (mouseNow == null || !mouseNow.leftButton.isPressed))
            {
                settingsDirty = false;
                GameSettings.Save();
            }
            Keyboard keyboardNow = Keyboard.current;
            // The frame check stops the click or key that opened the intro from skipping it
            // straight away.
            if (Menu == MenuScreen.Intro && MenuChangedFrame != Time.frameCount
                && ((keyboardNow != null && keyboardNow.anyKey.wasPressedThisFrame)
                    || (mouseNow != null && mouseNow.leftButton.wasPressedThisFrame)))
            {
                SkipIntro();
                return;
            }
            // Without a keyboard, neither key capture nor Escape-to-go-back can run.
            if (keyboardNow == null) return;
            if (rebinding != null)
            {
                // Escape cancels the capture instead of being bound, which is why the loop below
                // skips it.
                if (keyboardNow.escapeKey.wasPressedThisFrame)
                {
                    rebinding = null;
                    MenuChangedFrame = Time.frameCount;
                    return;
                }
                // the capture loop only finds the pressed key
                foreach (KeyControl key in keyboardNow.allKeys)
                {
                    // Binds the first pressed key found in allKeys order; a second key pressed in
                    // the same frame is ignored.
                    if (key == null || !key.wasPressedThisFrame || key.keyCode == Key.Escape)
                        continue;
                    BindKey(rebinding.Value, key.keyCode);
                    return;
                }
                return;
            }
            if (keyboardNow.escapeKey.wasPressedThisFrame && MenuChangedFrame != Time.frameCount) MenuBack();
        }

        /// <summary>
        /// Binds key to action and reports the result as a menu notice; the notice also names any
        /// other action that held the key, with the key action had before.
        /// </summary>
        void BindKey(GameAction action, Key key)
        {
            // FirstOrDefault returns the enum's default value when no other action uses the key,
            // so displaced alone cannot tell whether there was a clash.
            GameAction displaced = GameSettings.ActionNames.Keys.FirstOrDefault(a => a != action && GameSettings.KeyOf(a) == key);
            // This rechecks displaced so that the default value from a miss counts as a clash only
            // if it really differs from action and holds key.
            bool rejected = displaced != action && GameSettings.KeyOf(displaced) == key;
            // The old key is read before Bind overwrites it, because the notice reports it as the
            // key the displaced action moves to.
            Key before = GameSettings.KeyOf(action);
            GameSettings.Bind(action, key);
            MenuNotice(rejected
                ? $"{GameSettings.KeyName(key)}: {GameSettings.ActionNames[action]}. «{GameSettings.ActionNames[displaced]}» pasa a {GameSettings.KeyName(before)}."
                : $"{GameSettings.KeyName(key)}: {GameSettings.ActionNames[action]}.");
            rebinding = null;
            MenuChangedFrame = Time.frameCount;
        }

        void MenuNotice(string text)
        {
            menuNotice = text;
            // Notices last five seconds of unscaled time, so they expire during pause as well.
            menuNoticeUntil = Time.unscaledTime + 5f;
        }

        void MenuStyles()
        {
            // Builds the styles once, on the first menu draw; every style and the shade texture
            // are made together, so a non-null menuTitle means all of them exist.
            if (menuTitle != null) return;
            menuTitle = new GUIStyle(label) { fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            menuHeading = new GUIStyle(label) { fontSize = 28, fontStyle = FontStyle.Bold, wordWrap = false };
            menuText = new GUIStyle(label) { fontSize = 19, wordWrap = true, richText = true };
            menuSmall = new GUIStyle(label) { fontSize = 15, wordWrap = true };
            menuSmall.normal.textColor = new Color(Ink.r, Ink.g, Ink.b, 0.72f);
            placeholder = new GUIStyle(menuText) { alignment = TextAnchor.MiddleCenter, fontSize = 20 };
            placeholder.normal.textColor = new Color(Ink.r, Ink.g, Ink.b, 0.35f);
            // The 80-pixel left padding keeps text clear of the icon that MenuButton draws at x +
            // 12.
            menuButton = new GUIStyle(paperButton) { fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(80, 16, 4, 4), wordWrap = false };
            menuTab = new GUIStyle(menuButton) { fontSize = 19, padding = new RectOffset(66, 10, 4, 4) };
            keyCap = new GUIStyle(paperButton) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            // one-pixel-high gradient for the title's left-side dimmer
            shade = new Texture2D(64, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int i = 0; i < 64; i++)
            {
                float t = i / 63f;
                // Alpha is 0.62 × (1 − smoothstep(t)): 0.62 at the left column, 0.31 at the middle
                // (t = 0.5) and 0 at the right, with a soft ease at both ends.
                shade.SetPixel(i, 0, new Color(Ink.r * 0.6f, Ink.g * 0.6f, Ink.b * 0.6f, 0.62f * (1f - t * t * (3f - 2f * t))));
            }
            // Apply uploads the pixels set above; without it the texture would draw without them.
            shade.Apply();
        }

        /// <summary>
        /// Draws the current screen. Layers go in order (title shade, then dim, then card), so
        /// later layers cover earlier ones.
        /// </summary>
        void MenuGUI()
        {
            MenuStyles();
            switch (Menu)
            {
                case MenuScreen.Intro: IntroScreen(); break;
                case MenuScreen.AgeGate: AgeGate(); break;
                case MenuScreen.Title: TitleScreen(); break;
                case MenuScreen.Options:
                    // Options opened from pause only gets the dim, keeping the paused scene
                    // visible behind it.
                    if (optionsReturn == MenuScreen.Title) TitleShade(); // settings from the title, over the live card
                    Dim(PanelScale); OptionsScreen();
                    break;
                case MenuScreen.Credits: TitleShade(); Dim(0.3f); CreditsScreen(); break;
                case MenuScreen.ConfirmNew: TitleShade(); Dim(PanelScale); ConfirmNewScreen(); break;
                case MenuScreen.Pause: Dim(0.45f); PauseScreen(); break;
            }
        }

        void Dim(float alpha)
        {
            // A full-screen tint of the given alpha over the whole virtual viewport vw × vh.
            GUI.DrawTexture(new Rect(0, 0, vw, vh), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(0.08f, 0.05f, 0.09f, alpha), 0, 0);
        }

        void TitleShade()
        {
            // The shade covers 60% of the width, capped at 1100 pixels; at vw = 1920 that gives
            // min(1152, 1100) = 1100.
            GUI.DrawTexture(new Rect(0, 0, Mathf.Min(vw * 0.6f, 1100f), vh), shade, ScaleMode.StretchToFill);
        }

        Rect MenuCard(float w, float h)
        {
            // Centres the card and rounds its corner to whole pixels, so the paper edges and text
            // do not blur.
            var r = new Rect(Mathf.Round(vw * 0.5f - w * 0.5f), Mathf.Round(vh * 0.5f - h * 0.5f), w, h);
            uiRects.Add(r);
            GUI.Box(r, GUIContent.none, paperCard);
            return r;
        }

        void Logo(Rect r)
        {
            // Without a logo texture, the name is printed in a large cream title style instead.
            Texture2D logo = Icon("logo");
            if (logo != null) GUI.DrawTexture(r, logo, ScaleMode.ScaleToFit, true);
            else GUI.Label(r, "Rallefen", new GUIStyle(menuTitle) { fontSize = 72, normal = { textColor = Cream } });
        }

        /// <summary>
        /// Draws a paper button with an icon. When on is true, it is drawn as a toggle that is
        /// already on, and any click reports as a hit. It returns false while disabled, even if the
        /// underlying control fired.
        /// </summary>
        bool MenuButton(Rect r, string icon, string text, string tooltip = null, bool enabled = true, GUIStyle style = null, bool on = false)
        {
            style ??= menuButton;
            uiRects.Add(r);
            bool was = GUI.enabled;
            // GUI.enabled is narrowed for this control only and restored below, so an outer
            // disabled scope still wins.
            GUI.enabled = was && enabled;
            // A toggle drawn as on returns false when clicked, so negating it turns that click
            // into a hit.
            bool hit = on ? !GUI.Toggle(r, true, text, style) : GUI.Button(r, text, style);
            // The icon fits the button height less 14 pixels, capped at 44 for tabs and 52
            // otherwise. A 72-pixel button gets min(58, 52) = 52.
            float icon_size = Mathf.Min(r.height - 14f, style == menuTab ? 44f : 52f);
            var rect = new Rect(r.x + 12f, r.y + (r.height - icon_size) / 2f, icon_size, icon_size);
            string icon_name = icon;
            // Disabled buttons fade their icon to alpha PanelScale to match the greyed text.
            Color? tint = enabled ? null : new Color(1f, 1f, 1f, PanelScale);
            DrawIcon(rect, icon_name, tint);
            GUI.enabled = was;
            if (tooltip != null && r.Contains(Event.current.mousePosition)) tip = tooltip;
            return hit && enabled;
        }

        /// <summary>
        /// A checkbox row whose whole width is clickable through an invisible button. It returns
        /// the new state: flipped on a click while enabled, otherwise unchanged.
        /// </summary>
        bool PaperCheck(Rect row, bool on, string text, string tooltip = null, bool enabled = true)
        {
            uiRects.Add(row);
            // The box is a square of side TailHalf, centred vertically in the row.
            var box = new Rect(row.x, row.y + (row.height - TailHalf) / 2f, TailHalf, TailHalf);
            bool was = GUI.enabled;
            GUI.enabled = was && enabled;
            bool clicked = GUI.Button(row, GUIContent.none, GUIStyle.none);
            GUI.Box(box, GUIContent.none, on ? paperOn : paperButton);
            if (on) DrawIcon(new Rect(box.x + 5f, box.y + 5f, 30f, 30f), "check", null);
            var textStyle = new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft };
            // Disabled text fades to alpha PanelScale instead of relying on GUI.enabled, because
            // the label style does not grey itself.
            if (!enabled) textStyle.normal.textColor = new Color(Ink.r, Ink.g, Ink.b, PanelScale);
            GUI.Label(new Rect(row.x + 54f, row.y, row.width - 54f, row.height), text, textStyle);
            GUI.enabled = was;
            if (tooltip != null && row.Contains(Event.current.mousePosition)) tip = tooltip;
            return clicked && enabled ? !on : on;
        }

        /// <summary>
        /// A custom slider that takes the whole hot-control cycle itself: press to grab and jump,
        /// drag to follow, release to let go. It returns the value moved within min to max.
        /// </summary>
        float PaperSlider(Rect r, float value, float min, float max, bool enabled = true)
        {
            // Maps a mouse x to a value, clamped at the track ends. With r.x = 100, width 200 and
            // a range of 0 to 1, x = 150 gives 0.25.
            float At(float x) => Mathf.Lerp(min, max, Mathf.Clamp01((x - r.x) / r.width));
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event current = Event.current;
            // The hit area grows 12 pixels left and right and 14 up and down, so a press on the
            // thumb past either end of the track still grabs it.
            var beyond = new Rect(r.x - 12f, r.y - 14f, r.width + 24f, r.height + 28f); // the thumb's diameter plus the slop
            uiRects.Add(beyond);
            switch (current.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (enabled && current.button == 0 && beyond.Contains(current.mousePosition))
                    {
                        // Taking hotControl makes later drag and up events reach this slider even
                        // when the pointer leaves its rect.
                        GUIUtility.hotControl = id;
                        value = At(current.mousePosition.x);
                        // Setting GUI.changed lets callers detect the move with the usual change
                        // checks.
                        GUI.changed = true;
                        current.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        value = At(current.mousePosition.x);
                        GUI.changed = true;
                        current.Use();
                    }
                    break;
                case EventType.MouseUp:
                    // Only the slider that owns hotControl releases it, so releasing over another
                    // slider does not free the wrong control.
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; current.Use(); }
                    break;
                case EventType.Repaint:
                    // InverseLerp clamps, so a value outside min to max draws the thumb pinned at
                    // an end.
                    float t = Mathf.InverseLerp(min, max, value);
                    float alpha = enabled ? 1f : PanelScale;
                    PaperBar(r, t, new Color(Gold.r, Gold.g, Gold.b, alpha));
                    // The 30-pixel thumb is centred on the fill point; the border radius of 15
                    // draws it as a circle, filled in cream and then ringed in ink.
                    var thumb = new Rect(r.x + r.width * t - 15f, r.y + r.height * 0.5f - 15f, 30f, 30f);
                    GUI.DrawTexture(thumb, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(Cream.r, Cream.g, Cream.b, alpha), 0, 15);
                    GUI.DrawTexture(thumb, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(Ink.r, Ink.g, Ink.b, alpha), 2.4f, 15);
                    break;
            }
            return value;
        }

        /// <summary>
        /// A row of mutually exclusive keycap toggles that returns the selected index. It changes
        /// only when an unselected segment is clicked, so clicking the current one cannot clear it.
        /// </summary>
        int Segments(Rect r, string[] labels, int index)
        {
            // Segments share the width minus 6-pixel gaps. Three labels on 300 pixels get (300 −
            // 12) / 3 = 96 each.
            float w = (r.width - (labels.Length - 1) * 6f) / labels.Length;
            for (int i = 0; i < labels.Length; i++)
            {
                var seg = new Rect(r.x + i * (w + 6f), r.y, w, r.height);
                uiRects.Add(seg);
                if (GUI.Toggle(seg, i == index, labels[i], keyCap) && i != index) index = i;
            }
            return index;
        }

        // — age gate —
        void AgeGate()
        {
            Dim(0.55f);
            // Asks for a birth date and, once a valid date is confirmed, records whether the
            // player is an adult before moving to Title.
            Rect card = MenuCard(1000f, 740f);
            Logo(new Rect(card.center.x - 190f, card.y + 18f, 380f, 214f));
            GUI.Label(new Rect(card.x, card.y + 236f, card.width, 44f), "Antes de empezar", menuTitle);
            var bullets = new Rect(card.x + 50f, card.y + 296f, card.width - 100f, 156f);
            GUI.Box(bullets, GUIContent.none);
            DrawIcon(new Rect(bullets.x + 22f, bullets.y + 24f, 84f, 84f), "menu_content", null);
            GUI.Label(new Rect(bullets.x + 126f, bullets.y + 14f, bullets.width - 146f, 30f), "<b>Este juego contiene:</b>", menuText);
            GUI.Label(new Rect(bullets.x + 126f, bullets.y + 48f, bullets.width - 146f, 146f),
                "•  Humor pícaro para adultos en cartas, pedidos y bocadillos.\n" +
                "•  Escenas cómicas de cría entre gatos: sugeridas, sin desnudos.\n" +
                "•  Gatos que se enfadan, se quejan y le reclaman al jugador.\n" +
                "Algunas escenas se adaptan según la edad.", menuText);
            GUI.Label(new Rect(card.x, card.y + 472f, card.width, 34f), "¿Cuál es tu fecha de nacimiento?", new GUIStyle(menuText) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold });
            float x = card.center.x - 300f, y = card.y + 516f;
            birthDay = DateField(new Rect(x, y, 160f, 56f), "Día", birthDay, 2, "DD");
            birthMonth = DateField(new Rect(x + 200f, y, 160f, 56f), "Mes", birthMonth, 2, "MM");
            birthYear = DateField(new Rect(x + 400f, y, 200f, 56f), "Año", birthYear, 4, "AAAA");
            // Complete needs a digit in day and month and all four year digits, so the error
            // appears only after the year is fully typed.
            bool complete = birthDay.Length > 0 && birthMonth.Length > 0 && birthYear.Length == 4;
            bool ok = TryBirthDate(out DateTime born);
            // The error shows only for complete but invalid input, so half-typed dates do not
            // flash a warning.
            if (complete && !ok)
                GUI.Label(new Rect(card.x, y + 62f, card.width, 26f), "Revisa la fecha.", new GUIStyle(menuSmall) { alignment = TextAnchor.MiddleCenter, normal = { textColor = Bad } });
            GUI.Label(new Rect(card.x + 60f, y + DockToggle, card.width - 120f, 24f), "La fecha solo sirve para adaptar el contenido y no se guarda.", new GUIStyle(menuSmall) { alignment = TextAnchor.MiddleCenter });
            if (MenuButton(new Rect(card.center.x - 170f, card.yMax - 84f, 340f, 64f), "menu_play", "Continuar", enabled: ok))
            {
                DateTime today = DateTime.Today;
                // Age is the difference in years, minus one if this year's birthday is still
                // ahead. Born in June with today in March and a year gap of 18, the age is 17, so
                // the adult flag is false.
                GameSettings.SetAge(today.Year - born.Year - (today < born.AddYears(today.Year - born.Year) ? 1 : 0) >= 18);
                // Only non-adults get safe breeding switched on here; an adult profile leaves the
                // backend setting as it was.
                if (!GameSettings.Adult) game.Backend.SetSafeBreeding(true); // safe breeding is the default off an adult profile
                // The typed date is cleared as soon as it has been used.
                birthDay = birthMonth = birthYear = "";
                OpenMenu(MenuScreen.Title);
            }
        }

        /// <summary>
        /// A labelled digit field. Text typed or pasted is stripped to digits and capped at length,
        /// and the cleaned string goes back to the caller as the new value.
        /// </summary>
        string DateField(Rect r, string caption, string value, int length, string hint)
        {
            GUI.Label(new Rect(r.x, r.y, 70f, r.height), caption, new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft });
            var box = new Rect(r.x + 64f, r.y + 4f, r.width - 64f, r.height - 8f);
            uiRects.Add(box);
            // Naming the control lets the placeholder check below tell whether this particular
            // field has focus.
            GUI.SetNextControlName($"birth_{caption}");
            string typed = new string(GUI.TextField(box, value, length, new GUIStyle(GUI.skin.textField) { fontSize = 22, alignment = TextAnchor.MiddleCenter })
                .Where(char.IsDigit).ToArray());
            // The hint shows only when the field is empty and not focused, so it disappears as
            // soon as the player clicks in.
            if (typed.Length == 0 && GUI.GetNameOfFocusedControl() != $"birth_{caption}") GUI.Label(box, hint, placeholder);
            return typed;
        }

        /// <summary>
        /// Parses the three fields into a real date. It fails on non-numbers, years before 1900 or
        /// after this year, impossible days and future dates.
        /// </summary>
        bool TryBirthDate(out DateTime born)
        {
            born = default;
            if (!int.TryParse(birthDay, out int day) || !int.TryParse(birthMonth, out int month) || !int.TryParse(birthYear, out int year)) return false;
            DateTime today = DateTime.Today;
            // DaysInMonth takes leap years into account, so 29 February passes only in a leap
            // year.
            if (year < 1900 || year > today.Year || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return false;
            born = new DateTime(year, month, day);
            // This catches dates later in the current year, which the year check alone lets
            // through.
            return born <= today;
        }

        void TitleScreen()
        {
            TitleShade();
            DrawLogo(TitleLogoRect, 99f);
            // The save file's existence chooses Continue or Start and decides whether the new-game
            // button is shown.
            bool save = File.Exists(GameBootstrap.SavePath);
            float x = 110f, y = 420f, w = 520f, h = 72f, gap = 14f;
            if (MenuButton(new Rect(x, y, w, h), "menu_play", save ? "Continuar" : "Empezar", save ? "Volver a tu casa" : "Abrir tu casa de gatos"))
            {
                CloseMenu();
                // A fresh start runs the tutorial; continuing a save does not.
                if (!save) game.Tutorial.Begin();
            }
            // Each button steps down by h + gap = 86 pixels, so the list closes up when the
            // new-game button is left out.
            y += h + gap;
            if (save)
            {
                if (MenuButton(new Rect(x, y, w, h), "menu_new", "Nueva partida", "Empezar otra casa desde cero")) OpenMenu(MenuScreen.ConfirmNew);
                y += h + gap;
            }
            if (MenuButton(new Rect(x, y, w, h), "settings", "Opciones", "Sonido, pantalla, efectos, controles y contenido")) OpenMenu(MenuScreen.Options);
            y += h + gap;
            if (MenuButton(new Rect(x, y, w, h), "menu_credits", "Créditos")) OpenMenu(MenuScreen.Credits);
            y += h + gap;
            if (MenuButton(new Rect(x, y, w, h), "menu_exit", "Salir")) Quit();
            GUI.Label(new Rect(x, vh - 52f, 700f, 28f), "Rallefen · greybox de prueba · " + Application.version,
                new GUIStyle(menuSmall) { normal = { textColor = new Color(Cream.r, Cream.g, Cream.b, 0.85f) } });
        }

        /// <summary>
        /// The pause card. Its notice line sits just below the card, in cream, so the save
        /// confirmation is visible on the dimmed scene.
        /// </summary>
        void PauseScreen()
        {
            Rect card = MenuCard(580f, 700f);
            Logo(new Rect(card.center.x - 150f, card.y + 16f, 300f, 169f));
            GUI.Label(new Rect(card.x, card.y + 186f, card.width, TailHalf), "Pausa", menuTitle);
            float x = card.x + TailHalf, y = card.y + 244f, w = card.width - 80f, h = 72f, gap = 14f;
            if (MenuButton(new Rect(x, y, w, h), "menu_play", "Seguir jugando")) CloseMenu();
            y += h + gap;
            if (MenuButton(new Rect(x, y, w, h), "settings", "Opciones")) OpenMenu(MenuScreen.Options);
            y += h + gap;
            if (MenuButton(new Rect(x, y, w, h), "menu_save", "Guardar")) { game.Save(); MenuNotice("Partida guardada."); }
            y += h + gap;
            // Saves before leaving to the title, so returning to the main menu does not drop
            // progress.
            if (MenuButton(new Rect(x, y, w, h), "menu_back", "Menú principal")) { game.Save(); OpenMenu(MenuScreen.Title); }
            y += h + gap;
            if (MenuButton(new Rect(x, y, w, h), "menu_exit", "Salir del juego")) Quit();
            MenuNoticeLine(new Rect(card.x, card.yMax + 10f, card.width, 30f), Cream);
        }

        void CreditsScreen()
        {
            Rect card = MenuCard(860f, 640f);
            Logo(new Rect(card.center.x - 200f, card.y + 18f, 400f, 225f));
            GUI.Label(new Rect(card.x, card.y + 244f, card.width, TailHalf), "Créditos", menuTitle);
            // \n (not <br>): GUIStyle labels' rich text handles tags but not line breaks — a tag would print literally
            GUI.Label(new Rect(card.x + 70f, card.y + 316f, card.width - 140f, 180f), "<b>QualaTor</b>\n<b>EvleVik</b>", new GUIStyle(menuText) { fontSize = 30, alignment = TextAnchor.MiddleCenter });
            // The Back button is anchored DockToggle above the card's bottom edge.
            if (MenuButton(new Rect(card.center.x - 150f, card.yMax - DockToggle, 300f, 64f), "menu_back", "Volver"))
                MenuBack();
        }

        /// <summary>
        /// Asks before wiping the current game; the confirm button is tinted red.
        /// </summary>
        void ConfirmNewScreen()
        {
            Rect card = MenuCard(760f, 360f);
            GUI.Label(new Rect(card.x, card.y + 26f, card.width, 44f), "¿Empezar una partida nueva?", menuTitle);
            GUI.Label(new Rect(card.x + 60f, card.y + 92f, card.width - 120f, 100f),
                "Tu casa, tus gatos, tus cartas y tus cookies de ahora se borrarán. No se puede deshacer.",
                new GUIStyle(menuText) { alignment = TextAnchor.UpperCenter });
            if (MenuButton(new Rect(card.x + 50f, card.yMax - 110f, 310f, 68f), "menu_back", "Volver"))
                MenuBack();
            // the destructive action: paper re-tinted red
            Color was = GUI.backgroundColor;
            GUI.backgroundColor = new Color(1f, 0.75f, 0.7f);
            bool start = MenuButton(new Rect(card.xMax - 360f, card.yMax - 110f, 310f, 68f), "menu_new", "Empezar de cero");
            // The tint is restored straight away so it does not leak into anything drawn later
            // this frame.
            GUI.backgroundColor = was;
            if (start)
            {
                // The order is new state, then tutorial start, then save, so the save is taken of
                // the new game with the tutorial already begun; closing the menu comes last.
                game.NewGame();
                game.Tutorial.Begin();
                game.Save();
                CloseMenu();
            }
        }

        void Quit()
        {
            // Saves before the application quits, so quitting from either menu keeps progress.
            game.Save();
            Application.Quit();
        }

        // the notice in GUI pixels (card text style), for the pause menu's Guardar line
        void MenuNoticeLine(Rect r, Color colour)
        {
            // Shows nothing once no notice has been set or its five seconds have passed.
            if (menuNotice == null || Time.unscaledTime > menuNoticeUntil) return;
            GUI.Label(r, menuNotice, new GUIStyle(menuText) { alignment = TextAnchor.MiddleCenter, normal = { textColor = colour } });
        }
    }
}
