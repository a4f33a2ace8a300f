/*
 * Drives the game through the test host as a player would: each test boots a house, presses keys,
 * clicks GUI rects or world objects, and runs frames so the game reacts and the GUI redraws. It
 * then asserts on game state and on the text the GUI shows. The helpers at the top pair each press
 * or click with the frames it needs. They also find textless icon buttons by hovering until their
 * tooltip shows, fill the sample house with cats from the F1 debug window, and select a cat by
 * clicking its tag in the world. Many tests locate GUI elements by fixed coordinates and sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using Rallefen.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Rallefen.Tests.Game
{
    /// <summary>The panels over the house: top bar, alerts, room, cat sheet, quick menu, hotbar, station and repairs.</summary>
    [Collection("Game")]
    public class PanelTests
    {
        /// <summary>
        /// Runs two frames after the press so the key is handled and the GUI has drawn the result
        /// before the caller looks at it.
        /// </summary>
        static void Key1(Key key) { Host.PressKey(key); Host.RunFrames(2); }

        /// <summary>
        /// Button 0 is a left click; the hotbar test passes 1 for a right click, to disarm and then
        /// to empty a slot.
        /// </summary>
        static void ClickAt(Vector2 guiPoint, int button = 0) { Host.ClickGui(guiPoint, button); Host.RunFrames(2); }

        /// <summary>Points at each icon button without text until the GUI shows this hover text; returns that button.</summary>
        static GuiItem Hovered(string hover, Func<GuiItem, bool> where = null)
        {
            // Only textless buttons are tried, in GUI order, narrowed by the optional filter.
            // ToList fixes the candidate list, so it does not change while frames run and the GUI
            // redraws.
            foreach (GuiItem b in Host.Gui.Where(i => i.Kind == "Button" && string.IsNullOrEmpty(i.Text) && (where == null || where(i))).ToList())
            {
                Host.MoveMouse(Host.GuiToScreen(b.Rect.center));
                Host.RunFrames(1);
                // The button is looked up again by its centre in the current GUI list, because the
                // item found earlier belongs to an older frame's list. Last takes the last one
                // drawn at that centre.
                if (Playing.Shows(hover)) return Host.Gui.Last(i => i.Kind == "Button" && i.Rect.center == b.Rect.center);
            }
            // Assert.Fail throws, so no caller ever receives the null.
            Assert.Fail($"no button shows \"{hover}\" under the pointer");
            return null;
        }

        /// <summary>A cat's action on its sheet, found by the text it shows under the pointer.</summary>
        static void CatAction(string hover)
        {
            // The filter keeps the search to the sheet on the right (x past 1200, y between 300
            // and 900), so icon buttons elsewhere with other tooltips are never hovered.
            GuiItem b = Hovered(hover, i => i.Rect.x > 1200 && i.Rect.y > 300 && i.Rect.y < 900);
            Host.ClickGui(b);
            Host.RunFrames(2);
        }

        /// <summary>The sample house, filled with cats from the debug window ("+100 gatos").</summary>
        static GameBootstrap ToFilledHouse()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            // The first F1 opens the debug window and the second closes it, so the filled house is
            // left with no window in front.
            Key1(Key.F1);
            Playing.Press("+100 gatos (hasta llenar)");
            Key1(Key.F1);
            Host.RunFrames(3);
            return game;
        }

        /// <summary>In view, clear of the right panel and the bars.</summary>
        internal static bool OnScreen(Vector3 world)
        {
            Vector3 s = Camera.main.WorldToScreenPoint(world);
            // WorldToScreenPoint gives pixels from the bottom left, and a z that is the depth in
            // front of the camera; z above 0 rejects points behind it. For example, (700, 500, 12)
            // passes, while (1400, 500, 12) fails because it lies under the right panel.
            return s.z > 0 && s.x > 150 && s.x < 1300 && s.y > 200 && s.y < 900;
        }

        /// <summary>
        /// Returns the first of up to ten cats, each placed in a room and passing the filter, that
        /// a click actually selects. A click that selects nothing, or a cat the filter rejects,
        /// moves on to the next candidate.
        /// </summary>
        static CatInstance SelectACat(GameBootstrap game, Func<CatInstance, bool> which = null)
        {
            // Cats walk and crowd: the click may land on a neighbour, so it is tried on a few.
            foreach (CatInstance cat in game.State.cats.Where(c => c.moduleId != null && (which == null || which(c))).Take(10).ToList())
            {
                // Escape first drops any earlier selection, so SelectedCatId reflects only this
                // click.
                Key1(Key.Escape);
                Playing.ClickOn(UnityEngine.Object.FindObjectsOfType<CatTag>().First(t => t.catId == cat.id));
                CatInstance picked = game.State.cats.FirstOrDefault(c => c.id == game.Interaction.SelectedCatId);
                // A neighbour picked by mistake is still returned when it passes the filter.
                if (picked != null && (which == null || which(picked))) return picked;
            }
            Assert.Fail("no cat could be picked");
            return null;
        }

        [Fact]
        public void TheTopBarOpensTheShopThePantryAndTheAlbum()
        {
            GameBootstrap game = Playing.ToHouse();
            Playing.Click("Saltar tutorial");
            Assert.True(Playing.Shows("500") && Playing.Shows("09:00"));
            ClickAt(new Vector2(60, 38));                                   // the cookies
            Assert.Equal(HudWindow.Shop, game.Hud.Window);
            // Escape closes each window before the next click, so every assertion sees only the
            // window its own click opened.
            Key1(Key.Escape);
            ClickAt(new Vector2(376, 38));                                  // the pantry, third of the house's discs
            Assert.Equal(HudWindow.Pantry, game.Hud.Window);
            Key1(Key.Escape);
            ClickAt(new Vector2(540, 38));                                  // the cats
            Assert.Equal(HudWindow.Book, game.Hud.Window);
        }

        [Fact]
        public void AnAlertExplainsItselfAndOpensWhatSolvesIt()
        {
            GameBootstrap game = Playing.ToHouse();
            Playing.Click("Saltar tutorial");                                // the gift cats wait, new, in the album
            Assert.Contains(game.State.cats, c => c.isNew);
            for (int i = 0; i < 9; i++)
            {
                // Alert bubbles stack down the left edge 70 px apart from y 111, and nine slots
                // are tried. Slot 2, for example, sits at (49, 251).
                var bubble = new Vector2(49, 111 + i * 70);
                Host.MoveMouse(Host.GuiToScreen(bubble));
                Host.RunFrames(1);
                // A bubble is clicked only when its tooltip names new cats in the album. If none
                // does, the loop ends and the window assertion below fails.
                if (!Playing.Shows("nuevo(s) en el álbum")) continue;
                ClickAt(bubble);
                break;
            }
            Assert.Equal(HudWindow.Book, game.Hud.Window);
        }

        [Fact]
        public void TheRoomPanelUpgradesTheRoomAndSendsToDecor()
        {
            GameBootstrap game = Playing.ToHouse();
            Playing.Click("Saltar tutorial");
            Key1(Key.F1);
            // The debug grant of materials pays for the upgrade. The Escape that follows clears
            // any selection before the lobby is clicked.
            Playing.Press("+50 de cada material");
            Key1(Key.F1);
            Key1(Key.Escape);
            ModuleInstance lobby = Navigation.Lobby(game.State);
            Playing.ClickOn(UnityEngine.Object.FindObjectsOfType<ModuleTag>().First(t => t.moduleId == lobby.id));
            Assert.Equal(lobby.id, game.Interaction.SelectedModuleId);
            Assert.True(Playing.Shows("Recibidor (0, piso 0)"));
            GuiItem upgrade = Host.Gui.Last(i => i.Kind == "Button" && i.Text != null && i.Text.StartsWith("Mejorar a nivel 2"));
            Host.ClickGui(upgrade);
            Host.RunFrames(2);
            // Either outcome passes: the upgrade may be timed, with hours left, or finished at
            // once at level 2.
            Assert.True(lobby.upgradeHoursLeft > 0 || lobby.roomLevel == 2, "the lobby is not being upgraded");
            Playing.Press("Decorar (V)");
            Assert.Equal(Mode.Decor, game.Interaction.Mode);
        }

        [Fact]
        public void TheCatSheetPetsTheCat()
        {
            GameBootstrap game = ToFilledHouse();
            CatInstance cat = SelectACat(game);
            Assert.True(Playing.Shows(Collection.DisplayName(game.Rules, cat)));
            CatAction("Acariciar: +10% durante 1 h");
            Assert.True(cat.pettedUntil > game.State.gameHours);
        }

        [Fact]
        public void TheCatSheetTakesATiredCatToBed()
        {
            GameBootstrap game = ToFilledHouse();
            CatInstance cat = SelectACat(game);
            cat.tired = true;                                               // as a long shift leaves it
            // The flag is set directly, and the frames let the sheet redraw with the bed action
            // offered.
            Host.RunFrames(2);
            CatAction("Llevar a la cama");
            // Passes if the rest timer runs past the current game hour or if the tiredness is
            // already cleared.
            Assert.True(cat.restUntil > game.State.gameHours || !cat.tired, "the cat did not go to bed");
        }

        [Fact]
        public void TheCatSheetTakesTheCatOffItsJobAndPutsItBackToWork()
        {
            GameBootstrap game = ToFilledHouse();
            game.Backend.SetAutoAssign(false);                              // as Options › Juego leaves it: no cat takes the freed desk
            // Only a cat already at a station is picked, so the first action has a job to take
            // away.
            CatInstance cat = SelectACat(game, c => c.stationId != null);
            CatAction("Quitar trabajo");
            Assert.Null(cat.stationId);
            // The put-back button is matched by the end of its tooltip, which closes on the count
            // of free stations.
            CatAction("estaciones libres)");
            Assert.NotNull(cat.stationId);
        }

        [Fact]
        public void TheCatSheetEquipsAndTakesOffATool()
        {
            GameBootstrap game = ToFilledHouse();
            // One worker tool goes into the bag, so the tools view offers an Equip button for it.
            game.Backend.GiveItems(new Dictionary<string, int> { { "tool_worker_1", 1 } }, false);
            CatInstance cat = SelectACat(game);
            CatAction("Herramientas");
            Host.ClickGui(Host.Gui.Last(i => i.Kind == "Button" && i.Text != null && i.Text.StartsWith("Equipar ")));
            Host.RunFrames(2);
            // Equipping moves the tool from the bag onto the cat: the worker slot reads 1 and the
            // bag count drops to 0.
            Assert.Equal(1, cat.tools[(int)Profession.Worker]);
            Assert.Equal(0, Bag.Count(game.State, "tool_worker_1"));
            GuiItem off = Host.Gui.Last(i => i.Kind == "Button" && i.Text != null && i.Text.StartsWith("Quitar "));
            Host.ClickGui(off);
            Host.RunFrames(2);
            Assert.Equal(0, cat.tools[(int)Profession.Worker]);
        }

        [Fact]
        public void TheCatSheetRenamesTheCat()
        {
            GameBootstrap game = ToFilledHouse();
            CatInstance cat = SelectACat(game);
            CatAction("Renombrar");
            GuiItem field = Host.Gui.Last(i => i.Kind == "TextField");
            Host.ClickGui(field);
            Host.RunFrames(2);
            // Twenty backspaces clear the old name before the new one is typed.
            Host.TypeText(new string('\b', 20) + "Bigotes");
            Host.RunFrames(2);
            // The save button has no text. It is found as the icon whose left edge is at or past
            // the field's right edge, with a centre within 12 px of the field's vertical centre.
            GuiItem save = Host.Gui.First(i => i.Kind == "Button" && string.IsNullOrEmpty(i.Text) && i.Rect.x > field.Rect.xMax - 1 && Math.Abs(i.Rect.center.y - field.Rect.center.y) < 12);
            Host.ClickGui(save);
            Host.RunFrames(2);
            Assert.Equal("Bigotes", cat.nickname);
        }

        [Fact]
        public void SellingACatRefusesAndKeepsIt()
        {
            GameBootstrap game = ToFilledHouse();
            CatInstance cat = SelectACat(game);
            // The expected refusal comes from calling the backend directly. The sheet's button
            // must then show that same message, and the cat must stay in the house.
            string refusal = game.Backend.SellCatOnSteam(cat.id).message;
            CatAction("Vender en Steam");
            Assert.True(Playing.Shows(refusal));
            Assert.Contains(cat, game.State.cats);
        }

        [Fact]
        public void ReleasingACatTakesASecondClick()
        {
            GameBootstrap game = ToFilledHouse();
            CatInstance cat = SelectACat(game);
            double cookies = game.State.cookies;
            // The first click only arms the release: the cat stays, and the button's tooltip
            // changes to ask for a second click.
            CatAction("Liberar (+");
            Assert.Contains(cat, game.State.cats);
            CatAction("Pulsa otra vez para liberarlo");
            Assert.DoesNotContain(cat, game.State.cats);
            // The check uses "at least" rather than equality, so other cookie income during the
            // frames run cannot fail it.
            Assert.True(game.State.cookies >= cookies + Collection.ReleaseValue(game.Rules));
            Assert.Null(game.Interaction.SelectedCatId);
        }

        [Fact]
        public void AReleaseNotConfirmedWithinThreeSecondsIsOnlyArmedAgain()
        {
            GameBootstrap game = ToFilledHouse();
            CatInstance cat = SelectACat(game);
            CatAction("Liberar (+");
            // At 60 frames per second, 200 frames are about 3.3 s, which is past the three-second
            // window. The next click therefore arms again instead of releasing.
            Host.RunFrames(200);                                            // 3.3 s
            CatAction("Liberar (+");
            Assert.Contains(cat, game.State.cats);
            Assert.True(Playing.Shows("Pulsa otra vez para liberarlo"));
        }

        [Fact]
        public void AnEmptyHotbarSlotSaysSoAndArmsNothing()
        {
            GameBootstrap game = ToFilledHouse();
            Assert.Equal(0, Bag.Count(game.State, game.State.hotbar[0]));
            // The first hotbar slot names a food with none in the bag, so its label pairs the
            // count ×0 with the name.
            ClickAt(Host.Gui.Last(i => i.Text == "×0\nCroquetas").Rect.center);
            Assert.Null(game.Hud.ArmedConsumable);
            Assert.True(Playing.Shows("No te quedan: Croquetas"));
        }

        [Fact]
        public void TheQuickMenuUnderTheCatPetsIt()
        {
            GameBootstrap game = ToFilledHouse();
            Camera cam = Camera.main;
            CatInstance cat = SelectACat(game, c =>
            {
                Vector3 s = cam.WorldToScreenPoint(game.Crowd.Get(c.id).go.transform.position);
                // Keeps the cat away from the screen edges so the quick menu drawn below it fits.
                // These bounds differ from OnScreen's.
                return s.z > 0 && s.x > 150 && s.x < 1100 && s.y > 250 && s.y < 1000;
            });
            Vector3 head = cam.WorldToScreenPoint(game.Crowd.Get(cat.id).go.transform.position + Vector3.down * 0.55f);
            // The menu hangs 0.55 units below the cat's position. Screen y counts from the bottom,
            // so it is flipped to GUI y, which counts from the top.
            Vector2 under = new Vector2(head.x, Screen.height - head.y);
            // The pet button is 46 px wide, with its left edge 101 px left of that point. A menu
            // point at x 600 gives a button at x 499, matched within 2 px.
            GuiItem pet = Host.Gui.First(i => i.Kind == "Button" && i.Rect.width == 46 && Math.Abs(i.Rect.x - (under.x - 101)) < 2);
            Host.ClickGui(pet);
            Host.RunFrames(2);
            Assert.True(cat.pettedUntil > game.State.gameHours);
        }

        [Fact]
        public void TheHotbarArmsFoodForACatAndEmptiesASlot()
        {
            GameBootstrap game = ToFilledHouse();
            game.Backend.BuyItem("kibble", 3);                              // as the shop sells it
            Host.RunFrames(2);
            string food = game.State.hotbar[0];
            Assert.Equal("kibble", food);
            // A label of ×3 confirms that the three bought kibble landed in the first slot.
            ClickAt(Host.Gui.Last(i => i.Text == "×3\nCroquetas").Rect.center);
            Assert.Equal("kibble", game.Hud.ArmedConsumable);
            CatInstance cat = game.State.cats.First(c => c.moduleId != null);
            // With food armed, a click on a cat feeds it: one kibble is used and no cat becomes
            // selected.
            Playing.ClickOn(UnityEngine.Object.FindObjectsOfType<CatTag>().First(t => t.catId == cat.id));
            Assert.Equal(2, Bag.Count(game.State, "kibble"));
            Assert.Null(game.Interaction.SelectedCatId);                    // fed, not selected
            ClickAt(Host.Gui.Last(i => i.Text == "×2\nCroquetas").Rect.center, 1);
            Assert.Null(game.Hud.ArmedConsumable);                          // right click disarms first
            // The second right click, with nothing armed, clears the slot to an empty string.
            ClickAt(Host.Gui.Last(i => i.Text == "×2\nCroquetas").Rect.center, 1);
            Assert.Equal("", game.State.hotbar[0]);
            GuiItem bar = Host.Gui.Last(i => i.Kind == "Box" && i.Rect.width == 826f);
            // The hotbar is found as the 826 px wide box, and its fold handle is 13 px above the
            // box.
            ClickAt(new Vector2(bar.Rect.center.x, bar.Rect.y - 13f));     // the handle folds the bar away
            // Folding stores 0 under this preference, which is read here with 1 as the default, so
            // an unwritten key fails the check.
            Assert.Equal(0, PlayerPrefs.GetInt("gk.ui.foodBar", 1));
        }

        [Fact]
        public void TheStationPanelCollectsTheJar()
        {
            GameBootstrap game = ToFilledHouse();
            // Takes a worker desk whose assigned cat Crafting.Present accepts, so the desk can
            // fill its jar.
            ItemInstance desk = game.State.modules.SelectMany(m => m.items).First(i => i.def == "worker_desk" && Crafting.Present(game.State, Crafting.CatAt(game.State, i)));
            Key1(Key.F1);
            Playing.Press("×3600");
            Key1(Key.F1);
            // Game time runs at ×3600, and up to 600 frames are run until the jar holds at least
            // one.
            Assert.True(Host.RunUntil(() => desk.jar >= 1, 600), "the desk made nothing");
            Key1(Key.Escape);
            Playing.ClickOn(UnityEngine.Object.FindObjectsOfType<ItemTag>().First(t => t.itemId == desk.id));
            Assert.Equal(desk.id, game.Interaction.SelectedStationId);
            double cookies = game.State.cookies;
            Playing.Press("Recoger");
            Assert.True(game.State.cookies > cookies);
            Playing.Click("Mejorar");
            Assert.Equal(HudWindow.StationUpgrade, game.Hud.Window);
        }

        [Fact]
        public void TheStationPanelQueuesARecipeAndCancelsIt()
        {
            GameBootstrap game = ToFilledHouse();
            Key1(Key.F1);
            Playing.Press("+50 de cada material");
            Key1(Key.F1);
            Key1(Key.Escape);
            ItemInstance kitchen = game.State.modules.SelectMany(m => m.items).First(i => i.def == "kitchen");
            Playing.ClickOn(UnityEngine.Object.FindObjectsOfType<ItemTag>().First(t => t.itemId == kitchen.id));
            // The queue header reads "Cola (n/", where n is the number of queued jobs: 0 before
            // Fabricar and 1 after.
            Assert.True(Playing.Shows("Cola (0/"));
            Playing.Press("Fabricar");
            Assert.Single(kitchen.queue);
            Assert.True(Playing.Shows("Cola (1/"));
            GuiItem queue = Host.Gui.Last(i => i.Text != null && i.Text.StartsWith("Cola ("));
            GuiItem job = Host.Gui.First(i => i.Kind == "Label" && i.Text != null && i.Text.Contains(" — ") && i.Text.EndsWith("%") && i.Rect.y > queue.Rect.y);
            // Each job is a label below the header with a dash and a trailing percentage. Its
            // cancel button sits 18 px in from the header's right edge, on the job's row.
            ClickAt(new Vector2(queue.Rect.x + queue.Rect.width - 18f, job.Rect.center.y));
            Assert.Empty(kitchen.queue);
        }

        [Fact]
        public void TheExpeditionPlannerSendsTheExplorerOut()
        {
            GameBootstrap game = ToFilledHouse();
            ItemInstance table = game.State.modules.SelectMany(m => m.items).First(i => i.def == "explorer_table");
            Vector3 at = game.View.ItemTransform(table.id).position;
            // The camera pans right with D when the table is right of x 700 on screen, and left
            // with A otherwise. The key is held for up to 1200 frames until OnScreen passes.
            Key pan = Camera.main.WorldToScreenPoint(at).x > 700 ? Key.D : Key.A;  // the camera moves over to it
            Host.KeyDown(pan);
            Assert.True(Host.RunUntil(() => OnScreen(at), 1200), "the table never came into view");
            Host.KeyUp(pan);
            Host.RunFrames(2);
            CatInstance cat = game.State.cats.FirstOrDefault(c => c.stationId == table.id);
            // If no cat works at the table, an idle cat placed in a room is assigned to it through
            // the backend.
            if (cat == null)
            {
                cat = game.State.cats.First(c => c.moduleId != null && c.stationId == null);
                game.Backend.AssignCatToStation(cat.id, table.id);
            }
            Key1(Key.Escape);
            Playing.ClickOn(UnityEngine.Object.FindObjectsOfType<ItemTag>().First(t => t.itemId == table.id));
            Playing.Press("Nv 1");
            Playing.Press("Salir de expedición");
            Assert.NotNull(cat.expedition);
            Assert.Equal(1, cat.expedition.level);
            Assert.True(Playing.Shows("De expedición: nivel 1"));
        }

        [Fact]
        public void ABrokenCableIsRepairedFromItsIcon()
        {
            GameBootstrap game = ToFilledHouse();
            // Picks a finished room that is not a connector and lies on screen, and breaks a cable
            // in it directly.
            ModuleInstance room = game.State.modules.First(m => m.buildHoursLeft <= 0 && !Navigation.IsConnector(game.Rules, m) && OnScreen(game.View.RoomCenter(m)));
            Breakdown cable = Breakdowns.Break(game.State, room, "cable");
            Key1(Key.Escape);
            Host.RunFrames(3);
            // The repair icon is clicked 0.9 units above the breakdown spot. Host.Click takes
            // screen pixels, not GUI coordinates.
            Vector3 s = Camera.main.WorldToScreenPoint(game.View.BreakdownSpot(cable) + Vector3.up * 0.9f);
            Host.Click(new Vector2(s.x, s.y));
            Host.RunFrames(2);
            Assert.DoesNotContain(cable, game.State.breakdowns);
            Assert.True(Playing.Shows("Cable arreglado"));
        }
    }
}
