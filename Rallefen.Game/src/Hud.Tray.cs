/*
 * Draws the order cards and the paper-styled menu overlay (intro splashes, age gate, title, pause,
 * options, credits, new-game confirmation) with Unity's immediate-mode GUI, and handles the input
 * that moves between those screens. The Menu field holds the current screen. OpenMenu, CloseMenu
 * and MenuBack change it and stamp MenuChangedFrame, so MenuUpdate ignores Escape or a skip press
 * in the same frame a screen changed. MenuUpdate handles the per-frame input side: the startup
 * wait, intro timing and skipping, Escape, key rebinding and the deferred settings save. MenuGUI
 * draws the current screen, after MenuStyles has built the shared styles once. Startup runs
 * StartIntro, then StepIntro, then SkipIntro, then ContinueStartup, which picks the account, age
 * gate, title or straight play.
 */
namespace Rallefen.Game
{
    using System;
    using System.IO;
    using System.Linq;
    using Rallefen.Core;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.Video;

    /// <summary>
    /// Order cards and the paper menus: pause, options, credits and the age gate.
    /// </summary>
    public sealed partial class Hud
    {
        /// <summary>
        /// Draws one order card. An order with no lines is an empty slot and shows only a
        /// countdown. Otherwise it shows the reward, any bonus item, a progress row per line, and
        /// deliver and discard buttons; these call the backend and toast the message it returns.
        /// </summary>
        private void OrderCard(Rect cell, OrderInstance o)
        {
            var skin = cell;
            string cabinet = "ui_card";
            // Gold orders keep the same card under a warm tint.
            KitFrame(skin, cabinet, o.gold ? new Color(1f, 0.9f, 0.55f) : (Color?)null, 0f);

            // availableAt and S.gameHours are both in hours, so the difference times 60 is
            // minutes: 0.25 h left reads 15 min. Math.Max shows 0 rather than a negative count
            // once the time has passed.
            if (o.lines.Count == 0)
            {
                double minutes = (o.availableAt - S.gameHours) * 60;
                if (HasIcon("clock"))
                    DrawIcon(new Rect(cell.x + 20, cell.y + 20, 36, 36), "clock");
                GUI.Label(new Rect(cell.x + 64, cell.y + 20, cell.width - 80, 36),
                    $"Nuevo encargo en {Math.Max(0, minutes):0} min", kitText);
                return;
            }

            // When the crown is drawn, x moves right by TailHalf, which shifts the coins icon and
            // the reward label along with it.
            float x = cell.x + 20, y = cell.y + 16;
            if (o.gold && HasIcon("crown")) { DrawIcon(new Rect(x, y, 34, 34), "crown"); x += TailHalf; }
            if (HasIcon("coins")) DrawIcon(new Rect(x, y, 34, 34), "coins");
            // The reward text starts TailHalf past x, just after the coins icon.
            GUI.Label(new Rect(x + TailHalf, y, 140, 34), o.reward.ToString("N0"),
                new GUIStyle(kitText) { fontSize = 22, font = BoldFont, fontStyle = FontStyle.Normal });
            // The gold order's bonus item, right on the card.
            if (o.bonus != null)
            {
                string bonusIcon = ItemIconId(o.bonus);
                if (HasIcon(bonusIcon)) DrawIcon(new Rect(x + 140, y, 34, 34), bonusIcon);
                // The width subtracts the label's offset inside the card and a further 190, so the
                // bonus name stops short of the right-hand column where the deliver button sits.
                GUI.Label(new Rect(x + 180, y, cell.width - ((x + 180) - cell.x) - 190, 34),
                    "+ " + Bag.Name(R, o.bonus), new GUIStyle(kitText) { fontSize = 15 });
                // The hover area is 200 wide from the bonus icon, covering the icon and the start
                // of its name.
                if (new Rect(x + 140, y, 200, 34).Contains(HudMouse))
                    tip = "Premio extra: " + Bag.Name(R, o.bonus);
            }

            y += 44;
            // 230 is kept free on the right of each line for the deliver and discard buttons.
            float lineW = cell.width - 230;
            foreach (var line in o.lines)
            {
                // have is the bag's current count, read each time the card is drawn, so the rows
                // follow the bag as it changes.
                int have = Bag.Count(S, line.item);
                string itemIcon = ItemIconId(line.item);
                if (HasIcon(itemIcon)) DrawIcon(new Rect(cell.x + 20, y - 2, 30, 30), itemIcon);
                Rect label = new Rect(cell.x + 56, y, lineW - 56, 26);
                if (label.Contains(HudMouse))
                    tip = $"{Bag.Name(R, line.item)}: tienes {have} de {line.qty}";
                // The bar is 64 narrower than the label, leaving room for the count text drawn at
                // label.xMax - 58.
                Rect lined = new Rect(label.x, label.y + 4, label.width - 64, DockGap);
                // The fill is have over qty, so 2 of 4 gives 0.5. Mathf.Max(1, ...) avoids
                // dividing by zero when qty is 0. Holding more than needed gives a value over 1,
                // for example 5 of 3 gives about 1.67.
                float lineFill = (float)have / Mathf.Max(1, line.qty);
                // An amber tint marks a line still short; a complete line uses the bar's default
                // colour.
                KitBar(lined, lineFill, have < line.qty ? new Color(1f, 0.8f, 0.5f) : (Color?)null);
                // The count is capped at qty, so holding 5 of 3 reads 3/3. The text is green once
                // the line is met and red while it is short.
                GUI.Label(new Rect(label.xMax - 58, y, 60, 26),
                    $"{Mathf.Min(have, line.qty)}/{line.qty}",
                    new GUIStyle(kitText) { fontSize = 15, font = BoldFont,
                        fontStyle = FontStyle.Normal,
                        normal = { textColor = have >= line.qty
                            ? new Color(0.18f, 0.49f, 0.2f) : new Color(0.72f, 0.21f, 0.16f) } });
                y += 30;
            }

            // The deliver button is enabled only when Orders.CanDeliver agrees. Its tooltip
            // switches to explain why it is disabled.
            bool can = Orders.CanDeliver(S, o);
            Rect give = new Rect(cell.xMax - 186, cell.y + 58, 166, 52);
            if (KitButton(give, Act("deliver", "check"), "Entregar", can ? "Entregar y cobrar" : "Faltan cosas en el bolso", can, "ui_button_primary"))
            {
                // The coin effect starts at the button's centre. GUIToScreenPoint takes the centre
                // out of the GUI's local coordinates, and the result is then divided by scale.
                CoinsFromGui(GUIUtility.GUIToScreenPoint(give.center) / scale);
                // The delivery itself happens in the backend; only its result message is shown
                // here.
                Toast(game.Backend.DeliverOrder(o.id).message, "coins");
            }

            // Discard is always enabled. It uses the danger skin when that icon exists and falls
            // back to the plain button skin otherwise.
            Rect drop = new Rect(cell.xMax - DockS, cell.yMax - 56, 50, 42);
            if (KitButton(drop, Act("discard", "cross"), null, "Descartar el encargo", true, HasIcon("ui_button_danger") ? "ui_button_danger" : "ui_button")) Toast(game.Backend.DiscardOrder(o.id).message, "orders");
        }

