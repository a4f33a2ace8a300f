using System;
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>The whole 2D conversation with the player, rendered over the world with OnGUI:
    /// GUI.matrix does the whole resolution scale in one line.</summary>
    public sealed partial class Hud : MonoBehaviour
    {
        GameBootstrap game; RulesData R => game.Rules; GameState S => game.State;
        public bool showDebug, BlockWorldInput;
        /// <summary>Set by the shortcut dock: the next click on a cat gives this consumable.</summary>
        public string ArmedConsumable;
        public HudWindow Window;
        public void Init(GameBootstrap g) => game = g;
        GUIStyle label, small, bold, bubble, toast, title, button, smallButton, card, rich;
        string houseRenameCat;            // one cat at a time on the homes page: null, or its name in the field
        float releaseConfirmUntil;
        string releaseConfirmCat;
        string toolsOpenFor;              // which cat's tool panel is open (at most one)
        string renameOpenFor;             // which cat's rename field is open
        bool settingsOpen;                // a light popover — not a window
        float trackerHeight;              // the explorer tracker's measured height
        KitArt kitArt; bool kitArtTried;
        Album3D album3D; bool albumTried;

        public bool PointerOverUI { get; private set; }
        public bool Typing { get; private set; }
        /// <summary>Where the album button is on screen this frame, for things that fly somewhere, like a
        /// friend's gift. GUI coordinates over Screen.height * UiScale — the same scale OnGUI draws at.</summary>
        public Vector2 AlbumButtonScreen { get; private set; }

        const float DockS = 78f, DockGap = 8f, DockToggle = 88f; // the dock's card, gap, and the toggle's payload, in resolution pixels
        const float DockLabelH = 24f;     // the label under a dock card
        bool dockOpen;                    // the shortcut panel's toggle
        Rect dockRect, gearRect;
        string breedCat;
        Vector2 breedScroll;
        Vector2? coinSource;
        float coinSourceUntil;
        float gainShown, gainUntil;
        string cookStation;
        int cookStep;
        float cookTurns, cookLastAngle;
        bool cookStirring;
        const float CookTurnsNeeded = 3f;
        string decorRoom = "sala";
        Vector2 decorTrayScroll;
        string dragKey;
        Vector2 dragStart;
        bool dragging;
        string demoKey;
        Vector2 demoAt;
        GuideTopic guideTopic;
        int guidePage;
        float guidePageAt;
        bool guidePicker;
        const float GuideLettersPerSecond = 45f;

        public void Toast(string text, string icon = null)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Messages are grouped by kind: a repeat while one is still shown counts up on that toast
            // instead of stacking another copy of it.
            var kind = ToastKind(text);
            // Only a toast of the same kind that is still on screen is reused; an expired one of
            // that kind starts a fresh toast, so the count never carries over a quiet gap.
            int shown = toasts.FindLastIndex(t => ToastKind(t.text) == kind && t.expire > Time.unscaledTime);
            if (shown >= 0)
            {
                toastCounts.TryGetValue(kind, out int n);
                // The first repeat shows "(×2)": a missing count reads as 0, and Max lifts it to
                // 2, so a kind shown once then repeated counts 2, 3, 4 and so on.
                toastCounts[kind] = n = Mathf.Max(2, n + 1);
                var t = toasts[shown];
                // The newest wording replaces the old text, the four-second life restarts from
                // now, and the icon and birth time stay, so the pop-up keeps its place and picture
                // while it counts up.
                toasts[shown] = (text + "  (×" + n + ")", Time.unscaledTime + 4f, t.icon, t.born);
            }
            else
            {
                // A new toast of this kind starts its count over; without this a stale count from
                // an earlier burst would make the next repeat jump straight past 2.
                toastCounts.Remove(kind);
                toasts.Add((text, Time.unscaledTime + 4f, icon ?? ToastIcon(text), Time.unscaledTime));
                // At most three toasts stay on screen; the oldest is dropped first, and its count
                // is left in toastCounts until that kind next starts afresh.
                if (toasts.Count > 3) toasts.RemoveAt(0);
            }
        }
        static string ToastKind(string text)
        {
            // The search starts at index 1, so a '!' or ':' in the first character never ends the
            // kind; "¡Hola!" is cut at its closing '!', not its opening mark.
            int cut = text.IndexOfAny(new[] { '!', ':' }, 1);
            // The kind is the text up to and including the first '!' or ':' when that mark falls
            // before index 24, so "Sin luz: paga 40" and "Sin luz: paga 80" group as "Sin luz:".
            // Otherwise the first 14 characters are the kind, or the whole text when it is
            // shorter.
            return cut > 0 && cut < 24 ? text.Substring(0, cut + 1) : (text.Length > 14 ? text.Substring(0, 14) : text);
        }
        static string ToastIcon(string text)
        {
            // Matching is case-insensitive, and the checks run top to bottom with the first hit
            // winning, so a warning about a theft outranks a money word in the same message.
            string t = text.ToLowerInvariant();
            if (t.Contains("sabotaje") || t.Contains("mafia") || t.Contains("robó") || t.Contains("ataque")) return "warning";
            // StartsWith("no ") catches refusals that open the message; the longer phrases catch
            // refusals placed further in.
            if (t.StartsWith("no ") || t.Contains("no hay") || t.Contains("falta") || t.Contains("no puedes") || t.Contains("no te quedan") || t.Contains("está llena") || t.Contains("está lleno")) return "cross";
            if (t.Contains("cookies") || t.Contains("frasco") || t.Contains("vendi")) return "coins";
            if (t.Contains("encargo")) return "orders";
            if (t.Contains("expedición")) return "map";
            if (t.Contains("limpi") || t.Contains("desecho")) return "broom";
            if (t.Contains("regalo")) return "gift";
            if (t.Contains("cocin") || t.Contains("plato") || t.Contains("comedero") || t.Contains("croqueta") || t.Contains("comida")) return "pot";
            if (t.Contains("constru") || t.Contains("habitación") || t.Contains("módulo") || t.Contains("mejora")) return "hammer";
            if (t.Contains("herramienta") || t.Contains(" usa ") || t.Contains("habilidad")) return "tools";
            if (t.Contains("carta") || t.Contains("gato") || t.Contains("llegó") || t.Contains("libro")) return "cat";
            if (t.Contains("compra") || t.Contains("tienda") || t.Contains("sobre")) return "shop";
            return "paw";
        }
        Vector2 shopScroll;
        /// <summary>The opening menu. Null until Init runs (OnGUI can fire first).</summary>
        public MenuScreen Menu;
        int optionsTab;
        GameAction? rebinding;                                // the action waiting for a key
        string menuNotice; float menuNoticeUntil; bool settingsDirty;
        GUIStyle menuTitle, menuHeading, menuButton, menuTab, menuText, menuSmall, keyCap, placeholder;
        Texture2D shade;
        public void Open(HudWindow w) { Window = Window == w ? HudWindow.None : w; GUIUtility.keyboardControl = 0; }

        // ------------------------------------------------------------ Logo
        static readonly (string part, Rect frac)[] LogoParts =
        {
            ("O1.png",  new Rect(0.461f, 0.208f, 0.144f, 0.305f)),
            ("I1.png",  new Rect(0.043f, 0.197f, 0.267f, 0.565f)),
            ("N1.png",  new Rect(0.858f, 0.199f, 0.142f, 0.562f)),
            ("I2.png",  new Rect(0,      0.149f, 0.061f, 0.645f)),
            ("T1.png",  new Rect(0.111f, 0.102f, 0.250f, 0.721f)),
            ("T2.png",  new Rect(0.750f, 0.371f, 0.250f, 0.452f)),
            ("A1.png",  new Rect(0.220f, 0.186f, 0.244f, 0.064f)),
            ("A2.png",  new Rect(0.218f, 0.219f, 0.252f, 0.560f)),
            ("G1.png",  new Rect(0.811f, 0.159f, 0.131f, 0.060f)),
            ("G2.png",  new Rect(0.816f, 0.220f, 0.126f, 0.513f)),
            ("O2.png",  new Rect(0.477f, 0.232f, 0.140f, 0.280f)),
            ("O3.png",  new Rect(0.445f, 0.616f, 0.182f, 0.061f)),
            ("O19.png", new Rect(0.445f, 0.643f, 0.183f, 0.068f)),
            ("C2.png",  new Rect(0.729f, 0.466f, 0.106f, 0.278f)),
            ("S2.png",  new Rect(0.847f, 0.464f, 0.134f, 0.282f)),
            ("C1.png",  new Rect(0.684f, 0.361f, 0.316f, 0.413f)),
            ("S1.png",  new Rect(0.726f, 0.358f, 0.268f, 0.435f)),
            ("kusama.png",   new Rect(0.747f, 0.744f, 0.131f, 0.244f)),
            ("hand.png",     new Rect(0.871f, 0.747f, 0.104f, 0.235f)),
            ("otoko.png",    new Rect(0.866f, 0.537f, 0.118f, 0.290f)),
            ("onna.png",     new Rect(0.994f, 0.517f, 0.140f, 0.310f)),
            ("ryokoushi.png",new Rect(0.774f, 0.812f, 0.091f, 0.177f)),
            ("zakkan.png",   new Rect(0.883f, 0.782f, 0.087f, 0.207f)),
            ("kurenai.png",  new Rect(0.999f, 0.752f, 0.108f, 0.237f)),
        };
        static readonly Rect LogoFrame = new Rect(0.174f, 0.103f, 0.651f, 0.764f);
        static readonly Rect TitleLogoRect = new Rect(0.13f, 0.104f, 0.74f, 0.76f);

        const float IntroLength = 3.7f;
        static readonly Color IntroPaper = new Color(0.71f, 0.79f, 0.86f);


        GUIStyle kitTextStyle;
        /// <summary>The kit's plain lettering: the body font in ink, on one line.</summary>
        GUIStyle kitText => kitTextStyle ??= new GUIStyle(label)
        { font = BodyFont, fontSize = 17, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft, wordWrap = false };

        string orderSel;
        AlbumArt albumArt; bool albumArtTried;

        // Paper & ink: one vocabulary for every panel.
        const float PanelCorner = 74f, PanelBottom = 104f, PanelTail = 37f, TailHalf = 40f, PanelScale = 0.4f;
        GUIStyle paperCard, paperTag, paperButton, paperOn, number, numberSmall, tipStyle;
        string tip;
        int marketTab;
        Vector2 marketScroll, friendsScroll;
        string sellItem;
        int sellPrice;
        string helpItem;
        int marketFilter;
        int stationTier;
        Vector2 recipeScroll;
        GUIStyle tutTitle, tutText, tutSmall;
        float tutSpokenAt;
        string bookCard, bookCopy;
        Vector2 copyScroll;
        string bagItem;
        Vector2 bagScroll;
        int shopTab;
        Vector2 ordersScroll;
        static readonly string[] RarityNames;
        bool bookBubble;
        Rect bookBubbleRect;
        Vector2 pantryScroll;

        /// <summary>True when a world label at r would sit under a toast, a panel or a label already
        /// placed this frame; otherwise the label claims its spot.</summary>
        bool LabelCovered(Rect r)
        {
            // Toasts and panels get a 4-pixel margin, so a world label just touching one is still
            // hidden. Other labels are tested with the bare rect, so neighbouring labels may sit
            // edge to edge.
            var padded = new Rect(r.x - 4f, r.y - 4f, r.width + 8f, r.height + 8f);
            foreach (var t in toastRects) if (t.Overlaps(padded)) return true;
            foreach (var u in uiRects) if (u.Overlaps(padded)) return true;
            foreach (var l in labelRects) if (l.Overlaps(r)) return true;
            // A visible label claims its rect, so a later label tested this frame yields to it:
            // the first label drawn wins the spot.
            labelRects.Add(r);
            return false;
        }

        KitArt Kit()
        {
            // The load is tried only once, even when it returns null, so a missing asset doesn't
            // cost a Resources lookup every frame; callers must accept a null kit.
            if (!kitArtTried)
            {
                kitArtTried = true;
                kitArt = Resources.Load<KitArt>("Kit/KitArt");
            }
            return kitArt;
        }

        // ── Album3D (3D camera-plane presentation over the 2D page strip) ─────────────────────────

        public Album3D Album3D => album3D;

        /// <summary>Creates the album surface on first use (the camera belongs to GameBootstrap).</summary>
        void Update()
        {
            // The album is created once, on the first frame where both the game and its state
            // exist; if Create returns null, it is not tried again.
            if (!albumTried && game != null && S != null)
            {
                albumTried = true;
                album3D = Album3D.Create(game);
            }
            if (album3D != null)
            {
                // The album is the game's open panel like the shop, so the camera yields while it reads.
                bool shown = Window == HudWindow.Book;
                // Show and Hide run only on a change of state, not every frame.
                if (shown && !album3D.Visible) album3D.Show();
                else if (!shown && album3D.Visible) album3D.Hide();
            }
            if (MenuOpen) { MenuUpdate(); }
            StepDrag();
            StepCoins();
            var m = UnityEngine.InputSystem.Mouse.current;
            // With no mouse, nothing counts as under the UI, so world input is never blocked by a
            // stale value.
            if (m == null) { PointerOverUI = false; return; }
            var p = m.position.ReadValue();
            // Input System positions are in screen pixels with the origin at the bottom left,
            // while GUI rects are top-left and divided by the UI scale. The y axis is flipped and
            // both axes are divided by scale, so at 2160 px high and UiScale 1, a pointer at
            // y=2160 maps to GUI y=0.
            var gui = new Vector2(p.x / scale, (Screen.height - p.y) / scale);
            // uiRects is refilled during OnGUI, so this test uses the rects from the last GUI pass
            // and runs one frame behind the drawing.
            PointerOverUI = uiRects.Any(r => r.Contains(gui));
        }

        void Styles()
        {
            // Styles are built once, on the first OnGUI call, because GUI.skin can only be read
            // inside OnGUI; label being set marks that the whole set is ready.
            if (label != null) return;
            // The paper styles must exist first, because bubble, toast, button and card copy
            // paperTag and paperButton.
            PaperStyles();
            label = new GUIStyle(GUI.skin.label) { fontSize = 17, wordWrap = true }; label.normal.textColor = Ink;
            small = new GUIStyle(label) { fontSize = 14 };
            rich = new GUIStyle(small) { richText = true };
            bold = new GUIStyle(label) { fontStyle = FontStyle.Bold };
            title = new GUIStyle(label) { fontSize = 20, fontStyle = FontStyle.Bold };
            bubble = new GUIStyle(paperTag) { fontSize = 13, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 2, 2) }; bubble.normal.textColor = Ink;
            toast = new GUIStyle(paperTag) { fontSize = 18, alignment = TextAnchor.MiddleCenter, wordWrap = true }; toast.normal.textColor = Ink;
            button = new GUIStyle(paperButton) { fontSize = 15, wordWrap = true };
            smallButton = new GUIStyle(button) { fontSize = 12 };
            card = new GUIStyle(paperButton) { fontSize = 12, wordWrap = true, alignment = TextAnchor.UpperCenter, richText = true };
        }

        /// <summary>Registers a GUI-space rect as "a UI" — posters, tags, icons, windows — so a world
        /// label underneath stays hidden.</summary>
        Rect Panel(Rect r) { uiRects.Add(r); GUI.Box(r, GUIContent.none, paperCard); return r; }

        /// <summary>An icon tray: the kit's tray frame, or the rounded paper fill where tray art hasn't shipped.</summary>
        Rect TrayPanel(Rect r)
        {
            // The rect is registered even when the kit frame is missing, so the fallback fill
            // hides world labels in the same way.
            uiRects.Add(r); if (!KitFrame(r, "ui_tray")) GUI.Box(r, GUIContent.none, paperCard);
            return r;
        }

        /// <summary>A window: the kit's window with its ears, as the cat panel draws it. The content
        /// starts below the ear strip.</summary>
        Rect WindowPanel(Rect r) => EarWindow(r, EarScale(1f));

        /// <summary>The right-hand info panel: the kit's card, or the paper card where it hasn't shipped.</summary>
        Rect InfoPanel(Rect r)
        {
            uiRects.Add(r); if (!KitFrame(r, "ui_card")) GUI.Box(r, GUIContent.none, paperCard);
            return r;
        }

        // ------------------------------------------------------------

        void OnGUI()
        {
            if (game == null || S == null) return;
            // An attract run takes no clicks, keys or scrolling.
            var ev = Event.current;
            // During a demo, input events are consumed before any widget sees them, so no button,
            // field or scroll reacts. Layout and Repaint events still run, so the overlay keeps
            // drawing.
            if (game.demo) { if (ev.isMouse || ev.isKey || ev.type == EventType.ScrollWheel) ev.Use(); }
            Styles();
            // The layout is designed for a 1080-pixel-high screen. At 720 px with UiScale 1, scale
            // is about 0.667, so vw and vh come out in design units: 1920×1080 for a 16:9 screen
            // of any size.
            scale = Screen.height / 1080f * GameSettings.UiScale;
            vw = Screen.width / scale; vh = Screen.height / scale;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            hudScreenOrigin = GUIUtility.GUIToScreenPoint(Vector2.zero);
            // The UI and anchor lists are cleared only on Layout, the first event of each GUI
            // pass. Later events in the same frame add their rects on top, so hit tests read the
            // full set for that frame.
            if (Event.current.type == EventType.Layout) { uiRects.Clear(); anchors.Clear(); }
            // A click in the world leaves any text field.
            if (Event.current.type == EventType.MouseDown && !PointerOverUI) GUIUtility.keyboardControl = 0;
            // While the menu is open, nothing from the game overlay draws, but the tooltip and
            // Typing are still updated so keys typed into menu fields don't reach the game.
            if (MenuOpen) { MenuGUI(); Tooltip(); Typing = GUIUtility.keyboardControl != 0; return; }
            bool gathering = game.Packs != null && game.Packs.Active; // the clearing owns the glass now
            // While gathering is active, labels tied to the world, the quick menu, toasts and the
            // tutorial are left out; the bars and windows still draw.
            if (!gathering) WorldLabels();
            if (!gathering) CatQuickMenu();
            TopBar();
            Banners();
            Alerts();
            trackerHeight = ExplorerTracker();
            RightPanel();
            BottomBar();
            // Normally the consumables bar draws under the windows. With the bag open it draws
            // after DrawWindow instead, so it sits on top of that window.
            if (game.Interaction.Mode == Mode.Play && Window != HudWindow.Bag) ConsumablesBar();
            DrawWindow();
            if (Window == HudWindow.Bag) ConsumablesBar();
            if (!gathering) Toasts();
            if (game.Interaction.HoverText != null && game.Interaction.Mode != Mode.Play)
            {
                // The box fits the wrapped hover text at a width of 640 with 8 pixels of padding,
                // and it is never shorter than 34. It grows upward from 60 above the dock, so
                // longer text never covers the dock.
                float fh = Mathf.Max(34f, toast.CalcHeight(new GUIContent(game.Interaction.HoverText), 640f) + 8f);
                GUI.Box(new Rect(vw * 0.5f - 320f, DockTop - 60f - fh, 640f, fh), game.Interaction.HoverText, toast);
            }
            if (ArmedConsumable != null && game.Interaction.Mode == Mode.Play)
                GUI.Box(new Rect(vw * 0.5f - 320f, DockTop - 100f, 640f, 34f), "Haz clic en un gato para darle: " + Bag.Name(R, ArmedConsumable) + " (clic derecho cancela)", toast);
            if (!gathering) TutorialPanel();
            GuideGUI();
            if (showDebug) DebugWindow();
            if (settingsOpen) SettingsPopover();              // a popover, not a window: no layer of its own
            // Coins, the dragged item and the tooltip draw last so they appear above every panel.
            DrawCoins();
            DrawDrag();
            Tooltip();
            // Typing is read after every widget has had this event, so it reflects focus as it
            // stands at the end of the frame.
            Typing = GUIUtility.keyboardControl != 0;
        }
    }
}
