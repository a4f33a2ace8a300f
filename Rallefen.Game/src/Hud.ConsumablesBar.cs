/*
 * Draws the HUD's food hotbar, lets the player arm a consumable and apply it to a cat, and gives
 * demo hooks that open the book, bag and shop windows in a set state. ConsumablesBar places an
 * 810-wide tray at the right of the view, or above the dock when they would overlap. It slides the
 * tray in or out behind a handle that toggles foodBarOpen and, outside demo mode, saves the choice
 * to PlayerPrefs. It then draws eight slots from S.hotbar. Clicking a slot arms its item in
 * ArmedConsumable, or uses a House consumable at once, and UseArmedOn later spends the armed item
 * on a given cat id.
 */
using System.Collections.Generic;
using Rallefen.Core;
using UnityEngine;
using UnityEngine.Video;

namespace Rallefen.Game
{
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Rects taken by HUD controls; the food handle adds its rect here on each draw.
        /// </summary>
        readonly List<Rect> uiRects = new();
        readonly List<(string text, float expire, string icon, float born)> toasts = new();
        readonly Dictionary<string, int> toastCounts = new();
        readonly List<Rect> toastRects = new();
        readonly List<Rect> labelRects = new();

        /// <summary>
        /// Returns false only when nothing is armed; otherwise it returns true whatever the backend
        /// answered, after showing the backend's message as a toast. Items that Bag.TryParseTool
        /// accepts are equipped on the cat, and any other item is consumed on it.
        /// </summary>
        public bool UseArmedOn(string catId)
        {
            if (ArmedConsumable == null) return false;
            OpResult r;
            if (Bag.TryParseTool(ArmedConsumable, out _, out _))
                r = game.Backend.EquipTool(catId, ArmedConsumable);
            else
                r = game.Backend.UseConsumable(ArmedConsumable, catId);
            Toast(r.message, null);
            // Disarms once stock reaches zero, so the next call returns false until a slot is
            // clicked again.
            if (Bag.Count(S, ArmedConsumable) <= 0) ArmedConsumable = null;
            return true;
        }

        /// <summary>
        /// A null search is stored as an empty string, and a card is selected only when one is
        /// given.
        /// </summary>
        public void DemoBook(int rarity, string search, string card, string copy)
        {
            Window = HudWindow.Book;
            BookFilter.rarity = rarity;
            BookFilter.search = search ?? "";
            if (card != null) BookSelect(card);
            bookCopy = copy;
        }

        public void DemoBag(int filter, string item)
        {
            Window = HudWindow.Bag;
            bagFilter = filter;
            bagItem = item;
        }

        public void DemoShop(int tab)
        {
            Window = HudWindow.Shop;
            shopTab = tab;
        }

        void ConsumablesBar()
        {
            float barWidth = 810f;
            var bar = new Rect(vw - barWidth - 26f, DockTop, barWidth + 16f, PanelBottom);
            // If the tray's left edge comes within 10 px of the dock's right edge, the tray moves
            // up to sit 8 px above the dock.
            if (bar.x < dockRect.xMax + 10f) bar.y = dockRect.y - bar.height - 8f;

            // OnGUI can run several times in one frame, so the slide advances at most once per
            // frame. Each step is min(0.05, elapsed)/0.15, so a full slide takes about 0.15 s. At
            // 60 fps a step is about 0.11, roughly ten frames, and a hitch longer than 50 ms moves
            // it by only a third.
            if (foodSlideFrame != Time.frameCount)
            {
                foodSlideFrame = Time.frameCount;
                float now = Time.unscaledTime;
                foodSlide = Mathf.MoveTowards(foodSlide, foodBarOpen ? 1f : 0f, Mathf.Min(0.05f, now - foodSlideAt) / 0.15f);
                foodSlideAt = now;
            }
            // At foodSlide 0 the tray sits at vh + DockLabelH, below the view; at 1 it sits at its
            // laid-out y.
            bar.y = Mathf.Lerp(vh + DockLabelH, bar.y, foodSlide);

            // The handle sits 26 px above the tray but no lower than vh - 26, so it stays visible
            // and clickable while the tray is hidden.
            var handle = new Rect(bar.center.x - 32f, Mathf.Min(vh - 26f, bar.y - 26f), 64f, 26f);
            uiRects.Add(handle);
            // If the handle image isn't drawn, a plain button frame with a triangle pointing by
            // open state is drawn instead.
            if (!KitImage(handle, foodBarOpen ? "ui_handle_down" : "ui_handle_up"))
            {
                KitFrame(handle, "ui_button", null, 0f);
                PaperTriangle(new Rect(handle.center.x - 8f, handle.y + 6f, 16f, 14f), foodBarOpen);
            }
            if (handle.Contains(HudMouse))
                tip = foodBarOpen ? "Ocultar la comida" : "Mostrar la comida";
            // Using the event stops later controls in this pass from also reacting to the same
            // click.
            if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && handle.Contains(HudMouse))
            {
                Event.current.Use();
                foodBarOpen = !foodBarOpen;
                if (!game.demo)
                {
                    PlayerPrefs.SetInt("gk.ui.foodBar", foodBarOpen ? 1 : 0);
                    PlayerPrefs.Save();
                }
            }
            Anchor("food.handle", handle);