        // -----------------------------------------------------------------
        // Main menu.
        // -----------------------------------------------------------------
        /// <summary>The overlay is up; play stays frozen underneath.</summary>
        public bool MenuOpen => Menu != MenuScreen.None;

        /// <summary>Move between the paper screens (options open from the title too).</summary>
        public void OpenMenu(MenuScreen m)
        {
            // Remembers where Back from Options should go: to the screen showing now, or, when no
            // menu is up, to closing the overlay.
            if (m == MenuScreen.Options) optionsReturn = Menu == MenuScreen.None ? MenuScreen.None : Menu;
            // Back from Account returns to Pause only when it was opened from Pause; otherwise it
            // returns to None. ContinueStartup overwrites this with Title after opening.
            if (m == MenuScreen.Account) accountReturn = Menu == MenuScreen.Pause ? MenuScreen.Pause : MenuScreen.None;
            // Credits opened with no menu up returns to Pause; otherwise it returns to the screen
            // it came from.
            if (m == MenuScreen.Credits) creditsReturn = Menu == MenuScreen.None ? MenuScreen.Pause : Menu;
            // Pausing closes any open HUD window, so it is not still up on resume.
            if (m == MenuScreen.Pause) Window = HudWindow.None;
            Menu = m;
            // Changing screen cancels any key capture that is waiting for a press.
            rebinding = null;
            // The frame stamp stops MenuUpdate from treating the same frame's Escape or skip press
            // as a second action on the new screen.
            MenuChangedFrame = Time.frameCount;
            // A field must not keep the keyboard across the screen change (it would
            // swallow Escape, W, S... instead of leaving the menu).
            GUIUtility.keyboardControl = 0;
        }

        /// <summary>
        /// Closes the overlay with the same bookkeeping as OpenMenu, except that keyboard focus is
        /// left alone.
        /// </summary>
        private void CloseMenu()
        {
            Menu = MenuScreen.None;
            rebinding = null;
            MenuChangedFrame = Time.frameCount;
        }

        /// <summary>
        /// Applies the Back action of the current screen. Intro, AgeGate, Title and None have no
        /// case, so Escape does nothing on them.
        /// </summary>
        private void MenuBack()
        {
            switch (Menu)
            {
                case MenuScreen.Options:
                    // Assigning Menu directly instead of calling OpenMenu keeps the stored return
                    // screens unchanged.
                    if (optionsReturn == MenuScreen.None) CloseMenu(); else Menu = optionsReturn;
                    MenuChangedFrame = Time.frameCount;
                    return;
                case MenuScreen.Credits:
                    Menu = creditsReturn;
                    MenuChangedFrame = Time.frameCount;
                    return;
                case MenuScreen.Pause:
                    CloseMenu();
                    return;
                case MenuScreen.Account:
                    // While startup is waiting on the sign-in, the Account screen cannot be left.
                    if (!startupWaiting) { Menu = accountReturn; MenuChangedFrame = Time.frameCount; }
                    return;
                case MenuScreen.ConfirmNew:
                    Menu = MenuScreen.Title;
                    MenuChangedFrame = Time.frameCount;
                    return;
            }
        }

        // -----------------------------------------------------------------
        // Intro and startup.
        // -----------------------------------------------------------------
        /// <summary>The splashes are on screen.</summary>
        public bool IntroPlaying => introStart >= 0f;

        /// <summary>Which splash is showing, for the demo's stills.</summary>
        public int DemoSplashIndex => splashIndex;

        /// <summary>Plays the splashes, then opens next; with None, the startup goes on by itself.</summary>
        public void StartIntro(MenuScreen next)
        {
            introNext = next;
            introStart = Time.unscaledTime;
            // Starting at -1 lets the first StepIntro see splash 0 as new, so its clip gets
            // loaded.
            splashIndex = -1;
            OpenMenu(MenuScreen.Intro);
            // Called right away so the first splash is set up before the next frame's draw.
            StepIntro();
        }

