/*
 * Turns mouse and keyboard input into actions in one of four modes: play, moving a cat, building
 * rooms and decorating. It does this by raycasting against tagged colliders and calling the game's
 * backend, HUD and camera rig. Each frame, Update decides whether world input is allowed, runs
 * hotkeys, handles the play-mode long press and cat hover, then hands off to PlayInput, MoveInput,
 * BuildInput or DecorInput. Dragging a cat spans several frames: a press stores pressCat, moving
 * past 8 pixels starts the drag, Drag follows the pointer and Drop resolves the release. The
 * selection properties are shared by all modes and read by LateUpdate, which requests highlights
 * and applies them once per frame.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Rallefen.Game
{
    /// <summary>
    /// Entrada del jugador sobre la casa: jugar (seleccionar, arrastrar gatos), construir módulos y decorar con muebles.
    /// </summary>
    public sealed class Interaction : MonoBehaviour
    {
        /// <summary>
        /// Module definition that BuildInput previews and buys; if R.Module finds nothing for it,
        /// the ghost stays hidden.
        /// </summary>
        public string BuildDefId = "small";
        /// <summary>
        /// Item definition being placed in Decor mode; while null, DecorInput only prompts and the
        /// mouse wheel is left to the camera.
        /// </summary>
        public string DecorDefId;
        /// <summary>
        /// Quarter turns of the item being placed, always kept in 0..3 by masking with 3 wherever
        /// it changes.
        /// </summary>
        public int DecorRot;
        /// <summary>
        /// Preferred side for the second piece of a new elevator pair; the Rotate action toggles it
        /// in Build mode.
        /// </summary>
        public bool ElevatorUp = true;
        public string HoverText;
        /// <summary>
        /// Long-press state for the play-mode item bubble: the item pressed, the unscaled time of
        /// the press and the screen position where it started.
        /// </summary>
        private string pressItem; private float pressItemAt; private Vector2 pressItemPos;
        /// <summary>
        /// Seconds, on unscaled time, that the button must stay down over an item before its bubble
        /// opens.
        /// </summary>
        private const float LongPress = 0.45f;
        /// <summary>
        /// When set, the next successful placement in Decor returns to Play and clears DecorDefId;
        /// SetMode clears it on leaving Decor.
        /// </summary>
        public bool MoveOnce;
        /// <summary>
        /// Skin applied to every newly placed item whose definition id starts with "window_".
        /// </summary>
        public string WindowScenery = "bg_garden";
        /// <summary>
        /// Lets DemoGlow light the drop target in LateUpdate without a real drag in progress.
        /// </summary>
        private bool demoGlow;
        /// <summary>
        /// True only when the current build or decor preview both passes the placement check and is
        /// affordable; it drives the ghost colour.
        /// </summary>
        public bool HoverOk;
        /// <summary>
        /// With DemoPointer set, the pointer ray goes from the camera towards DemoPoint instead of
        /// the mouse, and click, right click, hover and long press are all suppressed.
        /// </summary>
        public bool DemoPointer; public Vector3 DemoPoint;
        /// <summary>
        /// Time and module of the previous module click, compared in PlayInput to detect a double
        /// click.
        /// </summary>
        private float lastClickTime;
        private string lastClickModule;
        /// <summary>
        /// Cat pressed but not yet dragged or released, and the screen position of that press.
        /// </summary>
        private string pressCat;
        private Vector2 pressPos;
        private bool dragging;
        /// <summary>
        /// Last held position and its smoothed velocity; Drop hands this velocity to the crowd so a
        /// cat can be thrown.
        /// </summary>
        private Vector3 lastHold;
        private Vector3 holdVelocity;
        public Mode Mode { get; private set; }
        public string SelectedModuleId { get; private set; }
        public string SelectedCatId { get; private set; }
        public string SelectedStationId { get; private set; }   // mueble de trabajo seleccionado
        /// <summary>Gato bajo el puntero (solo en modo Jugar).</summary>
        public string HoverCatId { get; private set; }
        /// <summary>Mueble con su burbujita de acciones abierta (pulsación larga en Jugar).</summary>
        public string BubbleItemId { get; private set; }
        /// <summary>Cierra la burbuja del mueble.</summary>
        public void CloseItemBubble()
        {
            BubbleItemId = null;
        }
        /// <summary>
        /// Opens a bubble directly, without the long-press check in Update.
        /// </summary>
        public void DemoBubble(string itemId)
        {
            BubbleItemId = itemId;
        }
        /// <summary>
        /// A non-null id makes LateUpdate glow that item as a drop target even when no drag is
        /// running; null turns this off.
        /// </summary>
        public void DemoGlow(string itemId)
        {
            DragTargetId = itemId;
            demoGlow = itemId != null;
        }
        public string DragTargetId { get; private set; }  // mueble bajo el gato que se está arrastrando
        public bool Dragging => dragging;

        private GameBootstrap game;
        /// <summary>
        /// Preview cube for rooms and furniture; only BuildInput and DecorInput show it, and
        /// SetMode or Play mode hide it.
        /// </summary>
        private GameObject ghost;
        private GameObject ghostFront;    // segundo plano: los muebles orientados muestran su cara frontal
        private Renderer ghostRenderer;

        /// <summary>
        /// Shorthands that dereference game, so they only work after Init.
        /// </summary>
        private Rallefen.Core.RulesData R => game.Rules;
        private Rallefen.Core.GameState S => game.State;

        /// <summary>
        /// Builds both preview cubes once; Update and the mode handlers use ghost and game without
        /// null checks, so this must run first.
        /// </summary>
        public void Init(GameBootstrap g)
        {
            game = g;
            ghost = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ghost.name = "Placement preview";
            // Removing the collider keeps the preview out of the pointer raycasts that every mode
            // relies on.
            Destroy(ghost.GetComponent<Collider>());
            ghostRenderer = ghost.GetComponent<Renderer>();
            // BuildInput and DecorInput later call SetColor on this shared material, which
            // recolours the material itself rather than a per-renderer copy.
            ghostRenderer.sharedMaterial = Palette.Ghost();
            ghost.SetActive(false);

            ghostFront = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ghostFront.name = "Placement preview front";
            Destroy(ghostFront.GetComponent<Collider>());
            ghostFront.GetComponent<Renderer>().sharedMaterial = Palette.Solid(Palette.Hex("#fff3c4"));
            ghostFront.SetActive(false);
        }

        /// <summary>
        /// Runs after every Update, so highlights follow this frame's selection and drag state;
        /// each Highlight.Want is a request, and Highlight.Apply commits them together.
        /// </summary>
        private void LateUpdate()
        {
            // La cara frontal solo acompaña al fantasma visible
            if (ghostFront != null && (ghost == null || !ghost.activeSelf)) ghostFront.SetActive(false);
            // Stops before the highlights until the view and crowd exist, but only after the front
            // face has been hidden along with a hidden ghost.
            if (game == null || game.View == null || game.Crowd == null) return;

            // An open bubble wins over the selected station; if that item is also the drop target,
            // it gets only the cat-style glow below.
            string glowId = BubbleItemId ?? SelectedStationId;
            if (glowId != null && glowId != DragTargetId)
                Highlight.Want(game.View.ItemTransform(glowId)?.gameObject, Highlight.Furniture, 0f);
            if ((dragging || demoGlow) && DragTargetId != null)
                Highlight.Want(game.View.ItemTransform(DragTargetId)?.gameObject, Highlight.Cat, 0.35f);
            // The selected cat glows through its model; if the crowd has no entry or the entry has
            // no model yet, nothing is requested.
            var look = SelectedCatId != null ? game.Crowd.Get(SelectedCatId)?.look : null;
            if (look?.model != null) Highlight.Want(look.model.gameObject, Highlight.Cat, 0f);
            Highlight.Apply();
        }

        /// <summary>
        /// Switching modes is the only place that shows or hides the build grid, and it clears
        /// HoverText so an old prompt does not linger.
        /// </summary>
        public void SetMode(Mode mode)
        {
            if (mode != Mode.Decor) MoveOnce = false;
            Mode = mode;
            game.View.ShowBuildGrid(mode == Mode.Build);
            // Build and Decor set the ghost themselves every frame, so it is only hidden here when
            // leaving both of them.
            if (mode != Mode.Build && mode != Mode.Decor) ghost.SetActive(false);
            HoverText = null;
        }

        /// <summary>
        /// Picking a room drops the station selection but keeps any selected cat.
        /// </summary>
        public void SelectModule(string id)
        {
            SelectedModuleId = id;
            SelectedStationId = null;
        }

        public void SelectStation(string id)
        {
            // The room follows the station's module; if the item is not found in any module,
            // SelectedModuleId becomes null.
            var module = Rallefen.Core.PlotLogic.FindItemModule(S, id, out _);
            SelectedStationId = id;
            SelectedModuleId = module?.id;
            SelectedCatId = null;
        }

        public void SelectCat(string id)
        {
            SelectedCatId = id;
            SelectedStationId = null;
            // If the cat id is unknown, the previously selected module stays as it was.
            var cat = S.cats.FirstOrDefault(c => c.id == id);
            if (cat != null) SelectedModuleId = cat.moduleId;
        }

        public void ClearSelection()
        {
            SelectedCatId = null;
            SelectedModuleId = null;
            SelectedStationId = null;
        }

        /// <summary>
        /// Order matters: demo and visit states first, then full menus that block everything, then
        /// hotkeys, then the blocking flags for the camera rig, and only then pointer work and the
        /// per-mode handler.
        /// </summary>
        private void Update()
        {
            var keys = Keyboard.current;
            var mouse = Mouse.current;
            if (game.demo)
            {
                // During a demo, keys are always null, so hotkeys and the Esc cascade never run;
                // the mouse is only usable once DemoPointer is on.
                keys = null;                                    // el guion no teclea atajos
                if (!DemoPointer) mouse = null;                 // …ni maneja el ratón hasta pedirlo
                game.Rig.inputBlocked = game.Rig.keysBlocked = true;
            }
            // While visiting a friend, only Esc does anything (it returns home), and the camera is
            // blocked just while the pointer is over UI or the player is typing.
            if (game.VisitingFriend != null)
            {
                game.Rig.inputBlocked = game.Hud.PointerOverUI;
                game.Rig.keysBlocked = game.Hud.Typing;
                if (keys != null && keys.escapeKey.wasPressedThisFrame) game.ReturnHome();
                return;
            }
            // An open menu or an active pack opening blocks the camera and all world input for the
            // whole frame.
            if (game.Hud.MenuOpen || (game.Packs != null && game.Packs.Active))
            {
                game.Rig.inputBlocked = true; game.Rig.keysBlocked = true;
                return;
            }
            if (keys != null && !game.Hud.Typing)
                Hotkeys(keys);

            // Pointer-over-UI is ignored while dragging, so a cat dragged across the HUD keeps
            // following the pointer.
            bool overUi = (game.Hud.PointerOverUI || game.Hud.BlockWorldInput) && !DemoPointer && !dragging;
            // The camera rig is blocked during a drag so the pointer moves the cat rather than the
            // view.
            game.Rig.inputBlocked = overUi || dragging || game.demo;
            game.Rig.keysBlocked = game.Hud.Typing || game.demo;
            // Reset every frame; only the Decor wheel branch below claims the scroll again.
            game.Rig.scrollTaken = false;

            // Al decorar, la rueda gira el mueble que se está colocando, un cuarto de vuelta a la vez, y
            // no mueve la cámara a la vez.
            if (Mode == Mode.Decor && DecorDefId != null && !overUi && mouse != null)
            {
                float wheel = mouse.scroll.ReadValue().y;
                // Up adds 1 and down adds 3, which is minus one modulo 4: from 0, scrolling down
                // gives (0+3)&3 = 3, and scrolling up from 3 gives 4&3 = 0.
                if (Mathf.Abs(wheel) > 0.01f) DecorRot = (DecorRot + (wheel > 0 ? 1 : 3)) & 3;
                // The scroll is claimed even on frames with no wheel movement, so the camera never
                // zooms while an item is in hand.
                game.Rig.scrollTaken = true;
            }

            if (mouse == null && !DemoPointer) return;

            // The demo ray is aimed at DemoPoint from the camera position, which gives the same
            // kind of ray as a real screen point.
            var ray = DemoPointer
                ? new Ray(game.Rig.Camera.transform.position, (DemoPoint - game.Rig.Camera.transform.position).normalized)
                : game.Rig.Camera.ScreenPointToRay(mouse.position.ReadValue());
            bool click = !overUi && mouse != null && !DemoPointer && mouse.leftButton.wasPressedThisFrame;
            // A right click counts on release, and only if the pointer moved less than 2 pixels in
            // that frame (sqrMagnitude below 4), so a right-button drag is not treated as a click.
            bool rightClick = !overUi && mouse != null && !DemoPointer && mouse.rightButton.wasReleasedThisFrame
                              && mouse.delta.ReadValue().sqrMagnitude < 4f;

            // Jugar: una pulsación larga sobre un mueble, sin apenas mover el puntero, abre su burbujita (nunca
            // mientras se arrastra o se ha pulsado un gato).
            if (Mode == Mode.Play && mouse != null && !DemoPointer)
            {
                if (mouse.leftButton.wasPressedThisFrame && !overUi)
                {
                    // A new press records the item under the pointer; pressing anywhere except the
                    // item whose bubble is open closes that bubble.
                    pressItem = ItemUnder(ray); pressItemAt = Time.unscaledTime; pressItemPos = mouse.position.ReadValue();
                    if (pressItem == null || pressItem != BubbleItemId) BubbleItemId = null;
                }
                // Example: the button is still down 0.5 s after the press and the pointer moved 6
                // px, with no drag and no pressed cat, so the bubble opens. Clearing pressItem
                // makes it open only once per press.
                if (pressItem != null && mouse.leftButton.isPressed && !dragging && pressCat == null
                    && Time.unscaledTime - pressItemAt > LongPress
                    && (mouse.position.ReadValue() - pressItemPos).magnitude < 10f)
                {
                    BubbleItemId = pressItem; pressItem = null;
                }
                // Releasing always cancels a pending long press, so a short tap never opens the
                // bubble.
                if (mouse.leftButton.wasReleasedThisFrame) pressItem = null;
            }
            else BubbleItemId = null;

            // Gato bajo el puntero (solo en Jugar).
            HoverCatId = null;
            // Hover takes the first CatTag among the hits; RaycastAll does not sort them by
            // distance.
            if (Mode == Mode.Play && !overUi && !DemoPointer)
                foreach (var c in Physics.RaycastAll(ray, 600f, ~0, QueryTriggerInteraction.Collide))
                {
                    if (c.collider.GetComponent<CatTag>() is CatTag t) { HoverCatId = t.catId; break; }
                }

            switch (Mode)
            {
                // Play hides the ghost every frame, so a preview left from Build or Decor cannot
                // stay visible.
                case Mode.Play: PlayInput(ray, mouse, click, rightClick); ghost.SetActive(false); break;
                case Mode.MoveCat: MoveInput(ray, click); break;
                case Mode.Build: BuildInput(ray, click, overUi); break;
                case Mode.Decor: DecorInput(ray, click, rightClick, overUi); break;
            }
        }

        /// <summary>
        /// The actions come from GameSettings bindings; the keyboard is passed in only for the Esc
        /// cascade.
        /// </summary>
        private void Hotkeys(Keyboard keys)
        {
            if (GameSettings.Pressed(GameAction.ViewHouse)) FocusHouse();
            if (GameSettings.Pressed(GameAction.ViewRoom)) FocusRoom();
            if (GameSettings.Pressed(GameAction.ViewCat)) FocusCat();
            // Build and Decor toggle: pressing the same key again returns to Play.
            if (GameSettings.Pressed(GameAction.Build)) SetMode(Mode == Mode.Build ? Mode.Play : Mode.Build);
            if (GameSettings.Pressed(GameAction.Decor)) SetMode(Mode == Mode.Decor ? Mode.Play : Mode.Decor);
            if (GameSettings.Pressed(GameAction.Rotate))
            {
                // Rotate has two meanings: in Build it flips the elevator side, anywhere else it
                // turns the decor item a quarter turn.
                if (Mode == Mode.Build) ElevatorUp = !ElevatorUp;      // R: dirección del ascensor al colocarlo
                else DecorRot = (DecorRot + 1) & 3;
            }
            // Esc en cascada: ventana → consumible armado → modo → selección; sin nada de eso abre el menú de pausa.
            if (keys.escapeKey.wasPressedThisFrame && game.Hud.MenuChangedFrame != Time.frameCount)
            {
                // Esc is skipped if the HUD changed its menu in this frame, so one press is not
                // handled twice. Each press undoes one thing, in order. During a drag this branch
                // does nothing, and Drag reads Esc itself to cancel the hold.
                if (game.Hud.Window != HudWindow.None) game.Hud.Window = HudWindow.None;
                else if (game.Hud.ArmedConsumable != null) game.Hud.ArmedConsumable = null;
                else if (Mode != Mode.Play) SetMode(Mode.Play);
                else if (dragging) { }                                 // Drag suelta el gato con Esc
                else if (SelectedCatId != null || SelectedStationId != null || SelectedModuleId != null) ClearSelection();
                else game.Hud.OpenMenu(MenuScreen.Pause);
            }
            // Debug and the window shortcuts run after Esc, so a window opened here is not closed
            // by the same frame's Esc.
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

        public void FocusRoom()
        {
            // Does nothing when no room is selected; the focus width is the room's cell count
            // times the cell width.
            var mod = Rallefen.Core.PlotLogic.Module(S, SelectedModuleId);
            if (mod != null) game.Rig.FocusRoom(game.View.RoomCenter(mod), mod.width * R.plot.cellWidth);
        }

        public void FocusCat()
        {
            // Does nothing if no cat is selected or the crowd has no entry for it.
            var cat = game.Crowd.Get(SelectedCatId);
            if (cat != null) game.Rig.FocusCat(cat.go.transform);
        }

        // ------------------------------------------------------------- jugar

        private void PlayInput(Ray ray, Mouse mouse, bool click, bool rightClick)
        {
            // Play click handling, one branch per frame: an active drag takes all input, then a
            // pending cat press, then right click, and only then a fresh left click.
            if (dragging) { Drag(ray, mouse); return; }

            // Pulsar un gato y arrastrar lo levanta (pulsar sin arrastrar lo selecciona).
            if (pressCat != null && mouse != null)
            {
                // Holding and moving more than 8 px from the press point turns the press into a
                // drag; lastHold starts at the cat's position so the first velocity sample is
                // measured from there.
                if (mouse.leftButton.isPressed &&
                    (mouse.position.ReadValue() - pressPos).magnitude > 8f)
                {
                    dragging = true;
                    game.Crowd.BeginHold(pressCat);
                    lastHold = game.Crowd.Get(pressCat)?.go.transform.position ?? Vector3.zero;
                    holdVelocity = Vector3.zero;
                    SelectCat(pressCat);
                    return;
                }
                // Releasing without passing 8 px is a tap; pressCat is cleared before ClickCat so
                // the tap is handled once.
                if (mouse.leftButton.wasReleasedThisFrame)
                {
                    string tapped = pressCat;
                    pressCat = null;
                    ClickCat(tapped);
                }
                // While a cat press is pending, other clicks and right clicks are ignored.
                return;
            }

            // A right click first disarms a consumable; only a right click with nothing armed
            // clears the selection.
            if (rightClick) // cancel the armed consumable before deselecting
            {
                if (game.Hud.ArmedConsumable != null) { game.Hud.ArmedConsumable = null; return; }
                ClearSelection();
                return;
            }
            if (!click) return;

            // Hits are sorted nearest first, and each lookup below takes the nearest collider with
            // its tag. The order of the checks sets priority: door, outdoor element, fuse, cat,
            // dirt, furniture, room.
            var hits = Physics.RaycastAll(ray, 600f, ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance).ToArray();
            // Una puerta se abre aunque otro collider la tape (p.ej. el grosor del muro), salvo que un gato
            // quede delante de ella.
            var doorHit = hits.FirstOrDefault(h => h.collider.GetComponent<DoorTag>() != null);
            if (doorHit.collider != null)
            {
                // Only hits nearer than the door are checked for a cat; any other collider in
                // front does not stop the door.
                bool catBlocks = hits.TakeWhile(h => h.collider != doorHit.collider)
                                     .Any(h => h.collider.GetComponent<CatTag>() != null);
                if (!catBlocks)
                {
                    // The door key is two comma-separated integers passed to ToggleDoor; int.Parse
                    // throws if either part is not an integer.
                    var k = doorHit.collider.GetComponent<DoorTag>().key.Split(',');
                    game.Hud.Toast(game.Backend.ToggleDoor(int.Parse(k[0]), int.Parse(k[1])).message, "door");
                    return;
                }
            }

            var envHit = hits.FirstOrDefault(h => h.collider.GetComponent<EnvTag>() != null);
            if (envHit.collider != null)
            {
                // Only the "orders" kind opens the orders window; every other kind shows the
                // empty-mailbox toast.
                if (envHit.collider.GetComponent<EnvTag>().kind == "orders") game.Hud.Window = HudWindow.Orders;
                else game.Hud.Toast("El buzón está vacío por ahora", "mailbox");
                return;
            }

            var fuseHit = hits.FirstOrDefault(h => h.collider.GetComponent<FuseTag>() != null);
            if (fuseHit.collider != null) { game.Hud.Toast(game.Backend.ClickFuse().message); return; }

            var catHit = hits.FirstOrDefault(h => h.collider.GetComponent<CatTag>() != null);
            // While S.attack is set, clicking a cat feeds a hidden cat instead of starting a press
            // or selection.
            if (catHit.collider != null && S.attack != null)
            {
                game.Hud.Toast(game.Backend.FeedHiddenCat(catHit.collider.GetComponent<CatTag>().catId).message);
                return;
            }
            // A cat click only records the press; selection happens a later frame, either on
            // release (ClickCat) or when a drag starts.
            if (catHit.collider != null)
            {
                pressCat = catHit.collider.GetComponent<CatTag>().catId;
                pressPos = mouse.position.ReadValue();
                return;
            }

            // The coin effect starts at the hit point before the backend call, but the toast
            // appears only if cleaning succeeded.
            var dirt = hits.FirstOrDefault(h => h.collider.GetComponent<DirtTag>() != null);
            if (dirt.collider != null)
            {
                game.Hud.CoinsFrom(dirt.point);
                var clean = game.Backend.CleanSpot(dirt.collider.GetComponent<DirtTag>().spotId);
                if (clean.ok) game.Hud.Toast(clean.message);
                return;
            }

            var itemHit = hits.FirstOrDefault(h => h.collider.GetComponent<ItemTag>() != null);
            if (itemHit.collider != null)
            {
                var tag = itemHit.collider.GetComponent<ItemTag>();
                // Clicking furniture selects its room and drops the station; the branches below
                // may then select a station, swap a window skin or collect a jar.
                SelectedModuleId = tag.moduleId;
                SelectedStationId = null;
                var module = Rallefen.Core.PlotLogic.FindItemModule(S, tag.itemId, out var it);
                // Clic en una ventana: pasa a su siguiente paisaje.
                if (it != null && it.def.StartsWith("window_"))
                {
                    var canvas = Resources.Load<KitArt>("Kit/KitArt");
                    if (canvas != null && canvas.sceneries.Count > 0)
                    {
                        // A null skin counts as "bg_garden". Example with 3 sceneries: the current
                        // one at index 2 gives (2+1)%3 = 0, so it wraps to the first. A skin not
                        // in the list gives index -1, so the next is index 0.
                        int current = canvas.sceneries.FindIndex(x => x.id == (it.skin ?? "bg_garden"));
                        string next = canvas.sceneries[(current + 1) % canvas.sceneries.Count].id;
                        game.Backend.SetItemSkin(tag.moduleId, it.id, next);
                        game.Hud.Toast("Paisaje: " + (KitArt.SceneryNames.TryGetValue(next, out var name) ? name : next));
                    }
                    return;
                }
                // A station and a jar check both run for the same item, so an item that is both is
                // selected and collected in one click.
                if (it != null && R.Item(it.def)?.kind == Rallefen.Core.ItemKind.Station)
                {
                    SelectedStationId = it.id;
                    SelectedCatId = null;
                }
                if (it != null && R.Item(it.def)?.profession == Rallefen.Core.Profession.Jar && it.jar >= 1)
                {
                    // The coin effect starts at the top centre of the clicked collider's bounds.
                    game.Hud.CoinsFrom(itemHit.collider.bounds.center + Vector3.up * itemHit.collider.bounds.extents.y);
                    var collected = game.Backend.CollectJar(tag.itemId);
                    game.Hud.Toast(collected.message);
                }
                return;
            }

            var mod = hits.FirstOrDefault(h => h.collider.GetComponent<ModuleTag>() != null);
            if (mod.collider != null)
            {
                string id = mod.collider.GetComponent<ModuleTag>().moduleId;
                // A second click on the same room within 0.35 s focuses it. Example: clicks at
                // 10.00 and 10.20 focus the room, and a third click at 10.40 is compared with
                // 10.20, so it focuses again.
                bool doubleClick = id == lastClickModule && Time.unscaledTime - lastClickTime < 0.35f;
                SelectedModuleId = id;
                SelectedCatId = null;
                SelectedStationId = null;
                lastClickModule = id;
                lastClickTime = Time.unscaledTime;
                if (doubleClick) FocusRoom();
            }
        }

        /// <summary>
        /// Returns the first hit, in the order given, that is a standing consumable; bathing items
        /// count only while Wellbeing.CanBathe allows. Drop passes distance-sorted hits, so the
        /// nearest qualifying item wins.
        /// </summary>
        private ItemTag NeedHit(RaycastHit[] hits)
        {
            foreach (var h in hits)
            {
                var tag = h.collider.GetComponent<ItemTag>();
                if (tag == null) continue;
                Rallefen.Core.PlotLogic.FindItemModule(S, tag.itemId, out var item);
                var def = item != null ? R.Item(item.def) : null;
                if (def != null && def.kind == Rallefen.Core.ItemKind.Consumable && def.placement == Rallefen.Core.Placement.Stand &&
                    (def.need != Rallefen.Core.NeedKind.Bathing || Rallefen.Core.Wellbeing.CanBathe(S))) return tag;
            }
            return null;
        }

        /// <summary>Mueble bajo el puntero: la pulsación larga de Play abre su burbujita sin guardar ni mover nada.
        /// Un gato tapa lo que hay detrás (no se abre el mueble tapado).</summary>
        private string ItemUnder(Ray ray)
        {
            // A cat in front of the furniture returns null at once, so a press on a cat never
            // opens a bubble.
            foreach (var h in Physics.RaycastAll(ray, 600f, ~0, QueryTriggerInteraction.Collide).OrderBy(x => x.distance))
            {
                if (h.collider.GetComponent<CatTag>() != null) return null;
                var tag = h.collider.GetComponent<ItemTag>();
                if (tag != null) return tag.itemId;
            }
            return null;
        }

        /// <summary>Mueble que se iluminaría soltando ahí: una estación de trabajo o un mueble de necesidad libre.</summary>
        private string DropTarget(Ray ray, Rallefen.Core.CatInstance cat)
        {
            foreach (var h in Physics.RaycastAll(ray, 600f, ~0, QueryTriggerInteraction.Collide).OrderBy(x => x.distance))
            {
                var tag = h.collider.GetComponent<ItemTag>();
                if (tag == null) continue;
                Rallefen.Core.PlotLogic.FindItemModule(S, tag.itemId, out var item);
                var def = item != null ? R.Item(item.def) : null;
                if (def == null) continue;
                // A station is a target for any cat, whatever its state.
                if (def.kind == Rallefen.Core.ItemKind.Station) return tag.itemId;
                if (def.kind == Rallefen.Core.ItemKind.Consumable && def.placement == Rallefen.Core.Placement.Stand)
                {
                    // A busy bed or an unusable bath returns null instead of checking farther
                    // hits, so it also hides any target behind it.
                    if (def.need == Rallefen.Core.NeedKind.Sleeping && game.Crowd.BedBusy(tag.itemId, cat?.id)) return null;
                    if (def.need == Rallefen.Core.NeedKind.Bathing && !Rallefen.Core.Wellbeing.CanBathe(S)) return null;
                    return tag.itemId;
                }
            }
            return null;
        }

        /// <summary>
        /// An armed consumable takes the tap, so the cat is then neither selected nor
        /// hyper-clicked.
        /// </summary>
        private void ClickCat(string catId)
        {
            if (game.Hud.UseArmedOn(catId)) return;      // consumible armado → se usa directamente en el gato
            SelectCat(catId);
            var c = S.cats.FirstOrDefault(x => x.id == catId);
            // A cat working at a station passes the station and the unscaled time, as a double, to
            // ClickHyper.
            if (c != null && c.stationId != null) game.Backend.ClickHyper(c.stationId, Time.unscaledTimeAsDouble);
        }

        /// <summary>
        /// Called every frame of a drag: it moves the held cat, updates the drop-target glow, and
        /// ends the drag on release or Esc.
        /// </summary>
        private void Drag(Ray ray, Mouse mouse)
        {
            var cat = game.Crowd.Get(SelectedCatId);
            // If the selected cat vanished from the crowd, the drag just stops without Drop, so no
            // move or release is sent.
            if (cat == null) { dragging = false; return; }

            // El gato va pegado al puntero (en el plano de su habitación, o en el de la habitación que señala)
            if (PlaneHit(ray, new Plane(Vector3.back, R.plot.cellDepth * 0.5f), out var p))
            {
                // The default hold point lies on the plane through the middle of the plot's depth,
                // lowered 0.45 so the cat hangs below the pointer.
                Vector3 held = p + Vector3.down * 0.45f;
                // The nearest room under the ray, if any, replaces that point with a spot on one
                // of its floors.
                var blocker = Physics.RaycastAll(ray, 600f, ~0, QueryTriggerInteraction.Collide)
                    .OrderBy(h => h.distance).FirstOrDefault(h => h.collider.GetComponent<ModuleTag>() != null);
                var target = blocker.collider != null
                    ? Rallefen.Core.PlotLogic.Module(S, blocker.collider.GetComponent<ModuleTag>().moduleId) : null;
                if (target != null)
                {
                    // Sobre una habitación: al suelo del piso señalado, dentro de sus paredes.
                    float height = R.plot.levelHeight;
                    // Picks the storey under the hit point, limited to the room's own storeys.
                    // Example with levelHeight 3, room level 1, height 2, hit y 7.5: (7.5-3)/3 =
                    // 1.5 floors to 1, stays in 0..1, floor = (1+1)*3 + 1.05 = 7.05.
                    float floor = (target.level + Mathf.Clamp(Mathf.FloorToInt((blocker.point.y - target.level * height) / height), 0, target.height - 1)) * height + 1.05f;
                    // X is limited to the room's width, kept 0.4 in from each side wall.
                    float xMin = target.x * R.plot.cellWidth + 0.4f, xMax = (target.x + target.width) * R.plot.cellWidth - 0.4f;
                    // The ray is cut with the horizontal plane at that floor height, and depth is
                    // kept 0.5 inside the plot; if the ray never meets that plane, the room hit's
                    // x is used at the back of the room.
                    held = PlaneHit(ray, new Plane(Vector3.up, -floor), out var onFloor)
                        ? new Vector3(Mathf.Clamp(onFloor.x, xMin, xMax), floor, Mathf.Clamp(onFloor.z, 0.5f, R.plot.cellDepth - 0.5f))
                        : new Vector3(Mathf.Clamp(blocker.point.x, xMin, xMax), floor, R.plot.cellDepth - 0.5f);
                }
                // Velocidad del puntero sobre el mundo: lo que se lanza adelante es lo que cae lejos
                // (un gato parado se deja caer donde está)
                float dt = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
                // Blends 35% of the newest sample into the velocity each frame. Example: a
                // previous (0,0,0) and a sample of (10,0,0) give (3.5,0,0). The dt floor above
                // avoids dividing by zero on frames with no elapsed time.
                holdVelocity = Vector3.Lerp(holdVelocity, (held - lastHold) / dt, 0.35f);
                lastHold = held;
                game.Crowd.HoldAt(SelectedCatId, held);
            }
            // Recomputed every frame so LateUpdate can glow what a drop would use.
            DragTargetId = DropTarget(ray, S.cats.FirstOrDefault(c => c.id == SelectedCatId));

            // Esc is read straight from the keyboard here, since the Hotkeys cascade does nothing
            // for Esc during a drag.
            bool cancel = Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame;
            if (mouse.leftButton.wasReleasedThisFrame || cancel) { DragTargetId = null; Drop(ray, cancel); }
        }

        private void Drop(Ray ray, bool cancel)
        {
            // Soltar sobre nada (cielo, fuera de la casa…) no cuenta como cancelar.
            dragging = false;
            // The drag state is cleared before any early return, so a drop always ends the drag
            // even if the cat is gone from the state.
            pressCat = null;
            string catId = SelectedCatId;
            var cat = S.cats.FirstOrDefault(c => c.id == catId);
            if (cat == null) return;
            // Cancelar lo suelta sin impulso
            Vector3 vel = cancel ? Vector3.zero : holdVelocity;

            // Set only when the cat should walk to a need item once it has been released.
            string toolTarget = null;
            var hits = Physics.RaycastAll(ray, 600f, ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance).ToArray();
            // Each lookup takes the nearest matching tag: a station, a room, and (below) a bed
            // with a sleeping need.
            var stationHit = hits.Select(h => h.collider.GetComponent<ItemTag>())
                                 .FirstOrDefault(t =>
                                 {
                                     if (t == null) return false;
                                     Rallefen.Core.PlotLogic.FindItemModule(S, t.itemId, out var item);
                                     var def = R.Item(item != null ? item.def : null);
                                     if (def == null) return false;
                                     return def.kind == Rallefen.Core.ItemKind.Station;
                                 });
            var modHit = hits.Select(h => h.collider.GetComponent<ModuleTag>()).FirstOrDefault(t => t != null);
            // Cama: soltar encima a un gato cansado lo muda a la habitación de la cama y lo acuesta.
            var bedHit = hits.Select(h => h.collider.GetComponent<ItemTag>())
                             .FirstOrDefault(t =>
                             {
                                 if (t == null) return false;
                                 Rallefen.Core.PlotLogic.FindItemModule(S, t.itemId, out var item);
                                 var def = R.Item(item != null ? item.def : null);
                                 return def != null && def.need == Rallefen.Core.NeedKind.Sleeping;
                             });
            // Beds come first. A tired cat dropped slowly (speed under 7) on a bed is moved to the
            // bed's room if needed and put to rest; a rested cat dropped slowly on a busy bed only
            // gets a message.
            if (!cancel && bedHit != null && cat.tired && vel.magnitude < 7f)
            {
                if (bedHit.moduleId != cat.moduleId) game.Backend.MoveCat(catId, bedHit.moduleId);
                game.Hud.Toast(game.Backend.RestInBed(catId).message);                      // muda y acuesta (si la cama está ocupada, en el suelo)
            }
            else if (!cancel && bedHit != null && vel.magnitude < 7f && game.Crowd.BedBusy(bedHit.itemId, catId))
                game.Hud.Toast("Esa cama está ocupada: otro gato duerme ahí");
            else
            {
                // Soltado despacio sobre un mueble de necesidad: va a usarlo (mudándose si está en otra habitación).
                var need = !cancel && vel.magnitude < 7f ? NeedHit(hits) : null;
                // A slow drop on a usable need item moves the cat to that room first; the walk to
                // the item is sent after release.
                if (need != null)
                {
                    if (need.moduleId != cat.moduleId) game.Backend.MoveCat(catId, need.moduleId);
                    toolTarget = need.itemId;
                }
                else if (!cancel && stationHit != null && vel.magnitude < 7f)
                {
                    // A slow drop on a station assigns the cat; success shows the cat's display
                    // name and the station name, failure shows the backend message.
                    var asg = game.Backend.AssignCatToStation(catId, stationHit.itemId);
                    Rallefen.Core.PlotLogic.FindItemModule(S, stationHit.itemId, out var st);
                    game.Hud.Toast(asg.ok ? Rallefen.Core.Collection.DisplayName(R, cat) + " trabaja en " + R.Item(st != null ? st.def : null)?.name : asg.message);
                }
                else if (!cancel && modHit != null && modHit.moduleId != cat.moduleId)
                {
                    // Otherwise a drop on a different room moves the cat; a drop on its own room,
                    // on nothing, or after a cancel leaves it where it is.
                    var moved = game.Backend.MoveCat(catId, modHit.moduleId);
                    if (!moved.ok) game.Hud.Toast(moved.message);
                }
            }
            // Release runs on every path that found the cat, with zero velocity on cancel, so a
            // fast throw still flies and lands.
            game.Crowd.Release(catId, vel, cat.moduleId);
            // SendTo runs after Release so the released cat then heads to the need item.
            if (toolTarget != null) game.Crowd.SendTo(catId, toolTarget);
        }

        // ------------------------------------------------------------- mover un gato

        private void MoveInput(Ray ray, bool click)
        {
            // Stays in this mode until a click hits a room; Esc in Hotkeys leaves it because the
            // mode is not Play.
            HoverText = "Haz clic en la habitación de destino (Esc para cancelar)";
            if (!click) return;
            var hit = Physics.RaycastAll(ray, 600f, ~0, QueryTriggerInteraction.Collide)
                             .OrderBy(h => h.distance)
                             .FirstOrDefault(h => h.collider.GetComponent<ModuleTag>() != null);
            if (hit.collider == null) return;
            // Any room hit is sent to MoveCat with the selected cat, and the mode returns to Play
            // whether or not the move succeeded.
            var result = game.Backend.MoveCat(SelectedCatId, hit.collider.GetComponent<ModuleTag>().moduleId);
            game.Hud.Toast(result.ok ? "Gato movido" : result.message);
            SetMode(Mode.Play);
        }

        // ------------------------------------------------------------- colocar

        private static bool PlaneHit(Ray ray, Plane plane, out Vector3 point)
        {
            point = default;
            // Plane.Raycast fails when the ray is parallel to the plane or the plane is behind the
            // ray's origin; point then stays at its default.
            if (!plane.Raycast(ray, out var t)) return false;
            point = ray.GetPoint(t);
            return true;
        }

        private void BuildInput(Ray ray, bool click, bool overUi)
        {
            var def = R.Module(BuildDefId);
            // The pointer is cut with the plane z = 0, the front face of the plot.
            if (def == null || overUi || !PlaneHit(ray, new Plane(Vector3.back, 0f), out var p))
            {
                ghost.SetActive(false);
                return;
            }

            // Centres the module on the pointer. Example with cellWidth 4, width 2, p.x 9: 9/4 - 1
            // + 0.5 = 1.75, which floors to 1, so the room covers cells 1 and 2.
            int x = Mathf.FloorToInt(p.x / R.plot.cellWidth - def.width * 0.5f + 0.5f);
            int level = Mathf.FloorToInt(p.y / R.plot.levelHeight);
            // El ascensor se coloca siempre en pareja, una pieza por piso (R elige el de arriba o el de abajo).
            int top = level, slots = def.height;
            Rallefen.Core.PlotLogic.ModulePlacement ghostPlacement;
            Rallefen.Core.Cost cost = Rallefen.Core.Costs.Module(R, S, def);
            int elevatorMate = int.MinValue;
            // An elevator becomes a two-storey pair only where no elevator column exists yet;
            // otherwise it is checked as an ordinary module.
            if (def.connector == "elevator" && !Rallefen.Core.PlotLogic.ElevatorColumnAt(R, S, x, level))
            {
                // The preferred side is tried first and then the other; if both fail, the
                // preferred side's failed check and level are kept, so its reason is shown.
                int other = level + (ElevatorUp ? 1 : -1);
                ghostPlacement = Rallefen.Core.PlotLogic.CanPlaceElevatorPair(R, S, def, x, level, other);
                if (!ghostPlacement.check.ok)
                {
                    var flipped = Rallefen.Core.PlotLogic.CanPlaceElevatorPair(R, S, def, x, level, level + (ElevatorUp ? -1 : 1));
                    if (flipped.check.ok) { ghostPlacement = flipped; other = level + (ElevatorUp ? -1 : 1); }
                }
                elevatorMate = other;
                // A pair spans two storeys from the lower one and costs twice a single piece.
                top = Mathf.Min(level, other);
                slots = 2;
                cost = Rallefen.Core.Costs.Times(cost, 2);
            }
            else ghostPlacement = Rallefen.Core.PlotLogic.CanPlaceModule(R, S, def, x, level);
            bool affordable = Rallefen.Core.Costs.CanAfford(S, cost);
            HoverOk = ghostPlacement.check.ok && affordable;
            string label = elevatorMate != int.MinValue
                ? $"Ascensor en pareja: pisos {top} y {top + 1} (R: {(ElevatorUp ? "el de abajo" : "el de arriba")})"
                : def.connector == "stairs" ? $"{def.name}: abre el piso {level + 1}"
                : def.name;
            // The hover text shows the block reason, then any missing cost, and only when both
            // pass the label with its cost.
            HoverText = ghostPlacement.check.ok
                ? (affordable ? $"{label}: {cost}" : Rallefen.Core.Costs.Missing(S, cost))
                : ghostPlacement.check.reason;

            ghost.SetActive(true);
            // The ghost is shrunk by 0.1 on width and height so neighbouring rooms stay visible
            // around it.
            float width = def.width * R.plot.cellWidth, height = slots * R.plot.levelHeight;
            ghost.transform.position = new Vector3(x * R.plot.cellWidth + width * 0.5f, top * R.plot.levelHeight + height * 0.5f, R.plot.cellDepth * 0.5f);
            ghost.transform.rotation = Quaternion.identity;
            ghost.transform.localScale = new Vector3(width - 0.1f, height - 0.1f, R.plot.cellDepth);
            ghostRenderer.sharedMaterial.SetColor("_BaseColor", HoverOk ? Palette.Ok : Palette.Bad);

            if (click)
            {
                // A click always calls the backend, even when HoverOk is false; the backend's
                // message is shown either way, and a success selects the new room.
                var placed = elevatorMate != int.MinValue
                    ? game.Backend.BuyElevatorPair(x, level, elevatorMate)
                    : game.Backend.BuyModule(BuildDefId, x, level);
                game.Hud.Toast(placed.message);
                if (placed.ok) SelectedModuleId = placed.id;
            }
        }

        private void DecorInput(Ray ray, bool click, bool rightClick, bool overUi)
        {
            if (rightClick)
            {
                // A right click removes the nearest furniture under the pointer, from any room,
                // not only the selected one.
                var hit = Physics.RaycastAll(ray, 600f, ~0, QueryTriggerInteraction.Collide)
                                 .OrderBy(rh => rh.distance)
                                 .FirstOrDefault(rh => rh.collider.GetComponent<ItemTag>() != null);
                if (hit.collider != null)
                {
                    var tag = hit.collider.GetComponent<ItemTag>();
                    game.Hud.Toast(game.Backend.RemoveItem(tag.moduleId, tag.itemId).message);
                }
                return;
            }

            var module = Rallefen.Core.PlotLogic.Module(S, SelectedModuleId);
            var portalDef = R.Item(DecorDefId);
            // Portal placement is in progress when the chosen item is a portal and the navigation
            // state reports a pending portal.
            bool settingPortals = portalDef?.kind == Rallefen.Core.ItemKind.Portal && Rallefen.Core.Navigation.PendingPortal(R, S).Item2 != null;
            // With no room selected, the only action is clicking a room; while placing portals the
            // camera also focuses on the room picked.
            if (module == null)
            {
                // Sin habitación seleccionada: clic sobre una para elegirla
                HoverText = settingPortals ? "Ahora entra en la habitación donde quieres que salga el otro portal (clic sobre ella)" : "Elige una habitación (clic sobre ella)";
                ghost.SetActive(false);
                if (click)
                {
                    var pick = Physics.RaycastAll(ray, 600f, ~0, QueryTriggerInteraction.Collide)
                                      .OrderBy(rh => rh.distance)
                                      .FirstOrDefault(rh => rh.collider.GetComponent<ModuleTag>() != null);
                    if (pick.collider != null) { SelectedModuleId = pick.collider.GetComponent<ModuleTag>().moduleId; if (settingPortals) FocusRoom(); }
                }
                return;
            }

            var def = R.Item(DecorDefId);
            // Over UI the ghost hides and the text is cleared; with no item chosen, a prompt is
            // shown instead.
            if (def == null || overUi) { ghost.SetActive(false); HoverText = def == null ? "Elige un objeto abajo" : null; return; }
            // Footprint returns the width and depth in grid squares for this rotation, so the x/z
            // maths below already accounts for turning.
            Rallefen.Core.DecorLogic.Footprint(def, DecorRot, out int w, out int h);
            float sq = R.plot.gridSquare;
            Vector3 origin = game.View.FloorOrigin(module);
            string hostId = null;
            int x, z;
            Vector3 center, size;

            // En pared: cuelga en la fachada de detrás, en la cuadrícula fina de los muros
            if (def.placement == Rallefen.Core.Placement.Wall)
            {
                // Wall items use the back wall plane at z = cellDepth, and z is the vertical grid.
                // Example with gridSquare 0.5, w 2, pointer 1.6 right of origin: 3.2 - 1 = 2.2,
                // which rounds to 2.
                if (!PlaneHit(ray, new Plane(Vector3.forward, -R.plot.cellDepth), out var w0)) { ghost.SetActive(false); return; }
                x = Mathf.RoundToInt((w0.x - origin.x) / sq - w * 0.5f);
                z = Mathf.RoundToInt((w0.y - origin.y) / sq - h * 0.5f);
                center = game.View.WallCenter(module, x, z, w, h);
                size = new Vector3(w * sq, h * sq, 0.15f);
            }
            // Sobre una mesa: pasa el ratón por encima de la mesa y se planta encima
            else if (def.placement == Rallefen.Core.Placement.Surface)
            {
                var hits = Physics.RaycastAll(ray, 600f, ~0, QueryTriggerInteraction.Collide).OrderBy(rh => rh.distance);
                // Only items in the selected room whose definition is marked as a surface can hold
                // the object; the nearest such item becomes its host.
                var table = hits.FirstOrDefault(rh =>
                {
                    var t = rh.collider.GetComponent<ItemTag>();
                    return t != null && t.moduleId == module.id && (R.Item(module.items.FirstOrDefault(i => i.id == t.itemId)?.def)?.surface ?? false);
                });
                if (table.collider == null)
                {
                    ghost.SetActive(false);
                    HoverText = "Pásalo sobre una mesa";
                    return;
                }
                hostId = table.collider.GetComponent<ItemTag>().itemId;
                // First cannot fail here, because the host was just found among module.items.
                var host = module.items.First(i => i.id == hostId);
                float hostTop = R.Item(host.def).h;
                // The pointer is cut with the plane at the host's top height above the floor
                // origin, so the object snaps onto the tabletop.
                if (!PlaneHit(ray, new Plane(Vector3.up, -(origin.y + hostTop)), out var t0)) { ghost.SetActive(false); return; }
                x = Mathf.RoundToInt((t0.x - origin.x) / sq - w * 0.5f);
                z = Mathf.RoundToInt(t0.z / sq - h * 0.5f);
                center = game.View.FootprintCenter(module, x, z, w, h) + Vector3.up * (hostTop + def.h * 0.5f);
                size = new Vector3(w * sq, def.h, h * sq);
            }
            // Normal: en el suelo; los de techo cuelgan arriba
            else
            {
                if (!PlaneHit(ray, new Plane(Vector3.up, -origin.y), out var p)) { ghost.SetActive(false); return; }
                x = Mathf.RoundToInt((p.x - origin.x) / sq - w * 0.5f);
                z = Mathf.RoundToInt(p.z / sq - h * 0.5f);
                center = game.View.FootprintCenter(module, x, z, w, h) + Vector3.up * def.h * 0.5f;
                // Ceiling items are lifted by the ceiling height minus their own height, so their
                // top touches the ceiling.
                if (def.placement == Rallefen.Core.Placement.Ceiling) center += Vector3.up * (game.View.CeilingHeight(module) - def.h);
                // The height is kept at least 0.04 so flat items still show a visible ghost.
                size = new Vector3(w * sq, Mathf.Max(0.04f, def.h), h * sq);
            }

            // The placement check and the cost are evaluated every frame to colour the ghost; the
            // actual placement happens only on click.
            var check = Rallefen.Core.DecorLogic.CanPlace(R, S, module, def, x, z, DecorRot, hostId);
            Rallefen.Core.Cost cost = Rallefen.Core.Costs.Item(def);
            bool affordable = Rallefen.Core.Costs.CanAfford(S, cost);
            HoverOk = check.ok && affordable;
            HoverText = check.ok ? (affordable ? $"{def.name}: {cost}" : Rallefen.Core.Costs.Missing(S, cost)) : check.reason;
            ghost.SetActive(true);
            // The ghost itself is never rotated; the rotated footprint already sets its size.
            ghost.transform.SetPositionAndRotation(center, Quaternion.identity);
            ghost.transform.localScale = size;
            ghostRenderer.sharedMaterial.SetColor("_BaseColor", HoverOk ? Palette.Ok : Palette.Bad);

            // Los muebles orientados señalan su lado de delante: el fantasma enseña una cara frontal
            if (def.placement != Rallefen.Core.Placement.Wall && def.placement != Rallefen.Core.Placement.Ceiling)
            {
                // The front marker turns 180 + 90 per step around Y. reach is half the depth along
                // the facing direction: rotation 0 uses size.z, 1 uses size.x. The marker sits
                // just past that edge, 0.03 above the bottom.
                Quaternion rot = Quaternion.Euler(0, 180 + DecorRot * 90, 0);
                float reach = ((DecorRot & 1) == 0 ? size.z : size.x) * 0.5f;
                float faceW = (DecorRot & 1) == 0 ? size.x : size.z;
                ghostFront.SetActive(true);
                ghostFront.transform.SetPositionAndRotation(center - Vector3.up * (size.y * 0.5f - 0.03f) + rot * Vector3.forward * (reach + 0.06f), rot);
                ghostFront.transform.localScale = new Vector3(faceW * 0.7f, 0.05f, 0.1f);
            }
            else ghostFront.SetActive(false);

            if (click)
            {
                // A click always calls PlaceItem and shows its message, using the grid cell,
                // rotation and host computed above.
                var result = game.Backend.PlaceItem(module.id, def.id, x, z, DecorRot, hostId);
                game.Hud.Toast(result.message);
                // A successful single move returns to Play at once, skipping the window skin and
                // portal steps below.
                if (result.ok && MoveOnce)
                {
                    MoveOnce = false; DecorDefId = null; SetMode(Mode.Play); return;
                }
                // A newly placed window gets the chosen WindowScenery skin.
                if (result.ok && def.id.StartsWith("window_")) game.Backend.SetItemSkin(module.id, result.id, WindowScenery);
                if (result.ok && def.kind == Rallefen.Core.ItemKind.Portal)
                {
                    // Un portal = una pareja: el primero queda reservado hasta que pongas su gemelo en otra habitación
                    var pending = Rallefen.Core.Navigation.PendingPortal(R, S);
                    // If the new portal is the one still waiting for its twin, the room is
                    // deselected so the next click picks the twin's room.
                    if (pending.Item2?.id == result.id) SelectedModuleId = null;
                }
            }
        }

        public void StartMoveCat()
        {
            // Does nothing unless a cat is selected.
            if (SelectedCatId != null) SetMode(Mode.MoveCat);
        }
    }
}
