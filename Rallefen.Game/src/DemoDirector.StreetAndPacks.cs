/*
 * Runs three scripted demo scenarios as coroutines on the director: online accounts with their
 * social and market features, the street with a cat's expedition and the order board, and the
 * opening of card packs. Each scenario waits two frames and sets up the house through debug
 * backend calls. It then sets the class's capturing flag and alternates game actions with bounded
 * polling loops that capture one frame per iteration, plus named stills and log lines. It ends by
 * clearing capturing and quitting the application. Until and DemoCut are the shared helpers that
 * the pack scenario leans on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    public sealed partial class DemoDirector : MonoBehaviour
    {
        /// <summary>
        /// Registers two throwaway accounts and plays them against each other: sign-out and sign-in
        /// restoring the house, neighbours, a gift, a market listing bought by the other account
        /// and a house visit, then deletes both. Every asynchronous call reports through a
        /// callback, and the script waits on it for at most 900 captured frames, so a call that
        /// never answers just shows up as "pending" in the log.
        /// </summary>
        private IEnumerator RunCuentas()
        {
            IGameBackend b = game.Backend;
            OnlineAccount online = game.Online;
            online.DemoOnline = true;
            yield return null;
            yield return null;
            b.DebugAddCookies(1000);

            capturing = true;
            game.Hud.OpenMenu(MenuScreen.Account);
            yield return Frames(20);
            yield return Still("c1-cuenta-entrar");

            // The account name is built from the current Unix time modulo 100000000, so runs
            // started in different seconds get different names; a stamp ending in 00000042 gives
            // "Prueba42".
            long stamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string email = "Prueba" + (stamp % 100000000);
            string pass = "4821";
            // The first account's email is kept as its display name, because the second account
            // later looks for it among its neighbours by exactly this name.
            string nameA = email;
            game.Hud.DemoAccountForm(email, pass, register: true);
            yield return Frames(10);
            yield return Still("c2-crear-cuenta");

            // The sentinel "pending" is overwritten by the callback with an error message, or with
            // null on success, which the logs print as "ok".
            string error = "pending";
            // The third argument is true only where the script creates an account; later sign-ins
            // pass false.
            online.SignIn(email, pass, true, e => error = e);
            for (int i = 0; i < 900 && error == "pending"; i++) yield return Capture();
            Log("register: " + (error ?? "ok") + ", signed in " + online.SignedIn + ", house version " + online.Version + " · " + online.Status);
            yield return Frames(20);
            yield return Still("c3-dentro");

            // recuperar del lado del cliente
            double onAccount = game.State.cookies;
            bool outDone = false;
            online.SignOut(() => outDone = true);
            for (int i = 0; i < 900 && !outDone; i++) yield return Capture();
            Log("signed out: " + !online.SignedIn + " · " + online.Status);
            // While signed out, 5000 cookies are added locally so that the sign-in below shows
            // whose house got loaded. For example, with 1000 on the account and 6000 locally, a
            // restored account house leaves about 1000 cookies, which is under 6000 − 4000, and
            // the log prints True.
            b.DebugAddCookies(5000);
            double here = game.State.cookies;
            error = "pending";
            online.SignIn(email, pass, false, e => error = e);
            for (int i = 0; i < 900 && error == "pending"; i++) yield return Capture();
            yield return Frames(20);
            yield return Still("c4-de-vuelta");
            Log("sign in again: " + (error ?? "ok") + ", house version " + online.Version + ", cookies "
                + game.State.cookies.ToString("0") + " (account had " + onAccount.ToString("0") + ", this PC had "
                + here.ToString("0") + "): the account's house came back " + (game.State.cookies < here - 4000));
            game.Hud.DemoCloseMenu();

            // tablón entre jugadores: dos cuentas
            outDone = false;
            online.SignOut(() => outDone = true);
            for (int i = 0; i < 900 && !outDone; i++) yield return Capture();
            // The second account reuses the same time suffix and password, so both accounts of one
            // run pair up.
            string emailB = "PruebaB" + (stamp % 100000000);
            error = "pending";
            online.SignIn(emailB, pass, true, e => error = e);
            for (int i = 0; i < 900 && error == "pending"; i++) yield return Capture();

            // Null when the server does not list the first account as a neighbour; the gift below
            // is then skipped.
            FriendState friendA = game.State.friends.FirstOrDefault(f => f.neighbour && f.name == nameA);
            Log("second tester: " + (error ?? "ok") + ", " + game.State.friends.Count(f => f.neighbour) + " neighbours, no simulated friends "
                + game.State.friends.All(f => f.neighbour) + ", sees the first " + (friendA != null));
            game.Hud.Window = HudWindow.Friends;
            yield return Frames(20);
            yield return Still("c5-vecinos");
            game.Hud.Window = HudWindow.None;
            if (friendA != null) Log("gift: " + b.GiftFriend(friendA.id, 50).message);
            // Six planks are put in the bag so that listing four of them at the current market
            // price cannot fail for lack of stock.
            Bag.Add(game.State, "plank", 6);
            int price = Market.Price(game.Rules, game.State, "plank");
            Log("listing: " + b.MarketList("plank", 4, price).message);
            bool round = false;
            // The listing's server id and pending flag are read only after a social round has
            // completed, or after 900 frames have passed.
            online.SocialNow(() => round = true);
            for (int i = 0; i < 900 && !round; i++) yield return Capture();
            Listing mine = game.State.market.mine.FirstOrDefault(l => l.item == "plank");
            Log("on the market between players: server listing " + (mine != null ? mine.serverId : 0) + ", pending " + (mine != null && mine.pending));
            game.Hud.DemoMarket(2, null, 1, 0);
            yield return Frames(20);
            yield return Still("c6-mi-anuncio-jugadores");
            game.Hud.Window = HudWindow.None;

            // el regalo y el anuncio, del lado del primero
            outDone = false;
            online.SignOut(() => outDone = true);
            for (int i = 0; i < 900 && !outDone; i++) yield return Capture();
            error = "pending";
            online.SignIn(email, pass, false, e => error = e);
            for (int i = 0; i < 900 && error == "pending"; i++) yield return Capture();
            yield return Frames(30);
            Log("first tester again: " + (error ?? "ok") + ", the gift arrived "
                + game.State.socialLog.Any(l => l.Contains("te regaló 50")) + " · " + (game.State.socialLog.FirstOrDefault() ?? "-"));
            game.Hud.DemoCloseMenu();
            game.Hud.DemoMarket(0, null, 1, 0);
            // The market is requested before starting the social round whose completion is
            // awaited, and only then is MarketOffers searched for the second account's planks.
            online.WantMarket();
            round = false;
            online.SocialNow(() => round = true);
            for (int i = 0; i < 900 && !round; i++) yield return Capture();
            yield return Frames(20);
            yield return Still("c7-mercado-jugadores");
            Listing offer = online.MarketOffers.FirstOrDefault(l => l.seller == emailB && l.item == "plank");
            Log("player offers: " + online.MarketOffers.Count + ", the neighbour's planks "
                + (offer != null ? offer.qty + " at " + offer.unitPrice : "missing"));
            if (offer != null)
            {
                // Plank and cookie counts are taken before buying, so the log can show them going
                // from before to after.
                int planks = Bag.Count(game.State, "plank");
                double cookiesBefore = game.State.cookies;
                string bought = "pending";
                online.BuyListing(offer, e => bought = e);
                for (int i = 0; i < 900 && bought == "pending"; i++) yield return Capture();
                // A second social round after the purchase callback lets the log read the state
                // after that round.
                round = false;
                online.SocialNow(() => round = true);
                for (int i = 0; i < 900 && !round; i++) yield return Capture();
                Log("bought: " + (bought ?? "ok") + ", planks " + planks + " -> " + Bag.Count(game.State, "plank")
                    + ", cookies " + cookiesBefore.ToString("0") + " -> " + game.State.cookies.ToString("0")
                    + " · " + (game.State.socialLog.FirstOrDefault() ?? "-"));
            }
            game.Hud.Window = HudWindow.None;

            // visitarle la casa
            FriendState neighbourB = game.State.friends.FirstOrDefault(f => f.neighbour && f.name == emailB);
            // The visit runs only when the second account appears as a neighbour, and it waits up
            // to 600 frames for VisitingFriend to be set before taking the still.
            if (neighbourB != null)
            {
                game.Visit(neighbourB.id);
                for (int i = 0; i < 600 && game.VisitingFriend == null; i++) yield return Capture();
                yield return Frames(40);
                yield return Still("c8-visita-vecina");
                Log("visit: on screen " + (game.VisitingFriend ?? "-"));
                game.ReturnHome();
                yield return Frames(10);
            }

            // vuelve a casa de la vecina y se lleva los suyos
            outDone = false;
            // The seller signs back in to check how many of its listings were sold and how many
            // remain.
            online.SignOut(() => outDone = true);
            for (int i = 0; i < 900 && !outDone; i++) yield return Capture();
            error = "pending";
            online.SignIn(emailB, pass, false, e => error = e);
            for (int i = 0; i < 900 && error == "pending"; i++) yield return Capture();
            Log("the seller again: " + (error ?? "ok") + ", sold " + game.State.market.sold
                + ", listings left " + game.State.market.mine.Count + " · " + (game.State.socialLog.FirstOrDefault() ?? "-"));

            // borrarlas
            error = "pending";
            // Deletes the account that is currently signed in, the second one, with the shared
            // password. The first account is then signed in again and deleted the same way.
            online.DeleteAccount(pass, e => error = e);
            for (int i = 0; i < 900 && error == "pending"; i++) yield return Capture();
            Log("delete the second: " + (error ?? "ok") + ", signed in " + online.SignedIn);

            error = "pending";
            online.SignIn(email, pass, false, e => error = e);
            for (int i = 0; i < 900 && error == "pending"; i++) yield return Capture();
            error = "pending";
            online.DeleteAccount(pass, e => error = e);
            for (int i = 0; i < 900 && error == "pending"; i++) yield return Capture();
            Log("delete: " + (error ?? "ok") + ", signed in " + online.SignedIn);
            // The account menu is reopened so the last frames show the signed-out state.
            game.Hud.OpenMenu(MenuScreen.Account);
            yield return Frames(10);

            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }

        /// <summary>
        /// Buys and furnishes the sample layout, sends an explorer cat out on an expedition and
        /// brings it back early, then stages the order-board visitor, with the camera placed by
        /// hand for each still.
        /// </summary>
        private IEnumerator RunStreet()
        {
            IGameBackend b = game.Backend;
            GameState S = game.State;
            RulesData R = game.Rules;
            yield return null;
            yield return null;
            // Free build is on only while the sample layout is bought. Furnish receives a running
            // index that counts successful purchases only.
            b.DebugSetFreeBuild(true);
            int n = 0;
            foreach ((string area, int w, int d) in GameBootstrap.SampleLayout)
            {
                OpResult r = b.BuyModule(area, w, d);
                if (r.ok) game.Furnish(PlotLogic.Module(S, r.id), n++);
            }
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            b.DebugSetFreeBuild(false);
            for (int i = 0; i < 3; i++) yield return null;

            capturing = true;
            Log("street available: " + (game.Street != null && game.Street.Available));

            // uno de expedición
            CatInstance explorer = S.cats.FirstOrDefault(c =>
                c.stationId != null && R.Item(PlotLogic.FindItemModule(S, c.stationId, out ItemInstance item) != null ? item.def : null)?.profession == Profession.Explorer);
            if (explorer != null)
            {
                CatCrowd.Agent agent = game.Crowd.Get(explorer.id);
                Log("expedition: " + b.StartExpedition(explorer.id, 1, Array.Empty<string>()).message);
                game.Rig.FocusCat(agent.go.transform);
                game.Rig.distance = 6f;
                // The agent's leaving value is awaited through the values 5, 6, 11 and 4 in turn,
                // each wait capped at 2400 or 600 frames, with a still after each.
                for (int i = 0; i < 2400 && agent.leaving != 5; i++) yield return Capture();
                yield return Frames(60);
                yield return Still("s1-sale-al-patio");

                for (int i = 0; i < 2400 && agent.leaving != 6; i++) yield return Capture();
                yield return Frames(30);
                yield return Still("s2-llama-taxi");

                // el coche llega al borde de la vista
                game.Rig.follow = null;
                game.Rig.target = agent.go.transform.position + new Vector3(0f, 0.6f, 0.8f);
                game.Rig.distance = 9f;
                game.Rig.pitch = 16f;
                for (int i = 0; i < 2400 && agent.leaving != 11; i++) yield return Capture();
                yield return Frames(20);
                yield return Still("s3-sube-al-taxi");

                for (int i = 0; i < 600 && agent.leaving != 4; i++) yield return Capture();
                yield return Frames(45);
                yield return Still("s4-taxi-se-va");
                Log("left: leaving " + agent.leaving);

                yield return Frames(200);
                // Setting the expedition's end to the current game hours makes it due now instead
                // of after its full length.
                explorer.expedition.endsAt = S.gameHours;
                CatCrowd.Agent back = null;
                // The agent is fetched again every frame and accepted only once its leaving value
                // is 8, rather than reusing the earlier agent reference.
                for (int i = 0; i < 900 && back == null; i++)
                {
                    back = game.Crowd.Get(explorer.id);
                    if (back != null && back.leaving != 8) back = null;
                    yield return Capture();
                }
                Log("riding home: " + (back != null));

                // These waits stop at once when no returning agent was found, so the stills are
                // taken anyway.
                for (int i = 0; i < 2400 && back != null && back.leaving == 8; i++) yield return Capture();
                yield return Frames(15);
                yield return Still("s5-baja-del-taxi");

                for (int i = 0; i < 900 && back != null && back.leaving == 9; i++) yield return Capture();
                yield return Frames(60);
                yield return Still("s6-camina-a-casa");
                for (int i = 0; i < 1500 && back != null && back.leaving != 0; i++) yield return Capture();
                // Prints −1 and "-" when the returning agent was never found.
                Log("home: leaving " + (back?.leaving ?? -1) + ", room " + (back?.room ?? "-"));
            }

            // el tablón: un gato se acerca sin leer y se sienta a leer
            Transform boardCat = game.View.EnvOrderBoard;
            // The board scene runs only when the view has an order-board transform. The camera
            // aims at a point offset from it.
            if (boardCat != null)
            {
                game.Rig.follow = null;
                game.Rig.target = boardCat.position + new Vector3(0f, 1.2f, -1.2f);
                game.Rig.distance = 8f;
                game.Rig.pitch = 12f;
                game.Street.DemoBoard();
                yield return Frames(150);
                yield return Still("s7-gato-al-tablon");
                // Waits up to 1500 frames for visitor phase 2 to take two stills, then up to 600
                // more for that phase to end.
                for (int i = 0; i < 1500 && game.Street.DemoVisitorPhase != 2; i++) yield return Capture();
                yield return Frames(60);
                yield return Still("s8-taburete-martillo");
                yield return Frames(70);
                yield return Still("s9-notas-nuevas");
                // espera a que se vaya
                for (int i = 0; i < 600 && game.Street.DemoVisitorPhase == 2; i++) yield return Capture();
                yield return Frames(120);
                Log("board cat phase: " + game.Street.DemoVisitorPhase);
            }

            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }

        /// <summary>
        /// Checks done before each captured frame, so it returns without capturing when done is
        /// already true, and it gives up after maxFrames.
        /// </summary>
        private IEnumerator Until(Func<bool> done, int maxFrames)
        {
            for (int i = 0; i < maxFrames && !done(); i++) yield return Capture();
        }

        /// <summary>Lleva el sobre y lo rasga de punta a punta por su línea.</summary>
        private IEnumerator DemoCut(string still)
        {
            PackOpening packs = game.Packs;
            // The cut stroke only makes sense once the pack is in its Cut phase. The wait gives up
            // after 120 frames, and then there is no pack to cut.
            yield return Until(() => packs.Current == PackOpening.Phase.Cut, 120);
            if (packs.Current != PackOpening.Phase.Cut) yield break;
            yield return Frames(20);
            (Vector2 a, Vector2 b) = packs.DemoCutLine();
            // The stroke samples 43 points (i from 0 to 42). u runs from −0.06 to 1.06, so the
            // mouse starts and ends 6% beyond each end of the cut line. A sine wobble of 2% of the
            // screen height is added, and an optional still is taken at i = 21.
            const int steps = 42;
            for (int i = 0; i <= steps; i++)
            {
                float u = Mathf.Lerp(-0.06f, 1.06f, i / (float)steps);
                packs.DemoMouse = Vector2.Lerp(a, b, u) + Vector2.up * Mathf.Sin(i * 0.6f) * Screen.height * 0.02f;
                yield return Capture();
                if (still != null && i == steps / 2) yield return Still(still);
            }
            // Clearing DemoMouse hands the pointer back once the stroke is done.
            packs.DemoMouse = null;
        }

        /// <summary>
        /// Prepares a furnished house, then records a single pack going through every phase, forced
        /// rare and legendary cards with foil tilts, and ten packs skipped together.
        /// </summary>
        private IEnumerator RunPacks()
        {
            IGameBackend b = game.Backend;
            GameState S = game.State;
            RulesData R = game.Rules;
            PackOpening packs = game.Packs;
            yield return null;
            yield return null;
            // la granja de arriba para la tienda y los gatos
            b.DebugSetFreeBuild(true);
            int n = 0;
            foreach ((string area, int w, int d) in GameBootstrap.SampleLayout)
            {
                OpResult r = b.BuyModule(area, w, d);
                if (r.ok) game.Furnish(PlotLogic.Module(S, r.id), n++);
            }
            b.DebugSetFreeBuild(false);
            b.DebugAddCookies(20000);
            FillHouse(40);
            game.AssignIdleCats();
            // The friends list is emptied before capture starts.
            S.friends.Clear();
            capturing = true;

            // La granja desde el ángulo de siempre, y la tienda abierta encima.
            game.Interaction.FocusHouse();
            // Snapping the rig puts the camera on the house at once instead of easing there during
            // the recorded frames.
            game.Rig.SnapNow();
            yield return Frames(30);
            game.Hud.Open(HudWindow.Shop);
            yield return Frames(30);
            yield return Still("160-tienda-sobres");
            Log("buy 1: " + packs.Buy(1));
            yield return Until(() => packs.Current == PackOpening.Phase.Cut, 120);
            yield return Frames(25);
            yield return Still("161-sobre-instrucciones");
            yield return DemoCut("162-cortando");

            // libre por fin: se abre, sale la carta a 3D, se enseña sola y vuela al libro
            (PackOpening.Phase phase, int wait, string name)[] steps =
            {
                (PackOpening.Phase.Opening, 10, "163-se-abre"),
                (PackOpening.Phase.Rise, 16, "164-carta-sale"),
                (PackOpening.Phase.Reveal, 14, "165-se-revela"),
                (PackOpening.Phase.Cat, 34, "166-gato-3d"),
                (PackOpening.Phase.Saved, 14, "167-carta-2d"),
                (PackOpening.Phase.Fly, 9, "168-al-libro"),
            };
            foreach ((PackOpening.Phase phase, int wait, string name) in steps)
            {
                // The tilt is zeroed before the Saved wait so the card holds still for its
                // picture. Setting it to null afterwards gives control back.
                if (phase == PackOpening.Phase.Saved) packs.DemoTilt = Vector2.zero; // quieta para fotografiarla
                // Waiting for Current >= phase relies on the Phase values being ordered as in
                // steps, so a phase the art skips still ends the wait. The loop stops if the pack
                // closes early.
                yield return Until(() => packs.Current >= phase || !packs.Active, 300);
                if (!packs.Active) { packs.DemoTilt = null; Log("ended before " + phase); break; }
                // A phase the art gives no frames (a pack without its clips, a cat without its
                // model) is passed at once; its still shows the phase after it.
                if (packs.Current == phase) yield return Frames(wait);
                else Log("no " + phase + ", still at " + packs.Current);
                yield return Still(name);
                if (phase == PackOpening.Phase.Saved)
                {
                    // el foil al inclinarla con el ratón: un brillo que se da la vuelta
                    packs.DemoTilt = new Vector2(-1f, 0.3f);
                    yield return Frames(20);
                    yield return Still("167-carta-2d-foil");
                    packs.DemoTilt = null;
                }
            }
            yield return Until(() => !packs.Active, 200);
            yield return Frames(30);
            yield return Still("169-toast-libro");

            // un raro y un legendario, y después varios sobres seguidos
            CatArt art = Resources.Load<CatArt>("Cats/CatArt");
            foreach (Rarity rarity in new[] { Rarity.Rare, Rarity.Legendary })
            {
                List<CatDef> pool = R.cats.Where(c => c.rarity == rarity).ToList();
                // Prefers a cat of the wanted rarity whose art has a 3D model, so the Cat phase
                // has something to show.
                CatDef def = pool.FirstOrDefault(c => art != null && art.Find(c.number)?.model != null) ?? pool[0];
                // The card gets a fresh id and is added to the state before Show is given both the
                // result and the card. The rare one is female and the legendary one male.
                var card = new CatInstance { id = S.NewId("c"), def = def.id,
                    sex = rarity == Rarity.Rare ? Sex.Female : Sex.Male };
                S.cats.Add(card);
                packs.Show(new PackResult { cat = def, sex = card.sex }, card);
                packs.DemoTilt = Vector2.zero;
                yield return DemoCut(null);
                string name = rarity == Rarity.Rare ? "raro" : "legendario";
                yield return Until(() => packs.Current == PackOpening.Phase.Reveal || !packs.Active, 300);
                yield return Frames(16);
                yield return Still("170-" + name + "-revela");
                // Cat or Saved is accepted because a cat without a model passes straight through
                // Cat.
                yield return Until(() => packs.Current == PackOpening.Phase.Cat || packs.Current == PackOpening.Phase.Saved || !packs.Active, 300);
                yield return Frames(34);
                yield return Still("171-" + name + "-gato-3d");
                yield return Until(() => packs.Current == PackOpening.Phase.Saved || !packs.Active, 300);
                yield return Frames(14);
                yield return Still("172-" + name + "-carta-2d");
                // Opposite tilts give two foil stills with the shine turned each way.
                packs.DemoTilt = new Vector2(-1f, 0.3f);
                yield return Frames(20);
                yield return Still("172-" + name + "-foil-a");
                packs.DemoTilt = new Vector2(1f, -0.3f);
                yield return Frames(20);
                yield return Still("172-" + name + "-foil-b");
                packs.DemoTilt = null;
                yield return Until(() => !packs.Active, 200);
                Log($"{name}: {def.name} (#{def.number}), model {art != null && art.Find(def.number)?.model != null}");
            }
            game.Hud.Open(HudWindow.Shop);
            yield return Frames(10);
            // Ten packs are bought, the first is shown at its cut phase, then SkipAll is called
            // and the script waits up to 300 frames for the opening to end before the final still.
            Log("buy 10: " + packs.Buy(10));
            yield return Until(() => packs.Current == PackOpening.Phase.Cut, 120);
            yield return Frames(20);
            yield return Still("173-diez-sobres");
            packs.SkipAll();
            yield return Until(() => !packs.Active, 300);
            yield return Frames(40);
            yield return Still("174-abrir-todos");
            Log("end: frames " + frame + ", cats " + S.cats.Count);

            capturing = false;
            Application.Quit();
        }
    }
}