        /// <summary>Each splash holds IntroLength seconds over its paper, with its video when the clip
        /// is there.</summary>
        private void StepIntro()
        {
            // The splash index comes from elapsed unscaled time, which keeps running while the
            // game's time scale is frozen. If IntroLength were 3, 7 seconds in would give 7 / 3 =
            // 2, the third splash.
            int shown = (int)((Time.unscaledTime - introStart) / IntroLength);
            // Past the last splash, the intro ends on its own.
            if (shown >= SplashNames.Length) { SkipIntro(); return; }
            // The index is unchanged from last frame, so the lines below run once per splash.
            if (shown == splashIndex) return;
            splashIndex = shown;
            // A clip is looked up when its splash comes; without one the splash shows its picture.
            if (splashClips[shown] == null) splashClips[shown] = Resources.Load<VideoClip>("HUD/" + SplashNames[shown]);
            // With no clip, any earlier video is stopped, so IntroScreen falls back to the splash
            // picture.
            if (splashClips[shown] == null) { if (splashPlayer != null) splashPlayer.Stop(); return; }
            // The player is created only once. It renders into a 1920x1080 texture, and
            // IntroScreen draws that texture.
            if (splashPlayer == null)
            {
                splashPlayer = gameObject.AddComponent<VideoPlayer>();
                splashPlayer.playOnAwake = false;
                splashPlayer.renderMode = VideoRenderMode.RenderTexture;
                splashPlayer.targetTexture = new RenderTexture(1920, 1080, 0);
            }
            splashPlayer.clip = splashClips[shown];
            splashPlayer.Play();
        }

        /// <summary>Ends the splashes: after the last one, or on any skip input.</summary>
        private void SkipIntro()
        {
            // A negative introStart makes IntroPlaying false.
            introStart = -1f;
            if (splashPlayer != null) splashPlayer.Stop();
            // With introNext None, startup carries on by itself; otherwise the requested screen
            // opens.
            if (introNext == MenuScreen.None) ContinueStartup(); else OpenMenu(introNext);
        }

        /// <summary>
        /// Paints the splash's paper colour over the whole view, then draws the video while it
        /// plays. Otherwise it draws the splash image over the central 60% of the view.
        /// </summary>
        private void IntroScreen()
        {
            // Guards the gap before the first StepIntro and after the last splash.
            if (splashIndex < 0 || splashIndex >= SplashNames.Length) return;
            GUI.DrawTexture(new Rect(0, 0, vw, vh), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, SplashPaper[splashIndex], 0, 0);
            if (splashPlayer != null && splashPlayer.isPlaying)
                GUI.DrawTexture(new Rect(0, 0, vw, vh), splashPlayer.targetTexture, ScaleMode.ScaleToFit);
            else if (HasIcon(SplashNames[splashIndex]))
                DrawIcon(new Rect(vw * 0.2f, vh * 0.2f, vw * 0.6f, vh * 0.6f), SplashNames[splashIndex]);
        }

        /// <summary>
        /// Where the startup goes after the intro and after each of its screens. While the online
        /// sign-in runs it waits on the account screen (MenuUpdate comes back here once the login is
        /// idle); then the age gate if it was never answered; a house of its own (or a demo) opens
        /// straight onto the house; a device without one offers the account first, then the title.
        /// </summary>
        public void ContinueStartup()
        {
            var line = game.Online;
            // startupWaiting is set only here. MenuUpdate calls back in once Online is missing or
            // no longer busy.
            startupWaiting = line != null && line.Busy;
            // The checks run in priority order: a running sign-in, then the unanswered age gate,
            // then a loaded house or demo, then a device that is not signed in, then the title.
            if (startupWaiting) OpenMenu(MenuScreen.Account);
            else if (!GameSettings.AgeAsked) OpenMenu(MenuScreen.AgeGate);
            else if (game.HouseLoaded || game.demo) CloseMenu();
            else if (line != null && !line.SignedIn) { OpenMenu(MenuScreen.Account); accountReturn = MenuScreen.Title; }
            else OpenMenu(MenuScreen.Title);
        }

