/*
 * Turns pointer, touch and keyboard input into game actions each frame. Update decides whether the
 * pointer is over the interface, builds a world ray from the camera (or toward DemoPoint), works
 * out whether this frame counts as a click, and passes that to one handler per Mode. In play mode
 * a click is resolved against raycast hits in a fixed order of kinds, a press on a cat can grow
 * into a drag that ends in Drop, and a long press on an item opens its bubble. Build and decor
 * modes move a shared ghost cube and send a purchase or placement on click. LateUpdate then reads
 * the selection and drag state to queue highlights.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Rallefen.Core;

namespace Rallefen.Game
{
    /// <summary>
    /// Player input (reference §6): what each click does in each mode, plus the build mode's ghost
    /// preview (a grid-cell box whose colour is green/red, with the reason in the hover text)
    /// and the drag-to-move interaction for cats. This class only resolves the click into which id is
    /// selected or which purchase/edit to send.
    ///
    /// Selection slots (independent, independently clearable — the panel reads whichever are set):
    /// SelectedModuleId (a room) / SelectedCatId (a body) / SelectedStationId (a placed work station).
    /// </summary>
    public sealed class Interaction : MonoBehaviour
    {
        /// <summary>
        /// Only SetMode changes this, and it also shows the build grid, hides the ghost and resets
        /// the hover text.
        /// </summary>
        public Mode Mode { get; private set; } = Mode.Play;
        /// <summary>
        /// Set by room clicks, by SelectStation and SelectCat (which copy the room of the station
        /// or cat) and by a successful module purchase; decor mode reads it as the room that pieces
        /// go into.
        /// </summary>
        public string SelectedModuleId { get; private set; }
        /// <summary>
        /// Drag and Drop treat this as the held cat, which is why a drag calls SelectCat before it
        /// starts.
        /// </summary>
        public string SelectedCatId { get; private set; }
        public string SelectedStationId { get; private set; }
        /// <summary>The cat under the pointer in play mode.</summary>
        public string HoverCatId { get; private set; }
        /// <summary>
        /// Set by a long press, by a click on a pantry or litter fixture, or by DemoBubble; Update
        /// clears it on any frame outside play mode or without a real pointer.
        /// </summary>
        public string BubbleItemId { get; private set; }
        /// <summary>
        /// Recomputed by DropTarget on every Drag frame, and also set by DemoGlow; LateUpdate gives
        /// it the cat glow only while dragging or while demoGlow is on.
        /// </summary>
        public string DragTargetId { get; private set; }
        public bool Dragging => dragging;

        /// <summary>
        /// Module definition id for BuildInput; when the rules have no module with this id, the
        /// ghost stays hidden.
        /// </summary>
        public string BuildDefId = "small";
        /// <summary>
        /// True pairs a new elevator with the level above the pointer, false with the level below;
        /// Rotate flips it in build mode.
        /// </summary>
        public bool ElevatorUp = true;
        /// <summary>
        /// Skin given to a window right after it is placed in decor mode.
        /// </summary>
        public string WindowScenery = "bg_garden";
        /// <summary>
        /// Null means no piece is chosen: DecorInput hides the ghost and asks for one, and the
        /// wheel does not rotate.
        /// </summary>
        public string DecorDefId;
        /// <summary>
        /// Quarter turns, always kept in 0..3 by masking with 3.
        /// </summary>
        public int DecorRot;
        /// <summary>
        /// Shown by the HUD; set by the move, build and decor handlers, cleared by SetMode.
        /// </summary>
        public string HoverText;
        public bool HoverFailure;

        GameBootstrap game;
        GameObject ghost;
        GameObject ghostFront;
        Renderer ghostRenderer;
        /// <summary>
        /// Together with lastClickModule, lets a second click on the same room within 0.35 s count
        /// as a double tap that frames it.
        /// </summary>
        float lastClickTime;
        string lastClickModule;

        // Hold-to-drag: press on a cat, keep as "possibly dragging" until the pointer travels past
        // the threshold, then it's a drag; released without travel, it's a click instead.
        string pressCat;
        /// <summary>
        /// Long-press state: the item under the press, when and where it began; a hold past
        /// LongPress that stays within 10 pixels opens that item's bubble.
        /// </summary>
        string pressItem;
        float pressItemAt;
        Vector2 pressPos;
        Vector2 pressItemPos;
        /// <summary>
        /// Seconds for a long press; Drag also uses this value as the drop below the pointer at
        /// which the held cat hangs.
        /// </summary>
        const float LongPress = 0.45f;
        bool dragging;
        public void CloseItemBubble() => BubbleItemId = null;
        public void DemoBubble(string itemId) => BubbleItemId = itemId;
        /// <summary>
        /// Turns the drag glow on for an item without a real drag; passing null clears the target
        /// and turns it off.
        /// </summary>
        public void DemoGlow(string itemId) { DragTargetId = itemId; demoGlow = itemId != null; }
        bool demoGlow;
        /// <summary>
        /// Captured when a touch begins: touchWorld means it began over the world, touchPlacement
        /// that it is in a placement mode, touchEmpty that it began in play mode with neither an
        /// item nor a cat under it.
        /// </summary>
        bool touchWorld, touchEmpty, touchPlacement;
        /// <summary>
        /// When set, one successful decor placement returns to play mode and clears DecorDefId;
        /// SetMode clears it on switching to any mode other than Decor.
        /// </summary>
        public bool MoveOnce;
        public bool HoverOk;
        /// <summary>
        /// In demo, the ray is cast from the camera toward DemoPoint instead of from the mouse, and
        /// UI blocking is ignored.
        /// </summary>
        public bool DemoPointer;
        public Vector3 DemoPoint;
        /// <summary>
        /// lastHold is the cat's previous hold point; holdVelocity is its smoothed speed in world
        /// units per second, which Drop uses to decide between a throw and a drop.
        /// </summary>
        Vector3 lastHold;
        Vector3 holdVelocity;

        RulesData R => game.Rules;
        GameState S => game.State;

        /// <summary>
        /// Must run before Update or LateUpdate do any real work, because both read the game
        /// reference set here.
        /// </summary>
        public void Init(GameBootstrap g)
        {
            game = g;
            ghost = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ghost.name = "Placement preview";
            // Without its collider the preview is never reported by this class's raycasts, so it
            // cannot hide the rooms and items behind it.
            Destroy(ghost.GetComponent<Collider>());
            ghostRenderer = ghost.GetComponent<Renderer>();
            ghostRenderer.sharedMaterial = Palette.Ghost();
            ghost.SetActive(false);
            ghostFront = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ghostFront.name = "Placement preview front";
            Destroy(ghostFront.GetComponent<Collider>());
            ghostFront.GetComponent<Renderer>().sharedMaterial = Palette.Solid(Palette.Hex("#fff3c4"));
            ghostFront.SetActive(false);
        }

        /// <summary>
        /// Runs after every Update, so the highlights queued here follow this frame's selection and
        /// drag; Want only requests a glow and Apply commits the requests.
        /// </summary>
        void LateUpdate()
        {
            // Handlers that hide the main ghost do not always hide the front panel, so the panel
            // is forced off here whenever the ghost is inactive.
            if (ghostFront != null && (ghost == null || !ghost.activeSelf)) ghostFront.SetActive(false);
            if (game == null || game.View == null || game.Crowd == null) return;
            // An open bubble takes priority over the selected station; it gets the furniture glow
            // unless it is also the drag target, which glows as a cat target instead.
            string station = BubbleItemId ?? SelectedStationId;
            if (station != null && station != DragTargetId)
                Highlight.Want(game.View.ItemTransform(station)?.gameObject, Highlight.Furniture);
            if (dragging || demoGlow)
            {
                if (DragTargetId != null)
                    Highlight.Want(game.View.ItemTransform(DragTargetId)?.gameObject, Highlight.Cat, 0.35f);
            }
            var cat = SelectedCatId == null ? null : game.Crowd.Get(SelectedCatId)?.look;
            if (cat?.model != null) Highlight.Want(cat.model.gameObject, Highlight.Cat);
            Highlight.Apply();
        }

        public void SetMode(Mode mode)
        {
            // A move-once request only survives inside decor mode.
            if (mode != Mode.Decor) MoveOnce = false;
            Mode = mode;
            game.View.ShowBuildGrid(mode == Mode.Build);
            // Switching straight between Build and Decor leaves the ghost active; the next handler
            // repositions or hides it.
            if (mode != Mode.Build && mode != Mode.Decor) ghost.SetActive(false);
            HoverText = null;
            HoverFailure = false;
        }

        /// <summary>
        /// Keeps the cat selection but drops any station, which may belong to another room.
        /// </summary>
        public void SelectModule(string id) { SelectedModuleId = id; SelectedStationId = null; }

        /// <summary>
        /// If the station is in no module, the room selection becomes null; the cat selection is
        /// always cleared.
        /// </summary>
        public void SelectStation(string id)
        { var module = PlotLogic.FindItemModule(S, id, out _); SelectedStationId = id; SelectedModuleId = module?.id; SelectedCatId = null; }
        /// <summary>
        /// When the cat is not in the state, the id is still selected but the room selection is
        /// left as it was.
        /// </summary>
        public void SelectCat(string id)
        {
            SelectedCatId = id; SelectedStationId = null;
            var cat = S.cats.FirstOrDefault(c => c.id == id);
            if (cat != null) SelectedModuleId = cat.moduleId;
        }
        public void ClearSelection()
        { SelectedCatId = null; SelectedModuleId = null; SelectedStationId = null; }

        /// <summary>
        /// Order matters: demo and visiting overrides, then menus, hotkeys and back, then the UI
        /// test that sets camera blocking, then decor scrolling, then the ray and click, then the
        /// mode handler.
        /// </summary>
        void Update()
        {
            Keyboard keys = Keyboard.current;
            TouchInput.PointerState mouse = TouchInput.Present ? TouchInput.Pointer : null;
            // A demo keeps keyboard and camera input out; its pointer survives only while
            // DemoPointer is set.
            if (game.demo) { keys = null; if (!DemoPointer) mouse = null; game.Rig.inputBlocked = game.Rig.keysBlocked = true; }
            // While visiting a friend only Back works, which returns home; the camera is blocked
            // only while the pointer is over the UI.
            if (game.VisitingFriend != null)
            {
                game.Rig.inputBlocked = game.Hud.PointerOverUI;
                game.Rig.keysBlocked = game.Hud.Typing;
                if (!game.demo && BackPressed(keys)) Back();
                return;
            }
            // A pack ceremony (§13) is its own congratulation and farewell — input aimed at it
            // must not also select, buy or drag what is standing behind it.
            if (game.Hud.MenuOpen || game.Packs != null && game.Packs.Active)
            { game.Rig.inputBlocked = true; game.Rig.keysBlocked = true; return; }
            // Hotkeys are skipped while a text field takes typing.
            if (keys != null && !game.Hud.Typing) Hotkeys(keys);
            // On touch builds keys is null, so BackPressed reads the legacy Escape key code; it is
            // ignored mid-drag so Drag can treat it as a cancel.
            if (!game.demo && TouchInput.Active && keys == null && BackPressed(keys) && !dragging) Back();

            // Touch tests the current touch position against the HUD; the album window and HUD
            // blocking count as over the UI as well.
            bool overUi = (TouchInput.Active ? game.Hud.PointerAt(TouchInput.Position) : game.Hud.PointerOverUI)
                || game.Hud.BlockWorldInput || game.Hud.Window == HudWindow.Book;
            if (DemoPointer) overUi = false;
            // During a drag the UI test is dropped so the held cat keeps following the pointer
            // across the HUD.
            if (dragging) overUi = false;
            game.Rig.inputBlocked = overUi || dragging || game.demo;
            game.Rig.keysBlocked = game.Hud.Typing || game.demo || game.Hud.Window == HudWindow.Book;
            // Reset each frame; only the decor wheel claims the scroll.
            game.Rig.scrollTaken = false;

            // In decor mode the wheel rotates the piece in 90° steps and is kept from the camera.
            if (Mode == Mode.Decor && DecorDefId != null && !overUi && mouse != null)
            {
                // Scroll up adds one quarter turn, scroll down adds three, which is one turn back:
                // from 0, down gives (0 + 3) & 3 = 3.
                float scroll = mouse.Scroll;
                if (Mathf.Abs(scroll) > 0.01f)
                    DecorRot = (DecorRot + (scroll > 0 ? 1 : 3)) & 3;
                // The wheel is claimed whenever a piece is chosen and the pointer is over the
                // world, even on frames without scrolling.
                game.Rig.scrollTaken = true;
            }

            // Without a pointer only keyboard work happens this frame.
            if (mouse == null && !DemoPointer) return;
            Ray ray = DemoPointer ? new Ray(game.Rig.Camera.transform.position,
                (DemoPoint - game.Rig.Camera.transform.position).normalized) : game.Rig.Camera.ScreenPointToRay(mouse.Position);
            // A mouse click fires on press, so a press on a cat can start the hold logic; a right
            // click fires on release.
            bool click = !overUi && mouse != null && !DemoPointer && mouse.Down;
            bool rightClick = !overUi && mouse != null && !DemoPointer && mouse.RightUp;
            // On touch, the mouse click is replaced by a click derived from the touch's start,
            // movement and end.
            if (TouchInput.Active && !DemoPointer)
            {
                if (TouchInput.Down)
                {
                    // Both the current position and the tap's start must be clear of the HUD.
                    touchWorld = !overUi && !game.Hud.PointerAt(TouchInput.TapPosition);
                    touchPlacement = touchWorld && Mode != Mode.Play;
                    // A touch on empty space may become a camera pan and only counts as a click if
                    // it ends as a tap.
                    touchEmpty = touchWorld && Mode == Mode.Play
                        && ItemUnder(ray) == null
                        && !Physics.RaycastAll(ray, 600f, Physics.AllLayers, QueryTriggerInteraction.Collide).Any(h => h.collider.GetComponent<CatTag>() != null);
                }
                // A cancelled touch resets all touch state and ends any drag as a cancel, so no
                // target is taken and no throw happens.
                if (TouchInput.Cancelled)
                {
                    touchWorld = touchEmpty = touchPlacement = false;
                    pressCat = pressItem = null;
                    if (dragging) { DragTargetId = null; Drop(ray, true); }
                }
                // Past 12 pixels of travel, a held touch on empty space pans the camera with one
                // finger.
                if (touchEmpty && TouchInput.Held && TouchInput.TapMoved > 12f)
                    TouchInput.OneFingerPan = true;
                // In play mode a touch on something clicks at once on touch down, and a touch on
                // empty space clicks on release only if it was a tap; other modes click on release
                // of a touch that began over the world.
                click = touchWorld && !overUi && (Mode == Mode.Play
                    ? (touchEmpty ? TouchInput.Up && TouchInput.IsTap(TouchInput.TapMoved, Time.unscaledTime - TouchInput.TapTime)
                        : TouchInput.Down)
                    : touchPlacement && TouchInput.Up);
                if (TouchInput.Up) touchWorld = touchEmpty = touchPlacement = false;
            }
            // Long press: a press at t = 0 that is still held at t = 0.5 s within 10 pixels of its
            // start opens the bubble of the item pressed.
            if (Mode == Mode.Play && mouse != null && !DemoPointer)
            {
                if (mouse.Down && !overUi)
                {
                    pressItem = ItemUnder(ray);
                    pressItemAt = Time.unscaledTime;
                    pressItemPos = mouse.Position;
                    // Pressing the item whose bubble is open keeps it; pressing anything else
                    // closes it.
                    if (pressItem == null || pressItem != BubbleItemId) BubbleItemId = null;
                }
                // A press that turned into a cat press or a drag never opens a bubble.
                if (pressItem != null && mouse.Held && !dragging && pressCat == null
                    && Time.unscaledTime - pressItemAt > LongPress
                    && (mouse.Position - pressItemPos).magnitude < 10f)
                { BubbleItemId = pressItem; pressItem = null; }
                if (mouse.Up) pressItem = null;
            }
            else BubbleItemId = null;
            // Hover tag: the cat under the pointer (§6.2).
            HoverCatId = null;
            // The first cat tag among the hits wins, in whatever order RaycastAll returns them.
            if (Mode == Mode.Play && !overUi && !DemoPointer)
                foreach (var h in Physics.RaycastAll(ray, 600f, Physics.AllLayers, QueryTriggerInteraction.Collide))
                {
                    if (h.collider.GetComponent<CatTag>() is CatTag t) { HoverCatId = t.catId; break; }
                }

            switch (Mode)
            {
                // Play mode never shows the ghost.
                case Mode.Play: PlayInput(ray, mouse, click, rightClick); ghost.SetActive(false); break;
                // On touch, move mode reacts only while the finger is held or on a click.
                case Mode.MoveCat: if (!TouchInput.Active || TouchInput.Held || click || DemoPointer) MoveInput(ray, click); break;
                // On touch, a frame with the finger lifted and no click is passed as over the UI,
                // so the ghost hides between touches.
                case Mode.Build: BuildInput(ray, click, overUi || TouchInput.Active && !TouchInput.Held && !click && !DemoPointer); break;
                case Mode.Decor: DecorInput(ray, click, rightClick, overUi || TouchInput.Active && !TouchInput.Held && !click && !DemoPointer); break;
            }
        }

        void Hotkeys(Keyboard keys)
        {
            if (GameSettings.Pressed(GameAction.ViewHouse)) FocusHouse();
            if (GameSettings.Pressed(GameAction.ViewRoom)) FocusRoom();
            if (GameSettings.Pressed(GameAction.ViewCat)) FocusCat();
            // Build and Decor keys toggle between their mode and play mode.
            if (GameSettings.Pressed(GameAction.Build)) SetMode(Mode == Mode.Build ? Mode.Play : Mode.Build);
            if (GameSettings.Pressed(GameAction.Decor)) SetMode(Mode == Mode.Decor ? Mode.Play : Mode.Decor);
            if (GameSettings.Pressed(GameAction.Rotate)) Rotate();
            // The frame check keeps one Escape press from both changing a menu and running Back.
            // During a drag the press is left to Drag, which cancels it.
            if (keys.escapeKey.wasPressedThisFrame && game.Hud.MenuChangedFrame != Time.frameCount && !dragging) Back();
            if (GameSettings.Pressed(GameAction.Debug)) game.Hud.showDebug = !game.Hud.showDebug;
            if (GameSettings.Pressed(GameAction.Album)) game.Hud.Open(HudWindow.Book);
            if (GameSettings.Pressed(GameAction.Bag)) game.Hud.Open(HudWindow.Bag);
            if (GameSettings.Pressed(GameAction.Shop)) game.Hud.Open(HudWindow.Shop);
            if (GameSettings.Pressed(GameAction.Orders)) game.Hud.Open(HudWindow.Orders);
            if (GameSettings.Pressed(GameAction.Pantry)) game.Hud.Open(HudWindow.Pantry);
            if (GameSettings.Pressed(GameAction.Market)) game.Hud.Open(HudWindow.Market);
            if (GameSettings.Pressed(GameAction.Friends)) game.Hud.Open(HudWindow.Friends);
        }

        public void FocusHouse() => game.Rig.FocusHouse(game.View.HouseBounds());

        /// <summary>
        /// With a keyboard, Escape this frame; without one, only on touch builds, through the
        /// legacy Escape key code.
        /// </summary>
        public static bool BackPressed(Keyboard keys)
            => keys != null ? keys.escapeKey.wasPressedThisFrame : TouchInput.Active && Input.GetKeyDown(KeyCode.Escape);
        /// <summary>Frames the selected room, fitting its width.</summary>
        public void FocusRoom()
        {
            var m = PlotLogic.Module(S, SelectedModuleId);
            // The framing width is the room's width in cells times the cell width.
            if (m != null) game.Rig.FocusRoom(game.View.RoomCenter(m), m.width * R.plot.cellWidth);
        }
        /// <summary>Frames the selected cat.</summary>
        public void FocusCat()
        { if (game.Crowd.Get(SelectedCatId) is { } a) game.Rig.FocusCat(a.go.transform); }
        /// <summary>Frames the selected station up close, as a cat is framed.</summary>
        public void FocusItem()
        { if (SelectedStationId != null && game.View.ItemTransform(SelectedStationId) is { } t) game.Rig.FocusCat(t); }

        /// <summary>
        /// The &amp;&amp; binds tighter than the ||, so this is true while visiting, when the menu
        /// can go back, or when the menu is closed and something that Back would undo is open or
        /// set.
        /// </summary>
        public bool CanGoBack => game.VisitingFriend != null || game.Hud.MenuCanGoBack || !game.Hud.MenuOpen
            && (game.Hud.Window != HudWindow.None || game.Hud.ArmedConsumable != null
               || Mode != Mode.Play || SelectedCatId != null || SelectedStationId != null || SelectedModuleId != null);
        /// <summary>
        /// In build mode this flips the elevator pairing direction; in any other mode it adds a
        /// quarter turn to the decor piece.
        /// </summary>
        public void Rotate()
        {
            if (Mode == Mode.Build) ElevatorUp = !ElevatorUp;
            else DecorRot = (DecorRot + 1) & 3;
        }

        /// <summary>
        /// Undoes one thing per call, outermost first: the visit, the menu, a market purchase, the
        /// window, the armed consumable, the mode, the selection; with nothing left it opens the
        /// pause menu.
        /// </summary>
        public void Back()
        {
            if (game.VisitingFriend != null) { game.ReturnHome(); return; }
            // A menu that changed this frame already used the press.
            if (game.Hud.MenuChangedFrame == Time.frameCount) return;
            if (game.Hud.MenuOpen) { game.Hud.BackMenu(); return; }
            // When this reports true, nothing else is undone by this call.
            if (game.Hud.CloseMarketPurchase()) return;
            if (game.Hud.Window != HudWindow.None) game.Hud.Window = HudWindow.None;
            else if (game.Hud.ArmedConsumable != null) game.Hud.ArmedConsumable = null;
            else if (Mode != Mode.Play) SetMode(Mode.Play);
            else if (SelectedCatId != null || SelectedStationId != null || SelectedModuleId != null) ClearSelection();
            else game.Hud.OpenMenu(MenuScreen.Pause);
        }

        /// <summary>
        /// A drag takes the whole frame, then a pending cat press, then a right click; only then is
        /// a click resolved against what is under the pointer.
        /// </summary>
        void PlayInput(Ray ray, TouchInput.PointerState mouse, bool click, bool rightClick)
        {
            // While dragging, the held cat follows the pointer until release (reference §6.3).
            if (dragging) { Drag(ray, mouse); return; }

            // A press that became a drag once the pointer travels; otherwise a click on the body.
            if (pressCat != null && mouse != null)
            {
                // More than 8 pixels of travel while held turns the press into a drag; the cat is
                // held by the crowd and selected.
                if (mouse.Held && (mouse.Position - pressPos).magnitude > 8f)
                {
                    dragging = true;
                    game.Crowd.BeginHold(pressCat);
                    // Starting from the cat's own position keeps the first velocity sample from
                    // measuring a jump from the origin.
                    lastHold = game.Crowd.Get(pressCat)?.go.transform.position ?? Vector3.zero;
                    holdVelocity = Vector3.zero;
                    SelectCat(pressCat);
                }
                else if (mouse.Up) { var c = pressCat; pressCat = null; ClickCat(c); }
                // While a cat press is pending, all other clicks wait.
                return;
            }

            // Right click disarms a consumable first, otherwise clears the selection.
            if (rightClick) { if (game.Hud.ArmedConsumable != null) game.Hud.ArmedConsumable = null; else ClearSelection(); return; }
            if (!click) return;
            game.Hud.FoldDock();

            // Hits are sorted nearest first, but each check below takes the first hit of its own
            // kind, so the order of the checks sets the priority: door, environment, fuse, cat
            // during an attack, cat, dirt, item, room.
            var hits = Physics.RaycastAll(ray, 600f, Physics.AllLayers, QueryTriggerInteraction.Collide).OrderBy(h => h.distance).ToArray();

            // A door toggles unless a cat stands in front of it.
            var doorHit = hits.FirstOrDefault(h => h.collider.GetComponent<DoorTag>() != null);
            // The door only toggles if no cat hit is nearer than the door's collider.
            if (doorHit.collider != null && hits.TakeWhile(h => h.collider != doorHit.collider).All(h => h.collider.GetComponent<CatTag>() == null))
            {
                // The door key holds two comma-separated integers passed to ToggleDoor.
                var parts = doorHit.collider.GetComponent<DoorTag>().key.Split(',');
                game.Hud.Toast(game.Backend.ToggleDoor(int.Parse(parts[0]), int.Parse(parts[1])).message, "door");
                return;
            }
            // An environment tag of kind orders opens the orders window; any other kind shows the
            // mailbox message.
            var orders = hits.FirstOrDefault(h => h.collider.GetComponent<EnvTag>() != null);
            if (orders.collider != null)
            {
                if (orders.collider.GetComponent<EnvTag>().kind == "orders") game.Hud.Window = HudWindow.Orders;
                else game.Hud.Toast("El buzón está vacío por ahora", "mailbox");
                return;
            }
            var fuse = hits.FirstOrDefault(h => h.collider.GetComponent<FuseTag>() != null);
            if (fuse.collider != null) { game.Hud.Toast(game.Backend.ClickFuse().message); return; }
            // During an attack a click on a cat feeds the hidden cat instead of selecting it.
            var hidden = hits.FirstOrDefault(h => h.collider.GetComponent<CatTag>() != null);
            if (hidden.collider != null && S.attack != null)
            {
                game.Hud.Toast(game.Backend.FeedHiddenCat(hidden.collider.GetComponent<CatTag>().catId).message);
                return;
            }
            var cat = hits.FirstOrDefault(h => h.collider.GetComponent<CatTag>() != null);
            if (cat.collider != null)
            {
                // On touch, this click arrives on touch down, so a tap released in the same frame
                // is taken as a click on the cat right away.
                pressCat = cat.collider.GetComponent<CatTag>().catId;
                if (TouchInput.Active && TouchInput.Up)
                {
                    ClickCat(pressCat);
                    pressCat = null;
                    return;
                }
                // Otherwise the press position is kept for the drag threshold test at the start of
                // PlayInput.
                pressPos = mouse.Position;
                return;
            }
            // A click on a dirt spot cleans it.
            var spot = hits.FirstOrDefault(h => h.collider.GetComponent<DirtTag>() != null);
            if (spot.collider != null)
            {
                // The coin effect starts at the hit point before the spot is cleaned; the message
                // is shown only if cleaning worked.
                game.Hud.CoinsFrom(spot.point);
                var swept = game.Backend.CleanSpot(spot.collider.GetComponent<DirtTag>().spotId);
                if (swept.ok) game.Hud.Toast(swept.message);
                return;
            }
            var item = hits.FirstOrDefault(h => h.collider.GetComponent<ItemTag>() != null);
            if (item.collider != null)
            {
                var tag = item.collider.GetComponent<ItemTag>();
                // A click on an item selects its room and clears the station; the cat stays
                // selected unless a branch below clears it.
                SelectedModuleId = tag.moduleId; SelectedStationId = null;
                PlotLogic.FindItemModule(S, tag.itemId, out var fixture);
                // Fixtures with pantry capacity and litter boxes open their bubble instead of
                // being selected.
                if (fixture != null && (Pantry.CapacityOf(R, fixture) > 0 || Litter.IsBox(R, fixture)))
                { BubbleItemId = fixture.id; SelectedCatId = null; return; }
                // A window cycles its scenery: with 3 sceneries and the current one at index 2 the
                // next is index 0; an unknown or missing skin looks up bg_garden, and if that is
                // absent FindIndex gives -1, so index 0 follows.
                if (fixture != null && fixture.def.StartsWith("window_"))
                {
                    var art = Resources.Load<KitArt>("Kit/KitArt");
                    if (art != null && art.sceneries.Count > 0)
                    {
                        int i = art.sceneries.FindIndex(x => x.id == (fixture.skin ?? "bg_garden"));
                        string next = art.sceneries[(i + 1) % art.sceneries.Count].id;
                        game.Backend.SetItemSkin(tag.moduleId, fixture.id, next);
                        game.Hud.Toast("Paisaje: " + (KitArt.SceneryNames.TryGetValue(next, out string nextName) ? nextName : next));
                    }
                    return;
                }
                // Stations are selected and may still fall through to jar collection.
                if (fixture != null && R.Item(fixture.def)?.kind == ItemKind.Station) { SelectedStationId = fixture.id; SelectedCatId = null; }
                // A full jar is collected with a tap.
                if (fixture != null && R.Item(fixture.def)?.profession == Profession.Worker && fixture.jar >= 1)
                {
                    game.Hud.CoinsFrom(item.collider.bounds.center + Vector3.up * item.collider.bounds.extents.y);
                    var y = game.Backend.CollectJar(tag.itemId); game.Hud.Toast(y.message);
                }
                return;
            }
            var room = hits.FirstOrDefault(h => h.collider.GetComponent<ModuleTag>() != null);
            if (room.collider != null)
            {
                string moduleId = room.collider.GetComponent<ModuleTag>().moduleId;
                // Same room clicked again within 0.35 s counts as a double tap and frames the
                // room.
                bool doubleTap = moduleId == lastClickModule && Time.unscaledTime - lastClickTime < 0.35f;
                SelectedModuleId = moduleId; SelectedCatId = null; SelectedStationId = null;
                lastClickModule = moduleId; lastClickTime = Time.unscaledTime;
                if (doubleTap) FocusRoom();
            }
        }

        /// <summary>
        /// Returns the first floor need item in the order given (Drop passes hits nearest first),
        /// skipping showers while the cats cannot bathe.
        /// </summary>
        ItemTag NeedHit(RaycastHit[] hits)
        {
            foreach (var h in hits)
            {
                if (h.collider.GetComponent<ItemTag>() is not ItemTag tag) continue;
                PlotLogic.FindItemModule(S, tag.itemId, out var it);
                var def = R.Item(it?.def);
                if (def == null || def.kind != ItemKind.Need || def.placement != Placement.Floor) continue;
                // A shower only counts while the cats can bathe.
                if (def.need == NeedKind.Hygiene && !Wellbeing.CanBathe(S))
                    continue;
                return tag;
            }
            return null;
        }

        /// <summary>
        /// A cat nearer than any item hides the items behind it, so nothing is returned.
        /// </summary>
        string ItemUnder(Ray ray)
        {
            foreach (var h in Physics.RaycastAll(ray, 600f, Physics.AllLayers, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                if (h.collider.GetComponent<CatTag>() != null) return null;
                if (h.collider.GetComponent<ItemTag>() is ItemTag tag) return tag.itemId;
            }
            return null;
        }

        /// <summary>
        /// Decides which item glows as the drop target during a drag: the nearest station or floor
        /// need item; a bed held by another cat or a shower while bathing is off stops the search
        /// at once instead of looking further back.
        /// </summary>
        string DropTarget(Ray ray, CatInstance cat)
        {
            foreach (var h in Physics.RaycastAll(ray, 600f, Physics.AllLayers, QueryTriggerInteraction.Collide).OrderBy(x => x.distance))
            {
                if (h.collider.GetComponent<ItemTag>() is not ItemTag tag) continue;
                PlotLogic.FindItemModule(S, tag.itemId, out var item);
                var def = R.Item(item?.def);
                if (def == null) continue;
                if (def.kind == ItemKind.Station) return tag.itemId;
                if (def.kind == ItemKind.Need && def.placement == Placement.Floor)
                {
                    if (def.need == NeedKind.Energy && game.Crowd.BedBusy(tag.itemId, cat?.id)) return null;
                    if (def.need == NeedKind.Hygiene && !Wellbeing.CanBathe(S)) return null;
                    return tag.itemId;
                }
            }
            return null;
        }

        /// <summary>
        /// An armed consumable uses the click first; otherwise the cat is selected, and a cat at a
        /// station sends ClickHyper for that station with the current time.
        /// </summary>
        void ClickCat(string catId)
        {
            if (game.Hud.UseArmedOn(catId)) return;
            SelectCat(catId);
            var cat = S.cats.FirstOrDefault(c => c.id == catId);
            if (cat != null && cat.stationId != null) game.Backend.ClickHyper(cat.stationId, Time.unscaledTimeAsDouble);
        }

        /// <summary>
        /// Moves the held cat each frame, updates the drop target and ends the drag on release or
        /// on a back press.
        /// </summary>
        void Drag(Ray ray, TouchInput.PointerState mouse)
        {
            // If the held cat no longer exists, the drag just stops without Drop.
            if (game.Crowd.Get(SelectedCatId) == null) { dragging = false; return; }
            // The held cat follows the pointer, with its feet kept inside the room under it (reference §6.3).
            if (PlaneHit(ray, new Plane(Vector3.back, R.plot.cellDepth * .5f), out var hitp))
            {
                var target = hitp + Vector3.down * LongPress;
                var room = Physics.RaycastAll(ray, 600f, Physics.AllLayers, QueryTriggerInteraction.Collide).OrderBy(h => h.distance)
                    .FirstOrDefault(h => h.collider.GetComponent<ModuleTag>() != null);
                var mod = room.collider != null ? PlotLogic.Module(S, room.collider.GetComponent<ModuleTag>().moduleId) : null;
                if (mod != null)
                {
                    float lvl = R.plot.levelHeight;
                    // Feet height is the floor of the room level under the pointer: with
                    // levelHeight 3, a room at level 1 with height 2 and a hit at y 7.5, (7.5 − 3)
                    // / 3 = 1.5 floors to 1, clamped to 0..1, so feet = (1 + 1) × 3 + 1.05 = 7.05.
                    float feet = (mod.level + Mathf.Clamp(Mathf.FloorToInt((room.point.y - mod.level * lvl) / lvl), 0, mod.height - 1)) * lvl + 1.05f;
                    // The cat is kept 0.4 inside the room's left and right walls.
                    float left = mod.x * R.plot.cellWidth + .4f, right = (mod.x + mod.width) * R.plot.cellWidth - .4f;
                    // The ray is met with the horizontal plane at feet height, clamped to the room
                    // and 0.5 inside the plot's depth; if the ray never meets that plane, the room
                    // hit's x is used at the back.
                    target = PlaneHit(ray, new Plane(Vector3.up, -feet), out var onFeet)
                        ? new Vector3(Mathf.Clamp(onFeet.x, left, right), feet, Mathf.Clamp(onFeet.z, .5f, R.plot.cellDepth - .5f))
                        : new Vector3(Mathf.Clamp(room.point.x, left, right), feet, R.plot.cellDepth - .5f);
                }
                // The floor on dt keeps a zero frame time from dividing by zero; each frame moves
                // the velocity 35% of the way toward the latest sample.
                float dt = Mathf.Max(Time.unscaledDeltaTime, .0001f);
                holdVelocity = Vector3.Lerp(holdVelocity, (target - lastHold) / dt, .35f);
                lastHold = target;
                game.Crowd.HoldAt(SelectedCatId, target);
            }
            DragTargetId = DropTarget(ray, S.cats.FirstOrDefault(c => c.id == SelectedCatId));
            // Back during a drag cancels the drop.
            bool cancel = BackPressed(Keyboard.current);
            if (mouse.Up || cancel)
            { DragTargetId = null; Drop(ray, cancel); }
        }

        /// <summary>
        /// Resolves where a released cat goes: a bed if it is tired, a floor need item, a station,
        /// or another room, in that order; then the crowd releases it and may walk it to the need
        /// item.
        /// </summary>
        void Drop(Ray ray, bool cancel)
        {
            dragging = false; pressCat = null;
            var catId = SelectedCatId;
            var cat = S.cats.FirstOrDefault(c => c.id == catId);
            if (cat == null) return;
            // A fast release throws the cat instead of dropping it onto a target.
            var throwVelocity = cancel ? Vector3.zero : holdVelocity;
            string restStation = null;
            // Drop targets (§6.3): a bed for a tired cat, a floor need item, a job station, or another room.
            var dropHits = Physics.RaycastAll(ray, 600f, Physics.AllLayers, QueryTriggerInteraction.Collide).OrderBy(h => h.distance).ToArray();
            var station = dropHits.Select(h => h.collider.GetComponent<ItemTag>()).FirstOrDefault(t =>
                t != null && R.Item(PlotLogic.FindItemModule(S, t.itemId, out var it) != null ? it.def : null)?.kind == ItemKind.Station);
            var roomHit = dropHits.Select(h => h.collider.GetComponent<ModuleTag>()).FirstOrDefault(t => t != null);
            var bed = dropHits.Select(h => h.collider.GetComponent<ItemTag>()).FirstOrDefault(t =>
                t != null && R.Item(PlotLogic.FindItemModule(S, t.itemId, out var it) != null ? it.def : null)?.need == NeedKind.Energy);
            // A release slower than 7 units per second is a drop; a faster one skips all targets
            // and is only thrown.
            if (!cancel && bed != null && cat.tired && throwVelocity.magnitude < 7f)
            {
                // The cat is moved to the bed's room before being put to rest there.
                if (bed.moduleId != cat.moduleId) game.Backend.MoveCat(catId, bed.moduleId);
                game.Hud.Toast(game.Backend.RestInBed(catId).message);
            }
            else if (!cancel && bed != null && throwVelocity.magnitude < 7f && game.Crowd.BedBusy(bed.itemId, catId))
                game.Hud.Toast("Esa cama está ocupada: otro gato duerme ahí");
            else
            {
                // A need item makes the cat walk there after the release rather than being
                // assigned.
                var need = !cancel && throwVelocity.magnitude < 7f ? NeedHit(dropHits) : null;
                if (need != null)
                {
                    if (need.moduleId != cat.moduleId) game.Backend.MoveCat(catId, need.moduleId);
                    restStation = need.itemId;
                }
                else if (!cancel && station != null && throwVelocity.magnitude < 7f)
                {
                    // On success the toast names the cat and the station's item; on failure it
                    // shows the backend's reason.
                    var didWork = game.Backend.AssignCatToStation(catId, station.itemId);
                    game.Hud.Toast(didWork.ok ? Collection.DisplayName(R, cat) + " trabaja en "
                        + R.Item(PlotLogic.FindItemModule(S, station.itemId, out var stationItem) != null ? stationItem.def : null)?.name : didWork.message);
                }
                else if (!cancel && roomHit != null && roomHit.moduleId != cat.moduleId)
                {
                    // A cancel or a throw skips this move as well, so the cat is only released.
                    var m = game.Backend.MoveCat(catId, roomHit.moduleId);
                    if (!m.ok) game.Hud.Toast(m.message);
                }
            }
            // Release runs on every path, including cancels, with the throw velocity chosen above.
            game.Crowd.Release(catId, throwVelocity, cat.moduleId);
            if (restStation != null) game.Crowd.SendTo(catId, restStation);
        }

        /// <summary>
        /// After a click on a room the mode returns to play, whether the move worked or not.
        /// </summary>
        void MoveInput(Ray ray, bool click)
        {
            HoverText = "Haz clic en la habitación de destino (Esc para cancelar)";
            if (!click) return;
            var hit = Physics.RaycastAll(ray, 600f, Physics.AllLayers, QueryTriggerInteraction.Collide).OrderBy(h => h.distance)
                .FirstOrDefault(h => h.collider.GetComponent<ModuleTag>() != null);
            if (hit.collider == null) return;
            var res = game.Backend.MoveCat(SelectedCatId, hit.collider.GetComponent<ModuleTag>().moduleId);
            game.Hud.Toast(res.ok ? "Gato movido" : res.message);
            SetMode(Mode.Play);
        }

        /// <summary>
        /// Fills point only when the ray meets the plane, which fails when they are parallel.
        /// </summary>
        static bool PlaneHit(Ray ray, Plane plane, out Vector3 point)
        {
            point = default;
            if (!plane.Raycast(ray, out float d)) return false;
            point = ray.GetPoint(d);
            return true;
        }

        /// <summary>
        /// Positions the ghost over the cell under the pointer, shows cost, reason and build hours,
        /// and buys on click.
        /// </summary>
        void BuildInput(Ray ray, bool click, bool overUi)
        {
            HoverFailure = false;
            var def = R.Module(BuildDefId);
            // The pointer is taken on the plane z = 0.
            if (def == null || overUi || !PlaneHit(ray, new Plane(Vector3.back, 0f), out var p))
            { ghost.SetActive(false); return; }

            // x centres the footprint on the pointer: cellWidth 4, width 2, pointer x 9 gives 9 /
            // 4 − 1 + 0.5 = 1.75, so x = 1 and the room spans cells 1 and 2.
            int x = Mathf.FloorToInt(p.x / R.plot.cellWidth - def.width * .5f + .5f);
            int level = Mathf.FloorToInt(p.y / R.plot.levelHeight);
            int reachY = level, footprint = def.height;
            Cost cost;
            PlotLogic.ModulePlacement placement;
            int pair = int.MinValue;
            // An elevator where there is no elevator column yet is bought as a pair of levels.
            if (def.connector == "elevator" && !PlotLogic.ElevatorColumnAt(R, S, x, level))
            {
                // The direction ElevatorUp prefers is tried first; if it fails and the other
                // direction passes, that one is used.
                int paired = level + (ElevatorUp ? 1 : -1);
                placement = PlotLogic.CanPlaceElevatorPair(R, S, def, x, level, paired);
                if (!placement.check.ok && PlotLogic.CanPlaceElevatorPair(R, S, def, x, level, level + (ElevatorUp ? -1 : 1)).check.ok)
                { placement = PlotLogic.CanPlaceElevatorPair(R, S, def, x, level, level + (ElevatorUp ? -1 : 1)); paired = level + (ElevatorUp ? -1 : 1); }
                // The pair covers two levels starting at the lower one and costs twice a single
                // module.
                pair = paired; reachY = Mathf.Min(level, paired); footprint = 2; cost = Costs.Times(Costs.Module(R, S, def), 2);
            }
            else
            {
                placement = PlotLogic.CanPlaceModule(R, S, def, x, level);
                cost = Costs.Module(R, S, def);
            }
            bool affordable = Costs.CanAfford(S, cost);
            HoverOk = placement.check.ok && affordable;
            var label = pair != int.MinValue
                ? $"Ascensor en pareja: pisos {reachY} y {reachY + 1} (R: {(ElevatorUp ? "el de abajo" : "el de arriba")})"
                : def.connector == "stairs" ? $"{def.name}: abre el piso {level + 1}" : def.name;
            HoverFailure = !placement.check.ok || !affordable;
            // Free items and free-build mode take no build time.
            double hours = cost.free || S.freeBuild ? 0 : PlotLogic.BuildHours(R, S, def, placement.earthCells, placement.ruinCells);
            // For a pair, the time is the longer of the two cells, each counted by whether it is
            // earth or ruin.
            if (pair != int.MinValue && !cost.free && !S.freeBuild)
            {
                var lowState = PlotLogic.Cell(R, S, x, level); var highState = PlotLogic.Cell(R, S, x, pair);
                hours = Math.Max(PlotLogic.BuildHours(R, S, def, lowState == CellState.Earth ? 1 : 0, lowState == CellState.Ruin ? 1 : 0),
                    PlotLogic.BuildHours(R, S, def, highState == CellState.Earth ? 1 : 0, highState == CellState.Ruin ? 1 : 0));
            }
            label += $" · {hours:0.###} h de obra";
            // A failed placement shows its reason; an unaffordable one shows what is missing;
            // otherwise the label and cost.
            HoverText = placement.check.ok ? (affordable ? label + ": " + cost : Costs.Missing(S, cost)) : placement.check.reason;
            ghost.SetActive(true);
            // The ghost spans the footprint's width and levels and sits at half the plot's depth.
            float width = def.width * R.plot.cellWidth, height = footprint * R.plot.levelHeight;
            ghost.transform.position = new Vector3(x * R.plot.cellWidth + width * .5f,
                reachY * R.plot.levelHeight + height * .5f, R.plot.cellDepth * .5f);
            ghost.transform.rotation = Quaternion.identity;
            // The preview is slightly smaller than the footprint so adjacent room boxes stay visibly apart.
            ghost.transform.localScale = new Vector3(width - .1f, height - .1f, R.plot.cellDepth);
            ghostRenderer.sharedMaterial.SetColor("_BaseColor", HoverOk ? Palette.Ok : Palette.Bad);

            if (!click) return;
            var res = pair != int.MinValue ? game.Backend.BuyElevatorPair(x, level, pair) : game.Backend.BuyModule(BuildDefId, x, level);
            game.Hud.Toast(res.message);
            // A successful purchase selects the new room.
            if (res.ok) SelectedModuleId = res.id;
        }

        /// <summary>
        /// Right click removes an item; with no room selected a click picks one; otherwise the
        /// ghost follows the pointer on the surface matching the piece's placement and a click
        /// places it.
        /// </summary>
        void DecorInput(Ray ray, bool click, bool rightClick, bool overUi)
        {
            HoverFailure = false;
            // The nearest item hit is removed, whatever room is selected.
            if (rightClick)
            {
                var hit = Physics.RaycastAll(ray, 600f, Physics.AllLayers, QueryTriggerInteraction.Collide).OrderBy(h => h.distance)
                    .FirstOrDefault(h => h.collider.GetComponent<ItemTag>() != null);
                if (hit.collider != null)
                {
                    var tag = hit.collider.GetComponent<ItemTag>();
                    game.Hud.Toast(game.Backend.RemoveItem(tag.moduleId, tag.itemId).message);
                }
                return;
            }

            var mod = PlotLogic.Module(S, SelectedModuleId);
            // True while a portal is being placed and a first portal waits for its partner.
            bool portalRoomStep = R.Item(DecorDefId)?.kind == ItemKind.Portal
                && Navigation.PendingPortal(R, S).Item2 != null;
            if (mod == null)
            {
                HoverText = portalRoomStep
                    ? "Ahora entra en la habitación donde quieres que salga el otro portal (clic sobre ella)"
                    : "Elige una habitación (clic sobre ella)";
                ghost.SetActive(false);
                if (click)
                {
                    var hit = Physics.RaycastAll(ray, 600f, Physics.AllLayers, QueryTriggerInteraction.Collide).OrderBy(h => h.distance)
                        .FirstOrDefault(h => h.collider.GetComponent<ModuleTag>() != null);
                    if (hit.collider != null)
                    {
                        SelectedModuleId = hit.collider.GetComponent<ModuleTag>().moduleId;
                        // The portal's wizard needs the chosen room in view before its next click.
                        if (portalRoomStep) FocusRoom();
                    }
                }
                return;
            }

            var def = R.Item(DecorDefId);
            if (def == null || overUi) { ghost.SetActive(false); HoverText = def == null ? "Elige un objeto abajo" : null; return; }

            // The footprint comes back as w by d cells for the current rotation.
            DecorLogic.Footprint(def, DecorRot, out int w, out int d);
            float cell = R.plot.gridSquare;
            Vector3 origin = game.View.FloorOrigin(mod);
            string hostId = null;
            int gx, gy;
            Vector3 ghostCenter, ghostSize;
            if (def.placement == Placement.Wall)
            {
                // Wall pieces are taken on the back wall plane z = cellDepth, with d measured
                // upward.
                if (!PlaneHit(ray, new Plane(Vector3.forward, -R.plot.cellDepth), out var p)) { ghost.SetActive(false); return; }
                // Grid cells are rounded so the footprint centres on the pointer: cell 0.5, w 2
                // and 1.3 from the origin give 2.6 − 1 = 1.6, rounded to 2.
                gx = Mathf.RoundToInt((p.x - origin.x) / cell - w * .5f);
                gy = Mathf.RoundToInt((p.y - origin.y) / cell - d * .5f);
                ghostCenter = game.View.WallCenter(mod, gx, gy, w, d);
                ghostSize = new Vector3(w * cell, d * cell, .15f);
            }
            else if (def.placement == Placement.Tabletop)
            {
                // Tabletop pieces need the nearest item of this room whose definition has a
                // surface.
                var surface = Physics.RaycastAll(ray, 600f, Physics.AllLayers, QueryTriggerInteraction.Collide).OrderBy(h => h.distance)
                    .FirstOrDefault(h => h.collider.GetComponent<ItemTag>() is ItemTag t && t.moduleId == mod.id
                        && (R.Item(mod.items.FirstOrDefault(i => i.id == t.itemId)?.def)?.surface ?? false));
                if (surface.collider == null) { ghost.SetActive(false); HoverText = "Pásalo sobre una mesa"; return; }
                hostId = surface.collider.GetComponent<ItemTag>().itemId;
                var host = mod.items.First(i => i.id == hostId);
                // The host's height is the tabletop, and the pointer is then taken on that
                // horizontal plane.
                float top = R.Item(host.def).h;
                if (!PlaneHit(ray, new Plane(Vector3.up, -(origin.y + top)), out var p)) { ghost.SetActive(false); return; }
                gx = Mathf.RoundToInt((p.x - origin.x) / cell - w * .5f);
                gy = Mathf.RoundToInt(p.z / cell - d * .5f);
                ghostCenter = game.View.FootprintCenter(mod, gx, gy, w, d) + Vector3.up * (top + def.h * .5f);
                ghostSize = new Vector3(w * cell, def.h, d * cell);
            }
            else
            {
                // Floor and ceiling pieces are taken on the floor plane; ceiling pieces are then
                // raised so their top meets the ceiling.
                if (!PlaneHit(ray, new Plane(Vector3.up, -origin.y), out var p)) { ghost.SetActive(false); return; }
                gx = Mathf.RoundToInt((p.x - origin.x) / cell - w * .5f);
                gy = Mathf.RoundToInt(p.z / cell - d * .5f);
                ghostCenter = game.View.FootprintCenter(mod, gx, gy, w, d) + Vector3.up * def.h * .5f;
                if (def.placement == Placement.Ceiling)
                    ghostCenter += Vector3.up * (game.View.CeilingHeight(mod) - def.h);
                // Flat pieces keep a thickness of at least 0.04 so the ghost stays visible.
                ghostSize = new Vector3(w * cell, Mathf.Max(.04f, def.h), d * cell);
            }

            // hostId is only set for tabletop pieces.
            var place = DecorLogic.CanPlace(R, S, mod, def, gx, gy, DecorRot, hostId);
            var price = Costs.Item(def);
            bool affordable = Costs.CanAfford(S, price);
            HoverOk = place.ok && affordable;
            HoverFailure = !place.ok || !affordable;
            HoverText = place.ok ? (affordable ? def.name + ": " + price : Costs.Missing(S, price)) : place.reason;
            ghost.SetActive(true);
            ghost.transform.SetPositionAndRotation(ghostCenter, Quaternion.identity);
            ghost.transform.localScale = ghostSize;
            ghostRenderer.sharedMaterial.SetColor("_BaseColor", HoverOk ? Palette.Ok : Palette.Bad);
            // A thin panel on the object's front face shows which way the piece will face.
            if (def.placement != Placement.Wall && def.placement != Placement.Ceiling)
            {
                // Each quarter turn adds 90° to a base of 180°; odd turns swap the footprint's x
                // and z, so for DecorRot 1 the panel sits half the x size out from the centre and
                // is as wide as the z size.
                var rot = Quaternion.Euler(0, 180 + DecorRot * 90, 0);
                float halfDepth = ((DecorRot & 1) == 0 ? ghostSize.z : ghostSize.x) * .5f;
                float panelWidth = (DecorRot & 1) == 0 ? ghostSize.x : ghostSize.z;
                ghostFront.SetActive(true);
                ghostFront.transform.SetPositionAndRotation(
                    ghostCenter - Vector3.up * (ghostSize.y * .5f - .03f) + rot * Vector3.forward * (halfDepth + .06f), rot);
                // The panel is 70% of the face width, near the bottom of the ghost.
                ghostFront.transform.localScale = new Vector3(panelWidth * .7f, .05f, .1f);
            }
            else ghostFront.SetActive(false);

            if (!click) return;
            var r = game.Backend.PlaceItem(mod.id, def.id, gx, gy, DecorRot, hostId);
            game.Hud.Toast(r.message);
            // A move-once placement ends decor mode at once.
            if (r.ok && MoveOnce) { MoveOnce = false; DecorDefId = null; SetMode(Mode.Play); return; }
            // A new window gets the scenery currently chosen.
            if (r.ok && def.id.StartsWith("window_")) game.Backend.SetItemSkin(mod.id, r.id, WindowScenery);
            // When the new portal is the one still waiting for a partner, the room selection is
            // cleared so the next step asks for the partner's room.
            if (r.ok && def.kind == ItemKind.Portal
                && Navigation.PendingPortal(R, S).Item2?.id == r.id) SelectedModuleId = null;
        }

        /// <summary>
        /// Does nothing without a selected cat.
        /// </summary>
        public void StartMoveCat() { if (SelectedCatId != null) SetMode(Mode.MoveCat); }
    }
}
