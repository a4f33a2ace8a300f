/*
 * Scripted demo runs drive the real backend, Interaction, Hud and camera rig through fixed
 * sequences and ask for named stills at chosen moments. RunSocial, RunGuides, RunInterface and
 * RunLook first build the same presentable house: free build on, buy every SampleLayout module and
 * furnish the ones bought, add cookies, fill the house, assign idle cats, then free build off.
 * Each run then sets the shared capturing flag, walks its scenes by alternating Frames waits with
 * Still calls, and finishes by logging the frame counter, clearing capturing and calling
 * Application.Quit. RunStartup only wraps StartupFrames, and CarryTo is a helper that animates a
 * dragged item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// It is NOT the game: coroutines that drive the real backend, the real Interaction
    /// and the real Hud, and capture named stills along the way.
    /// </summary>
    public sealed partial class DemoDirector : MonoBehaviour
    {
        /// <summary>
        /// The steps depend on earlier ones: S.friends must hold at least three entries, at least
        /// two friends must be sabotageable and the power attack must hide cats, otherwise a First
        /// or an index throws and the run stops partway.
        /// </summary>
        IEnumerator RunSocial()
        {
            var b = game.Backend;
            var ix = game.Interaction;
            GameState S = game.State;
            RulesData R = game.Rules;
            // The two empty yields let two frames pass before the backend is touched.
            yield return null;
            yield return null;

            // A presentable economy WITHOUT lowering the real price curve: during setup the
            // player may build while bankrupt; free building turns back off right after.
            b.DebugSetFreeBuild(true);
            // slot only advances on a successful purchase, so furnished modules get consecutive
            // slots; if the second of three buys fails, the third module is furnished with slot 1.
            int slot = 0;
            foreach (var (def, ax, az) in GameBootstrap.SampleLayout)
            {
                OpResult r = b.BuyModule(def, ax, az);
                if (r.ok) game.Furnish(PlotLogic.Module(S, r.id), slot++);
            }
            // Cookies, the house filling and the cat assignment all happen while free build is
            // still on; free build is turned off before anything is captured.
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            b.DebugSetFreeBuild(false);
            b.DebugAddMaterials(10);

            capturing = true;
            // The social run plays at timeScale 60; it is raised to 600 only while the power cut
            // drains and then set back.
            game.timeScale = 60f;
            ix.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(20);

            // 73: the market with its listings
            game.Hud.DemoMarket(tab: 0, item: null, qty: 1, price: 0);
            yield return Frames(35);
            yield return Still("73-mercado-comprar");

            // pay the smallest listing
            Listing pick = S.market.offers.OrderBy(o => o.qty * o.unitPrice).First();
            // The result message becomes a toast whether or not the purchase succeeded.
            game.Hud.Toast(b.MarketBuy(pick.id).message);

            // 74: list planks at the market price
            game.Hud.DemoMarket(tab: 1, item: "plank", qty: 6, price: Market.Price(R, S, "plank"));
            yield return Frames(35);
            yield return Still("74-mercado-vender");
            game.Hud.Toast(b.MarketList("plank", 6, Market.Price(R, S, "plank")).message);

            // tick until our own listings are gone, then show the market messages
            var logBefore = new List<string>();
            // Ticks one unit at a time, at most 12 times, stopping early once S.market.mine is
            // empty; if listings remain after 12 ticks the run carries on anyway.
            for (int i = 0; i < 12 && S.market.mine.Count > 0; i++) b.Tick(1.0, logBefore);
            // Of the collected tick log, only entries starting with "Mercado" are shown as toasts.
            foreach (var e in logBefore.Where(e => e.StartsWith("Mercado")))
                game.Hud.Toast(e);

            // 75: the sold list
            game.Hud.DemoMarket(tab: 2, item: null, qty: 1, price: 0);
            yield return Frames(35);
            yield return Still("75-mercado-vendido");

            // 76: the friends window, after a gift to the first friend
            game.Hud.Window = HudWindow.Friends;
            FriendState friend = S.friends[0];
            // The gift uses the rules' giftMaxCookies amount and needs at least one friend.
            game.Hud.Toast(b.GiftFriend(friend.id, R.social.giftMaxCookies).message);
            yield return Frames(35);
            yield return Still("76-amigos");
            game.Hud.Window = HudWindow.None;

            // 77: a gift delivered by the mafia
            S.mafiaDeliveries++;
            S.cookies += 30;
            Friends.Log(S, S.friends[1].name + " te regaló 30 cookies (lo trajo la mafia)");
            // The lobby is looked up once and reused for the guards scene further down.
            ModuleInstance lobby = Navigation.Lobby(S);
            ix.SelectModule(lobby.id);
            ix.FocusRoom();
            yield return Frames(90);
            yield return Still("77-mafia-regalo");

            yield return Frames(90);

            // 78: visiting a friend's house
            ix.ClearSelection();
            // Visiting uses the third friend, so S.friends needs at least three entries here.
            game.Visit(S.friends[2].id);
            yield return Frames(70);
            yield return Still("78-visita");
            game.ReturnHome();
            yield return Frames(30);

            // 79: sabotage, the cards on the table
            FriendState target = S.friends.First(fr => Friends.CanSabotage(R, S, fr).ok);
            game.Hud.Toast(b.StartSabotage(target.id).message);
            game.Hud.Window = HudWindow.Sabotage;
            yield return Frames(35);
            yield return Still("79-sabotaje-cartas");

            // 80: flipping a card
            b.FlipSabotageCard(S.sabotage.cards.IndexOf(SabotageCard.Theft));
            yield return Frames(45);
            yield return Still("80-sabotaje-robo");
            // S.sabotage is cleared by hand to end the round before the next one starts.
            S.sabotage = null;

            // 81: a second sabotage, then the guards in the lobby
            FriendState other = S.friends.First(fr => fr != target && Friends.CanSabotage(R, S, fr).ok);
            b.StartSabotage(other.id);
            b.FlipSabotageCard(S.sabotage.cards.IndexOf(SabotageCard.Defence));
            yield return Frames(30);
            S.sabotage = null;
            game.Hud.Window = HudWindow.None;
            ix.SelectModule(lobby.id);
            ix.FocusRoom();
            yield return Frames(45);
            yield return Still("81-guardias");

            // Two power attacks in a row, 30 frames apart, lead into the power-cut still.
            game.Hud.Toast(b.DebugAttackMe("power").message);
            yield return Frames(30);
            game.Hud.Toast(b.DebugAttackMe("power").message);
            ix.ClearSelection();
            ix.FocusHouse();
            yield return Frames(60);
            yield return Still("82-apagon");

            // six presses on the fuse
            for (int i = 0; i < 6; i++)
            {
                // Each of the six fuse presses shows its message and gets 6 frames before the
                // next.
                game.Hud.Toast(b.ClickFuse().message);
                yield return Frames(6);
            }

            // let the power cut run out at high speed
            game.timeScale = 600f;
            // At most 200 captures at timeScale 600, ending early as soon as S.powerCut is false.
            for (int i = 0; i < 200 && S.powerCut; i++) yield return Capture();
            game.timeScale = 60f;

            // 83: the hidden cats
            var hidden = S.attack.hidden.ToList();
            CatInstance sleeper = S.cats.First(c => c.id == hidden[0]);
            ix.SelectModule(sleeper.moduleId);
            ix.FocusRoom();
            yield return Frames(45);
            yield return Still("83-gatos-escondidos");

            // feed the hidden cats one at a time
            foreach (string id in hidden)
            {
                game.Hud.Toast(b.FeedHiddenCat(id).message);
                yield return Frames(12);
            }
            ix.ClearSelection();
            ix.FocusHouse();
            yield return Frames(60);
            yield return Still("84-casa-normal");

            // 85: a dirt attack
            b.DebugAttackMe("dirt");
            yield return Frames(45);
            yield return Still("85-sabotaje-suciedad");

            // clean the attack's dirt in front of the camera
            foreach (DirtSpot spot in S.dirt.Where(d => d.attack).ToList())
            {
                b.CleanSpot(spot.id);
                yield return Capture();
            }
            // Any cats hidden by the dirt attack are fed at once, with no frames in between.
            foreach (string id in S.attack.hidden.ToList()) b.FeedHiddenCat(id);

            // 86: the friends window with the news
            yield return Frames(45);
            game.Hud.Window = HudWindow.Friends;
            yield return Frames(30);
            yield return Still("86-novedades");

            game.Hud.Window = HudWindow.None;
            Log("end: frames " + frame + ", sold " + S.market.sold + ", log " + S.socialLog.Count);
            capturing = false;
            Application.Quit();
        }

        // --- an item carried from its hud slot to a point in the world ---
        IEnumerator CarryTo(string key, Transform target)
        {
            // The item is drawn at its hud slot for 10 frames, then moves over 46 captured steps
            // with t = i/45 eased by SmoothStep, reaching the target exactly at i = 45.
            Vector2 from = game.Hud.DemoSlotCentre(key);
            game.Hud.DemoCarry(key, from);
            yield return Frames(10);
            for (int i = 0; i <= 45; i++)
            {
                // The destination is recomputed every step from the camera, 0.4 units above the
                // target, so it follows a moving target or camera; a null target leaves the item
                // at its slot.
                Vector2 to = target != null
                    ? game.Hud.ToGui(game.Rig.Camera.WorldToScreenPoint(target.position + Vector3.up * 0.4f))
                    : from;
                game.Hud.DemoCarry(key, Vector2.Lerp(from, to, Mathf.SmoothStep(0f, 1f, i / 45f)));
                yield return Capture();
            }
            yield return Frames(8);
            // Passing a null key after the final 8 frames removes the carried item from the hud.
            game.Hud.DemoCarry(null, default);
        }

        // --- the guide talking about each topic, a still mid-speech and one at the end ---
        IEnumerator RunGuides()
        {
            // Each guide topic gets a fresh scene: the room selected, the topic's panel or
            // selection applied, the guide line started, and a captured run long enough for the
            // speech plus a tail.
            var b = game.Backend;
            GameState S = game.State;
            var ix = game.Interaction;
            Hud hud = game.Hud;
            yield return null;
            yield return null;
            b.DebugSetFreeBuild(true);
            int slot = 0;
            foreach (var (def, ax, az) in GameBootstrap.SampleLayout)
            {
                OpResult r = b.BuyModule(def, ax, az);
                if (r.ok) game.Furnish(PlotLogic.Module(S, r.id), slot++);
            }
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            b.DebugSetFreeBuild(false);
            for (int i = 0; i < 3; i++) yield return null;

            capturing = true;
            ix.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(30);

            // The room is the first module that is neither a connector nor the lobby; First throws
            // if none exists.
            ModuleInstance room = S.modules.First(m => !Navigation.IsConnector(game.Rules, m) && m.def != "lobby");
            // Prefers a cat in that room whose crowd entry has a look, else any placed cat; a null
            // result makes the bars topic skip selecting a cat.
            CatInstance cat = S.cats.FirstOrDefault(c => c.moduleId == room.id && game.Crowd.Get(c.id)?.look != null)
                              ?? S.cats.FirstOrDefault(c => c.moduleId != null);
            // A station is any item in the room whose rules give it a profession; if none exists
            // the stations topic shows no selection.
            ItemInstance station = room.items.FirstOrDefault(item => game.Rules.Item(item.def)?.profession != null);

            int n = 0;
            var guides = new (string topic, int line)[]
            {
                ("market", 0), ("bars", 2), ("friends", 2), ("breakdowns", 1), ("stations", 0),
            };
            foreach (var (topic, line) in guides)
            {
                hud.Window = HudWindow.None;
                // Breakdowns are cleared before and after each topic so the pipe break made for
                // the breakdowns topic only shows in its own stills.
                S.breakdowns.Clear();
                ix.ClearSelection();
                ix.SelectModule(room.id);
                if (topic == "market") hud.DemoMarket(0, null, 1, 0);
                else if (topic == "bars" && cat != null) ix.SelectCat(cat.id);
                else if (topic == "breakdowns") Breakdowns.Break(S, room, "pipe", null);
                else if (topic == "stations" && station != null) ix.SelectStation(station.id);

                hud.DemoGuide(topic, line);
                float duration = hud.DemoGuideDuration();
                // The factor 30 turns seconds into loop iterations: a 4 s line gives count =
                // ceil(5.2 * 30) = 156 and middle = ceil(2 * 30) = 60.
                int count = Mathf.CeilToInt((duration + 1.2f) * 30f);
                int middle = Mathf.CeilToInt(duration * 0.5f * 30f);
                string name = string.Format("g{0}-{1}", ++n, topic);
                for (int i = 0; i < count; i++)
                {
                    // Stills are started with StartCoroutine rather than awaited, so the capture
                    // loop keeps its pace; names run g1-market, g1-market-hablando and so on.
                    if (i == middle) StartCoroutine(Still(name + "-hablando"));
                    if (i == count - 1) StartCoroutine(Still(name));
                    yield return Capture();
                }
                hud.Window = HudWindow.None;
                S.breakdowns.Clear();
            }
            hud.DemoGuide(null, 0);
            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }

        // --- splashes, the age gate and the first hud ---
        IEnumerator StartupFrames(bool splashes = true)
        {
            Hud hud = game.Hud;
            // AgeAsked is reset so the age gate appears on every startup run.
            GameSettings.AgeAsked = false;
            capturing = true;
            game.Interaction.FocusHouse();
            game.Rig.SnapNow();
            if (splashes) hud.StartIntro(MenuScreen.AgeGate);
            else hud.OpenMenu(MenuScreen.AgeGate);

            int lastSplash = -1;
            int splashFrames = 0;
            // splashFrames restarts whenever DemoSplashIndex changes, and the still is taken on a
            // splash's 15th frame, named from its index plus one, so index 0 gives a1-logo; a
            // splash shorter than 15 frames gets no still.
            while (hud.IntroPlaying)
            {
                if (lastSplash != hud.DemoSplashIndex)
                {
                    lastSplash = hud.DemoSplashIndex;
                    splashFrames = 0;
                }
                yield return Capture();
                if (++splashFrames == 15) yield return Still("a" + (lastSplash + 1) + "-logo");
            }
            yield return Frames(40);
            yield return Still("a4-edad");
            // A sample date is typed into the gate for its still, then the age is set and the
            // fields blanked before ContinueStartup moves on to the first hud.
            hud.DemoAgeDate("14", "03", "1996");
            yield return Frames(30);
            yield return Still("a5-fecha");
            GameSettings.SetAge(true);
            hud.DemoAgeDate("", "", "");
            hud.ContinueStartup();
            yield return Frames(40);
            yield return Still("a6-primer-hud");
        }

        IEnumerator RunStartup()
        {
            yield return null;
            yield return null;
            // Yielding the nested enumerator runs the whole startup sequence before the end log.
            yield return StartupFrames(true);
            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }

        // --- the interface panels one by one, with the game paused ---
        IEnumerator RunInterface()
        {
            var b = game.Backend;
            GameState state = game.State;
            var ix = game.Interaction;
            Hud hud = game.Hud;
            yield return null;
            yield return null;
            b.DebugSetFreeBuild(true);
            int slot = 0;
            foreach (var (def, ax, az) in GameBootstrap.SampleLayout)
            {
                OpResult r = b.BuyModule(def, ax, az);
                if (r.ok) game.Furnish(PlotLogic.Module(state, r.id), slot++);
            }
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            b.DebugSetFreeBuild(false);
            // Every non-empty hotbar key gets 12 of its item in the bag so the hotbar shows
            // stocked counts.
            for (int i = 0; i < state.hotbar.Count; i++)
                if (!string.IsNullOrEmpty(state.hotbar[i])) Bag.Add(state, state.hotbar[i], 12);
            yield return Frames(4);

            // The game stays paused from here to the end, so the panel stills are taken without
            // the simulation moving.
            game.paused = true;
            capturing = true;
            hud.DemoDock(false);
            hud.DemoFoodBar(true);
            // The same cat choice as the guides run, but from any room; with no placed cat the
            // camera frames the house instead.
            CatInstance cat = state.cats.FirstOrDefault(c => c.moduleId != null && game.Crowd.Get(c.id)?.look != null)
                              ?? state.cats.FirstOrDefault(c => c.moduleId != null);
            if (cat != null)
            {
                ix.SelectCat(cat.id);
                ix.FocusCat();
                // The rig's distance and pitch are set after FocusCat and then applied with
                // SnapNow.
                game.Rig.distance = 6f;
                game.Rig.pitch = 14f;
                game.Rig.SnapNow();
                game.Crowd.Stare(cat.id, 30f);
                // Enum.GetValues lists values in numeric order, so the first two professions each
                // get a tool added to the bag and equipped on the cat.
                foreach (Profession profession in Enum.GetValues(typeof(Profession)).Cast<Profession>().Take(2))
                {
                    string tool = Bag.ToolKey(profession, 2);
                    Bag.Add(state, tool, 1);
                    b.EquipTool(cat.id, tool);
                }
            }
            else
            {
                ix.FocusHouse();
                game.Rig.SnapNow();
            }
            yield return Frames(30);

            // i1: the mouse resting on the hunger bar
            for (int i = 0; i < 12; i++)
            {
                // The mouse is re-placed on the hunger anchor for 12 captured frames before the
                // still.
                hud.DemoMouse(hud.DemoAnchor("cat.hunger"));
                yield return Capture();
            }
            yield return Still("i1-gato-necesidades-hud-comida");
            hud.DemoMouse(null);
            hud.DemoFoodBar(false);
            yield return Frames(24);
            yield return Still("i2-comida-plegada");

            hud.DemoShop(0);
            yield return Frames(24);
            yield return Still("i3-tienda-pestanas");

            hud.DemoMarket(0, null, 1, 0);
            yield return Frames(24);
            yield return Still("i4-mercado");
            hud.Window = HudWindow.None;
            ix.ClearSelection();

            // i5: decor mode in a room, with a piece of furniture selected
            ModuleInstance room = state.modules.First(m => !Navigation.IsConnector(game.Rules, m) && m.def != "lobby");
            ix.SelectModule(room.id);
            ix.FocusRoom();
            game.Rig.SnapNow();
            ix.SetMode(Mode.Decor);
            hud.DemoDecorCategory("Decor", "sala");
            ix.DecorDefId = "cozy_three_seat_sofa";
            // Prefers a Decor item in the room, else any item; with an empty room no bubble is
            // opened.
            ItemInstance piece = room.items.FirstOrDefault(item => game.Rules.Item(item.def)?.kind == ItemKind.Decor)
                                 ?? room.items.FirstOrDefault();
            if (piece != null) ix.DemoBubble(piece.id);
            yield return Frames(30);
            yield return Still("i5-decorar-bandeja-mueble");
            ix.CloseItemBubble();
            ix.SetMode(Mode.Play);

            hud.DemoBook(-1, "", null, null);
            yield return Frames(60);
            yield return Still("i6-libro");
            hud.Window = HudWindow.None;

            hud.DemoGuide("bars", 1);
            yield return Frames(24);
            yield return Still("i7-guia-hablando");
            hud.DemoGuide(null, 0);

            hud.OpenMenu(MenuScreen.Pause);
            yield return Frames(24);
            yield return Still("i8-pausa");

            hud.OpenMenu(MenuScreen.Options);
            hud.DemoOptionsTab(0);
            yield return Frames(24);
            yield return Still("i9-opciones");

            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }

        // --- the evening look: house, room, street, power cut and trims ---
        IEnumerator RunLook()
        {
            var b = game.Backend;
            GameState S = game.State;
            var ix = game.Interaction;
            // The hour is set before setup so every still in this run uses the evening light.
            game.View.DemoHour = 18.5f;
            yield return null;
            yield return null;
            b.DebugSetFreeBuild(true);
            int slot = 0;
            foreach (var (def, ax, az) in GameBootstrap.SampleLayout)
            {
                OpResult r = b.BuyModule(def, ax, az);
                if (r.ok) game.Furnish(PlotLogic.Module(S, r.id), slot++);
            }
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            b.DebugSetFreeBuild(false);
            for (int i = 0; i < 3; i++) yield return null;

            capturing = true;
            Log(SceneLook.Classic ? "look: classic" : "look: warm");
            ix.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(30);
            yield return Still("l1-casa");

            // frame rate over 120 uncaptured frames
            float started = Time.realtimeSinceStartup;
            // These 120 frames are plain yields, not captures; Mathf.Max keeps the divisor above
            // zero, and 120 frames in 2 s logs 60.0 fps.
            for (int i = 0; i < 120; i++) yield return null;
            float fps = 120f / Mathf.Max(0.001f, Time.realtimeSinceStartup - started);
            Log("fps: " + fps.ToString("0.0") + " with " + S.cats.Count + " cats");

            // Picks the lowest-level long or large module, falling back to the first module.
            ModuleInstance room = S.modules.Where(m => m.def == "long" || m.def == "large")
                                           .OrderBy(m => m.level)
                                           .FirstOrDefault()
                                  ?? S.modules.First();
            ix.SelectModule(room.id);
            ix.FocusRoom();
            game.Rig.SnapNow();
            yield return Frames(30);
            yield return Still("l2-sala");

            ix.ClearSelection();
            ix.FocusHouse();
            game.Rig.SnapNow();
            // SnapNow applies the house framing first, so the 1.35 factor scales the house
            // distance, for example 20 to 27, before a second snap.
            game.Rig.pitch = 4f;
            game.Rig.distance *= 1.35f;
            game.Rig.SnapNow();
            yield return Frames(20);
            yield return Still("l3-calle");

            ix.FocusHouse();
            game.Rig.SnapNow();
            // The power cut is toggled directly on state just for this still and reset after it.
            S.powerCut = true;
            yield return Frames(20);
            yield return Still("l4-noche-apagon");
            S.powerCut = false;
            yield return Frames(10);

            ix.SelectModule(room.id);
            ix.FocusRoom();
            game.Rig.pitch = 6f;
            game.Rig.SnapNow();
            yield return Frames(30);
            Log("trim renderers: " + game.View.TrimRendererCount);
            yield return Still("l5-molduras");

            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }
    }
}