        /// <summary>
        /// Escape and rebinding live here. GUI.changed does NOT fire for keys or touches,
        /// so the options are saved when the widget is released instead: once no pointer
        /// is held, the interaction has ended.
        /// </summary>
        private void MenuUpdate()
        {
            // A sign-in could not mint a character under the last token: once the login is
            // idle it is raised (if the world now has one) or handed to the new game.
            if (startupWaiting && (game.Online == null || !game.Online.Busy)) { ContinueStartup(); return; }
            // The trailer is not a menu: it opens over whatever is happening and any input
            // only skips it, so the world pauses and then resumes where it was.
            if (IntroPlaying) { StepIntro(); if (!IntroPlaying) return; }
            // The demo returns before the save, skip and Escape handling below.
            if (game.demo) return; // The title screen's world: nothing to configure.
            // A pointer is read only when touch input is present; otherwise touch stays null.
            var touch = TouchInput.Present ? TouchInput.Pointer : null;
            // Changed settings are saved once no touch is held. Without touch, the save happens on
            // the first update after the change.
            if (settingsDirty && (touch == null || !touch.Held)) { settingsDirty = false; GameSettings.Save(); }

            // Any skip gesture leaves the trailer; `wasPressedThisFrame` is what holding
            // the key down cannot spam, and Enter/Escape are the console moves.
            var skipKeys = Keyboard.current;
            // Skipping needs a press made this frame, on a frame other than the one the intro
            // opened in. Without that check, the press that opened the intro could skip it at
            // once.
            if (Menu == MenuScreen.Intro && MenuChangedFrame != Time.frameCount && (
                (skipKeys != null && (skipKeys.escapeKey.wasPressedThisFrame
                    || skipKeys.spaceKey.wasPressedThisFrame
                    || skipKeys.enterKey.wasPressedThisFrame
                    || skipKeys.numpadEnterKey.wasPressedThisFrame))
                || (touch != null && touch.AnyDown)))
            { SkipIntro(); return; }

            // Without a keyboard device, the legacy Escape (a phone's back button)
            // still leaves the open screen.
            if (TouchInput.Active && skipKeys == null && Input.GetKeyDown(KeyCode.Escape)
                && MenuChangedFrame != Time.frameCount)
                MenuBack();

            // Everything below needs a keyboard device.
            var kb = Keyboard.current;
            if (kb == null) return;
            // While capturing a key, Escape cancels the capture. Otherwise the first pressed key
            // found in allKeys order, other than Escape, is bound and the capture ends.
            if (rebinding != null)
            {
                if (kb.escapeKey.wasPressedThisFrame) { rebinding = null; MenuChangedFrame = Time.frameCount; return; }
                foreach (var key in kb.allKeys)
                {
                    if (key == null || !key.wasPressedThisFrame) continue;
                    if (key.keyCode == Key.Escape) continue; // Escape stays reserved as the menu way out.
                    BindKey(rebinding.Value, key.keyCode);
                    return;
                }
            }
            else if (kb.escapeKey.wasPressedThisFrame && MenuChangedFrame != Time.frameCount) MenuBack();
        }

        /// <summary>Bind a new key; if the key was already somebody else's job, that one takes ours.</summary>
        private void BindKey(GameAction action, Key key)
        {
            // FirstOrDefault gives default(GameAction) when no other action uses the key.
            var taken = GameSettings.ActionNames.Keys.FirstOrDefault(
                a => a != action && GameSettings.KeyOf(a) == key);
            // Re-checking the found action catches that default case. swapped is true only when a
            // different action really holds the key.
            bool swapped = taken != action && GameSettings.KeyOf(taken) == key;
            // The action's old key is read before Bind, so the message can name the key the
            // displaced action moves to.
            Key was = GameSettings.KeyOf(action);
            GameSettings.Bind(action, key);
            MenuNotice(swapped
                ? $"{GameSettings.KeyName(key)}: {GameSettings.ActionNames[action]}. «{GameSettings.ActionNames[taken]}» pasa a {GameSettings.KeyName(was)}."
                : $"{GameSettings.KeyName(key)}: {GameSettings.ActionNames[action]}.");
            rebinding = null;
            MenuChangedFrame = Time.frameCount;
        }

        /// <summary>
        /// Sets a notice that MenuNoticeLine shows for 5 seconds of unscaled time.
        /// </summary>
        private void MenuNotice(string text)
        {
            menuNotice = text;
            menuNoticeUntil = Time.unscaledTime + 5f;
        }

