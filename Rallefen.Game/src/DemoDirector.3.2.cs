using System.Collections;
using System.Linq;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// Headless-ish UI pass: boots the scene, lets it settle, then fires the screens we
    /// want documented and quits. Capture runs without -nographics so these really are
    /// the screens a player gets.
    /// </summary>
    public sealed partial class DemoDirector : MonoBehaviour
    {
        IEnumerator RunUiRef()
        {
            var b = game.Backend; var S = game.State; var ix = game.Interaction;
            yield return null;
            yield return null;

            // A house to show: sample modules and everything furnishable, then saved.
            b.DebugSetFreeBuild(true);
            int plot = 0;
            foreach (var (def, c, r) in GameBootstrap.SampleLayout)
            {
                var op = b.BuyModule(def, c, r);
                // plot only advances on a successful purchase, so the furnish slots stay
                // consecutive even when a module cannot be bought.
                if (op.ok) game.Furnish(Rallefen.Core.PlotLogic.Module(S, op.id), plot++);
            }
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            b.DebugSetFreeBuild(false);
            for (int i = 0; i < 3; i++) yield return null;

            // Capturing only starts once the house is built and three frames have passed, so the
            // setup frames are never recorded.
            capturing = true;
            ix.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(30);

            // Shops. (u1-u5)
            string[] shopNames = { "u1-tienda-sobres", "u2-tienda-consumibles", "u3-tienda-decoracion", "u4-tienda-cookies", "u5-tienda-papel" };
            for (int i = 0; i < shopNames.Length; i++)
            {
                game.Hud.DemoShop(i);
                yield return Frames(20);
                yield return Still(shopNames[i]);
            }
            game.Hud.Window = HudWindow.None;

            // Market.
            string[] marketNames = { "u6-mercado-comprar", "u7-mercado-vender", "u8-mercado-mis-ventas" };
            // The first listing only takes an item the bag holds at least two of, so one copy
            // stays behind after it goes on the market.
            string sellable = S.inventory.Where(kv => kv.Value > 1 && Rallefen.Core.Market.Tradeable(game.Rules, kv.Key)).Select(kv => kv.Key).FirstOrDefault();
            if (sellable != null) Log("listing: " + b.MarketList(sellable, 1, Rallefen.Core.Market.Price(game.Rules, S, sellable)).message);
            // This is queried again with > 0 after the listing, so the sell page gets an item that
            // is still in the bag even if the listed stack was the only one with two.
            sellable = S.inventory.Where(kv => kv.Value > 0 && Rallefen.Core.Market.Tradeable(game.Rules, kv.Key)).Select(kv => kv.Key).FirstOrDefault();
            for (int i = 0; i < marketNames.Length; i++)
            {
                if (i == 1 && sellable != null)
                    game.Hud.DemoMarket(1, sellable, Mathf.Min(3, Rallefen.Core.Bag.Count(S, sellable)), Rallefen.Core.Market.Price(game.Rules, S, sellable) + 2);
                else
                    game.Hud.DemoMarket(i, null, 1, 0);
                yield return Frames(20);
                yield return Still(marketNames[i]);
            }
            game.Hud.Window = HudWindow.None;

            // Decoration.
            var room = S.modules.First(m => !Rallefen.Core.Navigation.IsConnector(game.Rules, m) && m.def != "lobby");
            ix.SelectModule(room.id);
            ix.FocusRoom();
            yield return Frames(40);
            ix.SetMode(Mode.Decor);
            yield return Frames(30);
            yield return Still("u9-decorar");

            // Ghost only: the simulation behind it is idle in Decor.
            ix.DecorDefId = "armchair";
            yield return Frames(20);
            yield return Still("u10-decorar-elegido");

            // One real piece of each room per screenshot, living room up front.
            game.Hud.DemoDecorCategory("Decor", "sala");
            ix.DecorDefId = "cozy_three_seat_sofa";
            yield return Frames(20);
            yield return Still("u10c-decorar-muebles-sala");

            ix.SetMode(Mode.Play);

            // A piece dressed up for pickup (u10d).
            var menued = room.items.FirstOrDefault(i => game.Rules.Item(i.def)?.kind == Rallefen.Core.ItemKind.Piece) ?? room.items.FirstOrDefault();
            if (menued != null) { ix.DemoBubble(menued.id); yield return Frames(20); yield return Still("u10d-burbuja-mueble"); ix.CloseItemBubble(); }

            // A rug and a ceiling lamp placed in the room.
            var rug = Rallefen.Core.DecorLogic.Grid(game.Rules, room);
            Log("rug: " + b.PlaceItem(room.id, "living_cloud_rug", rug.W / 2 - 3, 3, 0).message);
            Log("ceiling lamp: " + b.PlaceItem(room.id, "dining_chandelier", rug.W / 2 + 2, 5, 0).message);
            yield return Frames(30);
            yield return Still("u10b-alfombra-y-lampara");

            // A piece from every other room too, while the rugs are still in shot.
            (string station, string still)[] looks =
            {
                ("bano", "u3b-tienda-bano"),
                ("biblioteca", "u3c-tienda-biblioteca"),
                ("comedor", "u3d-tienda-comedor"),
            };
            for (int i = 0; i < looks.Length; i++)
            {
                var (s, still) = looks[i];
                game.Hud.DemoDecorRoom(s);
                yield return Frames(15);
                yield return Still(still);
            }

            // Bag and orders.
            game.Hud.Window = HudWindow.None;
            game.Hud.Open(HudWindow.Bag);
            yield return Frames(20);
            yield return Still("u11-bolso");
            game.Hud.Window = HudWindow.Orders;
            yield return Frames(20);
            yield return Still("u12-encargos");

            // Market guide, spoken in a bubble.
            game.Hud.Window = HudWindow.None;
            game.Hud.DemoMarket(0, null, 1, 0);
            game.Hud.DemoGuide("market", 1);
            // The bubble types, then rests: one shot of each.
            yield return Frames(12);
            yield return Still("u13-guia-bigotes-mercado-hablando");
            yield return Frames(90);
            yield return Still("u13-guia-bigotes-mercado");
            game.Hud.Window = HudWindow.None;

            // Stations guide, with a station of the room selected if it has one.
            var station = room.items.FirstOrDefault(i => game.Rules.Item(i.def)?.profession != null);
            if (station != null) ix.SelectStation(station.id);
            game.Hud.DemoGuide("stations", 0);
            yield return Frames(60);
            yield return Still("u14-guia-rayas-estaciones");

            // Bars guide, with a cat of the room selected. (u15)
            ix.SelectModule(room.id);
            // Prefer a cat in this room that has a crowd look. Otherwise take any cat placed in a
            // module, and if there is none, no cat is selected.
            var bubbleCat = S.cats.FirstOrDefault(c => c.moduleId == room.id && game.Crowd.Get(c.id)?.look != null) ?? S.cats.FirstOrDefault(c => c.moduleId != null);
            if (bubbleCat != null) ix.SelectCat(bubbleCat.id);
            game.Hud.DemoGuide("bars", 1);
            yield return Frames(60);
            yield return Still("u15-guia-miga-barras");

            // Breakdowns, only after every guide has been seen, so each still has its own.
            ix.SelectModule(room.id);
            // The breakdown is cleared straight after its still, and the guide is dismissed with
            // null, so the HUD-menu stills show no breakdown and no guide.
            Rallefen.Core.Breakdowns.Break(S, room, "pipe");
            game.Hud.DemoGuide("breakdowns", 1);
            yield return Frames(90);
            yield return Still("u16-guia-rayas-averia");
            S.breakdowns.Clear();
            game.Hud.DemoGuide(null, 0);

            // Right-side HUD menu, collapsed and open (u17/u18).
            game.Hud.DemoDock(false);
            yield return Frames(15);
            yield return Still("u17-menu-plegado");
            game.Hud.DemoDock(true);
            yield return Frames(15);
            yield return Still("u18-menu-abierto");
            game.Hud.DemoDock(false);
            game.Hud.Window = HudWindow.None;

            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }

        IEnumerator RunStreet()
        {
            var b = game.Backend; var S = game.State; var R = game.Rules;
            yield return null; yield return null;

            // A furnished house, and one cat on a real expedition: the departure shows.
            b.DebugSetFreeBuild(true);
            int plot = 0;
            foreach (var (def, c, r) in GameBootstrap.SampleLayout)
            {
                var op = b.BuyModule(def, c, r);
                if (op.ok) game.Furnish(Rallefen.Core.PlotLogic.Module(S, op.id), plot++);
            }
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            b.DebugSetFreeBuild(false);
            for (int i = 0; i < 3; i++) yield return null;

            capturing = true;
            Log("street available: " + (game.Street != null && game.Street.Available));

            // A cat qualifies only if its station resolves to an item whose profession is
            // Exploration. Cats with no station or an unresolved station are skipped, and with
            // none the whole expedition section is skipped.
            var explorer = S.cats.FirstOrDefault(c =>
                c.stationId != null && R.Item(Rallefen.Core.PlotLogic.FindItemModule(S, c.stationId, out var st) != null ? st.def : null)?.profession == Rallefen.Core.Profession.Exploration);

            if (explorer != null)
            {
                var agent = game.Crowd.Get(explorer.id);
                Log("expedition: " + b.StartExpedition(explorer.id, 1, new string[0]).message);

                // Close on the cat, walking out through the patio.
                game.Rig.FocusCat(agent.go.transform);
                game.Rig.distance = 6f;
                // leaving is compared against raw 5 and 6 here, and against CatCrowd.Dep values
                // below. Every wait is capped at 2400 frames so a cat that never reaches the state
                // cannot hang the run.
                for (int i = 0; i < 2400 && agent.leaving != 5; i++) yield return Capture();
                yield return Frames(60);
                yield return Still("s1-sale-al-patio");

                // The taxi arrives: call, the sign, boarding.
                for (int i = 0; i < 2400 && agent.leaving != 6; i++) yield return Capture();
                yield return Frames(30);
                yield return Still("s2-llama-taxi");

                // Follow the car itself so the shots show it leaving.
                game.Rig.follow = null;
                // The camera stops following the cat and parks where it boards, so the car driving
                // off stays in frame instead of being chased.
                game.Rig.target = agent.go.transform.position + new Vector3(0, 0.6f, 0.8f);
                game.Rig.distance = 9f; game.Rig.pitch = 16f;
                for (int i = 0; i < 2400 && agent.leaving != (int)CatCrowd.Dep.Inside; i++) yield return Capture();
                yield return Frames(20);
                yield return Still("s3-sube-al-taxi");
                for (int i = 0; i < 600 && agent.leaving != (int)CatCrowd.Dep.Driving; i++) yield return Capture();
                yield return Frames(45);
                yield return Still("s4-taxi-se-va");
                Log("left: leaving " + agent.leaving);

                // Fast-forward the return: the trip is time, so end it and watch the car
                // come back to the kerb.
                yield return Frames(200);
                // Setting the end to the current game hour makes the expedition due now, so the
                // return plays without waiting out the trip.
                explorer.expedition.endsAt = S.gameHours;
                CatCrowd.Agent back = null;
                // The agent for the returning cat can be a different object from the one that
                // left, so it is fetched again every frame. It is only accepted once it is in the
                // Brought state, and the poll gives up after 900 frames.
                for (int i = 0; i < 900 && back == null; i++) { back = game.Crowd.Get(explorer.id); if (back != null && back.leaving != (int)CatCrowd.Dep.Brought) back = null; yield return Capture(); }
                Log("riding home: " + (back != null));
                // If no returning agent turned up, back stays null and each of these loops ends at
                // once, so the remaining stills are still taken.
                for (int i = 0; i < 2400 && back != null && back.leaving == (int)CatCrowd.Dep.Brought; i++) yield return Capture();
                yield return Frames(15);
                yield return Still("s5-baja-del-taxi");
                for (int i = 0; i < 900 && back != null && back.leaving == (int)CatCrowd.Dep.Landing; i++) yield return Capture();
                yield return Frames(60);
                yield return Still("s6-camina-a-casa");
                for (int i = 0; i < 1500 && back != null && back.leaving != (int)CatCrowd.Dep.No; i++) yield return Capture();
                Log("home: leaving " + (back?.leaving ?? -1) + ", room " + (back?.room ?? "-"));
            }

            // The board with its visitor on it (s7-s9).
            var board = game.View.EnvOrderBoard;
            if (board != null)
            {
                game.Rig.follow = null;
                game.Rig.target = board.position + new Vector3(0, 1.2f, -1.2f);
                game.Rig.distance = 8f; game.Rig.pitch = 12f;
                game.Street.DemoBoard();
                yield return Frames(150);
                yield return Still("s7-gato-al-tablon");
                for (int i = 0; i < 1500 && game.Street.DemoVisitorPhase != 2; i++) yield return Capture();
                yield return Frames(60);
                yield return Still("s8-taburete-martillo");
                yield return Frames(70);
                yield return Still("s9-notas-nuevas");
                for (int i = 0; i < 600 && game.Street.DemoVisitorPhase == 2; i++) yield return Capture();
                yield return Frames(120);
                Log("board cat phase: " + game.Street.DemoVisitorPhase);
            }

            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }

        /// <summary>Captures until the check holds; gives up after maxFrames so a demo
        /// can never hang a session.</summary>
        IEnumerator Until(System.Func<bool> done, int maxFrames)
        {
            // The check runs before each capture, so a condition already true costs no frames.
            for (int i = 0; i < maxFrames && !done(); i++) yield return Capture();
        }

        /// <summary>Drags the cut line across the sobre the way a person would, capturing
        /// every step, with a still halfway through when one is named.</summary>
        IEnumerator DemoCut(string still)
        {
            var packs = game.Packs;
            yield return Until(() => packs.Current == PackOpening.Phase.Cut, 120);
            yield return Frames(20);
            var (a, b) = packs.DemoCutLine();
            // 42 steps plus the endpoint makes 43 captured frames per cut. The halfway still below
            // depends on this value being even.
            const int steps = 42;
            for (int i = 0; i <= steps; i++)
            {
                // t runs from -0.06 to 1.06, so the drag starts and ends 6% past each end of the
                // cut line and crosses the whole line. With 42 steps there are 43 positions, and i
                // == 21 is exactly halfway.
                float t = Mathf.Lerp(-0.06f, 1.06f, i / (float)steps);
                // The sine adds a wobble of 2% of the screen height, about 21.6 px at 1080 rows.
                // The 0.6 rad step per frame makes the drag look hand-made rather than
                // ruler-straight.
                packs.DemoMouse = Vector2.Lerp(a, b, t) + Vector2.up * Mathf.Sin(i * 0.6f) * Screen.height * 0.02f;
                yield return Capture();
                if (still != null && i == 21) yield return Still(still);
            }
            // Clearing the override returns the pack to the real pointer, so later ceremonies that
            // are not demoed read the mouse again.
            packs.DemoMouse = null;   // back to the real pointer
        }

        /// <summary>Boots the scene, opens the shop page, buys one sobre and walks every
        /// phase of the ceremony, stills under the same names as the .docx.</summary>
        IEnumerator RunPacks()
        {
            var b = game.Backend; var S = game.State; var R = game.Rules;
            var packs = game.Packs;
            yield return null; yield return null;

            b.DebugSetFreeBuild(true);
            int plot = 0;
            foreach (var (def, c, r) in GameBootstrap.SampleLayout)
            {
                var op = b.BuyModule(def, c, r);
                if (op.ok) game.Furnish(Rallefen.Core.PlotLogic.Module(S, op.id), plot++);
            }
            b.DebugSetFreeBuild(false);
            b.DebugAddCookies(20000);
            FillHouse(40);
            game.AssignIdleCats();
            // Friends are cleared so nothing from the friends list appears on the captured pages.
            S.friends.Clear();

            capturing = true;
            game.Interaction.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(30);

            // The shop page, before anything moves. (u160)
            game.Hud.Open(HudWindow.Shop);
            yield return Frames(30);
            yield return Still("160-tienda-sobres");

            // Buy the one actually demoed, then walk the whole ceremony. (u161-u169)
            Log("buy 1: " + packs.Buy(1));
            yield return Until(() => packs.Current == PackOpening.Phase.Cut, 120);
            yield return Frames(25);
            yield return Still("161-sobre-instrucciones");

            yield return DemoCut("162-cortando");

            // Each phase of the ceremony, with the frames it gets before its still.
            var frames = new (PackOpening.Phase, int wait, string name)[]
            {
                (PackOpening.Phase.Opening, 10, "163-se-abre"),
                (PackOpening.Phase.Rise, 16, "164-carta-sale"),
                (PackOpening.Phase.Reveal, 14, "165-se-revela"),
                (PackOpening.Phase.Cat, 34, "166-gato-3d"),
                (PackOpening.Phase.Saved, 14, "167-carta-2d"),
                (PackOpening.Phase.Fly, 9, "168-al-libro"),
            };
            foreach (var (phase, wait, name) in frames)
            {
                // The wait also ends when the ceremony goes inactive, so a phase that never comes
                // does not stall for the full 300 frames. The loop then stops instead of taking
                // stills of nothing.
                yield return Until(() => packs.Current == phase || !packs.Active, 300);
                if (!packs.Active) { Log("ended before " + phase); break; }
                yield return Frames(wait);
                yield return Still(name);
            }
            yield return Until(() => !packs.Active, 200);
            yield return Frames(30);
            yield return Still("169-toast-libro");

            // One gato raro y uno legendario.
            // Shown directly: a random roll might not produce either tier.
            var art = Resources.Load<CatArt>("Cats/CatArt");
            foreach (var rarity in new[] { Rallefen.Core.Rarity.Rara, Rallefen.Core.Rarity.Legendaria })
            {
                var pool = R.cats.Where(c => c.rarity == rarity).ToList();
                // Prefer a cat of this tier that has a 3D model in CatArt, so the 3D still shows
                // one. Otherwise take the first cat of the tier.
                var def = pool.FirstOrDefault(c => art != null && art.Find(c.number)?.model != null) ?? pool[0];
                // The cat is added to the state before Show, so the card has a real instance
                // behind it. The rare cat is female and the legendary one male, fixed so the
                // stills are repeatable.
                var cat = new Rallefen.Core.CatInstance { id = S.NewId("c"), def = def.id, sex = rarity == Rallefen.Core.Rarity.Rara ? Rallefen.Core.Sex.Female : Rallefen.Core.Sex.Male };
                S.cats.Add(cat);
                packs.Show(new Rallefen.Core.PackResult { cat = def, sex = cat.sex }, cat);
                yield return DemoCut(null);
                string name = rarity == Rallefen.Core.Rarity.Rara ? "raro" : "legendario";
                yield return Until(() => packs.Current == PackOpening.Phase.Reveal || !packs.Active, 300);
                yield return Frames(16);
                yield return Still("170-" + name + "-revela");
                // Saved is accepted as well as Cat, so the wait does not run to its limit if the
                // ceremony moves past Cat before this check sees it.
                yield return Until(() => packs.Current == PackOpening.Phase.Cat || packs.Current == PackOpening.Phase.Saved || !packs.Active, 300);
                yield return Frames(34);
                yield return Still("171-" + name + "-gato-3d");
                yield return Until(() => packs.Current == PackOpening.Phase.Saved || !packs.Active, 300);
                yield return Frames(14);
                yield return Still("172-" + name + "-carta-2d");
                yield return Until(() => !packs.Active, 200);
                Log($"{name}: {def.name} (#{def.number}), model {art != null && art.Find(def.number)?.model != null}");
            }

            // Ten at once, and the whole batch opened by pressing the button. (u173-u174)
            game.Hud.Open(HudWindow.Shop);
            yield return Frames(10);
            Log("buy 10: " + packs.Buy(10));
            yield return Until(() => packs.Current == PackOpening.Phase.Cut, 120);
            yield return Frames(20);
            yield return Still("173-diez-sobres");
            // SkipAll opens the rest of the ten-pack batch at once, the way the button does. The
            // wait after it allows up to 300 frames for the ceremony to finish.
            packs.SkipAll();
            yield return Until(() => !packs.Active, 300);
            yield return Frames(40);
            yield return Still("174-abrir-todos");

            Log("end: frames " + frame + ", cats " + S.cats.Count);
            capturing = false;
            Application.Quit();
        }

        /// <summary>The first piece of a def in a room, by position.</summary>
        Rallefen.Core.ItemInstance Find(string def) =>
            game.State.modules.Where(m => m.def != "lobby" && m.def != "ventilation_post" && m.def != "bridge")
                .SelectMany(m => m.items).Where(i => i.def == def).OrderBy(i => i.pos.x).ThenBy(i => i.pos.y).First();

        IEnumerator Station(string def, int tier, string still, params string[] recipes)
        {
            var station = Find(def);
            game.Interaction.SelectStation(station.id);
            game.Interaction.FocusRoom();
            game.Hud.DemoStationTier(tier);
            yield return Frames(35);
            foreach (var recipe in recipes)
            {
                var op = game.Backend.QueueRecipe(station.id, recipe);
                Log($"{def} queue {recipe}: {op.ok} {op.message}");
                game.Hud.Toast(op.message);
                // Six frames between queue calls give each result toast time to show before the
                // next one arrives.
                yield return Frames(6);
            }
            yield return Frames(35);
            yield return Still(still);
        }

        /// <summary>
        /// Header menu, the way a player finds it: age gate on a first start, then the
        /// title, then the option tabs, credits, pause, and the HUD scale. Every screenshot
        /// sits in a running game (the dim, the pause line) rather than on a loading
        /// screen (u142).
        /// </summary>
        IEnumerator RunMenu()
        {
            var b = game.Backend; var S = game.State;
            var hud = game.Hud;
            yield return null; yield return null;

            // A house to know: every page has something written on it.
            b.DebugSetFreeBuild(true);
            int plot = 0;
            foreach (var (def, c, r) in GameBootstrap.SampleLayout)
            {
                var op = b.BuyModule(def, c, r);
                if (op.ok) game.Furnish(Rallefen.Core.PlotLogic.Module(S, op.id), plot++);
            }
            b.DebugSetFreeBuild(false);
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            S.friends.Clear();
            // Every priced wallpaper at once, whatever the story unlocked, so the Estilos
            // tab shows what can be bought without playing to get there.
            var every = new[] { "floral", "stripes", "dots", "panels", "wood", "brick" };
            // Wallpapers are dealt round-robin by module index, so with 8 modules the last two get
            // floral and stripes again. The rebuild is needed so the view shows the new walls.
            for (int i = 0; i < S.modules.Count; i++) S.modules[i].wallStyle = every[i % every.Length];
            game.View.ForceRebuild();

            capturing = true;
            game.Interaction.FocusHouse();
            game.Rig.SnapNow();

            // Age gate first.
            hud.OpenMenu(MenuScreen.AgeGate);
            yield return Frames(70);
            yield return Still("140-edad-vacia");

            // Filled in one part at a time, the way people type a date of birth.
            hud.DemoAgeDate("14", "03", "");
            yield return Frames(12);
            hud.DemoAgeDate("14", "03", "1996");
            yield return Frames(40);
            yield return Still("141-edad-fecha");
            // The age is confirmed and the date fields cleared before the title, so the gate does
            // not come back and the typed date is not left on the page.
            GameSettings.SetAge(true);
            hud.DemoAgeDate("", "", "");

            hud.OpenMenu(MenuScreen.Title);
            yield return Frames(150);
            yield return Still("142-titulo");

            // Options, tab by tab, one change moved for real where it shows.
            hud.OpenMenu(MenuScreen.Options);
            hud.DemoOptionsTab(OptTab.Audio);
            yield return Frames(30);

            // Twenty applied steps from 0.80 down to 0.45. Dividing by 19 makes the last step land
            // exactly on 0.45, and each step is captured so the slider is seen moving.
            for (int i = 0; i < 20; i++) { GameSettings.Voices = Mathf.Lerp(0.80f, 0.45f, i / 19f); GameSettings.Apply(); yield return Capture(); }
            game.Audio.Preview();
            yield return Frames(30);
            yield return Still("143-opciones-sonido");

            hud.DemoOptionsTab(OptTab.Video);
            yield return Frames(30);
            yield return Still("144-opciones-pantalla");

            // Changed and changed back, on camera: the change is real while the page is open.
            GameSettings.Bloom = false;
            GameSettings.Brightness = 0.30f;
            GameSettings.Apply();
            yield return Frames(30);
            GameSettings.Bloom = true;
            GameSettings.Brightness = 0f;
            GameSettings.Apply();

            hud.DemoOptionsTab(OptTab.Controls);
            yield return Frames(30);
            yield return Still("145-opciones-controles");

            // Rebinding one key: waiting for it first (u146), then Bag moved onto B (u147),
            // then put back by the defaults.
            hud.DemoRebind(GameAction.Bag);
            yield return Frames(30);
            yield return Still("146-pulsa-una-tecla");
            hud.DemoBind(GameAction.Bag, UnityEngine.InputSystem.Key.B);
            yield return Frames(40);
            yield return Still("147-tecla-cambiada");
            Log("keys: bag " + GameSettings.KeyName(GameSettings.KeyOf(GameAction.Bag)) +
                ", build " + GameSettings.KeyName(GameSettings.KeyOf(GameAction.Build)));
            // This puts Bag back on its default key after it was moved to B, so the later pages
            // and the log of the next run start from the defaults.
            GameSettings.ResetKeys();

            // Contenido (u148).
            hud.DemoOptionsTab(OptTab.Content);
            yield return Frames(30);
            yield return Still("148-opciones-contenido");

            // The same page for another age (u149), set back before the page closes.
            GameSettings.Adult = false;
            yield return Frames(30);
            yield return Still("149-contenido-otra-edad");
            // Adult is set back before leaving the page, as the comment above says, so the credits
            // and pause stills use the adult settings.
            GameSettings.Adult = true;
            hud.DemoBack();
            yield return Frames(30);

            hud.OpenMenu(MenuScreen.Credits);
            yield return Frames(40);
            yield return Still("150-creditos");
            hud.DemoBack();
            yield return Frames(30);

            // Pause, opened from the game: the running scene behind and the line kept.
            hud.DemoClose();
            yield return Frames(90);
            hud.OpenMenu(MenuScreen.Pause);
            yield return Frames(50);
            yield return Still("151-pausa");

            // HUD scale (u152): one control reaches every page and the play HUD.
            hud.DemoClose();
            GameSettings.UiScale = 1.3f;
            yield return Frames(50);
            yield return Still("152-hud-125");
            GameSettings.UiScale = 1f;
            yield return Frames(30);

            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }

        /// <summary>Stills with two variants running side by side on empty sections: the
        /// age page (u148, opcional/obligatorio), random text (u13, agrupado), station
        /// resolution (u4). Nothing interacts with them.</summary>
        IEnumerator RunVariants()
        {
            var b = game.Backend; var S = game.State;
            var hud = game.Hud;
            yield return null; yield return null;
            b.DebugSetFreeBuild(true);
            // A station to change resolution on, and a house behind the page.
            int plot = 0;
            foreach (var (def, c, r) in GameBootstrap.SampleLayout)
            {
                var op = b.BuyModule(def, c, r);
                if (op.ok) game.Furnish(Rallefen.Core.PlotLogic.Module(S, op.id), plot++);
            }
            b.DebugSetFreeBuild(false);
            b.DebugAddCookies(20000);
            FillHouse();
            game.AssignIdleCats();
            S.friends.Clear();
            capturing = true;
            game.Interaction.FocusHouse();
            game.Rig.SnapNow();
            yield return Frames(30);

            // u148: clicking a tab swaps the page and nothing else moves; opcional and
            // obligatorio shown together, plus the obligatorio toggle's own look.
            GameSettings.SetAge(true);
            hud.OpenMenu(MenuScreen.Title);
            yield return Frames(10);
            hud.DemoOptionsTab(OptTab.Content);
            yield return Frames(30);
            yield return Still("148-variante-opcional");

            GameSettings.Adult = false;
            yield return Frames(30);
            yield return Still("148-variante-obligatorio");
            GameSettings.Adult = true;
            hud.CloseMenu();
            yield return Frames(20);

            // u13: building time is random text; every option on its own camera.
            yield return Station("prep", 0, "13-burbuja-estacion-prep-miga-vainilla",
                "prep_cookies", "prep_cookies", "prep_cookies", "prep_cookies", "prep_cookies");
            yield return Station("prep", 0, "13-burbuja-estacion-prep-miga-chocolate",
                "prep_chocolate_cookies", "prep_chocolate_cookies", "prep_chocolate_cookies", "prep_chocolate_cookies", "prep_chocolate_cookies");

            // u4: clicking a station lands it in the window that fits it best.
            Rallefen.Core.ItemInstance Find(string def) => S.modules.Where(m => m.def != "lobby" && m.def != "ventilation_post" && m.def != "bridge" && m.def != "entry_patio")
                .SelectMany(m => m.items).Where(i => i.def == def).OrderBy(i => i.pos.x).ThenBy(i => i.pos.y).First();
            yield return Tier4(Find("batches"), "19-resolucion-estacion-factor-medio-exterior");
            // This picks the first item in a non-lobby module that is itself the first-by-position
            // piece of its own def, meaning one station per def.
            yield return Tier4(System.Linq.Enumerable.First(S.modules.Where(m => m.def != "lobby").SelectMany(m => m.items), i => Find(i.def).id == i.id), "19-resolucion-estacion-factor-medio-interior");

            Log("end: frames " + frame);
            capturing = false;
            Application.Quit();
        }
    }
}
