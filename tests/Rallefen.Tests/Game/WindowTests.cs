/*
 * Plays each HUD window the way a player would and checks the game state it changes. The windows
 * covered are the cat book, the bag, the shop with its pack opening, orders, the pantry, station
 * upgrades, hand cooking, breeding, the market and friends. Most tests start from Furnished, which
 * boots the sample house and uses the debug window to add cookies, materials and, if asked, cats.
 * Windows open by key press, and controls are found by text, kind, name or size in the last drawn
 * GUI, with two frames run after each input. ClickStation and FriendDiscs find the world stations
 * and the friend-card discs that carry no text of their own.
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
    /// <summary>The HUD windows, each driven by the keys and clicks a player gives.</summary>
    [Collection("Game")]
    public class WindowTests
    {
        /// <summary>The sample house with cookies and materials, and cats if asked, from the debug window (F1).</summary>
        static GameBootstrap Furnished(bool cats = true)
        {
            // Every furnished test starts past the tutorial, in the house the debug window builds.
            GameBootstrap game = Playing.ToSampleHouse();
            // F1 opens the debug window; the second press below shuts it again before the test
            // goes on.
            Press(Key.F1);
            Playing.Click("+1.000 cookies");
            Playing.Click("+50 de cada material");
            // The fill button adds cats until the house is full, as its label says, and is pressed
            // only when cats is true.
            if (cats) Playing.Click("+100 gatos (hasta llenar)");
            Press(Key.F1);
            return game;
        }

        static void Press(Key key)
        {
            Host.PressKey(key);
            Host.RunFrames(2);
        }

        /// <summary>The empty (icon) buttons inside an area, in the order drawn.</summary>
        static GuiItem[] IconButtons(Rect area) =>
            Host.Gui.Where(i => i.Kind == "Button" && string.IsNullOrEmpty(i.Text) && area.Contains(i.Rect.center)).ToArray();

        /// <summary>Whether the camera shows this point away from the HUD's bars and side panel.</summary>
        static bool OnScreen(Vector3 point)
        {
            Vector3 s = Camera.main.WorldToScreenPoint(point);
            // Screen y counts up from the bottom, and s.z > 0 keeps the point in front of the
            // camera. On the 1920×1080 screen that Boot sets, the margins keep x between 200 and
            // 1400 and y between 200 and 900.
            return s.z > 0f && s.x > 200f && s.x < 1400f && s.y > 200f && s.y < 900f;
        }

        static void ClickAt(Vector2 guiPoint)
        {
            // The point is in GUI coordinates, the same space as GuiItem.Rect, unlike
            // Playing.ClickWorld, which clicks screen points.
            Host.ClickGui(guiPoint);
            Host.RunFrames(2);
        }

        [Fact]
        public void TheBookTurnsPagesAndSummonsACatFromItsBubble()
        {
            GameBootstrap game = Furnished(cats: false);
            Press(Key.C);
            Assert.Equal(HudWindow.Book, game.Hud.Window);
            Host.MoveMouse(new Vector2(960f, 540f));
            // One wheel notch down over the middle of the book turns it forward to page 1.
            Host.Scroll(-1f);
            Host.RunFrames(2);
            Assert.Equal(1, game.Hud.BookPage);
            Playing.Press("Legendario");                                  // a section tab
            // A section tab jumps to the first page of that rarity, as Album.FirstPage computes
            // it.
            Assert.Equal(Album.FirstPage(game.Rules, Rarity.Legendary), game.Hud.BookPage);
            // The search turns to the card of a cat waiting in the book and dims the others on its page.
            CatInstance cat = game.State.cats.First(c => c.moduleId == null);
            CatDef def = game.Rules.Cat(cat.def);
            // The search field has no label text, so it is found by its control name.
            Host.ClickGui(Host.Gui.First(i => i.Name == "bookSearch"));
            Host.TypeText(def.name);
            Host.RunFrames(2);
            // Book cards are toggles whose text starts with "#"; a card reads "#", a three-digit
            // number and a line break, so number 7 gives "#007\n".
            GuiItem[] cards = Host.Gui.Where(i => i.Kind == "Toggle" && i.Text.StartsWith("#")).ToArray();
            GuiItem card = cards.Single(i => i.Text.StartsWith($"#{def.number:000}\n"));
            // Dimmed cards are told apart by a colour alpha below 1.
            Assert.Contains(cards, i => i != card && i.Color.a < 1f);
            ClickAt(card.Rect.center);
            Playing.Click("Invocar a la casa");
            // A summoned cat gets a module, that is, a place in the house.
            Assert.NotNull(cat.moduleId);
            ClickAt(new Vector2(5f, 5f));                                 // outside the book
            Assert.Equal(HudWindow.None, game.Hud.Window);
        }

        [Fact]
        public void TheBagPutsFoodOnTheHotbarFillsTheFeedersAndServesTheHouse()
        {
            GameBootstrap game = Furnished(cats: false);
            Press(Key.I);
            Assert.Equal(HudWindow.Bag, game.Hud.Window);
            Playing.Click("Café");
            Playing.Click("Poner en la barra (o arrástralo)");
            // An empty string marks a free hotbar slot; the food may land in any slot, so the
            // whole bar is searched.
            Assert.Contains(game.State.hotbar, s => s != "" && Bag.Name(game.Rules, s) == "Café");
            int stock = Pantry.Total(game.State);
            Playing.Click("Croquetas");
            Playing.Click("Llenar los comederos");
            // Filling the feeders moves croquetas from the bag into the pantry total, which must
            // grow.
            Assert.True(Pantry.Total(game.State) > stock);
            Playing.Click("Banquete");
            // The feast count before serving; serving in the house must take exactly one from the
            // bag.
            int feasts = game.State.inventory.First(kv => Bag.Name(game.Rules, kv.Key) == "Banquete").Value;
            Playing.Click("Servir en la casa");
            Assert.Equal(feasts - 1, game.State.inventory.First(kv => Bag.Name(game.Rules, kv.Key) == "Banquete").Value);
        }

        [Fact]
        public void TheBagEquipsAToolMadeAtTheBenchOnTheCatPickedInTheHouse()
        {
            GameBootstrap game = Furnished();
            Host.RunFrames(30);                                            // the cats take the free stations
            // With staffed set, the builder bench is chosen only once its cat is present, so the
            // gloves can be made there.
            ItemInstance bench = ClickStation(game, Profession.Builder, staffed: true);
            // Fabricar on the row of the level-1 gloves queues them at the bench.
            Playing.ClickBeside("Guantes nivel 1", "Fabricar");
            Press(Key.F1);
            // The ×3600 button lets the gloves finish within the 3000-frame wait, and ×1 below
            // sets it back before any cat is clicked.
            Playing.Click("×3600");
            Press(Key.F1);
            Assert.True(Host.RunUntil(() => Bag.Count(game.State, "tool_worker_1") > 0, 3000), "the gloves were never made");
            Press(Key.F1);
            Playing.Click("×1");
            Press(Key.F1);
            // A cat in view that no other stands in front of (they walk about).
            CatInstance cat = game.State.cats.First(c => c.moduleId != null && c.tools[(int)Profession.Worker] == 0 && game.Crowd.Get(c.id) != null
                && OnScreen(game.Crowd.Get(c.id).go.transform.position) && Playing.Reaches(game.Crowd.Get(c.id).go.GetComponent<Collider>(), out _));
            Playing.ClickOn(game.Crowd.Get(cat.id).go.transform);
            // The click selects the cat, and the bag's equip button is labelled with that cat's
            // name.
            Assert.Equal(cat.id, game.Interaction.SelectedCatId);
            Press(Key.I);
            Playing.Click(Bag.Name(game.Rules, "tool_worker_1"));
            Playing.Click("Equipar a " + Collection.DisplayName(game.Rules, cat));
            Assert.Equal(1, cat.tools[(int)Profession.Worker]);
        }

        [Fact]
        public void TheShopSellsPacksConsumablesDecorAndWallpaperButNoCookies()
        {
            GameBootstrap game = Furnished(cats: false);
            Press(Key.T);
            Assert.Equal(HudWindow.Shop, game.Hud.Window);
            int cats = game.State.cats.Count;
            // Buying one pack adds one cat to the state; the wait gives it up to 600 frames.
            Playing.ClickBeside("1 sobre ", "Comprar");
            Host.RunUntil(() => game.State.cats.Count > cats, 600);
            Assert.Equal(cats + 1, game.State.cats.Count);
            // Escape skips the opening, which must end before the shop can be opened again.
            Press(Key.Escape);
            Assert.True(Host.RunUntil(() => !game.Packs.Active, 2000), "the opening never ended");
            Press(Key.T);

            Playing.Click("Consumibles");
            int kibble = Bag.Count(game.State, "kibble");
            Playing.ClickBeside("Croquetas ×10", "Comprar");
            Assert.Equal(kibble + 10, Bag.Count(game.State, "kibble"));

            Playing.Click("Decoración");
            ItemDef decor = game.Rules.items.First(i => i.kind == ItemKind.Decor && i.cookies > 0);
            // The shop labels a decor row with its name, two spaces and a dash, so that text finds
            // the row.
            Playing.ClickBeside(decor.name + "  —", "Comprar");
            Assert.Equal(1, Bag.Count(game.State, decor.id));

            Playing.Click("Papel tapiz");
            WallpaperDef pack = game.Rules.wallpapers.First(w => w.cookies > 0);
            Playing.ClickBeside("Pack " + pack.name, "Comprar");
            Assert.Contains(pack.id, game.State.wallpapers);
            // A bought wallpaper pack is shown with a disabled "Comprado" control.
            Assert.Contains(Host.Gui, i => i.Text == "Comprado" && !i.Enabled);

            Playing.Click("Cookies");
            double cookies = game.State.cookies;
            // The cookie tab's buy button leaves cookies unchanged and shows a notice instead.
            Playing.Click("Comprar");
            Assert.Equal(cookies, game.State.cookies);
            Assert.True(Playing.Shows("Steam"));
        }

        [Fact]
        public void PacksOpenByCuttingAndRevealAndAreSkippedOneOrAll()
        {
            GameBootstrap game = Furnished(cats: false);
            int cats = game.State.cats.Count;
            Press(Key.T);
            // Ten packs add ten cats at once, before any of them is opened.
            Playing.ClickBeside("10 sobres ", "Comprar");
            Assert.Equal(cats + 10, game.State.cats.Count);

            // The first pack is cut along its line, left to right, and its card closed with X.
            Assert.True(Host.RunUntil(() => game.Packs.Current == Rallefen.Game.PackOpening.Phase.Cut, 300), "the pack never came to be cut");
            Assert.True(Playing.Shows("Sobre 1 de 10"));
            (Vector2 a, Vector2 b) = game.Packs.DemoCutLine();
            // Eleven mouse positions from t = 0 to 1 in steps of 0.1; the 1.001 bound keeps t = 1
            // in even after float rounding.
            for (float t = 0f; t <= 1.001f; t += 0.1f)
            {
                Host.MoveMouse(Vector2.Lerp(a, b, t));
                Host.RunFrames(1);
            }
            // The revealed card has an "X" control to close it.
            Assert.True(Host.RunUntil(() => Host.Gui.Any(i => i.Text == "X"), 600), "the card was never shown");
            Assert.Equal(Rallefen.Game.PackOpening.Phase.Reveal, game.Packs.Current);
            Assert.True(Playing.Shows("carta "));
            Playing.Click("X");
            Assert.True(Host.RunUntil(() => Playing.Shows("Sobre 2 de 10"), 300), "the second pack never came");

            // Esc skips the second; "Abrir todos" puts the rest in the book as toasts.
            Press(Key.Escape);
            Assert.True(Host.RunUntil(() => Playing.Shows("Sobre 3 de 10"), 300), "Esc did not skip the pack");
            // After one pack was cut and one skipped, 7 of the 10 remain, which is the count in
            // the label.
            Playing.Click("Abrir todos (7)");
            Assert.True(Host.RunUntil(() => !game.Packs.Active, 300), "the packs never ended");
            Assert.Equal(HudWindow.None, game.Hud.Window);
            Assert.True(Playing.Shows("carta guardada en el libro"));
        }

        [Fact]
        public void TheBagPlacesADecorPieceInDecorMode()
        {
            GameBootstrap game = Furnished(cats: false);
            ItemDef decor = game.Rules.items.First(i => i.kind == ItemKind.Decor && i.cookies > 0);
            Press(Key.T);
            Playing.Click("Decoración");
            Playing.ClickBeside(decor.name + "  —", "Comprar");
            Press(Key.I);                                                  // the shop gives way to the bag
            Playing.Click(decor.name);
            // Placing closes the bag and switches interaction to decor mode, holding this decor
            // item.
            Playing.Click("Colocar");
            Assert.Equal(HudWindow.None, game.Hud.Window);
            Assert.Equal(Mode.Decor, game.Interaction.Mode);
            Assert.Equal(decor.id, game.Interaction.DecorDefId);
        }

        [Fact]
        public void OrdersAreDeliveredAndDiscarded()
        {
            GameBootstrap game = Furnished(cats: false);
            // The orders are drawn by chance and may ask for dishes: the bag gets what the first one asks.
            OrderInstance asked = game.State.orders.First(o => o.lines.Count > 0);
            // Gives the bag exactly what the first open order asks, so at least one Entregar
            // button can deliver.
            game.Backend.GiveItems(asked.lines.ToDictionary(l => l.item, l => l.qty), false);
            Press(Key.O);
            Assert.Equal(HudWindow.Orders, game.Hud.Window);
            double cookies = game.State.cookies;
            Playing.Click("Entregar");
            Assert.Equal(1, game.State.ordersDelivered);
            Assert.True(game.State.cookies > cookies);
            // Orders with no lines count as empty, so the next order to discard is looked up among
            // those that still ask for something.
            string first = game.State.orders.First(o => o.lines.Count > 0).id;
            Host.ClickGui(Host.Gui.First(i => i.Text == "Descartar"));
            Host.RunFrames(2);
            // The discarded order may stay in the list with no lines, so the check only rules out
            // that id with lines.
            Assert.DoesNotContain(game.State.orders, o => o.id == first && o.lines.Count > 0);
        }

        [Fact]
        public void ThePantryBuysKibbleFillsTakesBackAndSwitchesAutoKibble()
        {
            GameBootstrap game = Furnished(cats: false);
            Press(Key.P);
            Assert.Equal(HudWindow.Pantry, game.Hud.Window);
            int kibble = Bag.Count(game.State, "kibble");
            // The buy label goes on after "Comprar 20 croquetas", so its full text is read back
            // and used for the click.
            Playing.Click(Host.Gui.First(i => i.Text != null && i.Text.StartsWith("Comprar 20 croquetas")).Text);
            Assert.Equal(kibble + 20, Bag.Count(game.State, "kibble"));
            // The fill label shows the bag's kibble count after the purchase; 5 beforehand gives
            // "Croquetas ×25 → comederos".
            Playing.Click($"Croquetas ×{kibble + 20} → comederos");
            Assert.True(Pantry.Total(game.State) > 0);
            // "Al bolso" takes food from the feeders back into the bag.
            Playing.Click("Al bolso");
            Assert.True(Bag.Count(game.State, "kibble") > 0);
            bool auto = game.State.autoKibble;
            // The toggle's label shows its current state, so the text to click depends on
            // autoKibble.
            Playing.Click(auto ? "Compra automática de croquetas: SÍ" : "Compra automática de croquetas: NO");
            Assert.Equal(!auto, game.State.autoKibble);
        }

        /// <summary>A station of this profession in the house, clicked in the world; staffed, one with its cat there at work.</summary>
        static ItemInstance ClickStation(GameBootstrap game, Profession profession, bool staffed = false)
        {
            // Play mode is set before any world click is made.
            game.Interaction.SetMode(Mode.Play);
            // Only stations of this profession that have a transform in the view are kept;
            // Rules.Item may give null, hence the ?. on the first check.
            ItemInstance[] stations = game.State.modules.SelectMany(m => m.items)
                .Where(i => game.Rules.Item(i.def)?.kind == ItemKind.Station && game.Rules.Item(i.def).profession == profession
                            && game.View.ItemTransform(i.id) != null).ToArray();
            // A cat assigned to a station may be away from it (resting, say): it works once it is present.
            bool Works(ItemInstance i) => Crafting.Present(game.State, Crafting.CatAt(game.State, i));
            // Only the staffed case waits, up to 600 frames, for a cat to be present at one of the
            // stations.
            if (staffed) Assert.True(Host.RunUntil(() => stations.Any(Works), 600), $"no cat came to work at a {profession} station");
            // The first such station in view and not under the HUD is the one a player clicks.
            ItemInstance station = stations.Where(i => !staffed || Works(i))
                .FirstOrDefault(i => { Playing.ClickOn(game.View.ItemTransform(i.id)); return game.Interaction.SelectedStationId == i.id; });
            Assert.NotNull(station);
            return station;
        }

        [Fact]
        public void TheStationPanelOpensTheUpgradeWindowThatInvestsAndLevelsUp()
        {
            GameBootstrap game = Furnished(cats: false);
            Press(Key.F1);
            // Two more thousand cookies, on top of Furnished's, pay for investing the desk's whole
            // upgrade.
            Playing.Click("+1.000 cookies");
            Playing.Click("+1.000 cookies");
            Press(Key.F1);
            ItemInstance desk = ClickStation(game, Profession.Worker);
            Playing.Click("Mejorar");
            Assert.Equal(HudWindow.StationUpgrade, game.Hud.Window);
            double cookies = game.State.cookies;
            // One Invertir moves cookies from the state into the desk's invested amount.
            Playing.Click("Invertir");
            Assert.True(desk.invested > 0 && game.State.cookies < cookies);
            while (!Playing.Shows("100 %")) Playing.Click("+");            // the whole of what is left
            Playing.Click("Invertir");
            // With the upgrade fully invested, the level-up button raises the desk to level 2.
            Playing.Click("¡Mejorar a Nv. 2!");
            Assert.Equal(2, desk.level);
        }

        [Fact]
        public void TheKitchenCooksByHandWithIngredientsStirringAndServing()
        {
            GameBootstrap game = Furnished();
            Press(Key.F1);
            // Recipes are learned through the debug window, so at least one cook recipe can be
            // queued.
            Playing.Click("Aprender recetas");
            Press(Key.F1);
            Host.RunFrames(30);                                            // the cats take the free stations
            ItemInstance kitchen = ClickStation(game, Profession.Cook, staffed: true);
            // The first cook recipe that CanQueue allows at this kitchen; First throws if none
            // passes.
            RecipeDef recipe = Crafting.ForStation(game.Rules, Profession.Cook).First(r => Crafting.CanQueue(game.Rules, game.State, kitchen, r).ok);
            Playing.ClickBeside(recipe.name, "Fabricar");
            Assert.Single(kitchen.queue);
            Playing.Click("Cocinar a mano el primer plato (listo al instante)");
            Assert.Equal(HudWindow.Cooking, game.Hud.Window);
            int dish = Bag.Count(game.State, recipe.output);
            // Each ingredient is clicked once per unit, so an input with a count of 2 gets two
            // clicks on its name.
            foreach (string unit in recipe.inputs.SelectMany(kv => Enumerable.Repeat(kv.Key, kv.Value)))
                Playing.Click(Bag.Name(game.Rules, unit));
            Assert.True(Playing.Shows("Removiendo"));
            // Round the pot with the button held: the pot is 300 px square in the window's middle.
            Vector2 pot = new Vector2(960f, 120f + 150f + 150f);
            Host.MoveMouse(Host.GuiToScreen(pot + new Vector2(100f, 0f)));
            Host.RunFrames(1);
            Host.MouseDown();
            Host.RunFrames(1);
            // 48 steps of 2π/12, that is 30 degrees each, make four full turns with the button
            // held.
            for (int step = 1; step <= 4 * 12; step++)
            {
                float a = step * Mathf.PI * 2f / 12f;
                Host.MoveMouse(Host.GuiToScreen(pot + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 100f));
                Host.RunFrames(1);
            }
            Host.MouseUp();
            Host.RunFrames(2);
            Playing.Click("Servir");
            Assert.Equal(HudWindow.None, game.Hud.Window);
            // Serving adds recipe.qty of the output to the bag and takes the dish out of the
            // kitchen's queue.
            Assert.Equal(dish + recipe.qty, Bag.Count(game.State, recipe.output));
            Assert.Empty(kitchen.queue);
        }

        [Fact]
        public void TheBreedingWindowSwitchesTheSceneAndBreedsAPair()
        {
            GameBootstrap game = Furnished();
            // A housed female with at least one male the breeding rules allow for her; First
            // throws if there is none.
            CatInstance mother = game.State.cats.First(c => c.sex == Sex.Female && c.moduleId != null
                && game.State.cats.Any(p => p.sex == Sex.Male && Breeding.CanBreed(game.Rules, game.State, c, p).ok));
            // Nothing in the house opens it (only the demos call OpenBreeding).
            game.Hud.OpenBreeding(mother.id);
            Host.RunFrames(2);
            Assert.Equal(HudWindow.Breeding, game.Hud.Window);
            // The scene button is labelled with the current version; clicking it switches to the
            // safe one.
            Playing.Click("Escena: versión pícara (cambiar a segura)");
            Assert.True(game.State.safeBreeding);
            double cookies = game.State.cookies;
            // Criar is taken only when enabled; breeding costs the rules' breeding.cookies.
            Host.ClickGui(Host.Gui.First(i => i.Text == "Criar" && i.Enabled));
            Host.RunFrames(2);
            Assert.Equal(HudWindow.None, game.Hud.Window);
            Assert.Equal(cookies - game.Rules.breeding.cookies, game.State.cookies, 0);
            // A successful breeding leaves either a lastBredAt from 0 up or a breedAgainAt above
            // 0, so either one passes.
            Assert.True(mother.lastBredAt >= 0 || mother.breedAgainAt > 0);
        }

        [Fact]
        public void TheMarketBuysSellsAndWithdrawsAListing()
        {
            GameBootstrap game = Furnished(cats: false);
            Press(Key.M);
            Assert.Equal(HudWindow.Market, game.Hud.Window);
            Listing offer = game.State.market.offers[0];
            int had = Bag.Count(game.State, offer.item);
            // Offer tiles are picked out by their 170×46 button; the first one belongs to
            // offers[0], whose bag count is checked.
            Host.ClickGui(Host.Gui.First(i => i.Kind == "Button" && i.Rect.width == 170f && i.Rect.height == 46f));
            Host.RunFrames(2);
            Playing.Click("Comprar");
            Assert.Equal(had + 1, Bag.Count(game.State, offer.item));

            GuiItem[] tabs = Host.Gui.Where(i => i.Kind == "Button" && i.Rect.width == 220f).ToArray();
            Host.ClickGui(tabs[1]);                                            // Vender
            Host.RunFrames(2);
            // The first 150 px square tile is the first bag item on sale, and the last button 56
            // px high lists it.
            Host.ClickGui(Host.Gui.First(i => i.Kind == "Button" && i.Rect.width == 150f && i.Rect.height == 150f));
            Host.RunFrames(2);
            Host.ClickGui(Host.Gui.Last(i => i.Kind == "Button" && i.Rect.height == 56f));
            Host.RunFrames(2);
            Assert.Single(game.State.market.mine);

            Host.ClickGui(tabs[2]);                                            // Mis anuncios
            Host.RunFrames(2);
            // The listing's ✕, drawn over its tile's corner.
            ClickAt(Host.Gui.Last(i => i.Kind == "Texture" && i.Rect.width == 34f && i.Rect.height == 34f && i.Rect.y > 250f).Rect.center);
            Assert.Empty(game.State.market.mine);
        }

        /// <summary>The visit, gift, help and sabotage discs of a friend's card, in that order.</summary>
        static GuiItem[] FriendDiscs(FriendState friend)
        {
            GuiItem name = Host.Gui.First(i => i.Text == friend.name);
            // The area runs from 200 px left of the name to 320 px right of it and 300 px down;
            // sorting by x gives visit, gift, help and sabotage.
            return IconButtons(new Rect(name.Rect.x - 200f, name.Rect.y, 520f, 300f)).OrderBy(i => i.Rect.x).ToArray();
        }

        [Fact]
        public void FriendsGetGiftsAndHelpAreAskedForHelpAndVisited()
        {
            GameBootstrap game = Furnished(cats: false);
            Press(Key.G);
            Assert.Equal(HudWindow.Friends, game.Hud.Window);
            FriendState friend = game.State.friends[0];
            double cookies = game.State.cookies;
            ClickAt(FriendDiscs(friend)[1].Rect.center);
            // A gift costs exactly the rules' giftMaxCookies.
            Assert.Equal(cookies - game.Rules.social.giftMaxCookies, game.State.cookies, 0);
            int stock = game.State.inventory.Values.Sum();
            ClickAt(FriendDiscs(friend)[2].Rect.center);
            // Helping a friend spends items from the bag, so the total count across the inventory
            // drops.
            Assert.True(game.State.inventory.Values.Sum() < stock);
            GuiItem ask = Host.Gui.First(i => i.Text == "Pedir");
            // "Pedir" asks friends for help and records a help request in the state.
            ClickAt(ask.Rect.center);
            Assert.NotNull(game.State.helpRequest);
            ClickAt(FriendDiscs(friend)[0].Rect.center);
            // Extra frames let the visit start before VisitingFriend is read; Escape below ends
            // it.
            Host.RunFrames(5);
            Assert.Equal(friend.name, game.VisitingFriend);
            Press(Key.Escape);
            Assert.Null(game.VisitingFriend);
        }

        [Fact]
        public void ASabotageDealsFiveCardsAndOneIsFlipped()
        {
            GameBootstrap game = Furnished(cats: false);
            Press(Key.G);
            // A friend that CanSabotage allows; First throws if every house is protected.
            FriendState friend = game.State.friends.First(f => Friends.CanSabotage(game.Rules, game.State, f).ok);
            ClickAt(FriendDiscs(friend)[3].Rect.center);
            Assert.Equal(HudWindow.Sabotage, game.Hud.Window);
            // All five cards are dealt face down, each labelled "?", two line breaks and "Mafia".
            Assert.Equal(5, Host.Gui.Count(i => i.Text == "?\n\nMafia"));
            Playing.Click("?\n\nMafia");
            // Flipping a card stores its index, so flipped is 0 or more.
            Assert.True(game.State.sabotage.flipped >= 0);
            // Cerrar ends the sabotage, clears it from the state and closes the window.
            Playing.Click("Cerrar");
            Assert.Null(game.State.sabotage);
            Assert.Equal(HudWindow.None, game.Hud.Window);
        }
    }
}
