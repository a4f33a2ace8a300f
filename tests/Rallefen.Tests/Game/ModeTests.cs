/*
 * Drives the game's interaction modes end to end through a frame loop run by Host. Each test loads
 * the sample house, sends key presses, mouse moves and clicks through Host and Playing, and then
 * checks the shared game state, the Interaction selection, the HUD or the camera. Small helpers
 * find scene components, turn world points into screen points, pick a clear spot in a room and
 * drag a cat across the screen in equal steps. Almost every input is followed by RunFrames,
 * because the game only acts on input inside a frame and the assertions read state afterwards.
 */
using System.Linq;
using Rallefen.Core;
using Rallefen.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Rallefen.Tests.Game
{
    /// <summary>The interaction modes, played with the keys, the HUD and clicks in the world.</summary>
    [Collection("Game")]
    public class ModeTests
    {
        /// <summary>
        /// Returns the first live component of type T that the predicate accepts. First throws when
        /// nothing matches, so a missing object fails the test with an exception instead of a null.
        /// </summary>
        static T Tag<T>(System.Func<T, bool> which) where T : Component => Object.FindObjectsOfType<T>().First(which);
        /// <summary>
        /// WorldToScreenPoint also returns depth in z. Only x and y are kept, because the mouse and
        /// click helpers take a Vector2 screen point.
        /// </summary>
        static Vector2 Screen(Vector3 world) { Vector3 s = Camera.main.WorldToScreenPoint(world); return new Vector2(s.x, s.y); }
        /// <summary>
        /// Keeps only tags whose item PlotLogic.FindItemModule finds in some module. For the others
        /// the null check short-circuits and the def is never compared.
        /// </summary>
        static ItemTag Item(GameBootstrap game, string def) => Tag<ItemTag>(t => PlotLogic.FindItemModule(game.State, t.itemId, out ItemInstance i) != null && i.def == def);

        /// <summary>A cat of the book summoned into the house.</summary>
        static CatInstance Summoned(GameBootstrap game)
        {
            // A cat with no moduleId is not in the house yet. Sixty frames run after the summon so
            // its placement is processed before callers read cat.moduleId.
            CatInstance cat = game.State.cats.First(c => c.moduleId == null);
            game.Backend.SummonCat(cat.id);
            Host.RunFrames(60);
            return cat;
        }

        /// <summary>A spot just inside the room's open front, high up, where no cat or item stands.</summary>
        static Vector3 Inside(GameBootstrap game, string moduleId)
        {
            ModuleInstance m = PlotLogic.Module(game.State, moduleId);
            RulesData R = game.Rules;
            // The x is the room's centre column in world units pulled back 1.3, and the y is 0.8
            // of a level above its floor. For example, x 2, width 2, cellWidth 4, level 1 and
            // levelHeight 3 give ((2+1)*4-1.3, 1.8*3, .3) = (10.7, 5.4, .3).
            return new Vector3((m.x + m.width * .5f) * R.plot.cellWidth - 1.3f, (m.level + .8f) * R.plot.levelHeight, .3f);
        }

        [Fact]
        public void TheFuseBoxBringsThePowerBackAndHiddenCatsAreFedByClick()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            // F1 shows the debug button that fills the house with cats, and the second F1 hides it
            // again before the world is clicked.
            Host.PressKey(Key.F1); Host.RunFrames(2);
            Playing.Click("+100 gatos (hasta llenar)");
            Host.PressKey(Key.F1);
            // Starts a power attack, then puts 20 kibble in the pantry so the hidden cats have
            // food when they are clicked.
            game.Backend.DebugAttackMe("power");
            game.Backend.BuyItem("kibble", 20);
            game.Backend.MoveToPantry("kibble", 20);
            Host.RunFrames(5);
            // The attack object is kept in a local so its hidden and fedIds lists can still be
            // read after the fuse clicks end the cut.
            AttackState attack = game.State.attack;
            // Clicks the fuse at most 30 times and stops as soon as powerCut clears. A fuse that
            // needs several clicks passes, and one that never works fails the next assertion
            // instead of looping forever.
            for (int i = 0; i < 30 && game.State.powerCut; i++) Playing.ClickOn(Tag<FuseTag>(f => true));
            Assert.False(game.State.powerCut);
            // The hidden cats sit anywhere in the house; one the HUD covers or out of view is tried after the next.
            string hidden = attack.hidden.FirstOrDefault(id => { Playing.ClickOn(Tag<CatTag>(t => t.catId == id)); return attack.fedIds.Contains(id); });
            // Null here means no hidden cat was fed by any click.
            Assert.NotNull(hidden);
            Assert.Null(game.Interaction.SelectedCatId);              // fed, not selected
        }

        [Fact]
        public void ADirtClickSweepsIt()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            // Puts two dirt spots in the lobby. Digit2 then changes the camera view, and 90 frames
            // pass before the spots are looked for on screen.
            game.Backend.AddDirt(Navigation.Lobby(game.State).id, 2);
            Host.PressKey(Key.Digit2); Host.RunFrames(90);
            Host.PressKey(Key.Escape); Host.RunFrames(2);                 // the room panel closes
            // Cookies are read before the sweep, so the last assertion shows that sweeping pays.
            double cookies = game.State.cookies;
            // The spots fall anywhere in the room; one the HUD covers is tried after the next.
            DirtTag spot = Object.FindObjectsOfType<DirtTag>().ToList().FirstOrDefault(d => { Playing.ClickOn(d); return game.State.dirt.Count < 2; });
            Assert.NotNull(spot);
            // Checks that the spot that was clicked is the one that went, not just any spot.
            Assert.DoesNotContain(game.State.dirt, d => d.id == spot.spotId);
            Assert.True(game.State.cookies > cookies);
        }

        [Fact]
        public void AFeederClickOpensItsBubbleWhichFillsItFromTheBag()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            game.Backend.BuyItem("kibble", 5);
            // The "table" item is the feeder used here. Clicking it sets BubbleItemId to its id.
            ItemTag table = Item(game, "table");
            Playing.ClickOn(table);
            Assert.Equal(table.itemId, game.Interaction.BubbleItemId);
            PlotLogic.FindItemModule(game.State, table.itemId, out ItemInstance feeder);
            int servings = feeder.servings;
            // The fill button's label is built from the servings read before the click. With 3
            // servings the label is "3/20", and filling from a bag of 5 kibble gives 8 servings
            // and an empty bag.
            Playing.Click(servings + "/20");
            Assert.Equal(servings + 5, feeder.servings);
            Assert.Equal(0, Bag.Count(game.State, "kibble"));
        }

        [Fact]
        public void AStationClickSelectsItAndAFullJarIsCollected()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            ItemTag desk = Item(game, "worker_desk");
            PlotLogic.FindItemModule(game.State, desk.itemId, out ItemInstance jar);
            CatInstance cat = Summoned(game);
            game.Backend.AssignCatToStation(cat.id, desk.itemId);
            Host.PressKey(Key.F1); Host.RunFrames(2);
            // The ×3600 speed button in the debug panel makes the jar fill in few frames. RunUntil
            // then waits, for up to 3000 frames, until it holds at least 2. Speed goes back to ×1
            // before the desk is clicked.
            Playing.Click("×3600");
            Host.RunUntil(() => jar.jar >= 2, 3000);
            Playing.Click("×1");
            Host.PressKey(Key.F1); Host.RunFrames(2);
            // Cookies are read only after the jar has filled, so the rise checked below comes from
            // collecting it.
            double cookies = game.State.cookies;
            Playing.ClickOn(desk);
            Assert.Equal(desk.itemId, game.Interaction.SelectedStationId);
            Assert.True(jar.jar < 1);
            // Collecting must empty the jar below 1 and pay more than 1 cookie, beyond selecting
            // the station.
            Assert.True(game.State.cookies > cookies + 1);
        }

        [Fact]
        public void ARoomClickSelectsItAndADoubleClickFramesIt()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            ModuleInstance room = game.State.modules.First(m => m.def == "large");
            // The first click on the room selects it. The second click on the same spot, right
            // after, is taken as a double click.
            Playing.ClickWorld(Inside(game, room.id));
            Assert.Equal(room.id, game.Interaction.SelectedModuleId);
            // The camera position is read between the two clicks, so only the framing move of the
            // second click can change it.
            Vector3 before = Camera.main.transform.position;
            Playing.ClickWorld(Inside(game, room.id));
            // Sixty frames give the camera time to move before its position is compared.
            Host.RunFrames(60);
            Assert.NotEqual(before, Camera.main.transform.position);
        }

        [Fact]
        public void ADoorClickShutsItUnderItsLockAndASecondOpensIt()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            // Picks the door whose screen x lies nearest 700, so the shortest pan brings it into
            // view.
            DoorTag door = Object.FindObjectsOfType<DoorTag>().OrderBy(d => Mathf.Abs(Screen(d.transform.position).x - 700f)).First();
            Vector3 at = door.GetComponent<Collider>().bounds.center;
            Key pan = Screen(at).x > 700 ? Key.D : Key.A;                 // the camera moves over to it
            Host.KeyDown(pan);
            // The pan key is held until the door's collider centre is on screen, up to 1200
            // frames, and released right after.
            Assert.True(Host.RunUntil(() => PanelTests.OnScreen(at), 1200), "the door never came into view");
            Host.KeyUp(pan);
            Host.RunFrames(2);
            Playing.ClickOn(door);
            Assert.Contains(door.key, game.State.closedDoors);
            // Shutting creates a "Door lock <key>" object with a Prop_DoorLock child. The second
            // click must remove the key from closedDoors and destroy that object.
            Assert.NotNull(GameObject.Find("Door lock " + door.key)?.transform.Find("Prop_DoorLock"));
            Playing.ClickOn(door);
            Assert.DoesNotContain(door.key, game.State.closedDoors);
            Assert.Null(GameObject.Find("Door lock " + door.key));
        }

        [Fact]
        public void TheStreetsOrderBoardOpensOrdersAndItsMailboxAnswers()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            Host.KeyDown(Key.A);
            // Holding A pans until the mailbox is on screen, up to 1200 frames. The order board is
            // clicked only after that wait.
            Assert.True(Host.RunUntil(() => PanelTests.OnScreen(game.View.EnvMailbox.position), 1200), "the street never came into view");
            Host.KeyUp(Key.A);
            Host.RunFrames(2);
            Playing.ClickOn(game.View.EnvOrderBoard);
            Assert.Equal(HudWindow.Orders, game.Hud.Window);
            // Escape closes the Orders window, so the mailbox click is not covered by it.
            Host.PressKey(Key.Escape); Host.RunFrames(2);
            Playing.ClickOn(game.View.EnvMailbox);
            Assert.True(Playing.Shows("El buzón está vacío por ahora"));
        }

        /// <summary>Where a press takes the cat, once no other cat stands in front of it.</summary>
        static Vector2 Grip(CatInstance cat)
        {
            Vector2 at = default;
            // Playing.Reaches reports the screen point where a press would hit this cat's
            // collider. It is retried every frame, up to 600, while other cats walk past. The
            // point from the successful call is returned.
            Assert.True(Host.RunUntil(() => Playing.Reaches(Tag<CatTag>(t => t.catId == cat.id).GetComponent<Collider>(), out at), 600), "another cat stays in front");
            return at;
        }

        /// <summary>Holds the cat, carries it over the room in steps of the given count, lets go.</summary>
        static void Drag(CatInstance cat, Vector3 to, int steps, int hold)
        {
            Vector2 from = Grip(cat), end = Screen(to);
            // The mouse rests on the cat for one frame before the press. The button is then held
            // for two frames so the press counts as a grab before any movement.
            Host.MoveMouse(from); Host.RunFrame();
            Host.MouseDown(); Host.RunFrames(2);
            // Moves in equal straight-line steps, one frame each. With 40 steps each frame covers
            // 1/40 of the way, and with 2 steps each frame covers half of it, which makes a fast
            // throw.
            for (int i = 1; i <= steps; i++) { Host.MoveMouse(Vector2.Lerp(from, end, i / (float)steps)); Host.RunFrame(); }
            // The cat waits `hold` frames over the target before release. A hold of 0 lets go
            // while it is still moving.
            Host.RunFrames(hold);
            Host.MouseUp(); Host.RunFrames(3);
        }

        [Fact]
        public void ACatDraggedSlowlyOverAnotherRoomMovesThere()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            CatInstance cat = Summoned(game);
            ModuleInstance room = game.State.modules.First(m => m.def == "large" && m.id != cat.moduleId);
            Host.PressKey(Key.Digit1); Host.RunFrames(90);      // the whole house in view: the drop's ray meets no far room's pieces
            Drag(cat, Inside(game, room.id), 40, 10);
            Assert.Equal(room.id, cat.moduleId);
        }

        [Fact]
        public void ACatThrownFastOverAStationIsNotPutToWork()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            CatInstance cat = Summoned(game);
            // Uses a kitchen station in a different module from the cat, so landing there would be
            // a real move and assignment.
            ItemTag kitchen = Tag<ItemTag>(t => t.moduleId != cat.moduleId && PlotLogic.FindItemModule(game.State, t.itemId, out ItemInstance i) != null && i.def == "kitchen");
            // Two steps and no hold release the cat at speed, which is a throw rather than a drop.
            Drag(cat, kitchen.GetComponent<Collider>().bounds.center, 2, 0);
            Assert.NotEqual(kitchen.itemId, cat.stationId);
            CatCrowd.Agent agent = game.Crowd.Get(cat.id);
            Assert.True(agent.flying || agent.act == "Land", agent.act);         // let go in the air (a short fall lands at once)
        }

        /// <summary>The first cell of the plot where the rules let this be built.</summary>
        static (int, int) Free(GameBootstrap game, System.Func<int, int, bool> fits)
        {
            // Scans levels -4 to 5 from the bottom up, and columns 0 to 11 within each level. It
            // returns the first cell the predicate accepts and throws when none does.
            for (int level = -4; level < 6; level++)
                for (int x = 0; x < 12; x++)
                    if (fits(x, level)) return (x, level);
            throw new System.InvalidOperationException("no free cell");
        }

        [Fact]
        public void BuildShowsAGhostAndBuysTheRoomUnderIt()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            RulesData R = game.Rules;
            // B switches to build mode. Its default build def is what lets the later click build a
            // "small" room.
            Host.PressKey(Key.B); Host.RunFrames(2);
            Assert.Equal(Mode.Build, game.Interaction.Mode);
            (int x, int level) = Free(game, (px, pl) => PlotLogic.CanPlaceModule(R, game.State, R.Module("small"), px, pl).check.ok);
            // The centre of the chosen cell in world units: (x + .5) * cellWidth across and (level
            // + .5) * levelHeight up.
            Vector3 spot = new Vector3((x + .5f) * R.plot.cellWidth, (level + .5f) * R.plot.levelHeight, 0f);
            // Moving the mouse first makes the hover check run, so HoverOk and HoverText are set
            // before the click. HoverText serves as the failure message.
            Host.MoveMouse(Screen(spot)); Host.RunFrames(3);
            Assert.True(game.Interaction.HoverOk, game.Interaction.HoverText);
            Playing.ClickWorld(spot);
            Assert.Contains(game.State.modules, m => m.def == "small" && m.x == x && m.level == level);
        }

        [Fact]
        public void BuildRefusesABuiltSpot()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            RulesData R = game.Rules;
            int rooms = game.State.modules.Count;
            Host.PressKey(Key.B); Host.RunFrames(2);
            // The centre of column 0 on level 0, a cell this test expects to be built already.
            Vector3 lobby = new Vector3(.5f * R.plot.cellWidth, .5f * R.plot.levelHeight, 0f);
            Host.MoveMouse(Screen(lobby)); Host.RunFrames(3);
            Assert.False(game.Interaction.HoverOk);
            Assert.Equal("Ese espacio ya está construido", game.Interaction.HoverText);
            Playing.ClickWorld(lobby);
            // The refused click must leave the module count unchanged.
            Assert.Equal(rooms, game.State.modules.Count);
        }

        [Fact]
        public void AnElevatorIsBoughtAsAPairAndRFlipsItsOtherFloor()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            RulesData R = game.Rules;
            Host.PressKey(Key.B); Host.RunFrames(2);
            // Clicking the elevator button sets BuildDefId to "elevator".
            Playing.Click("Ascensor");
            Assert.Equal("elevator", game.Interaction.BuildDefId);
            ModuleDef lift = R.Module("elevator");
            // Where only the floor above fits, R asks for the one below and the pair keeps the one that fits.
            (int x, int level) = Free(game, (px, pl) => PlotLogic.CanPlaceElevatorPair(R, game.State, lift, px, pl, pl + 1).check.ok
                && !PlotLogic.CanPlaceElevatorPair(R, game.State, lift, px, pl, pl - 1).check.ok);
            Vector3 spot = new Vector3((x + .5f) * R.plot.cellWidth, (level + .5f) * R.plot.levelHeight, 0f);
            Host.MoveMouse(Screen(spot)); Host.RunFrames(3);
            // The hover text before R is kept, so the flip can be shown to change it.
            string up = game.Interaction.HoverText;
            Host.PressKey(Key.R); Host.RunFrames(3);
            Assert.NotEqual(up, game.Interaction.HoverText);
            Assert.StartsWith($"Ascensor en pareja: pisos {level} y {level + 1} (R: el de arriba)", game.Interaction.HoverText);
            Playing.ClickWorld(spot);
            // The elevator modules in that column must be exactly the pair, on the found level and
            // the one above.
            Assert.Equal(new[] { level, level + 1 }, game.State.modules.Where(m => m.def == "elevator" && m.x == x).Select(m => m.level).OrderBy(l => l));
        }

        [Fact]
        public void DecorPlacesTheChosenPieceTurnedByR()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            RulesData R = game.Rules;
            // The highest non-connector room by level.
            ModuleInstance top = game.State.modules.Where(m => !Navigation.IsConnector(R, m)).OrderBy(m => m.level).Last();
            Host.PressKey(Key.Escape); Host.RunFrames(2);                 // no room chosen yet
            Host.PressKey(Key.V); Host.RunFrames(2);
            Assert.Equal(Mode.Decor, game.Interaction.Mode);
            Playing.ClickWorld(Inside(game, top.id));
            Assert.Equal(top.id, game.Interaction.SelectedModuleId);
            // Picks the leftmost GUI item lower than 780 with a width between 100 and 140, which
            // is how a decor tile is laid out. Clicking it sets DecorDefId.
            GuiItem tile = Host.Gui.Where(i => i.Rect.y > 780 && i.Rect.width > 100 && i.Rect.width < 140).OrderBy(i => i.Rect.x).First();
            Host.ClickGui(tile); Host.RunFrames(2);
            ItemDef def = R.Item(game.Interaction.DecorDefId);
            Assert.NotNull(def);
            // R turns the piece one step, so DecorRot becomes 1 and its footprint is taken for
            // rotation 1.
            Host.PressKey(Key.R); Host.RunFrames(2);
            Assert.Equal(1, game.Interaction.DecorRot);
            // A free spot of its floor, clear of the tray.
            DecorLogic.Footprint(def, 1, out int w, out int d);
            float cell = R.plot.gridSquare;
            Vector3 origin = game.View.FloorOrigin(top);
            // Scans a 40×20 grid of the floor for cells where the turned piece fits, and aims at
            // its footprint centre. For example, gx 3, w 2 and gridSquare 0.5 give an x offset of
            // (3+1)*0.5 = 2. The first fit whose screen y is above 560 is kept.
            Vector3 floor = Enumerable.Range(0, 40).SelectMany(gx => Enumerable.Range(0, 20).Select(gy => (gx, gy)))
                .Where(g => DecorLogic.CanPlace(R, game.State, top, def, g.gx, g.gy, 1, null).ok)
                .Select(g => origin + new Vector3((g.gx + w * .5f) * cell, 0f, (g.gy + d * .5f) * cell))
                .First(p => Screen(p).y > 560);
            Host.MoveMouse(Screen(floor)); Host.RunFrames(3);
            Assert.True(game.Interaction.HoverOk, game.Interaction.HoverText);
            Playing.ClickWorld(floor);
            // The new piece is expected at the end of the room's item list.
            ItemInstance placed = top.items.Last();
            Assert.Equal(def.id, placed.def);
            Assert.Equal(1, placed.rot);
        }

        /// <summary>Clicks the tray's tiles whose tip starts so, one after another, until the click changes something.</summary>
        static bool PickTile(string tip, System.Func<bool> changed)
        {
            // ToList snapshots the empty-text buttons below screen y 560 before any click, so the
            // loop walks the set seen at the start.
            foreach (GuiItem t in Host.Gui.Where(i => i.Kind == "Button" && string.IsNullOrEmpty(i.Text) && i.Rect.y > 560).ToList())
            {
                // Hovering makes the tile's tip show. Only tiles whose tip starts with the given
                // text are clicked, and it returns true at the first click that changes something.
                Host.MoveMouse(Host.GuiToScreen(t.Rect.center)); Host.RunFrames(2);
                if (!Playing.Shows(tip)) continue;
                Host.ClickGui(t); Host.RunFrames(2);
                if (changed()) return true;
            }
            return false;
        }

        [Fact]
        public void DecorRepaintsTheWallsAndTheFloorOfTheChosenRoom()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            ModuleInstance lobby = Navigation.Lobby(game.State);
            Host.PressKey(Key.Escape); Host.RunFrames(2);
            Host.PressKey(Key.V); Host.RunFrames(2);
            Playing.ClickWorld(Inside(game, lobby.id));
            // The styles are kept before any tile is clicked, so each PickTile check can tell a
            // real change.
            string floor = lobby.floorStyle, wall = lobby.wallStyle;
            Playing.Click("Suelos");
            Assert.True(PickTile("Suelo: ", () => lobby.floorStyle != floor), "no floor tile changed the floor");
            Host.RunFrames(3);
            // After three frames, some renderer of the room must use a material named after the
            // new floor style. This shows the room's look changed along with the state.
            Assert.Contains(Tag<ModuleTag>(t => t.moduleId == lobby.id).GetComponentsInChildren<Renderer>(),
                r => r.sharedMaterial != null && r.sharedMaterial.name.StartsWith("Suelo " + lobby.floorStyle));   // built again with it
            Playing.Click("Paredes");
            Assert.True(PickTile("Papel tapiz: ", () => lobby.wallStyle != wall), "no wallpaper tile changed the walls");
        }

        [Fact]
        public void DecorRightClickTakesAPieceAway()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            ModuleInstance top = game.State.modules.Where(m => !Navigation.IsConnector(game.Rules, m)).OrderBy(m => m.level).Last();
            // Clicking inside the room in play mode selects it. Digit2 then frames it before decor
            // mode starts.
            Playing.ClickWorld(Inside(game, top.id));
            Host.PressKey(Key.Digit2); Host.RunFrames(90);                // framed up close
            Host.PressKey(Key.V); Host.RunFrames(2);
            // A piece in sight, clear of the tray, with nothing in front of it.
            ItemTag piece = Object.FindObjectsOfType<ItemTag>().Where(t => t.GetComponent<Collider>() != null).First(t =>
            {
                Vector3 p = t.GetComponent<Collider>().bounds.center;
                Vector2 sp = Screen(p);
                if (sp.y < 560 || sp.y > 950 || sp.x < 100 || sp.x > 1500) return false;
                // Casts through every layer, including triggers, and keeps only hits on item
                // colliders. A piece is accepted only if no other item is nearer along the ray.
                RaycastHit near = Physics.RaycastAll(Camera.main.ScreenPointToRay(sp), 600f, Physics.AllLayers, QueryTriggerInteraction.Collide)
                    .Where(h => h.collider.GetComponent<ItemTag>() != null).OrderBy(h => h.distance).FirstOrDefault();
                return near.collider != null && near.collider.GetComponent<ItemTag>() == t;
            });
            ModuleInstance room = PlotLogic.Module(game.State, piece.moduleId);
            Vector2 at = Screen(piece.GetComponent<Collider>().bounds.center);
            // Button 1 on the piece's screen point makes the right click, which must remove the
            // piece from its room.
            Host.Click(at, 1); Host.RunFrames(3);
            Assert.DoesNotContain(room.items, i => i.id == piece.itemId);
        }

        [Fact]
        public void AHeldPieceIsMovedFromItsBubbleToAnotherRoomAndATakenSpotIsRefused()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            RulesData R = game.Rules;
            Host.PressKey(Key.Digit1); Host.RunFrames(90);                // the whole house in view
            // A floor piece in sight that is no feeder, litter box or station, with nothing in front of it.
            Vector2 at = default;
            ItemTag piece = Object.FindObjectsOfType<ItemTag>().Where(t => t.GetComponent<Collider>() != null).First(t =>
            {
                PlotLogic.FindItemModule(game.State, t.itemId, out ItemInstance i);
                // Skips pieces that are missing, not floor-placed, stations, have pantry capacity,
                // or are litter boxes.
                if (i == null || R.Item(i.def) is not { placement: Placement.Floor } pd || pd.kind == ItemKind.Station || Pantry.CapacityOf(R, i) > 0 || Litter.IsBox(R, i)) return false;
                // First stops at the match, so `at` still holds the screen point Reaches gave for
                // the returned piece.
                return Playing.Reaches(t.GetComponent<Collider>(), out at) && at.y > 300 && at.y < 950 && at.x > 100 && at.x < 1500;
            });
            ModuleInstance from = PlotLogic.Module(game.State, piece.moduleId);
            ItemDef def = R.Item(from.items.First(i => i.id == piece.itemId).def);
            Host.MoveMouse(at); Host.RunFrame();
            // Holding the button 40 frames without moving opens the piece's bubble on release
            // rather than taking it as a plain click.
            Host.MouseDown(); Host.RunFrames(40);
            Host.MouseUp(); Host.RunFrames(2);
            Assert.Equal(piece.itemId, game.Interaction.BubbleItemId);
            Playing.Click("Mover");
            Assert.Equal(Mode.Decor, game.Interaction.Mode);
            // "Mover" switches to decor mode and puts the piece in the bag, so one of its def is
            // counted there.
            Assert.Equal(1, Bag.Count(game.State, def.id));
            // Another room with a free spot for it, in sight above the tray.
            float cell = R.plot.gridSquare;
            int rot = game.Interaction.DecorRot;
            DecorLogic.Footprint(def, rot, out int w, out int d);
            // Pairs every 40×20 floor cell of every other non-connector room with the CanPlace
            // result and the footprint's world centre. Only cells whose screen point falls in the
            // window above the tray are kept.
            var spots = game.State.modules.Where(m => m.id != from.id && !Navigation.IsConnector(R, m)).SelectMany(m =>
                Enumerable.Range(0, 40).SelectMany(gx => Enumerable.Range(0, 20).Select(gy => (m, gx, gy))))
                .Select(g => (g.m, g.gx, g.gy, ok: DecorLogic.CanPlace(R, game.State, g.m, def, g.gx, g.gy, rot, null),
                    at: game.View.FloorOrigin(g.m) + new Vector3((g.gx + w * .5f) * cell, 0f, (g.gy + d * .5f) * cell)))
                .Where(g => Screen(g.at).y > 560 && Screen(g.at).y < 1000 && Screen(g.at).x > 100 && Screen(g.at).x < 1500).ToList();
            var free = spots.First(g => g.ok.ok);
            // The refused cell is looked for in the same room as the free one, so one room
            // selection serves both clicks.
            var taken = spots.First(g => g.m == free.m && g.ok.reason == "Ahí ya hay algo");
            // Clicking inside the room first selects it as the decor target.
            Playing.ClickWorld(Inside(game, free.m.id));
            Assert.Equal(free.m.id, game.Interaction.SelectedModuleId);
            Playing.ClickWorld(taken.at);
            Assert.True(Playing.Shows("Ahí ya hay algo"));
            // A refused spot keeps decor mode, so the piece can still be placed.
            Assert.Equal(Mode.Decor, game.Interaction.Mode);
            Playing.ClickWorld(free.at);
            Assert.Equal(Mode.Play, game.Interaction.Mode);
            Assert.Contains(free.m.items, i => i.def == def.id && i.gx == free.gx && i.gy == free.gy);
            Assert.DoesNotContain(from.items, i => i.id == piece.itemId);
            // Placing ends decor mode, leaves the piece at the free cell and empties the bag
            // again.
            Assert.Equal(0, Bag.Count(game.State, def.id));
        }

        // ── the branches a drop rests on ──

        [Fact]
        public void ACatDroppedOnAStationIsPutToWorkThere()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            CatInstance cat = Summoned(game);
            ItemTag kitchen = Tag<ItemTag>(t => t.moduleId != cat.moduleId && PlotLogic.FindItemModule(game.State, t.itemId, out ItemInstance i) != null && i.def == "kitchen");
            // The whole house is brought into view first, so the drop can reach a kitchen in
            // another room.
            Host.PressKey(Key.Digit1); Host.RunFrames(90);
            // Forty steps and ten held frames make a slow drop rather than a throw.
            Drag(cat, kitchen.GetComponent<Collider>().bounds.center, 40, 10);
            Assert.Equal(kitchen.itemId, cat.stationId);
        }

        [Fact]
        public void EscWhileDraggingPutsTheCatDownWhereItWas()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            CatInstance cat = Summoned(game);
            string home = cat.moduleId;
            ModuleInstance room = game.State.modules.First(m => m.def == "large" && m.id != home);
            Host.PressKey(Key.Digit1); Host.RunFrames(90);      // the whole house in view: no door of a far room before the cat
            // The room is projected to screen once, before the drag. The mouse then moves there in
            // 30 steps without release.
            Vector2 from = Grip(cat), end = Screen(Inside(game, room.id));
            Host.MoveMouse(from); Host.RunFrame();
            Host.MouseDown(); Host.RunFrames(2);
            for (int i = 1; i <= 30; i++) { Host.MoveMouse(Vector2.Lerp(from, end, i / 30f)); Host.RunFrame(); }
            // The cat must be held before Escape, so the later false comes from the cancel.
            Assert.True(game.Crowd.Get(cat.id).held);
            // Escape comes while the button is still down, and the release follows. The cat must
            // end in its home room and not be held.
            Host.PressKey(Key.Escape); Host.RunFrames(3);
            Host.MouseUp(); Host.RunFrames(3);
            Assert.Equal(home, cat.moduleId);
            Assert.False(game.Crowd.Get(cat.id).held);
        }

        [Fact]
        public void ACatDroppedOnAFullRoomStaysInItsOwn()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            Host.PressKey(Key.F1); Host.RunFrames(2);
            Playing.Click("+100 gatos (hasta llenar)");
            // Thirty frames pass after the fill so the crowd is placed before rooms are checked
            // for capacity.
            Host.PressKey(Key.F1); Host.RunFrames(30);
            CatInstance cat = game.State.cats.First(c => c.moduleId == Navigation.Lobby(game.State).id);
            // A large room whose cat count has reached the capacity the rules give it.
            ModuleInstance full = game.State.modules.First(m => m.def == "large" && PlotLogic.CatsIn(game.State, m.id) >= PlotLogic.CatCapacity(game.Rules, m));
            Drag(cat, Inside(game, full.id), 40, 10);
            Assert.Equal(Navigation.Lobby(game.State).id, cat.moduleId);
        }
    }
}