            // barSlots is rebuilt on each pass, so it stays empty while the tray is fully hidden.
            barSlots.Clear();
            if (foodSlide <= 0f) return;

            var panel = TrayPanel(bar);
            // Eight cells, each 96x88 and 102 px apart. Slots past the end of S.hotbar count as
            // empty.
            for (int slot = 0; slot < 8; slot++)
            {
                string id = slot < S.hotbar.Count ? S.hotbar[slot] : "";
                bool empty = string.IsNullOrEmpty(id);
                var cell = new Rect(panel.x + 8f + slot * 102f, panel.y + 8f, 96f, 88f);
                barSlots.Add(cell);
                // A left press on a slot that holds stock starts a drag carrying the item id and
                // slot index.
                if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && cell.Contains(HudMouse) && !empty && Bag.Count(S, id) > 0)
                    StartDrag(id, slot);

                bool armed = !empty && id == ArmedConsumable;
                int count = Bag.Count(S, id);
                // This label is drawn only when the item has no icon; empty slots show their
                // 1-based number instead.
                string text = empty ? (slot + 1).ToString() : "×" + count + "\n" + Bag.Name(R, id);
                if (cell.Contains(HudMouse))
                    tip = empty
                        ? "Hueco " + (slot + 1) + ": vacío (pon algo desde el bolso)"
                        : Bag.Name(R, id) + " ×" + count + " · arrástralo al comedero o a un gato · clic: elegirlo para un gato · clic derecho: quitarlo";

                // The background colour is restored at the end of each slot, so an armed or
                // out-of-stock tint never spreads to the next cell.
                Color oldBackground = GUI.backgroundColor;
                if (armed) GUI.backgroundColor = Palette.Select;
                else if (!empty && count == 0) GUI.backgroundColor = new Color(0.5f, 0.5f, 0.5f);

                // A right click on the armed slot only disarms it and keeps the item in the
                // hotbar; on any other filled slot it clears that hotbar slot through the backend.
                if (Event.current.type == EventType.MouseDown && Event.current.button == 1 && cell.Contains(HudMouse))
                {
                    if (armed) ArmedConsumable = null;
                    else if (!empty) game.Backend.SetHotbarSlot(slot, "");
                    Event.current.Use();
                }

                string iconId = ItemIconId(id);
                bool hasIcon = !empty && HasIcon(iconId);
                Color? frameTint = null;
                if (!empty && count == 0) frameTint = new Color(1f, 1f, 1f, PanelScale);
                KitFrame(cell, armed ? "ui_slot_on" : "ui_slot", frameTint, 0f);

                if (empty)
                    GUI.Label(new Rect(cell.x + 10f, cell.y + 6f, 30f, 22f), (slot + 1).ToString(), KitLabel(14, BoldFont, TextAnchor.UpperLeft, false, false));
                else if (!hasIcon)
                    GUI.Label(cell, text, KitLabel(17, BoldFont, TextAnchor.MiddleCenter, true, false));

                // With no stock this only toasts; House consumables are used at once with no cat;
                // any other item toggles as the armed one.
                if (GUI.Button(cell, GUIContent.none, GUIStyle.none) && !empty)
                {
                    // When no definition is found, the item falls through to arming.
                    ConsumableDef def = R.Consumable(id);
                    if (count == 0)
                        Toast("No te quedan: " + Bag.Name(R, id), null);
                    else if (def != null && def.kind == ConsumableKind.House)
                        Toast(game.Backend.UseConsumable(id, null).message, null);
                    else
                        ArmedConsumable = armed ? null : id;
                }