        private void MenuStyles()
        {
            // All the styles are built together in this method, so a non-null menuTitle means the
            // rest already exist.
            if (menuTitle != null) return;
            // Display font for headings; plain rounded text for everything you read.
            menuTitle = new GUIStyle(label)
            { fontSize = 34, font = TitleFont, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            menuHeading = new GUIStyle(label)
            { fontSize = 28, font = TitleFont, fontStyle = FontStyle.Normal, wordWrap = false };
            menuText = new GUIStyle(label)
            { font = BodyFont, fontSize = 19, wordWrap = true, richText = true };
            menuSmall = new GUIStyle(label) { fontSize = 15, wordWrap = true };
            menuSmall.normal.textColor = new Color(Ink.r, Ink.g, Ink.b, 0.72f);
            placeholder = new GUIStyle(menuText) { alignment = TextAnchor.MiddleCenter, fontSize = 20 };
            placeholder.normal.textColor = new Color(Ink.r, Ink.g, Ink.b, 0.35f);
            // Bold and hanging left, with room for the icon on the left.
            menuButton = new GUIStyle(paperButton) { fontSize = 24, font = BoldFont,
                fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(80, 16, 4, 4), wordWrap = false };
            menuTab = new GUIStyle(menuButton) { fontSize = 19, padding = new RectOffset(66, 10, 4, 4) };
            keyCap = new GUIStyle(paperButton) { fontSize = 18, font = BoldFont,
                fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            // one-pixel-high gradient for the title's left-side dimmer
            shade = new Texture2D(64, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int i = 0; i < 64; i++)
            {
                float t = i / 63f;
                // The alpha is 0.62 times one minus smoothstep(t). That gives 0.62 at the left
                // edge, about 0.32 near the middle (i = 31) and 0 at the right. The colour is Ink
                // darkened to 60%.
                shade.SetPixel(i, 0, new Color(Ink.r * 0.6f, Ink.g * 0.6f, Ink.b * 0.6f, 0.62f * (1f - t * t * (3f - 2f * t))));
            }
            // Apply uploads the pixels set above so the texture can be drawn.
            shade.Apply();
        }

        /// <summary>
        /// Draws the current screen with its backdrop dim. ConfirmNew also draws the title shade,
        /// since it is reached from the title. Pause draws Toasts after its card, so toasts such as
        /// the one from OpenCommunity appear above the dim.
        /// </summary>
        private void MenuGUI()
        {
            MenuStyles();
            switch (Menu)
            {
                case MenuScreen.Intro: IntroScreen(); break;
                case MenuScreen.AgeGate: AgeGate(); break;
                case MenuScreen.Title: TitleScreen(); break;
                case MenuScreen.ConfirmNew: TitleShade(); Dim(PanelScale); ConfirmNewScreen(); break;
                case MenuScreen.Options: Dim(PanelScale); OptionsScreen(); break;
                case MenuScreen.Credits: Dim(0.3f); CreditsScreen(); break;
                case MenuScreen.Pause: Dim(0.45f); PauseScreen(); Toasts(); break;
                case MenuScreen.Account: Dim(PanelScale); AccountScreen(); break;
            }
        }

        /// <summary>
        /// Covers the whole view with a dark tint whose alpha is given by the caller.
        /// </summary>
        private void Dim(float alpha)
        {
            GUI.DrawTexture(new Rect(0, 0, vw, vh), Texture2D.whiteTexture,
                ScaleMode.StretchToFill, true, 0, new Color(0.08f, 0.05f, 0.09f, alpha), 0, 0);
        }

        private void TitleShade()
        {
            // The shade spans 60% of the view width, capped at 1100.
            GUI.DrawTexture(new Rect(0, 0, Mathf.Min(vw * 0.6f, 1100f), vh), shade, ScaleMode.StretchToFill);
        }

        /// <summary>The wordmark over a share of the view (TitleLogoRect), fading in over the first
        /// second of t.</summary>
        private void DrawLogo(Rect share, float t)
        {
            // Multiplies the current alpha by t clamped to 0..1 and restores GUI.color afterwards.
            // TitleScreen passes 99, so the logo there is always fully opaque.
            var was = GUI.color;
            GUI.color = new Color(was.r, was.g, was.b, was.a * Mathf.Clamp01(t));
            // share is given as fractions of the view and is scaled to pixels here.
            Logo(new Rect(share.x * vw, share.y * vh, share.width * vw, share.height * vh));
            GUI.color = was;
        }

        /// <summary>Centred paper card the logo can hang over, not pasted onto a plate.</summary>
        private Rect MenuCard(float w, float h)
        {
            // The position is rounded to whole pixels. The card is added to uiRects like every
            // other widget.
            var card = new Rect(Mathf.Round(vw * 0.5f - w * 0.5f), Mathf.Round(vh * 0.5f - h * 0.5f), w, h);
            uiRects.Add(card);
            GUI.Box(card, GUIContent.none, paperCard);
            return card;
        }

        /// <summary>The wordmark art, hanging over the plate; text only as a fallback.</summary>
        private void Logo(Rect r)
        {
            // The text wordmark is used only when no logo icon is found.
            var tex = Icon("logo");
            if (tex != null) GUI.DrawTexture(r, tex, ScaleMode.ScaleToFit, true);
            else GUI.Label(r, "Rallefen", new GUIStyle(menuTitle) { fontSize = 72, normal = { textColor = Cream } });
        }

        private bool MenuButton(Rect r, string icon, string text, string tooltip = null, bool enabled = true, GUIStyle style = null, bool on = false)
        {
            style = style ?? menuButton;
            uiRects.Add(r);
            // ANDing with the current GUI.enabled keeps an already disabled scope disabled. The
            // original value is restored afterwards.
            bool was = GUI.enabled;
            GUI.enabled &= enabled;
            // With on set, the button is drawn as a toggle held pressed. A click returns false
            // from Toggle, so clicked becomes true.
            bool clicked = on ? !GUI.Toggle(r, true, text, style) : GUI.Button(r, text, style);
            // The icon is the button height minus 14, capped at 44 for tabs and 52 otherwise. A
            // 72-high button gives 52, and a 66-high tab gives 44.
            float size = Mathf.Min(r.height - 14f, style == menuTab ? 44f : 52f);
            var ic = new Rect(r.x + 12f, r.y + (r.height - size) * 0.5f, size, size);
            DrawIcon(ic, icon, enabled ? (Color?)null : new Color(1f, 1f, 1f, PanelScale));
            GUI.enabled = was;
            if (tooltip != null && r.Contains(HudMouse)) tip = tooltip;
            // A disabled button never reports a click.
            return clicked && enabled;
        }

        /// <summary>Checkbox with the whole row as its target.</summary>
        private bool PaperCheck(Rect row, bool on, string text, string tooltip = null, bool enabled = true)
        {
            uiRects.Add(row);
            var box = new Rect(row.x, row.y + (row.height - TailHalf) * 0.5f, TailHalf, TailHalf);
            bool was = GUI.enabled;
            GUI.enabled &= enabled;
            // An invisible button covering the whole row is the hit target.
            bool clicked = GUI.Button(row, GUIContent.none, GUIStyle.none);
            GUI.Box(box, GUIContent.none, on ? paperOn : paperButton);
            if (on) DrawIcon(new Rect(box.x + 5, box.y + 5, 30, 30), "check");
            var caption = new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft };
            if (!enabled) caption.normal.textColor = new Color(Ink.r, Ink.g, Ink.b, PanelScale);
            GUI.Label(new Rect(row.x + 54, row.y, row.width - 54, row.height), text, caption);
            GUI.enabled = was;
            if (tooltip != null && row.Contains(HudMouse)) tip = tooltip;
            // A click returns the flipped state, so off becomes true. Without a click, or when
            // disabled, the state comes back unchanged.
            return clicked && enabled ? !on : on;
        }

        /// <summary>Hand-drawn paper slider: a ring on a pencil line. A press anywhere
        /// on the widget grabs the thumb and dragging moves it. Returns the value.</summary>
        private float PaperSlider(Rect r, float value, float min, float max, bool enabled = true)
        {
            // Maps a pointer x to a value, clamped to the bar's ends. A quarter of the way along
            // with min 0 and max 1 gives 0.25.
            float At(float x) => Mathf.Lerp(min, max, Mathf.Clamp01((x - r.x) / r.width));
            // The control id depends on call order, so the slider must be drawn in the same order
            // on every GUI pass.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            // The hit area reaches 12 past the left edge and 14 above and below, which makes the
            // thin bar easier to grab.
            var click = new Rect(r.x - 12, r.y - 14, r.width + DockLabelH, r.height + 28);
            uiRects.Add(click);
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    // A left press inside the area takes hotControl and jumps the value to the
                    // pointer right away.
                    if (enabled && e.button == 0 && click.Contains(e.mousePosition))
                    { GUIUtility.hotControl = id; value = At(e.mousePosition.x); GUI.changed = true; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    // Drags follow the pointer only while this slider holds hotControl, even
                    // outside the hit area.
                    if (GUIUtility.hotControl == id) { value = At(e.mousePosition.x); GUI.changed = true; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.Repaint:
                    // Draws the fill and a 30-pixel thumb centred at the value's fraction: a
                    // filled cream disc, then an ink ring of width 2.4 over it.
                    float pos = Mathf.InverseLerp(min, max, value);
                    float a = enabled ? 1f : PanelScale;
                    PaperBar(r, pos, new Color(Gold.r, Gold.g, Gold.b, a));
                    var th = new Rect(r.x + r.width * pos - 15f, r.y + r.height * 0.5f - 15f, 30f, 30f);
                    GUI.DrawTexture(th, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(Cream.r, Cream.g, Cream.b, a), 0, 15);
                    GUI.DrawTexture(th, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(Ink.r, Ink.g, Ink.b, a), 2.4f, 15);
                    break;
            }
            return value;
        }

        /// <summary>Segmented picker drawn as a row of toggles.</summary>
        private int Segments(Rect r, string[] labels, int index)
        {
            // The width is shared after taking out 6-pixel gaps. Three labels in 300 give (300 -
            // 12) / 3 = 96 each.
            float w = (r.width - (labels.Length - 1) * 6f) / labels.Length;
            for (int i = 0; i < labels.Length; i++)
            {
                var seg = new Rect(r.x + i * (w + 6f), r.y, w, r.height);
                uiRects.Add(seg);
                // Toggle returns true for the selected segment, so only a click on a different
                // segment changes index.
                if (GUI.Toggle(seg, i == index, labels[i], keyCap) && i != index) index = i;
            }
            return index;
        }

        /// <summary>
        /// Age gate: the birth date picks the adult or younger series, and the date
        /// itself is not stored.
        /// </summary>
        private void AgeGate()
        {
            Dim(0.55f);
            var card = MenuCard(1000, 740);
            Logo(new Rect(card.center.x - 190, card.y + DockGap, 380, 214));
            GUI.Label(new Rect(card.x, card.y + 236, card.width, 44), "Antes de empezar", menuTitle);

            var notice = new Rect(card.x + 50, card.y + 296, card.width - 100, 156);
            GUI.Box(notice, GUIContent.none);
            DrawIcon(new Rect(notice.x + 22, notice.y + DockLabelH, DockToggle, DockToggle), "menu_content");
            GUI.Label(new Rect(notice.x + 126, notice.y + 14, notice.width - 146, 30),
                "<b>Este juego contiene:</b>", menuText);
            GUI.Label(new Rect(notice.x + 126, notice.y + 48, notice.width - 146, 146),
                "•  Humor pícaro para adultos en cartas, pedidos y bocadillos.\n" +
                "•  Escenas cómicas de cría entre gatos: sugeridas, sin desnudos.\n" +
                "•  Gatos que se enfadan, se quejan y le reclaman al jugador.\n" +
                "Algunas escenas se adaptan según la edad.", menuText);

            GUI.Label(new Rect(card.x, card.y + 472, card.width, 34), "¿Cuál es tu fecha de nacimiento?",
                new GUIStyle(menuText) { alignment = TextAnchor.MiddleCenter, font = BoldFont, fontStyle = FontStyle.Normal });
            float fieldX = card.center.x - 300;
            float fieldY = card.y + 516;
            birthDay = DateField(new Rect(fieldX, fieldY, 160, 56), "Día", birthDay, 2, "DD");
            birthMonth = DateField(new Rect(fieldX + 200, fieldY, 160, 56), "Mes", birthMonth, 2, "MM");
            birthYear = DateField(new Rect(fieldX + 400, fieldY, 200, 56), "Año", birthYear, 4, "AAAA");
            // The error text waits until every field has a value and the year has 4 digits, so a
            // half-typed date is not flagged.
            bool draft = birthDay.Length > 0 && birthMonth.Length > 0 && birthYear.Length == 4;
            bool valid = TryBirthDate(out DateTime born);
            if (draft && !valid)
                GUI.Label(new Rect(card.x, fieldY + 62, card.width, 26), "Revisa la fecha.",
                    new GUIStyle(menuSmall) { alignment = TextAnchor.MiddleCenter, normal = { textColor = Bad } });
            GUI.Label(new Rect(card.x + 60, fieldY + 88, card.width - 120, DockLabelH),
                "La fecha solo sirve para adaptar el contenido y no se guarda.",
                new GUIStyle(menuSmall) { alignment = TextAnchor.MiddleCenter });

            // Continue is enabled only for a valid date. born is read only in this branch, where
            // it holds that date.
            if (MenuButton(new Rect(card.center.x - 170, card.yMax - DockToggle, 340, 64), "menu_play", "Continuar", null, valid))
            {
                var hoy = DateTime.Today;
                // Subtracts a year when this year's birthday is still ahead. Born in June of year
                // Y with today in March of Y+18 gives 18 - 1 = 17.
                int años = hoy.Year - born.Year - (hoy < born.AddYears(hoy.Year - born.Year) ? 1 : 0);
                // Mayor de edad (18): serie para adultos.
                GameSettings.SetAge(años >= 18);
                // Anyone under 18 also gets safe breeding switched on in the backend.
                if (!GameSettings.Adult) game.Backend.SetSafeBreeding(true); // more restriction
                // The typed digits are cleared, so the date does not stay in the fields.
                birthDay = birthMonth = birthYear = "";
                ContinueStartup();
            }
        }

        /// <summary>Framed text input style for the forms.</summary>
        private GUIStyle FormField
        {
            get
            {
                // Built on first use. Focused, hover and normal share the same colour and
                // background, so the field looks the same whether or not it is focused.
                if (formField == null)
                {
                    formField = new GUIStyle(paperTag)
                    { fontSize = 22, padding = new RectOffset(16, 12, 4, 4), wordWrap = false,
                        clipping = TextClipping.Clip };
                    formField.focused.textColor = formField.hover.textColor
                        = formField.normal.textColor = Ink;
                    formField.focused.background = formField.hover.background = formField.normal.background;
                }
                return formField;
            }
        }

        private string DateField(Rect r, string caption, string value, int length, string hint)
        {
            GUI.Label(new Rect(r.x, r.y, 50, r.height), caption,
                new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft });
            var field = new Rect(r.x + 64, r.y + 4, r.width - 64, r.height - 8);
            uiRects.Add(field);
            // The control name lets the code below tell whether this field has focus.
            GUI.SetNextControlName("birth_" + caption);
            // TextField caps the length, then non-digits are stripped, so a typed "1a2" comes back
            // as "12".
            string edited = new string(GUI.TextField(field, value, length,
                new GUIStyle(FormField) { alignment = TextAnchor.MiddleCenter })
                .Where(char.IsDigit).ToArray());
            // Saying what goes in while the field is empty and not focused.
            if (edited.Length == 0 && GUI.GetNameOfFocusedControl() != "birth_" + caption)
                GUI.Label(field, hint, placeholder);
            return edited;
        }

        private bool TryBirthDate(out DateTime born)
        {
            born = default;
            // An empty or non-numeric field fails here.
            if (!int.TryParse(birthDay, out int day) || !int.TryParse(birthMonth, out int month) || !int.TryParse(birthYear, out int year)) return false;
            var today = DateTime.Today;
            // Years run from 1900 to the current year. DaysInMonth rejects dates such as day 31 in
            // month 4 or day 29 of month 2 in a non-leap year, before the DateTime constructor
            // could throw on them.
            if (year < 1900 || year > today.Year || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return false;
            born = new DateTime(year, month, day);
            // A date later in the current year is refused as well.
            return born <= today;
        }

        private void PauseScreen()
        {
            var card = MenuCard(580, 700);
            Logo(new Rect(card.center.x - 150, card.y + 16, 300, 169));
            GUI.Label(new Rect(card.x, card.y + 186, card.width, TailHalf), "Pausa", menuTitle);
            float bx = card.x + TailHalf, by = card.y + 244;
            // Each button advances the next one by bh + gap, which is 86.
            float bw = card.width - 80, bh = 72, gap = 14;

            if (MenuButton(new Rect(bx, by, bw, bh), "menu_play", "Seguir jugando")) CloseMenu();
            by += bh + gap;
            if (MenuButton(new Rect(bx, by, bw, bh), "settings", "Opciones")) OpenMenu(MenuScreen.Options);
            by += bh + gap;
            // The link may be missing; OpenCommunity handles that with a toast.
            if (MenuButton(new Rect(bx, by, bw, bh), "album", "Wiki")) OpenCommunity(R.links?.wiki);
            by += bh + gap;
            if (MenuButton(new Rect(bx, by, bw, bh), "friends", "Discord")) OpenCommunity(R.links?.discord);
            by += bh + gap;
            if (MenuButton(new Rect(bx, by, bw, bh), "menu_exit", "Salir del juego"))
            {
                Quit();
            }

            // The notice sits just below the card, in cream over the dim.
            MenuNoticeLine(new Rect(card.x, card.yMax + 10, card.width, 30), Cream);
        }

        private void OpenCommunity(string url)
        {
            // An empty or whitespace link shows a toast instead of opening anything.
            if (string.IsNullOrWhiteSpace(url))
            {
                Toast("Pronto", null);
                return;
            }
            Application.OpenURL(url);
        }

        private void CreditsScreen()
        {
            var card = MenuCard(860, 640);
            Logo(new Rect(card.center.x - 200, card.y + DockGap, 400, 225));
            GUI.Label(new Rect(card.x, card.y + 244, card.width, TailHalf), "Créditos", menuTitle);
            GUI.Label(new Rect(card.x + DockS, card.y + 316, card.width - 140, 180),
                "<b>Estudio Ejemplo</b>\n<b>Taller Muestra</b>", new GUIStyle(menuText)
                { fontSize = 30, alignment = TextAnchor.MiddleCenter });

            if (MenuButton(new Rect(card.center.x - 150, card.yMax - 88, 300, 64), "menu_back", "Volver")) MenuBack();
        }

        private void TitleScreen()
        {
            TitleShade();
            DrawLogo(TitleLogoRect, 99f);
            // The save file's existence decides between Continuar and Empezar, and whether Nueva
            // partida is offered.
            bool save = File.Exists(GameBootstrap.SavePath);
            float x = 110f, y = 420f, w = 520f, h = 72f, gap = 14f;
            if (MenuButton(new Rect(x, y, w, h), "menu_play", save ? "Continuar" : "Empezar", save ? "Volver a tu casa" : "Abrir tu casa de gatos"))
            {
                CloseMenu();
                // The tutorial starts only for a fresh house.
                if (!save) game.Tutorial.Begin();
            }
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
            // The footer line shows the application's version.
            GUI.Label(new Rect(x, vh - 52f, 700f, 28f), "Rallefen · greybox de prueba · " + Application.version,
                new GUIStyle(menuSmall) { normal = { textColor = new Color(Cream.r, Cream.g, Cream.b, 0.85f) } });
        }

        private void ConfirmNewScreen()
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
            // The red tint is applied only to the destructive button, and the previous colour is
            // restored right after.
            GUI.backgroundColor = new Color(1f, 0.75f, 0.7f);
            bool start = MenuButton(new Rect(card.xMax - 360f, card.yMax - 110f, 310f, 68f), "menu_new", "Empezar de cero");
            GUI.backgroundColor = was;
            if (start)
            {
                // The new game and tutorial are set up first and then saved, so the fresh state
                // replaces the old save before the menu closes.
                game.NewGame();
                game.Tutorial.Begin();
                game.Save();
                CloseMenu();
            }
        }

        /// <summary>Flush the save and leave.</summary>
        private void Quit()
        {
            // The game is saved before the application quits.
            game.Save();
            Application.Quit();
        }

        private void MenuNoticeLine(Rect r, Color colour)
        {
            // Nothing is drawn when there is no notice or its 5 seconds have passed.
            if (menuNotice == null || Time.unscaledTime > menuNoticeUntil) return;
            GUI.Label(r, menuNotice, new GUIStyle(menuText) { alignment = TextAnchor.MiddleCenter, normal = { textColor = colour } });
        }

        private void OptionsScreen()
        {
            // No physical keyboard: the controls tab is off, so a stale stored value
            // cannot strand the phone on a tab it cannot use.
            if (TouchInput.Active && optionsTab == (int)OptionsTab.Controls)
                optionsTab = (int)OptionsTab.Sound;
            // The card shrinks to fit a small viewport.
            var card = MenuCard(Mathf.Min(1260, vw - 60), Mathf.Min(840, vh - 60));
            // Tabs are stacked down the left, 270 wide, advancing 76 each.
            float tx = card.x + 22, ty = card.y + DockLabelH, tw = 270, th = 66, tg = 10;
            for (int i = 0; i < TabNames.Length; i++)
            {
                // Skipping the Controls tab without advancing ty closes the gap in the column.
                if (TouchInput.Active && i == (int)OptionsTab.Controls) continue;
                // The active tab is drawn pressed. Clicking it again still counts, which clears a
                // pending rebind and the notice.
                if (MenuButton(new Rect(tx, ty, tw, th), TabIcons[i], TabNames[i], null, true, menuTab, optionsTab == i))
                {
                    optionsTab = i;
                    rebinding = null;
                    menuNotice = null;
                }
                ty += th + tg;
            }
            // Each tab has its own reset. For Game, the reset turns auto-assign back on in the
            // backend.
            if (MenuButton(new Rect(tx, card.yMax - 160, tw, 56), "menu_new", "Restablecer", "Vuelve a los valores de fábrica de esta pestaña", true, menuTab))
            {
                if (optionsTab == (int)OptionsTab.Sound) GameSettings.ResetSound();
                else if (optionsTab == (int)OptionsTab.Display) GameSettings.ResetDisplay();
                else if (optionsTab == (int)OptionsTab.Controls) { GameSettings.ResetKeys(); MenuNotice("Teclas de fábrica."); }
                else if (optionsTab == (int)OptionsTab.Game) game.Backend.SetAutoAssign(true);
            }
            if (MenuButton(new Rect(tx, card.yMax - 92, tw, 68), "menu_back", "Volver", "Esc", true))
            {
                MenuBack();
            }

            // A thin ink line divides the tab column from the content panel.
            GUI.DrawTexture(new Rect(card.x + tw + 44, card.y + DockLabelH, 2, card.height - 48), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(Ink.r, Ink.g, Ink.b, 0.25f), 0, 0);

            var panel = new Rect(card.x + tw + DockS, card.y + DockLabelH, card.width - tw - 100, card.height - 48);
            GUI.Label(new Rect(panel.x, panel.y, panel.width, TailHalf), TabNames[optionsTab], menuHeading);
            // Tab contents start 62 below the panel top, under the heading.
            float py = panel.y + 62;
            switch ((OptionsTab)optionsTab)
            {
                case OptionsTab.Sound: SoundTab(panel, py); break;
                case OptionsTab.Display: DisplayTab(panel, py); break;
                case OptionsTab.Controls: ControlsTab(panel, py); break;
                case OptionsTab.Content: ContentTab(panel, py); break;
                case OptionsTab.Game: GameTab(panel, py); break;
            }
            // The notice line, for example after a key bind or a reset, sits at the foot of the
            // panel in ink.
            MenuNoticeLine(new Rect(panel.x, card.yMax - 52, panel.width, 30), Ink);
        }
    }

}
