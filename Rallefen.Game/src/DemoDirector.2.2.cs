/*
 * Scripted demo runs of the game, each a coroutine that builds a furnished, stocked house through
 * debug backend calls, sets `capturing` and a time scale, then steps through real HUD windows and
 * backend actions, pausing with `Frames` and saving named `Still` shots. Every run shares the
 * `game` handle and the `capturing`, `frame` and `dir` fields, and all setup happens before
 * `capturing` goes on. Long waits loop on `Capture` until a state flag changes, with a guard
 * count. RunLife, RunSocial, RunAlbum and RunTutorial each end by logging, clearing `capturing`
 * and calling `Application.Quit`. RunLife and RunTutorial also serialize the state into `dir`
 * first. CarryTo is a helper that animates a HUD item out into the world.
 */
using System.Collections;
using System.IO;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// Autonomous recorded runs of the real build: accelerated live simulation,
    /// real screens through the real Hud code, screenshots of each step.
    /// </summary>
    public sealed partial class DemoDirector : MonoBehaviour
    {
        // ---------------------------------------------------------------------------
        IEnumerator RunLife()
        {
            var b = game.Backend;
            var ix = game.Interaction;
            var S = game.State;
            var R = game.Rules;
            yield return null; // let boot finish
            yield return null;

            // A richer house for the walk-around shots: sample plots, free-built.
            b.DebugSetFreeBuild(true);
            // `planted` only grows on a successful purchase, so each furnished module gets its own
            // index in order. If the second of three purchases fails, the two bought modules get 0
            // and 1.
            int planted = 0;
            foreach (var (mo, px, pz) in GameBootstrap.SampleLayout)
            {
                var r = b.BuyModule(mo, px, pz);
                if (r.ok) game.Furnish(PlotLogic.Module(S, r.id), planted++);
            }
            // Cookies and FillHouse run while free build is still on, before the player-visible
            // part starts.
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            b.DebugSetFreeBuild(false);

            // From here everything is how the player sees it.
            capturing = true;
            // The run later raises this to 3600 for the upgrade wait and returns it to 60.
            game.timeScale = 60f;

            // --- 30: the first purchases through the real HUD toasts
            ix.FocusHouse();
            game.Rig.SnapNow();
            var log = new System.Collections.Generic.List<string>();
            // The tick's event lines are collected in `log`. Only the first two containing
            // "Compra" become toasts, while the Log line reports how many events there were in
            // total.
            b.Tick(4.1, log);
            foreach (var line in log.Where(e => e.Contains("Compra")).Take(2)) game.Hud.Toast(line);
            Log($"pantry {Pantry.Total(S)}/{Pantry.Capacity(R, S)}, working {S.cats.Count(c => Food.AtWork(S, c))}, events {log.Count}");
            yield return Frames(30);

            // --- 36: the pantry itself, under the real pantry's HUD (eating draws down now)
            game.Hud.Window = HudWindow.Pantry;
            yield return Frames(45);
            yield return Still("36-despensa");
            game.Hud.Window = HudWindow.None;

            // --- 37: tired cats. Demo-only: turn the pantry off and empty it so hunger wins.
            b.SetAutoKibble(false);
            Pantry.Clear(S);
            b.Tick(8.1, null);
            // `First` throws if there is no large module at level 0. This same `room` is reused
            // for the robot and the pet shots.
            var room = S.modules.First(m => m.def == "large" && m.level == 0);
            ix.SelectModule(room.id);
            ix.FocusRoom();
            Log($"tired cats: {S.cats.Count(c => c.tired)}");
            yield return Frames(70);
            yield return Still("37-gatos-cansados");
            // This throws if no tired cat is in `room`, so the pantry setup above must actually
            // produce one there.
            var tired = S.cats.First(c => c.tired && c.moduleId == room.id);
            ix.SelectCat(tired.id);
            yield return Frames(40);
            yield return Still("37b-panel-cansado");

            // --- 38: put the cat to bed (buy kibble first) and wait
            game.Hud.Toast(b.BuyItem("kibble", 60).message);
            game.Hud.Toast(b.RestInBed(tired.id).message);
            b.SetAutoKibble(true);
            // A tiny tick applies the bed and kibble changes before the shot.
            b.Tick(0.05, null);
            yield return Frames(70);
            yield return Still("38-a-la-cama");

            // --- 39: stroke another cat
            var petCat = S.cats.First(c => c.moduleId == room.id && c.id != tired.id);
            ix.SelectCat(petCat.id);
            game.Hud.Toast(b.PetCat(petCat.id).message);
            game.Crowd.Purr(petCat.id);
            yield return Frames(40);
            yield return Still("39-acariciar");
            b.Tick(1, null); // the purr

            // --- 40-42: cook at a station: queue, open, remix, tasting, serve
            var kitchen = Find("kitchen");
            // The ingredients are put straight into the bag before queuing, and the queue result
            // is only logged.
            Bag.Add(S, "grilled_fish", 2);
            Bag.Add(S, "berry_juice", 2);
            Log("queue ration: " + b.QueueRecipe(kitchen.id, "r_travel_ration").message);
            ix.SelectStation(kitchen.id);
            ix.FocusRoom();
            yield return Frames(30);
            game.Hud.OpenCooking(kitchen.id);
            yield return Frames(30);
            yield return Still("40-cocinar-ingredientes");

            // The five DemoCook calls are a fixed sequence with frame gaps between them. Each shot
            // is taken between specific calls, so adding or removing a call shifts every later
            // step.
            game.Hud.DemoCook(); // first ingredient onto the pot (right answer)
            yield return Frames(20);
            game.Hud.DemoCook(); // second
            yield return Frames(20);
            yield return Still("41-cocinar-remover");

            game.Hud.DemoCook(); // first stir
            yield return Frames(15);
            game.Hud.DemoCook(); // second stir -> tasting
            yield return Frames(25);
            yield return Still("42-cocinar-servir");
            game.Hud.DemoCook(); // right pick: served to the tray
            yield return Frames(40);

            ix.ClearSelection();

            // --- 43: Patch 7's upgrade control, on the large room
            Bag.Add(S, "upgrade_kit", 4);
            // This is the large module at level 1, not the level-0 `room` used above.
            var big = S.modules.First(m => m.def == "large" && m.level == 1);
            ix.SelectModule(big.id);
            ix.FocusRoom();
            yield return Frames(40);
            yield return Still("43-mejora-boton");

            // --- 44: during construction, then 45: level 2 settled
            game.Hud.Toast(b.UpgradeModule(big.id).message);
            yield return Frames(40);
            yield return Still("44-mejorando");
            game.timeScale = 3600f;
            // Each iteration yields one Capture at timeScale 3600. It stops when the upgrade hours
            // reach zero or after 400 frames, whichever comes first, and the run continues either
            // way.
            for (int guard = 0; big.upgradeHoursLeft > 0 && guard < 400; guard++) yield return Capture();
            game.timeScale = 60f;
            // The upgraded module is furnished again with index 2 once construction ends.
            game.Furnish(big, 2);
            Log($"upgraded to {big.roomLevel}: cats {PlotLogic.CatCapacity(R, big)}, stations {PlotLogic.StationSlots(R, big)}");
            yield return Frames(45);
            yield return Still("45-nivel-2");

            // --- 46: the cleaning robot in the big room (watch it sweep)
            Bag.Add(S, "cleaning_robot", 1);
            // The robot goes into `room`, on that room's decor grid. The result may be null, which
            // the log shows as "robot: False".
            var robot = PlaceSomewhere(room, "cleaning_robot", DecorLogic.Grid(R, room));
            Log("robot: " + (robot != null));
            ix.SelectModule(room.id);
            ix.FocusRoom();
            yield return Frames(120);
            yield return Still("46-robot");

            // --- 47: an album page with the Patch 9 finger controls; 48: the rare ones
            ix.ClearSelection();
            // Picks the lowest-numbered definition among the owned cats and opens the album on it.
            var owned = S.cats.Select(c => R.Cat(c.def)).OrderBy(c => c.number).First();
            game.Hud.DemoBook(-1, "", owned.id);
            yield return Frames(40);
            yield return Still("47-album-pagina");
            game.Hud.BookRarity(2);
            yield return Frames(35);
            yield return Still("48-album-raras");

            // --- 49: the album, with searching
            game.Hud.BookRarity(-1);
            game.Hud.BookSearch("05");
            yield return Frames(35);
            yield return Still("49-album-busqueda");

            // --- back to the house
            game.Hud.Window = HudWindow.None;
            ix.FocusHouse();
            yield return Frames(45);

            Log($"end: frames {frame}, tired {S.cats.Count(c => c.tired)}, pantry {Pantry.Total(S)}");
            capturing = false;
            // The final state is written as state.json in `dir` before quitting.
            File.WriteAllText(Path.Combine(dir, "state.json"), LocalBackend.Serialize(S));
            Application.Quit();
        }

        IEnumerator RunAlbum()
        {
            // Same setup pattern as RunLife, with more cookies and three pack purchases. Free
            // build is not switched off in this run.
            var b = game.Backend;
            var S = game.State;
            var R = game.Rules;
            yield return null;
            yield return null;

            // A lived-in house, the cats owned.
            b.DebugSetFreeBuild(true);
            int fy = 0;
            foreach (var (mo, px, pz) in GameBootstrap.SampleLayout)
            {
                var r = b.BuyModule(mo, px, pz);
                if (r.ok) game.Furnish(PlotLogic.Module(S, r.id), fy++);
            }
            b.DebugAddCookies(40000);
            FillHouse();
            b.BuyPacks(10);
            b.BuyPacks(10);
            b.BuyPacks(10);
            game.AssignIdleCats();

            capturing = true;
            game.timeScale = 60f;
            game.Interaction.FocusHouse();
            game.Rig.SnapNow();

            yield return Frames(20);
            // The 3D album may be null. The log reports it, and the page-turn shots 63–68 run only
            // when it exists.
            var album = game.Hud.Album3D;
            Log($"album 3D: {album != null}, owned {Collection.DistinctOwned(S)}/{R.cats.Count}");

            var first = S.cats.Select(c => R.Cat(c.def)).OrderBy(c => c.number).First();
            game.Hud.DemoBook(-1, "", first.id);
            // Twelve frames after opening catches the book mid-open. The next 40 frames let it
            // finish.
            yield return Frames(12);
            yield return Still("61-album-abriendo"); // mid open

            yield return Frames(40);
            yield return Still("62-album-abierto");

            if (album != null)
            {
                album.Turn(1);
                // Eleven frames after Turn(1) catches the leaf mid-turn.
                yield return Frames(11);
                yield return Still("63-album-pasando"); // the first leaf mid turn

                yield return Frames(30);
                yield return Still("64-album-paginas-1-2");

                // Drag the turned leaf back by hand.
                album.DemoScrub(0.3f);
                yield return Frames(8);
                album.DemoScrub(0.6f);
                yield return Frames(8);
                yield return Still("65-album-arrastrar");
                album.DemoRelease(); // left mid-air: the settle glides it the rest of the way
                yield return Frames(30);

                game.Hud.BookRarity(3);
                yield return Frames(30);
                yield return Still("66-album-legendarios");
                game.Hud.BookRarity(-1);

                // Takes the lowest-numbered owned legendary, falling back to `first` when none is
                // owned.
                var joke = S.cats.Select(c => R.Cat(c.def)).Where(c => c.rarity == Rarity.Legendary).OrderBy(c => c.number).FirstOrDefault() ?? first;
                game.Hud.BookSelect(joke.id);
                yield return Frames(40);
                yield return Still("67-album-chiste");

                game.Hud.BookSearch("Gris");
                yield return Frames(40);
                yield return Still("68-album-busqueda");
            }

            game.Hud.Window = HudWindow.None;
            yield return Frames(30);
            Log($"end: frames {frame}");
            capturing = false;
            Application.Quit();
        }

        IEnumerator RunSocial()
        {
            var b = game.Backend;
            var ix = game.Interaction;
            var S = game.State;
            var R = game.Rules;
            yield return null;
            yield return null;

            // A lived-in house, cats settled, materials to sell.
            b.DebugSetFreeBuild(true);
            int g = 0;
            foreach (var (mo, px, pz) in GameBootstrap.SampleLayout)
            {
                var r = b.BuyModule(mo, px, pz);
                if (r.ok) game.Furnish(PlotLogic.Module(S, r.id), g++);
            }
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            b.DebugSetFreeBuild(false);
            // Materials are added after free build is switched off, ready for the plank listing.
            b.DebugAddMaterials(10);

            capturing = true;
            game.timeScale = 60f;
            ix.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(20);

            // --- the cookie market: buy, list, sold
            game.Hud.DemoMarket(0);
            yield return Frames(35);
            yield return Still("73-mercado-comprar");

            // Picks the offer with the smallest total cost. For example, 3 × 40 = 120 wins over 2
            // × 70 = 140. This throws if the market has no offers.
            var target = S.market.offers.OrderBy(o => o.qty * o.unitPrice).First();
            game.Hud.Toast(b.MarketBuy(target.id).message);
            // The sell form is shown with the same item, quantity and price that MarketList uses
            // below.
            game.Hud.DemoMarket(1, "plank", 6, Market.Price(R, S, "plank"));
            yield return Frames(35);
            yield return Still("74-mercado-vender");

            game.Hud.Toast(b.MarketList("plank", 6, Market.Price(R, S, "plank")).message);
            var log = new System.Collections.Generic.List<string>();
            // Up to 12 one-unit ticks, stopping early once none of our own listings remain. Only
            // log lines starting with "Mercado" become toasts.
            for (int i = 0; i < 12 && S.market.mine.Count > 0; i++) b.Tick(1, log);
            foreach (var line in log.Where(e => e.StartsWith("Mercado"))) game.Hud.Toast(line);
            game.Hud.DemoMarket(2);
            yield return Frames(35);
            yield return Still("75-mercado-vendido");

            // --- one friend's page: Patch 16's fine print
            game.Hud.Window = HudWindow.Friends;
            var friend = S.friends[0];
            game.Hud.Toast(b.GiftFriend(friend.id, R.social.giftMaxCookies).message);
            yield return Frames(35);
            yield return Still("76-amigos");
            game.Hud.Window = HudWindow.None;

            // --- the mafia running the town's errands: a sample delivery and a visit
            S.mafiaDeliveries++;
            S.cookies += 30;
            Friends.Log(S, S.friends[1].name + " te regaló 30 cookies (lo trajo la mafia)", null);
            var lobby = Navigation.Lobby(S);
            ix.SelectModule(lobby.id);
            ix.FocusRoom();
            yield return Frames(90);
            yield return Still("77-mafia-regalo");

            yield return Frames(90);
            ix.ClearSelection();

            game.Visit(S.friends[2].id);
            yield return Frames(70);
            yield return Still("78-visita");
            game.ReturnHome();
            yield return Frames(30);

            // --- sabotage: cards, steal, guards, blackout, the fuses, revealed cats, runoff
            var target2 = S.friends.First(fr => Friends.CanSabotage(R, S, fr).ok);
            game.Hud.Toast(b.StartSabotage(target2.id).message);
            game.Hud.Window = HudWindow.Sabotage;
            yield return Frames(35);
            yield return Still("79-sabotaje-cartas");

            // The card is found by its index in the dealt cards. IndexOf gives -1 when that card
            // was not dealt.
            b.FlipSabotageCard(S.sabotage.cards.IndexOf(SabotageCard.Steal));
            yield return Frames(45);
            yield return Still("80-sabotaje-robo");

            // Sabotage state is cleared directly before the second StartSabotage, and again after
            // the Runoff flip.
            S.sabotage = null;
            // The second target must differ from the first and also pass CanSabotage.
            var target3 = S.friends.First(fr => fr != target2 && Friends.CanSabotage(R, S, fr).ok);
            b.StartSabotage(target3.id);
            b.FlipSabotageCard(S.sabotage.cards.IndexOf(SabotageCard.Runoff));
            yield return Frames(30);
            S.sabotage = null;
            game.Hud.Window = HudWindow.None;

            ix.SelectModule(lobby.id);
            ix.FocusRoom();
            yield return Frames(45);
            yield return Still("81-guardias");

            // The power attack is requested twice, 30 frames apart, and each message is toasted.
            game.Hud.Toast(b.DebugAttackMe("power").message);
            yield return Frames(30);
            game.Hud.Toast(b.DebugAttackMe("power").message);
            ix.ClearSelection();
            ix.FocusHouse();
            yield return Frames(60);
            yield return Still("82-apagon");

            // Six fuse clicks, six frames apart.
            for (int i = 0; i < 6; i++)
            {
                game.Hud.Toast(b.ClickFuse().message);
                yield return Frames(6);
            }
            // At timeScale 600, this captures up to 200 frames while the power stays cut, then
            // returns to 60.
            game.timeScale = 600f;
            for (int i = 0; S.powerCut && i < 200; i++) yield return Capture();
            game.timeScale = 60f;

            // A snapshot list, so the feeding loop below walks a fixed set even if FeedHiddenCat
            // changes `hidden`. Indexing [0] needs at least one hidden cat.
            var hidden = S.attack.hidden.ToList();
            var withCats = S.cats.First(c => c.id == hidden[0]);
            ix.SelectModule(withCats.moduleId);
            ix.FocusRoom();
            yield return Frames(45);
            yield return Still("83-gatos-escondidos");
            foreach (var h in hidden) { game.Hud.Toast(b.FeedHiddenCat(h).message); yield return Frames(12); }
            ix.ClearSelection();
            ix.FocusHouse();
            yield return Frames(60);
            yield return Still("84-casa-normal");

            b.DebugAttackMe("dirt");
            yield return Frames(45);
            yield return Still("85-sabotaje-suciedad");
            // Attack dirt spots are snapshotted, then cleaned one per captured frame. Any cats
            // still hidden are fed without waiting.
            foreach (var spot in S.dirt.Where(d => d.attack).ToList()) { b.CleanSpot(spot.id); yield return Capture(); }
            foreach (var h in S.attack.hidden.ToList()) b.FeedHiddenCat(h);

            // --- the news
            yield return Frames(45);
            game.Hud.Window = HudWindow.Friends;
            yield return Frames(30);
            yield return Still("86-novedades");
            game.Hud.Window = HudWindow.None;

            Log($"end: frames {frame}, sold {S.market.sold}, log {S.socialLog.Count}");
            capturing = false;
            Application.Quit();
        }

        // The tour, end to end, under four hands: the greeting rock, the points of
        // interest panel, the off-map hint, the open house port, the sunset, the
        // lookout fire, the finale and the card, then the door back to the tour.
        IEnumerator RunTutorial(bool fromMenu = false)
        {
            // Unlike the other runs, every module here is furnished with index 0.
            var b = game.Backend;
            var S = game.State;
            var R = game.Rules;
            yield return null;
            yield return null;

            // Lived-in and prepared, paused on the very beat the First Day's player meets,
            // so every step runs in plain time.
            game.Backend.DebugSetFreeBuild(true);
            foreach (var (mo, px, pz) in GameBootstrap.SampleLayout)
            {
                var r = game.Backend.BuyModule(mo, px, pz);
                if (r.ok) game.Furnish(PlotLogic.Module(S, r.id), 0);
            }
            game.Backend.DebugAddCookies(20000);
            FillHouse();
            // The "reverso" cat goes to the playpen before idle cats are assigned. `First` throws
            // if it is not in the house.
            game.Playpen.Assign(S.cats.First(c => c.def == "reverso").id);
            game.AssignIdleCats();
            game.Backend.DebugSetFreeBuild(false);

            // Each fixture is stored under the key the tutorial reports as held. "dish" is stored
            // as "plate" and "lobby" as "hut".
            var placed = new System.Collections.Generic.Dictionary<string, Fixture>();
            foreach (var (id, key) in new[] { ("rock", "rock"), ("plant", "plant"), ("dish", "plate"), ("lobby", "hut") })
            {
                var f = game.PlaceFixture(id);
                placed[key] = new Fixture(f) { Setup(UI.Tr(key)), OnDone(f.Pick) };
            }

            capturing = true;
            game.timeScale = 60f;
            game.Interaction.FocusHouse();
            game.Rig.SnapNow();

            // The Duvet object may be missing. Every later use checks for null.
            var sign = UnityEngine.GameObject.FindObjectOfType<Weather.Duvet>();
            game.Tutorial.Start(S, R, new TutorialReplay { fromStart = fromMenu, speed = 1f });
            game.Hud.Toast(string.Empty);
            // Each pass advances the tutorial and the backend by 0.02, applies day and night,
            // carries any held fixture and captures one frame. The loop has no guard count and
            // ends only when the tutorial closes.
            while (!game.Tutorial.Closed)
            {
                game.Tutorial.Tick(0.02d);
                b.Tick(0.02d, null); // the house keeps running; the beats above read raw state
                ApplyDayNight();
                if (placed.TryGetValue(game.Tutorial.Held, out var held)) held.Carry();
                // From step 17 on, the climate is pinned to cloudy on the tutorial's day on every
                // tick.
                if (S.step >= 17) { S.climateDay = game.Tutorial.Day; S.climateKind = (int)Weather.Kind.Cloudy; }
                yield return Capture();
            }
            // Back in the house after the port: the sunset is in the frame.
            S.climateKind = (int)Weather.Kind.Clear;
            if (sign != null) { sign.OpenFor(0); sign.DoneOpening(); }
            game.Day.Reset(true);
            yield return Frames(20);
            yield return Still("106-el-atardecer");
            // The second pass restarts the tour at the lookout beat, carrying the same
            // `fromStart`.
            game.Tutorial.Start(S, R, new TutorialReplay { beat = TutorialTour.LookoutBeat, speed = 1f, fromStart = fromMenu });
            game.Hud.Toast(string.Empty);
            while (!game.Tutorial.Closed)
            {
                game.Tutorial.Tick(0.02d);
                b.Tick(0.02d, null);
                ApplyDayNight();
                if (sign != null && game.Tutorial.BeatId == TutorialTour.LookoutBeat)
                    sign.OpenFor((float)(S.elapsedHours % 24) * 3600f + 3600f);
                yield return Capture();
            }
            yield return Frames(10);
            yield return Still("110-el-mirador");
            // The third pass starts at the finale beat. Here OpenFor is fed on every tick, not
            // just on one beat.
            game.Tutorial.Start(S, R, new TutorialReplay { beat = TutorialTour.FinaleBeat, speed = 1f, fromStart = fromMenu });
            game.Hud.Toast(string.Empty);
            while (!game.Tutorial.Closed)
            {
                game.Tutorial.Tick(0.02d);
                b.Tick(0.02d, null); // cat hands out, the sunset colour goes on giving
                ApplyDayNight();
                if (sign != null) sign.OpenFor((float)(S.elapsedHours % 24) * 3600f + 3600f);
                yield return Capture();
            }
            yield return Frames(20);
            yield return Still("112-despedida");
            // The state is saved as heuristics.json rather than state.json.
            File.WriteAllText(Path.Combine(dir, "heuristics.json"), LocalBackend.Serialize(S));
            Log($"end: frames {frame}");
            capturing = false;
            Application.Quit();
        }

        /// <summary>The cat has brought the thing in: it glides from the tour panel's slot
        /// (overlay coordinates) out to the world, arrives, and settles.</summary>
        IEnumerator CarryTo(string key, UnityEngine.Transform target)
        {
            // The start point is the slot centre in overlay coordinates, and it stays fixed for
            // the whole glide.
            UnityEngine.Vector2 from = game.Hud.DemoSlotCentre(key);
            game.Hud.DemoCarry(key, from);
            yield return Frames(10);
            // This makes 46 steps, with t = i/45 eased by SmoothStep. At i = 15, t = 1/3 eases to
            // 3t² − 2t³ = 7/27 ≈ 0.26. The target is projected every step, 0.4 above its position,
            // so camera movement is followed. A null target keeps the item at `from`.
            for (int i = 0; i <= 45; i++)
            {
                UnityEngine.Vector2 to = target != null
                    ? game.Hud.ToGui(game.Rig.Camera.WorldToScreenPoint(target.position + UnityEngine.Vector3.up * 0.4f))
                    : from;
                game.Hud.DemoCarry(key, UnityEngine.Vector2.Lerp(from, to, UnityEngine.Mathf.SmoothStep(0f, 1f, i / 45f)));
                yield return Capture();
            }
            yield return Frames(8);
            // A null key with the default position clears the carried item from the HUD.
            game.Hud.DemoCarry(null, default);
        }
    }
}