                if (hasIcon)
                {
                    // The icon square is 22 px smaller than the cell's shorter side, so a 96x88
                    // cell gives a 66 px icon. It is centred across the cell, 7 px from its top,
                    // with the count in a tag at the bottom-right corner.
                    float size = Mathf.Min(cell.width, cell.height) - 22f;
                    var iconRect = new Rect(cell.center.x - size * 0.5f, cell.y + 7f, size, size);
                    Color? iconTint = null;
                    if (count == 0) iconTint = new Color(1f, 1f, 1f, 0.35f);
                    DrawIcon(iconRect, iconId, iconTint);
                    var priceTag = new Rect(cell.xMax - 46f, cell.yMax - DockLabelH, 42f, 22f);
                    // If the kit price frame isn't drawn, a paper box is drawn in its place.
                    if (!KitFrame(priceTag, "ui_price", null, 0f))
                        GUI.Box(priceTag, GUIContent.none, paperTag);
                    GUI.Label(priceTag, "×" + count, KitLabel(14, BoldFont, TextAnchor.MiddleCenter, true, false));
                }
                GUI.backgroundColor = oldBackground;
            }
        }

        /// <summary>
        /// In ConsumablesBar the tray aligns 26 px inside vw, and the hidden tray parks below vh.
        /// </summary>
        float scale = 1f, vw = 1920f, vh = 1080f;
        string decorCategory = "Decor";
        string houseRename = "";
        readonly Dictionary<string, Texture2D> floorTextures = new();
        readonly GUIContent clockDay = new();
        readonly GUIContent clockTime = new();

        string bagSearch = "";
        public readonly BookFilter BookFilter = new();

        Vector2 bookBubbleAt = new(0.5f, 0.5f);
        int bagFilter = -1;
        /// <summary>
        /// foodBarOpen is the slide's target, and foodSlide runs from 0 (hidden) to 1 (shown).
        /// </summary>
        bool foodBarOpen = true;
        float foodSlide = 1f;
        /// <summary>
        /// A start value of -1 matches no frame, so the first draw always runs a slide step.
        /// </summary>
        int foodSlideFrame = -1;
        /// <summary>
        /// Starts at zero, and the 0.05 cap keeps the first step small whatever the current time
        /// is.
        /// </summary>
        float foodSlideAt;
        public int MenuChangedFrame { get; private set; } = -1;
        MenuScreen creditsReturn = MenuScreen.Pause;
        MenuScreen accountReturn;
        // Startup waits on the account screen while the online sign-in is still running.
        bool startupWaiting;
        float introStart = -1f;
        MenuScreen introNext = MenuScreen.Title;
        MenuScreen optionsReturn = MenuScreen.Title;

        string birthDay = "", birthMonth = "", birthYear = "";
        readonly Dictionary<string, Hud.NeedTips> needTips = new();
        readonly double[] needValues = new double[6];

        readonly Dictionary<string, Texture2D> icons = new();
        readonly GUIContent iconValueContent = new();
        readonly GUIContent measured = new();
        readonly Dictionary<(string, int, Font, int, int), (int, string)> textFits = new();
        readonly Dictionary<(int, Font, TextAnchor), GUIStyle> wrapLabels = new();

        readonly Dictionary<int, Texture2D> catPortraits = new();
        int dockShownForStep = -1;

        readonly List<Coin> coins = new();
        Rect cookieCounter = new(18, 12, 44, 44);
        double lastCookies = double.NaN;
        string accountUser = "", accountPin = "";
        string accountError;
        bool accountRegister;

        readonly List<string> cookUnits = new();
        readonly HashSet<int> cookAdded = new();
        readonly List<(Rect rect, string window)> closes = new();

        readonly Dictionary<string, (float age, SlowCause cause)> slowCache = new();
        int dragSlot = -1;
        // Each food slot's drawn rect this frame.
        readonly List<UnityEngine.Rect> barSlots = new();
        readonly Queue<string> guideQueue = new();
        readonly Dictionary<string, Rect> anchors = new();
        readonly GUIContent guideTextContent = new();
        readonly GUIContent guideShownContent = new();
        readonly GUIContent guideNameContent = new();
        int guideTextPage = -1;
        int guideLayoutPage = -1;
        int guideShownCount = -1;
        readonly VideoClip[] splashClips = new VideoClip[3];
        int splashIndex = -1;
        VideoPlayer splashPlayer;
        readonly Dictionary<(int px, Font f, TextAnchor anchor, bool clip, bool outline), GUIStyle> kitLabels = new();

        int sellQty = 1;
        int buyUnits = 1;
        int investmentChunk = 1;
        float upgradeScale = 1f;
        float badgePopAt = -10f;
        int expeditionLevel = 1;
        readonly HashSet<string> expeditionGear = new();
        int touchScrollFrame = -1;
        int touchScrollStartFrame = -1;
        Rect? touchScrollArea;
        bool touchScrolling;
        Vector2 demoScroll;
        int tutSpokenStep = -1;

        // Where the HUD's GUI origin lies in GUIToScreenPoint space; set at the top of OnGUI.
        Vector2 hudScreenOrigin;
        Vector2? demoMouse;
        Rect? closeClip;
        Rect? dockBadgeRect;
        int dockBadgeCount;
        float bannerBottom;
        GUIStyle dockLabel, bannerTitle, hintFailure, missingCost, genderStyle, formField;
        int decorSurface;
        Vector2 surfaceScroll, friendsListScroll, levelScroll;
        Listing marketPurchase;
        bool buying;
        string upgradeStationId;
        int upgradeTab;
        Vector2 upgradeOrigin;
        AlbumArt portraitAlbum; bool portraitAlbumTried;
    }
}
