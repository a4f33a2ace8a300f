using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// The house's living cats: one agent for each cat of the state that is in the house. An
    /// agent walks between rooms along the house's links, plays its act at the items the state
    /// sends it to, and shows what the state says of its cat. The backend keeps every rule; the
    /// crowd only puts the cats where the state has them and animates what happened.
    /// </summary>
    public sealed class CatCrowd : MonoBehaviour
    {
        /// <summary>
        /// A cat's way out to a trip and back in. The numbers are the ones the demo tours read.
        /// </summary>
        public enum Dep
        {
            No = 0,         // at home
            Lobby = 1,      // walking through the house to the front door
            Driving = 4,    // the taxi has driven off with it
            Patio = 5,      // out through the alley to the kerb
            Hailing = 6,    // at the kerb, calling its taxi
            Boarding = 7,   // stepping to the taxi's door
            Brought = 8,    // riding back in the taxi, not shown
            Landing = 9,    // stepping out at the kerb
            Home = 10,      // walking back in to the front door
            Inside = 11,    // sitting in the taxi while its door closes
        }

        /// <summary>One cat in the house: its body, where it is going and what it is doing.</summary>
        public sealed class Agent
        {
            public string id;
            public CatInstance data;
            /// <summary>Its home room, as the state has it.</summary>
            public string moduleId;
            public GameObject go;
            /// <summary>Null when the art has no model for it and it is a plain primitive.</summary>
            public CatLook look;
            /// <summary>The room it stands in now.</summary>
            public string room;
            /// <summary>The room it is walking to; null once there.</summary>
            public string travelTo;
            public readonly List<Vector3> path = new List<Vector3>();
            public int pathIndex;
            /// <summary>The links it has still to cross, and the one it is crossing.</summary>
            public readonly List<Link> rides = new List<Link>();
            public Link riding;
            public bool liftWait;
            /// <summary>Seconds left of its pause or of its act.</summary>
            public float wait;
            /// <summary>Seconds left looking at the camera.</summary>
            public float gaze;
            public string act;
            /// <summary>The talk trigger of its state, for the bubbles.</summary>
            public string bubble;
            /// <summary>A <see cref="Dep"/> value.</summary>
            public int leaving;
            public bool staged, held, flying, fat;
            public bool working, sweep, repair, nap, napping;
            public string stationId, siteId, onBed;
            /// <summary>"meal" or "water" on a meal break.</summary>
            public string snack;
            /// <summary>The kind of mischief it is on its way to do.</summary>
            public string mischief;
            public ItemInstance hungry, potty, playing;
            public DirtSpot accident;
            public Breakdown strike;
            public Agent fight;
            /// <summary>The side of the closed door it pushes at, -1 or +1; 0 when none.</summary>
            public int lockedSide;
            /// <summary>The last mischief time it acted out.</summary>
            public double seenMischief;
            public bool demoPotty, demoNap, demoMeal;
            internal Vector3 velocity;
            internal double ate, drank;
            internal float purr;
        }

        private sealed class Lift
        {
            public float y, dwell;
            public int open = int.MinValue;
        }

        private const float Speed = 1.4f, LiftSpeed = 2.5f, Gravity = 12f, Lane = 0.4f;

        private GameBootstrap game;
        private GameState state;
        private ConstructionEffects effects;
        private readonly List<Agent> agents = new List<Agent>();
        private readonly Dictionary<string, Agent> byId = new Dictionary<string, Agent>();
        private readonly List<Agent> gone = new List<Agent>();
        private readonly HashSet<string> present = new HashSet<string>();
        /// <summary>Kittens waiting hidden for their birth scene to show them.</summary>
        private readonly HashSet<string> awaiting = new HashSet<string>();
        /// <summary>Cats that left on a trip, to be brought back when it ends.</summary>
        private readonly HashSet<string> away = new HashSet<string>();
        private readonly HashSet<string> seenDirt = new HashSet<string>();
        private readonly Dictionary<int, Lift> lifts = new Dictionary<int, Lift>();
        private bool powered;

        private GameState S => game.State;
        private RulesData R => game.Rules;
        private HouseView View => game.View;
        private float CellW => R.plot.cellWidth;
        private float LevelH => R.plot.levelHeight;
        private float Depth => R.plot.cellDepth;

        public CatArt Art { get; private set; }
        /// <summary>How likely a door swinging open knocks over a cat standing behind it.</summary>
        public float knockChance = 0.75f;
        /// <summary>Demo: only this cat is shown; null shows them all.</summary>
        public string DemoSolo { get; set; }
        public bool DemoHideCats { get; set; }

        /// <summary>The agents shown in the house.</summary>
        public IEnumerable<Agent> Agents => agents.Where(a => a.go != null && a.go.activeSelf);
        /// <summary>Every agent, those waiting hidden included.</summary>
        public IEnumerable<Agent> All => agents;
        public int Modelled => agents.Count(a => a.look != null);
        public int Fights => agents.Count(a => a.fight != null) / 2;
        public Vector3? FightAt
        {
            get
            {
                var a = agents.FirstOrDefault(x => x.fight != null);
                return a == null ? (Vector3?)null : (a.go.transform.position + a.fight.go.transform.position) * 0.5f;
            }
        }

        /// <summary>A cat that stays in the house and may stop for a nap or the litter box.</summary>
        public static bool CanRest(CatInstance c) => c.moduleId != null && c.expedition == null && c.pregnancy == null;

        public void Init(GameBootstrap g)
        {
            game = g;
            Art = Resources.Load<CatArt>("Cats/CatArt");
            CatLook.LoadActTables(Art);
            CatLook.LoadScruff(Art != null ? Art.scruffTable : null);
            effects = gameObject.AddComponent<ConstructionEffects>();
            Sync();
        }

        public Agent Get(string catId) => catId != null && byId.TryGetValue(catId, out var a) ? a : null;
        public CatLook Look(string catId) => Get(catId)?.look;
        public string RoomOf(string catId) => Get(catId)?.room;

        /// <summary>The art entry of a cat def, looked up by its id when the def is not at hand.</summary>
        public CatArt.Entry LookEntry(CatDef def, string defId)
        {
            def = def ?? R.Cat(defId);
            return Art != null && def != null ? Art.Find(def.number) : null;
        }

        public Vector3 Position(string catId)
        {
            var a = Get(catId);
            if (a != null) return a.go.transform.position;
            var m = PlotLogic.Module(S, S.cats.Find(c => c.id == catId)?.moduleId);
            return m != null ? Floor(m) : Vector3.zero;
        }

        public Vector3 Facing(string catId) => Get(catId)?.go.transform.forward ?? Vector3.back;

        // ------------------------------------------------------------------ following the state

        private void Update()
        {
            if (game == null || S == null) return;
            float dt = Time.deltaTime;
            Sync();
            Scare();
            Accidents();
            StepLifts(dt);
            foreach (var a in agents) Step(a, dt);
            Drop();
        }

        private void LateUpdate()
        {
            foreach (var a in agents)
                if (a.look != null && a.go != null && a.go.activeSelf) a.look.LateUpdate();
        }

        /// <summary>New cats get a body, cats gone from the house lose theirs.</summary>
        private void Sync()
        {
            if (state != S)
            {
                // A new house (a friend's, or the player's again): its dirt and power are as found.
                state = S;
                foreach (var d in S.dirt) seenDirt.Add(d.id);
                powered = HouseSim.Powered(S);
            }
            present.Clear();
            foreach (var c in S.cats)
            {
                present.Add(c.id);
                var a = Get(c.id);
                if (a != null)
                {
                    a.data = c;
                    // Moved by the backend: it sets off for its new room.
                    if (a.moduleId != c.moduleId && Loose(a) && a.act == null) { Clear(a); Stop(a); }
                    a.moduleId = c.moduleId;
                    continue;
                }
                if (c.moduleId == null) continue;
                // Away on a trip: no body until it is back.
                if (c.expedition != null) { away.Add(c.id); continue; }
                a = Add(c);
                if (away.Remove(c.id)) Return(a);
            }
            foreach (var a in agents)
                if (a.go == null || !present.Contains(a.id) || a.data.moduleId == null && a.leaving == (int)Dep.No)
                    gone.Add(a);
            Drop();
        }

        private Agent Add(CatInstance c)
        {
            var a = new Agent
            {
                id = c.id, data = c, moduleId = c.moduleId, room = c.moduleId,
                seenMischief = c.lastMischiefAt, ate = c.nextMealAt, drank = c.nextDrinkAt,
            };
            a.go = new GameObject("Cat " + c.id);
            a.go.transform.SetParent(transform, false);
            a.go.transform.localScale = Vector3.one * 0.5f;
            // The agent carries the collider that clicks and drags find.
            var box = a.go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -0.4f, 0f);
            box.size = new Vector3(1f, 1.2f, 1.6f);
            a.go.AddComponent<CatTag>().catId = c.id;
            Dress(a, false);
            var m = PlotLogic.Module(S, c.moduleId);
            a.go.transform.SetPositionAndRotation(m != null ? Spot(m) : Vector3.zero, Quaternion.LookRotation(Vector3.back));
            agents.Add(a);
            byId[c.id] = a;
            return a;
        }

        /// <summary>Its body: the model of its card (the kitten model while it grows, the female
        /// close-up body for the breeding scene), else a plain capsule.</summary>
        private void Dress(Agent a, bool closeUp)
        {
            for (int i = a.go.transform.childCount - 1; i >= 0; i--) Destroy(a.go.transform.GetChild(i).gameObject);
            a.look = null;
            a.fat = false; // a new body starts slim; Show sets it again
            var c = a.data;
            var def = R.Cat(c.def);
            var entry = LookEntry(def, c.def);
            bool kitten = c.growingUntil > S.gameHours;
            var body = closeUp && Art != null ? Art.femaleCloseUp : null;
            var card = body != null && body.model != null && def != null ? body.Card(def.number) : null;
            var model = card != null ? body.model
                : kitten && Art != null && Art.kitten != null ? Art.kitten
                : entry?.model;
            if (model != null)
            {
                var skin = card ?? entry;
                a.look = CatLook.Attach(a.go.transform, model,
                    card != null && body.controller != null ? body.controller : Art.controller,
                    c.sex == Sex.Female, kitten, skin?.fur, skin?.eyes, card != null, skin?.body, skin?.glint);
                return;
            }
            // No model for this cat: a capsule lying on its side.
            var prim = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            Destroy(prim.GetComponent<Collider>());
            prim.name = "Body";
            prim.transform.SetParent(a.go.transform, false);
            prim.transform.localPosition = new Vector3(0f, -0.5f, 0f);
            prim.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            prim.transform.localScale = Vector3.one * (kitten ? 0.45f : 0.7f);
            prim.GetComponent<Renderer>().sharedMaterial = Palette.Solid(entry != null ? entry.furColor : Palette.Hex("#e0a060"));
        }

        private void Drop()
        {
            foreach (var a in gone)
            {
                agents.Remove(a);
                byId.Remove(a.id);
                awaiting.Remove(a.id);
                if (a.go != null) Destroy(a.go);
            }
            gone.Clear();
        }

        /// <summary>Can be sent somewhere else: not in a hand, a scene, the air, a taxi, a fight or a lift.</summary>
        private static bool Loose(Agent a) =>
            a.go != null && a.go.activeSelf && !a.held && !a.staged && !a.flying && a.leaving == (int)Dep.No
            && a.fight == null && a.riding == null && !a.liftWait;

        /// <summary>The lights go out: every cat about starts.</summary>
        private void Scare()
        {
            bool now = HouseSim.Powered(S);
            if (powered && !now)
                foreach (var a in agents)
                    if (Loose(a)) { Clear(a); Stop(a); Act(a, "Scared", 1.5f); }
            powered = now;
        }

        /// <summary>New poop in a room: one of its cats did it there.</summary>
        private void Accidents()
        {
            foreach (var spot in S.dirt)
            {
                if (!seenDirt.Add(spot.id) || spot.attack || !HouseView.IsPoop(spot)) continue;
                var a = agents.FirstOrDefault(x => x.room == spot.moduleId && x.moduleId == spot.moduleId
                                                   && Loose(x) && x.act == null && !x.working);
                if (a == null) continue;
                Clear(a);
                Stop(a);
                a.accident = spot;
                GoTo(a, spot.moduleId);
            }
        }

        // ------------------------------------------------------------------ one agent, one frame

        private void Step(Agent a, float dt)
        {
            bool moving = false;
            if (a.held || a.staged) { }
            else if (a.flying) Fly(a, dt);
            else
            {
                if (a.leaving == (int)Dep.No && a.fight == null) Notice(a);
                // The trip was called off before it left the house.
                else if (a.leaving == (int)Dep.Lobby && a.data.expedition == null) { a.leaving = (int)Dep.No; Stop(a); }

                if (a.gaze > 0f) { a.gaze -= dt; Turn(a, ToCamera(a), dt); }
                // A path cleared from outside: plan again from here.
                else if (a.path.Count == 0 && (a.riding != null || a.travelTo != null || a.liftWait)) Stop(a);
                else if (a.act != null)
                {
                    a.wait -= dt;
                    if (a.wait <= 0f)
                    {
                        EndAct(a);
                        if (a.act == null && a.pathIndex >= a.path.Count && a.riding == null
                            && a.leaving == (int)Dep.No && a.fight == null) Decide(a);
                    }
                }
                else if (a.pathIndex < a.path.Count)
                {
                    moving = Walk(a, dt);
                    if (a.pathIndex >= a.path.Count) Reached(a);
                }
                else if (a.riding != null) Ride(a);
                else if (a.leaving != (int)Dep.No) Leave(a, dt);
                else if (a.fight != null) Brawl(a, dt);
                else
                {
                    a.wait -= dt;
                    if (a.wait <= 0f) Decide(a);
                }
            }
            Show(a, moving, dt);
        }

        /// <summary>What the state says happened to its cat since the last frame.</summary>
        private void Notice(Agent a)
        {
            var c = a.data;
            if (c.expedition != null && !a.held && !a.staged) { Depart(a); return; }
            if (c.lastMischiefAt > a.seenMischief)
            {
                a.seenMischief = c.lastMischiefAt;
                Mischief(a);
            }
        }

        /// <summary>The next thing to do, from the state of its cat.</summary>
        private void Decide(Agent a)
        {
            var c = a.data;
            var home = PlotLogic.Module(S, a.moduleId);
            if (home == null) { a.wait = 1f; return; }
            // The room it stood in is gone: it is back in its own.
            if (PlotLogic.Module(S, a.room) == null)
            {
                Stop(a);
                a.room = home.id;
                a.go.transform.position = Spot(home);
            }
            // The house just fed it or gave it a drink: a break at a feeder.
            if (c.nextMealAt != a.ate || c.nextDrinkAt != a.drank)
            {
                bool meal = c.nextMealAt != a.ate && c.missedMeals == 0;
                bool drink = c.nextDrinkAt != a.drank && c.missedDrinks == 0;
                a.ate = c.nextMealAt;
                a.drank = c.nextDrinkAt;
                if (meal || drink) { MealBreak(a, meal ? "meal" : "water"); return; }
            }
            bool rest = Resting(c) || Night() && c.stationId == null && CanRest(c);
            if (a.napping && rest) { a.wait = 6f; return; }
            // The building it worked on is up.
            if (a.siteId != null && PlotLogic.Module(S, a.siteId) is { } site && site.buildHoursLeft <= 0 && site.upgradeHoursLeft <= 0)
                effects.Puff(Floor(site));
            Clear(a);
            if (rest) { Nap(a); return; }
            if (c.stationId != null && Crafting.Present(S, c)) { Work(a); return; }
            if (a.room != a.moduleId) { GoTo(a, a.moduleId); return; }
            // At home with nothing to do: now and then the litter box, otherwise a stroll.
            var box = CanRest(c) && Random.value < 0.15f
                ? home.items.FirstOrDefault(i => Litter.IsBox(R, i) && !Litter.IsFull(R, i)) : null;
            a.potty = box;
            GoTo(a, home.id);
        }

        private bool Resting(CatInstance c) => c.tired && c.restUntil > S.gameHours;

        private bool Night()
        {
            double hour = S.gameHours % 24d;
            return hour >= 22d || hour < 6d;
        }

        /// <summary>At its station, or where its profession takes it: a breakdown to mend, a
        /// building going up, dirt to sweep.</summary>
        private void Work(Agent a)
        {
            var c = a.data;
            var room = PlotLogic.FindItemModule(S, c.stationId, out var station);
            var profession = R.Item(station?.def)?.profession;
            a.stationId = c.stationId;
            var broken = S.breakdowns.OrderBy(b => b.since).FirstOrDefault();
            if (profession == Profession.Cleaner && broken != null && HouseSim.Powered(S))
            {
                a.repair = true;
                GoTo(a, broken.moduleId);
                return;
            }
            // The same site Crafting.Construction works on.
            var site = profession == Profession.Builder && station.queue.Count == 0
                ? S.modules.FirstOrDefault(m => m.buildHoursLeft > 0) ?? S.modules.FirstOrDefault(m => m.upgradeHoursLeft > 0)
                : null;
            if (site != null)
            {
                a.siteId = site.id;
                GoTo(a, SiteRoom(a, site).id);
                return;
            }
            if (profession == Profession.Cleaner && S.dirt.Count > 0)
            {
                a.sweep = true;
                GoTo(a, S.dirt[0].moduleId);
                return;
            }
            GoTo(a, room?.id ?? a.room);
        }

        /// <summary>A site still being built has no way in: its builder works from the nearest room it can reach.</summary>
        private ModuleInstance SiteRoom(Agent a, ModuleInstance site)
        {
            var here = PlotLogic.Module(S, a.room);
            if (here == null || Navigation.Route(R, S, here, site) != null) return site;
            return Navigation.Reachable(R, S, here).Select(id => PlotLogic.Module(S, id))
                       .Where(m => m != null && !Navigation.IsConnector(R, m))
                       .OrderBy(m => (Floor(m) - Floor(site)).sqrMagnitude).FirstOrDefault() ?? here;
        }

        private void Nap(Agent a)
        {
            // The bed with the fewest sleepers: at night they share.
            var bed = PlotLogic.Module(S, a.moduleId)?.items.Where(i => R.Item(i.def)?.need == NeedKind.Energy)
                .OrderBy(i => agents.Count(x => x.onBed == i.id)).FirstOrDefault();
            a.nap = true;
            a.onBed = bed?.id;
            GoTo(a, a.moduleId);
        }

        private void MealBreak(Agent a, string kind)
        {
            Clear(a);
            Stop(a);
            a.snack = kind;
            a.hungry = Feeder(a, kind);
            GoTo(a, a.hungry != null ? PlotLogic.FindItemModule(S, a.hungry.id, out _).id : a.room);
        }

        /// <summary>A bowl for a meal, a water dispenser (else a bowl) for a drink: in its room, its
        /// home, else anywhere built.</summary>
        private ItemInstance Feeder(Agent a, string kind)
        {
            bool Fits(ItemInstance i) => kind == "water" ? R.Item(i.def)?.water == true : Pantry.CapacityOf(R, i) > 0;
            foreach (var id in new[] { a.room, a.moduleId })
                if (PlotLogic.Module(S, id)?.items.FirstOrDefault(Fits) is { } near) return near;
            return S.modules.Where(m => m.buildHoursLeft <= 0).SelectMany(m => m.items).FirstOrDefault(Fits)
                   ?? (kind == "water" ? Feeder(a, "meal") : null);
        }

        /// <summary>The mischief the state says it did: it goes and does it, and the breakdown
        /// strikes when it bites.</summary>
        private void Mischief(Agent a)
        {
            var c = a.data;
            if (c.lastMischief == "gorge")
            {
                // It ate a whole bowl: the bowl it emptied.
                var bowl = PlotLogic.Module(S, c.moduleId)?.items.FirstOrDefault(i => Pantry.CapacityOf(R, i) > 0 && i.servings == 0);
                Clear(a);
                Stop(a);
                a.mischief = c.lastMischief;
                a.hungry = bowl;
                GoTo(a, c.moduleId);
                return;
            }
            var b = S.breakdowns.Find(x => x.cause == a.id && x.kind == c.lastMischief);
            if (b == null) return;
            Clear(a);
            Stop(a);
            a.mischief = b.kind;
            a.strike = b;
            GoTo(a, b.moduleId);
        }

        private void Depart(Agent a)
        {
            Clear(a);
            Stop(a);
            a.leaving = (int)Dep.Lobby;
            var lobby = Navigation.Lobby(S);
            if (lobby == null || !GoTo(a, lobby.id)) Gone(a);
        }

        /// <summary>Off in the taxi, or out of the front door when there is no street: no body until it is back.</summary>
        private void Gone(Agent a)
        {
            a.leaving = (int)Dep.Driving;
            away.Add(a.id);
            gone.Add(a);
        }

        /// <summary>Back from a trip: brought by taxi when the street runs one, else in at the front door.</summary>
        private void Return(Agent a)
        {
            if (game.Street != null && game.Street.Available)
            {
                a.leaving = (int)Dep.Brought;
                game.Street.Bring(a.id);
            }
            else ComeIn(a);
        }

        private void ComeIn(Agent a)
        {
            a.leaving = (int)Dep.No;
            var lobby = Navigation.Lobby(S);
            if (lobby == null) return;
            a.room = lobby.id;
            a.go.transform.position = FrontDoor(lobby);
        }

        /// <summary>Its way out to the taxi and back, one step at a time.</summary>
        private void Leave(Agent a, float dt)
        {
            var lobby = Navigation.Lobby(S);
            switch ((Dep)a.leaving)
            {
                case Dep.Lobby:
                    if (lobby == null) { Gone(a); break; }
                    var door = FrontDoor(lobby);
                    // Not at the door (picked up on the way): it sets off again.
                    if ((a.go.transform.position - door).sqrMagnitude > 0.05f) { if (!GoTo(a, lobby.id)) Gone(a); break; }
                    if (game.Street == null || !game.Street.Available) { Gone(a); break; }
                    SetPath(a, game.Street.PathToStop(door, game.Street.TakePlace()));
                    a.leaving = (int)Dep.Patio;
                    break;
                case Dep.Patio:
                    a.leaving = (int)Dep.Hailing;
                    game.Street.Hail(a.id);
                    break;
                case Dep.Hailing:
                    Turn(a, Vector3.forward, dt);
                    break;
                case Dep.Boarding:
                    a.leaving = (int)Dep.Inside;
                    a.wait = 0.5f;
                    break;
                case Dep.Inside:
                    a.wait -= dt;
                    if (a.wait > 0f) break;
                    game.Street.Done(a.id);
                    Gone(a);
                    break;
                case Dep.Brought:
                    // A trip the street dropped: it comes in at the front door instead.
                    if (!game.Street.Riding(a.id)) ComeIn(a);
                    break;
                case Dep.Landing:
                    a.wait -= dt;
                    if (a.wait > 0f) break;
                    game.Street.Done(a.id);
                    if (lobby == null) { ComeIn(a); break; }
                    SetPath(a, game.Street.PathToDoor(a.go.transform.position, FrontDoor(lobby)));
                    a.leaving = (int)Dep.Home;
                    break;
                case Dep.Home:
                    a.room = lobby?.id ?? a.room;
                    a.leaving = (int)Dep.No;
                    a.wait = 0f;
                    break;
            }
        }

        // ------------------------------------------------------------------ errands

        /// <summary>What it set out to do, cleared.</summary>
        private static void Clear(Agent a)
        {
            a.hungry = a.potty = a.playing = null;
            a.accident = null;
            a.strike = null;
            a.snack = a.mischief = a.onBed = a.stationId = a.siteId = null;
            a.nap = a.napping = a.sweep = a.repair = false;
            a.demoPotty = a.demoNap = a.demoMeal = false;
            a.lockedSide = 0;
        }

        /// <summary>Where it was going and what it was playing, dropped: it stands where it is.</summary>
        private static void Stop(Agent a)
        {
            a.path.Clear();
            a.pathIndex = 0;
            a.rides.Clear();
            a.riding = null;
            a.liftWait = false;
            a.travelTo = null;
            a.act = null;
            a.wait = 0f;
            a.working = false;
        }

        private static void Act(Agent a, string act, float seconds)
        {
            a.act = act;
            a.wait = seconds;
        }

        /// <summary>Sets off for a room along the house's links (doors, stairs, lifts, portals),
        /// then on to the spot of its errand there. False when there is no way.</summary>
        private bool GoTo(Agent a, string roomId)
        {
            a.path.Clear();
            a.pathIndex = 0;
            a.rides.Clear();
            a.riding = null;
            a.liftWait = false;
            a.travelTo = null;
            var here = PlotLogic.Module(S, a.room);
            var there = PlotLogic.Module(S, roomId);
            if (here == null || there == null || here == there)
            {
                NextRide(a);
                return there != null;
            }
            var route = Navigation.Route(R, S, here, there);
            a.travelTo = roomId;
            if (route == null)
            {
                Blocked(a, here);
                return false;
            }
            a.rides.AddRange(route);
            NextRide(a);
            return true;
        }

        /// <summary>No way there: it drops its errand and pushes at a closed door of its room, if it has one.</summary>
        private void Blocked(Agent a, ModuleInstance here)
        {
            Clear(a);
            for (int lv = here.level; lv < here.level + here.height; lv++)
                foreach (int side in new[] { -1, 1 })
                    if (Navigation.DoorNeighbour(R, S, here, side, lv) != null && Navigation.DoorClosed(S, here, side, lv))
                    {
                        a.lockedSide = side;
                        Leg(a, here, DoorSpot(here, side, lv, -1));
                        return;
                    }
            a.path.Add(a.go.transform.position);
        }

        /// <summary>The way to the next link of its route, or to its errand's spot when there is none left.</summary>
        private void NextRide(Agent a)
        {
            var m = PlotLogic.Module(S, a.room);
            a.path.Clear();
            a.pathIndex = 0;
            if (a.rides.Count == 0 || m == null)
            {
                a.rides.Clear();
                a.travelTo = null;
                Leg(a, m, Goal(a));
                return;
            }
            var link = a.rides[0];
            a.rides.RemoveAt(0);
            // One ride up or down the column, however many floors it passes.
            while (link.kind == LinkKind.Elevator && a.rides.Count > 0 && a.rides[0].kind == LinkKind.Elevator)
            {
                link = a.rides[0];
                a.rides.RemoveAt(0);
            }
            a.riding = link;
            if (link.kind == LinkKind.Door)
            {
                Leg(a, m, DoorSpot(m, link.side, link.level, -1));
                a.path.Add(DoorSpot(m, link.side, link.level, 1));
            }
            else if (link.kind == LinkKind.Elevator) Leg(a, m, LiftFront(m, m.level));
            else
            {
                var (near, _) = Portal(m, link.to);
                Leg(a, m, near != null ? ItemAt(near, Spot(m)) : Spot(m));
            }
        }

        /// <summary>The end of a leg on a link: through the door, into the lift, through the portal.</summary>
        private void Ride(Agent a)
        {
            var link = a.riding;
            if (link.kind == LinkKind.Elevator)
            {
                if (a.room == link.to.id) { a.riding = null; NextRide(a); }
                else if (!a.liftWait && !InCabin(a)) a.liftWait = true;
                return;
            }
            if (link.kind == LinkKind.Portal)
            {
                var (_, far) = Portal(PlotLogic.Module(S, a.room), link.to);
                if (far != null) a.go.transform.position = ItemAt(far, a.go.transform.position);
            }
            a.room = link.to.id;
            a.riding = null;
            NextRide(a);
        }

        private void Reached(Agent a)
        {
            if (a.riding != null) Ride(a);
            else if (a.leaving != (int)Dep.No) Leave(a, 0f);
            else if (a.fight == null) Arrive(a);
        }

        /// <summary>At the spot of its errand: the act that goes with it.</summary>
        private void Arrive(Agent a)
        {
            if (a.lockedSide != 0)
            {
                Act(a, "PushDoor", 2.5f);
                Face(a, Vector3.right * a.lockedSide);
                var m = PlotLogic.Module(S, a.room);
                if (m != null) View.RattleDoor(m, a.lockedSide, 2.5f);
                return;
            }
            var item = a.hungry ?? a.potty ?? a.playing;
            if (item == null && a.onBed != null) PlotLogic.FindItemModule(S, a.onBed, out item);
            if (item != null) Face(a, ItemAt(item, a.go.transform.position) - a.go.transform.position);

            if (a.strike != null)
            {
                Face(a, Vector3.forward);
                Act(a, a.strike.kind == Breakdowns.Cable ? "BiteCable" : "BreakPipe", 1.6f);
            }
            else if (a.mischief == "gorge") Act(a, "Gorge", 2.5f);
            else if (a.potty != null || a.accident != null || a.demoPotty) Act(a, "Poop", 3f);
            else if (a.snack != null) Act(a, a.snack == "water" ? "Drink" : "Eat", 3f);
            else if (a.playing != null)
                Act(a, R.Item(a.playing.def)?.need == NeedKind.Hygiene ? (a.playing.def == "shower" ? "Shower" : "Bath") : "Scratch", 4f);
            else if (a.nap) { a.napping = true; a.wait = 6f; }
            else if (a.repair) { Face(a, Vector3.forward); Act(a, "Repair", 3f); }
            else if (a.sweep || a.siteId != null || a.stationId != null)
            {
                // No work in the dark or without power, as the house sim has it.
                a.working = HouseSim.Powered(S) && !Breakdowns.Dark(S, PlotLogic.Module(S, a.room));
                a.wait = 5f;
                if (a.sweep || a.siteId != null) return;
                // At its station, facing it.
                if (View.StationStand(a.stationId, out _, out var facing, out _)) Face(a, facing);
                else if (PlotLogic.FindItemModule(S, a.stationId, out var station) != null)
                    Face(a, ItemAt(station, a.go.transform.position) - a.go.transform.position);
            }
            else a.wait = Random.Range(2f, 6f);
        }

        /// <summary>The act is over: what it leaves done.</summary>
        private void EndAct(Agent a)
        {
            string act = a.act;
            a.act = null;
            switch (act)
            {
                case "BiteCable":
                case "BreakPipe":
                    if (a.strike != null) View.StrikeBreakdown(a.strike.moduleId, a.strike.kind);
                    a.mischief = null;
                    a.strike = null;
                    break;
                case "Gorge":
                    a.mischief = null;
                    a.hungry = null;
                    break;
                case "Eat":
                case "Drink":
                    a.snack = null;
                    a.hungry = null;
                    a.demoMeal = false;
                    break;
                case "Poop":
                    a.potty = null;
                    a.accident = null;
                    a.demoPotty = false;
                    break;
                case "Bath":
                case "Shower":
                    if (a.playing != null) game.Backend.Bathe(a.id, a.playing.id);
                    Act(a, "ShakeDry", 1.2f);
                    break;
                case "ShakeDry":
                    a.playing = null;
                    break;
                case "Scratch":
                    if (a.playing != null) game.Backend.PlayAt(a.id, a.playing.id);
                    a.playing = null;
                    break;
                case "Repair":
                    a.repair = false;
                    break;
                case "PushDoor":
                    a.lockedSide = 0;
                    a.travelTo = null;
                    break;
            }
        }

        /// <summary>The spot of its errand, in the room it has reached.</summary>
        private Vector3 Goal(Agent a)
        {
            var here = PlotLogic.Module(S, a.room);
            var at = a.go.transform.position;
            if (here == null) return at;
            if (a.leaving == (int)Dep.Lobby) return FrontDoor(here);
            if (a.strike != null) return BreakSpot(a.strike, at);
            if (a.hungry != null) return UseSpot(a.hungry, at);
            if (a.potty != null) return ItemAt(a.potty, at);
            if (a.playing != null)
                return R.Item(a.playing.def)?.need == NeedKind.Hygiene ? ItemAt(a.playing, at) : UseSpot(a.playing, at);
            if (a.onBed != null && PlotLogic.FindItemModule(S, a.onBed, out var bed) != null)
                return ItemAt(bed, at) + new Vector3(Random.Range(-0.15f, 0.15f), 0f, Random.Range(-0.1f, 0.1f));
            if (a.accident != null) return Square(a.accident, at);
            if (a.repair && S.breakdowns.OrderBy(b => b.since).FirstOrDefault() is { } broken) return BreakSpot(broken, at);
            if (a.sweep && S.dirt.Count > 0) return Square(S.dirt[0], at);
            if (a.siteId != null && PlotLogic.Module(S, a.siteId) is { } site)
            {
                if (site == here) return Floor(site);
                // From the next room: as near the site as its walls let it.
                float left = here.x * CellW + 0.6f, right = (here.x + here.width) * CellW - 0.6f;
                return new Vector3(Mathf.Clamp(Floor(site).x, left, right), here.level * LevelH + 0.5f, Depth * 0.5f);
            }
            if (a.stationId != null)
            {
                var m = PlotLogic.FindItemModule(S, a.stationId, out var station);
                if (m == null) return Spot(here);
                if (View.StationStand(a.stationId, out var stand, out _, out _))
                    return new Vector3(stand.x, m.level * LevelH + 0.5f, stand.z);
                return UseSpot(station, at);
            }
            return Spot(here);
        }

        // ------------------------------------------------------------------ moving

        private bool Walk(Agent a, float dt)
        {
            var t = a.go.transform;
            Vector3 p = t.position, to = a.path[a.pathIndex];
            // A step over a room's edge may pass a door: it swings, and may knock over a cat behind it.
            if (Mathf.Floor(p.x / CellW) != Mathf.Floor(to.x / CellW)
                && View.PassDoor(p, to, out var doorAt, out var swing, out var opened) && opened)
                Knock(a, doorAt, swing);
            var d = to - p;
            float step = Speed * dt;
            if (d.magnitude <= step) { t.position = to; a.pathIndex++; }
            else t.position = p + d.normalized * step;
            if (d.magnitude > 0.05f) a.working = false;
            Turn(a, d, dt);
            return d.sqrMagnitude > 1e-6f;
        }

        private static void SetPath(Agent a, IEnumerable<Vector3> points)
        {
            a.path.Clear();
            a.path.AddRange(points);
            a.pathIndex = 0;
        }

        /// <summary>The way to a point of a room. A stair room is climbed by its flight, round the
        /// steps below and along the gallery above.</summary>
        private void Leg(Agent a, ModuleInstance m, Vector3 to)
        {
            if (m != null && Navigation.IsStairs(R, m))
            {
                float o = m.x * CellW, low = m.level * LevelH + 0.5f, mid = low + LevelH * 0.5f;
                var from = a.path.Count > 0 ? a.path[a.path.Count - 1] : a.go.transform.position;
                var foot = new Vector3(o + HouseView.StairX0 - 0.3f, low, (HouseView.StairZ0 + HouseView.StairZ1) * 0.5f);
                var head = new Vector3(o + HouseView.StairX1 + 0.3f, low + LevelH, foot.z);
                if (from.y > mid != to.y > mid)
                {
                    var first = from.y > mid ? head : foot;
                    var second = from.y > mid ? foot : head;
                    Round(a, o, from, first, from.y > mid);
                    a.path.Add(first);
                    a.path.Add(second);
                    from = second;
                }
                Round(a, o, from, to, from.y > mid);
            }
            a.path.Add(to);
        }

        /// <summary>Round the steps (below) or the stairwell (above) when the straight line would cross them.</summary>
        private void Round(Agent a, float o, Vector3 from, Vector3 to, bool upper)
        {
            float x0 = o + HouseView.StairX0, x1 = o + HouseView.StairX1;
            if (Mathf.Max(from.x, to.x) <= x0 || Mathf.Min(from.x, to.x) >= x1) return;
            bool clear = upper
                ? from.z > HouseView.GalleryZ0 && to.z > HouseView.GalleryZ0
                : from.z < HouseView.StairZ0 && to.z < HouseView.StairZ0 || from.z > HouseView.StairZ1 && to.z > HouseView.StairZ1;
            if (clear) return;
            float lane = upper ? (HouseView.GalleryZ0 + Depth) * 0.5f : HouseView.StairZ0 * 0.5f;
            a.path.Add(new Vector3(from.x, from.y, lane));
            a.path.Add(new Vector3(to.x, to.y, lane));
        }

        private static void Turn(Agent a, Vector3 dir, float dt)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-4f) return;
            var t = a.go.transform;
            t.rotation = Quaternion.Slerp(t.rotation, Quaternion.LookRotation(dir.normalized), Mathf.Clamp01(10f * dt));
        }

        private static void Face(Agent a, Vector3 dir)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude > 1e-4f) a.go.transform.rotation = Quaternion.LookRotation(dir.normalized);
        }

        private Vector3 ToCamera(Agent a)
        {
            var cam = game.Rig != null ? game.Rig.Camera : null;
            return cam != null ? cam.transform.position - a.go.transform.position : Vector3.back;
        }

        /// <summary>Thrown, dropped or knocked over: it falls, bumps off the walls and lands on its floor.</summary>
        private void Fly(Agent a, float dt)
        {
            var t = a.go.transform;
            a.velocity.y -= Gravity * dt;
            var p = t.position + a.velocity * dt;
            var m = PlotLogic.Module(S, a.room);
            float floor = 0.5f;
            if (m != null)
            {
                float left = m.x * CellW + 0.4f, right = (m.x + m.width) * CellW - 0.4f;
                // The walls stop it and take most of its speed.
                if (p.x < left || p.x > right) { p.x = Mathf.Clamp(p.x, left, right); a.velocity.x *= -0.3f; }
                if (p.z < 0.5f || p.z > Depth - 0.5f) { p.z = Mathf.Clamp(p.z, 0.5f, Depth - 0.5f); a.velocity.z *= -0.3f; }
                int level = Mathf.Clamp(Mathf.FloorToInt((t.position.y - 0.5f) / LevelH + 0.01f), m.level, m.level + m.height - 1);
                floor = level * LevelH + 0.5f;
            }
            if (p.y <= floor && a.velocity.y <= 0f)
            {
                p.y = floor;
                a.flying = false;
                a.velocity = Vector3.zero;
                a.look?.Landed();
                if (a.act == null) Act(a, "Land", 0.8f);
                else a.wait = 1.5f;
            }
            t.position = p;
        }

        /// <summary>A door swung open by a walker knocks over the cats standing just behind it.</summary>
        private void Knock(Agent walker, Vector3 doorAt, float swing)
        {
            foreach (var b in agents)
            {
                if (b == walker || !Loose(b) || b.act == "Knocked") continue;
                var p = b.go.transform.position;
                float past = (p.x - doorAt.x) * swing;
                if (past <= 0f || past > 1.2f || Mathf.Abs(p.z - doorAt.z) > 1.2f || Mathf.Abs(p.y - 0.5f - doorAt.y) > 0.6f) continue;
                if (Random.value >= knockChance) continue;
                Clear(b);
                Stop(b);
                b.act = "Knocked";
                b.velocity = new Vector3(swing * 2.5f, 3.5f, -1f);
                b.flying = true;
            }
        }

        /// <summary>The lifts: each column's cabin goes to the floor of whoever is inside, else of
        /// whoever waits, opens there a moment, and takes the waiting cats in.</summary>
        private void StepLifts(float dt)
        {
            foreach (var a in agents)
                if (a.riding != null && a.riding.kind == LinkKind.Elevator && a.liftWait && !lifts.ContainsKey(a.riding.to.x))
                    lifts[a.riding.to.x] = new Lift { y = (PlotLogic.Module(S, a.room)?.level ?? 0) * LevelH };
            foreach (var kv in lifts)
            {
                int column = kv.Key;
                var lift = kv.Value;
                Agent rider = null, waiter = null;
                foreach (var a in agents)
                {
                    if (!InColumn(a, column)) continue;
                    if (rider == null && InCabin(a)) rider = a;
                    else if (waiter == null && a.liftWait) waiter = a;
                }
                if (rider == null && waiter == null) continue;
                int floor = rider != null ? rider.riding.to.level : PlotLogic.Module(S, waiter.room)?.level ?? 0;
                if (lift.dwell > 0f) lift.dwell -= dt;
                else if (Mathf.Abs(lift.y - floor * LevelH) > 0.01f)
                {
                    lift.open = int.MinValue;
                    lift.y = Mathf.MoveTowards(lift.y, floor * LevelH, LiftSpeed * dt);
                }
                else
                {
                    lift.y = floor * LevelH;
                    lift.open = floor;
                    lift.dwell = 0.8f;
                    foreach (var a in agents)
                    {
                        if (!InColumn(a, column)) continue;
                        if (InCabin(a) && a.riding.to.level == floor)
                        {
                            // Out at its floor.
                            a.room = a.riding.to.id;
                            SetPath(a, new[] { LiftFront(a.riding.to, floor) });
                        }
                        else if (a.liftWait && PlotLogic.Module(S, a.room)?.level == floor)
                        {
                            a.liftWait = false;
                            a.go.transform.position = Cabin(column, lift.y);
                        }
                    }
                }
                foreach (var a in agents)
                    if (InColumn(a, column) && InCabin(a)) a.go.transform.position = Cabin(column, lift.y);
                View.SetLift(column, lift.y, lift.open);
            }
        }

        private static bool InColumn(Agent a, int column) =>
            a.riding != null && a.riding.kind == LinkKind.Elevator && a.riding.to.x == column;

        private static bool InCabin(Agent a) =>
            a.riding != null && a.riding.kind == LinkKind.Elevator && !a.liftWait && a.pathIndex >= a.path.Count
            && a.room != a.riding.to.id && Mathf.Abs(a.go.transform.position.z - HouseView.ShaftZ) < 0.05f;

        private void Fight(Agent x, Agent y)
        {
            foreach (var a in new[] { x, y })
            {
                Clear(a);
                Stop(a);
                a.wait = 3f;
            }
            x.fight = y;
            y.fight = x;
            // They run at each other and meet in the middle.
            var mid = (x.go.transform.position + y.go.transform.position) * 0.5f;
            var across = x.go.transform.position - y.go.transform.position;
            across.y = 0f;
            var side = across.sqrMagnitude > 1e-4f ? across.normalized * 0.25f : Vector3.right * 0.25f;
            SetPath(x, new[] { mid + side });
            SetPath(y, new[] { mid - side });
        }

        private void Brawl(Agent a, float dt)
        {
            var b = a.fight;
            Turn(a, b.go.transform.position - a.go.transform.position, dt);
            // A cloud of dust rolls over the pair.
            if (string.CompareOrdinal(a.id, b.id) < 0 && Time.frameCount % 15 == 0)
                effects.Puff((a.go.transform.position + b.go.transform.position) * 0.5f);
            a.wait -= dt;
            if (a.wait > 0f) return;
            a.fight = null;
            b.fight = null;
            b.wait = 0f;
            // One of them is thrown out of the cloud.
            var loser = Random.value < 0.5f ? a : b;
            var winner = loser == a ? b : a;
            var off = loser.go.transform.position - winner.go.transform.position;
            off.y = 0f;
            loser.act = "Knocked";
            loser.velocity = (off.sqrMagnitude > 1e-4f ? off.normalized : Vector3.right) * 2f + Vector3.up * 3f;
            loser.flying = true;
        }

        // ------------------------------------------------------------------ what shows

        private void Show(Agent a, bool moving, float dt)
        {
            var c = a.data;
            bool hide = awaiting.Contains(a.id) || a.leaving == (int)Dep.Brought || a.leaving == (int)Dep.Inside
                        || DemoHideCats || DemoSolo != null && DemoSolo != a.id;
            if (a.go.activeSelf == hide) a.go.SetActive(!hide);
            if (a.purr > 0f) a.purr -= dt;
            a.bubble = Bubble(a);
            bool fat = Breakdowns.Fat(S, c);
            if (fat != a.fat)
            {
                a.fat = fat;
                a.look?.SetChubby(fat ? 1f : 0f);
            }
            var look = a.look;
            if (look == null || hide) return;
            // A kitten that has grown gets its grown body.
            if (look.kitten != c.growingUntil > S.gameHours && !look.external) { Dress(a, false); return; }
            look.pregnant = c.pregnancy != null;
            PlotLogic.FindItemModule(S, c.stationId, out var station);
            var profession = R.Item(station?.def)?.profession;
            look.SetTool(Art.tools, profession, profession != null ? c.tools[(int)profession.Value] : 0);
            bool wet = Breakdowns.Flooded(S, PlotLogic.Module(S, a.room));
            look.SetAct(a.act ?? (wet ? "Wade" : null));
            look.Update(dt, moving, a.working, a.held, a.flying, a.napping,
                a.purr > 0f || c.pettedUntil > S.gameHours, c.missedMeals + c.missedDrinks > 0 || c.stressed);
            // What the gesture walked is carried into the cat's own place.
            var carry = look.TakeRootCarry();
            if (carry != Vector3.zero && !a.staged && !a.held) a.go.transform.position += a.go.transform.rotation * carry;
        }

        /// <summary>The talk trigger its state gives.</summary>
        private string Bubble(Agent a)
        {
            var c = a.data;
            if (a.act == "Land" || a.act == "Knocked") return "landed";
            if (a.purr > 0f) return "petted";
            if (a.act == "Scared") return "scared";
            if (c.injuredUntil > S.gameHours) return "sick_or_injured";
            if (c.missedMeals > 0) return "hungry";
            if (c.missedDrinks > 0) return "thirsty";
            if (a.napping) return "resting";
            if (c.tired) return "tired";
            if (c.stressed) return "stressed";
            return null;
        }

        // ------------------------------------------------------------------ places

        /// <summary>The middle of a room, on its floor.</summary>
        private Vector3 Floor(ModuleInstance m)
        {
            var centre = View.RoomCenter(m);
            return new Vector3(centre.x, View.FloorOrigin(m).y + 0.5f, centre.z);
        }

        /// <summary>A free spot on the floor of a room, away from its side doors.</summary>
        private Vector3 Spot(ModuleInstance m)
        {
            var g = DecorLogic.Grid(R, m);
            return View.SquareCenter(m, Random.Range(2, Mathf.Max(3, g.W - 2)), Random.Range(1, Mathf.Max(2, g.D - 1))) + Vector3.up * 0.5f;
        }

        private Vector3 ItemAt(ItemInstance item, Vector3 none)
        {
            var m = PlotLogic.FindItemModule(S, item.id, out _);
            var def = R.Item(item.def);
            if (m == null || def == null) return none;
            DecorLogic.Footprint(def, item.rot, out var fw, out var fd);
            return View.FootprintCenter(m, item.gx, item.gy, fw, fd) + Vector3.up * 0.5f;
        }

        /// <summary>Where a cat stands to use an item: the free square beside it.</summary>
        private Vector3 UseSpot(ItemInstance item, Vector3 none)
        {
            var m = PlotLogic.FindItemModule(S, item.id, out _);
            if (m == null || R.Item(item.def) == null) return none;
            DecorLogic.AccessSquare(R, m, item, out var ax, out var ay);
            return View.SquareCenter(m, ax, ay) + Vector3.up * 0.5f;
        }

        private Vector3 Square(DirtSpot spot, Vector3 none)
        {
            var m = PlotLogic.Module(S, spot.moduleId);
            return m != null ? View.SquareCenter(m, spot.gx, spot.gy) + Vector3.up * 0.5f : none;
        }

        /// <summary>On the floor under a breakdown, by the back wall.</summary>
        private Vector3 BreakSpot(Breakdown b, Vector3 none)
        {
            var m = PlotLogic.Module(S, b.moduleId);
            if (m == null) return none;
            var at = View.BreakdownSpot(b);
            return new Vector3(at.x, m.level * LevelH + 0.5f, Depth - 0.8f);
        }

        private Vector3 FrontDoor(ModuleInstance lobby)
        {
            var square = View.FrontDoorSquare(lobby);
            return View.SquareCenter(lobby, square.x, square.y) + Vector3.up * 0.5f;
        }

        /// <summary>Beside a side door: inside the room (-1) or just through it (+1).</summary>
        private Vector3 DoorSpot(ModuleInstance m, int side, int level, int through) =>
            new Vector3((side < 0 ? m.x : m.x + m.width) * CellW + side * through * Lane, level * LevelH + 0.5f, Depth * 0.5f);

        private Vector3 LiftFront(ModuleInstance m, int level) =>
            new Vector3((m.x + 0.5f) * CellW, level * LevelH + 0.5f, HouseView.ShaftZ - 1.7f);

        private Vector3 Cabin(int column, float y) =>
            new Vector3((column + 0.5f) * CellW, y + 0.5f, HouseView.ShaftZ);

        /// <summary>The portal of a room that leads to another, and its partner there.</summary>
        private (ItemInstance near, ItemInstance far) Portal(ModuleInstance m, ModuleInstance to)
        {
            if (m != null)
                foreach (var item in m.items)
                    if (item.link != null && R.Item(item.def)?.kind == ItemKind.Portal
                        && PlotLogic.FindItemModule(S, item.link, out var partner) == to)
                        return (item, partner);
            return (null, null);
        }

        // ------------------------------------------------------------------ asked from outside

        public bool AnyCatNear(Vector3 centre, float halfX, float halfY, float halfZ)
        {
            foreach (var a in agents)
            {
                if (a.go == null || !a.go.activeSelf) continue;
                var p = a.go.transform.position;
                if (Mathf.Abs(p.x - centre.x) <= halfX && Mathf.Abs(p.y - centre.y) <= halfY && Mathf.Abs(p.z - centre.z) <= halfZ)
                    return true;
            }
            return false;
        }

        /// <summary>The cat that caused this breakdown is still on its way to do it.</summary>
        public bool ComingToBreak(string cause, string kind)
        {
            var a = Get(cause);
            return a != null && (a.mischief == kind
                                 || a.leaving == (int)Dep.No && a.data.lastMischief == kind && a.data.lastMischiefAt > a.seenMischief);
        }

        /// <summary>Another cat sleeps on that bed.</summary>
        public bool BedBusy(string bedItemId, string exceptCatId) =>
            agents.Any(a => a.id != exceptCatId && a.onBed == bedItemId && a.napping);

        public void BeginHold(string catId)
        {
            var a = Get(catId);
            if (a == null || a.staged) return;
            if (a.fight != null) { a.fight.fight = null; a.fight = null; }
            Clear(a);
            Stop(a);
            a.held = true;
            a.flying = false;
            a.gaze = 0f;
        }

        public void HoldAt(string catId, Vector3 worldPos)
        {
            var a = Get(catId);
            if (a != null && a.held) a.go.transform.position = worldPos;
        }

        /// <summary>Let go: it falls with the throw's speed into the room it was let go over, else
        /// the room the state gives it.</summary>
        public void Release(string catId, Vector3 velocity, string roomId)
        {
            var a = Get(catId);
            if (a == null) return;
            a.held = false;
            var p = a.go.transform.position;
            var under = PlotLogic.ModuleAt(S, Mathf.FloorToInt(p.x / CellW), Mathf.FloorToInt((p.y - 0.5f) / LevelH));
            a.room = under != null && under.buildHoursLeft <= 0 ? under.id : roomId ?? a.room;
            a.velocity = velocity;
            a.flying = true;
        }

        /// <summary>Walks to a need item and uses it: a bed to nap, a litter box, a bath or a
        /// scratching post.</summary>
        public void SendTo(string catId, string itemId)
        {
            var a = Get(catId);
            var m = PlotLogic.FindItemModule(S, itemId, out var item);
            var need = R.Item(item?.def)?.need;
            if (a == null || m == null || need == null || need == NeedKind.Health) return;
            Clear(a);
            Stop(a);
            if (need == NeedKind.Energy) { a.nap = true; a.onBed = item.id; }
            else if (need == NeedKind.Toilet) a.potty = item;
            else a.playing = item;
            GoTo(a, m.id);
        }

        /// <summary>Out of its life and into a scene, standing where the scene puts it.</summary>
        public void Stage(string catId, Vector3 at)
        {
            var a = Get(catId);
            if (a == null) return;
            Clear(a);
            Stop(a);
            a.staged = true;
            a.held = a.flying = false;
            a.gaze = 0f;
            a.go.transform.position = at;
        }

        public void Unstage(string catId, string roomId)
        {
            var a = Get(catId);
            if (a == null) return;
            a.staged = false;
            a.room = roomId ?? a.room;
            Stop(a);
            a.wait = 1f;
        }

        public void Pose(string catId, Vector3 at, Quaternion rot) => Get(catId)?.go.transform.SetPositionAndRotation(at, rot);

        /// <summary>A pose for a frame of a scene: facing the camera, leaning by the tilt.</summary>
        public void Bob(string catId, Vector3 at, float tilt) =>
            Get(catId)?.go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(Vector3.back) * Quaternion.Euler(0f, 0f, tilt));

        /// <summary>The breeding scene's close-up body on, or the cat's own back.</summary>
        public void CloseUp(string catId, bool on)
        {
            var a = Get(catId);
            if (a == null || Art == null || Art.femaleCloseUp == null || Art.femaleCloseUp.model == null) return;
            Dress(a, on);
        }

        /// <summary>A kitten just born stays hidden until its scene reveals it.</summary>
        public void Await(string catId)
        {
            awaiting.Add(catId);
            var a = Get(catId);
            if (a != null) { Clear(a); Stop(a); }
        }

        public void Reveal(string catId, Vector3 at, float seconds)
        {
            awaiting.Remove(catId);
            var a = Get(catId);
            if (a == null)
            {
                var c = S.cats.Find(x => x.id == catId);
                if (c == null || c.moduleId == null) return;
                a = Add(c);
            }
            Clear(a);
            Stop(a);
            a.go.SetActive(true);
            a.go.transform.position = at;
            Face(a, ToCamera(a));
            a.wait = seconds;
        }

        /// <summary>Walks over to another room, for a scene there; false when it cannot.</summary>
        public bool VisitRoom(string catId, string roomId)
        {
            var a = Get(catId);
            if (a == null || a.held || a.staged || a.flying || a.leaving != (int)Dep.No) return false;
            Clear(a);
            Stop(a);
            return GoTo(a, roomId);
        }

        public bool Arrived(string catId)
        {
            var a = Get(catId);
            return a != null && a.travelTo == null && a.riding == null && a.pathIndex >= a.path.Count;
        }

        /// <summary>Stops and looks at the camera for a while.</summary>
        public void Stare(string catId, float seconds)
        {
            var a = Get(catId);
            if (a == null || a.held || a.staged || a.flying || a.leaving != (int)Dep.No) return;
            Stop(a);
            a.gaze = seconds;
        }

        public void StopStaring(string catId)
        {
            var a = Get(catId);
            if (a != null) a.gaze = 0f;
        }

        /// <summary>Petted: it purrs a moment.</summary>
        public void Purr(string catId)
        {
            var a = Get(catId);
            if (a != null) a.purr = 2.5f;
        }

        /// <summary>Two cats stay together, facing each other, while they talk.</summary>
        public void Chat(string catA, string catB, float seconds)
        {
            var a = Get(catA);
            var b = Get(catB);
            if (a == null || b == null || !Loose(a) || !Loose(b)) return;
            Stop(a);
            Stop(b);
            a.wait = b.wait = seconds;
            Face(a, b.go.transform.position - a.go.transform.position);
            Face(b, a.go.transform.position - b.go.transform.position);
        }

        /// <summary>Its taxi has opened at the kerb: the hailing cat gets in.</summary>
        public bool Board(string catId, Vector3 kerb)
        {
            var a = Get(catId);
            if (a == null || a.leaving != (int)Dep.Hailing) return false;
            SetPath(a, new[] { kerb, kerb + Vector3.forward * 0.55f });
            a.leaving = (int)Dep.Boarding;
            return true;
        }

        /// <summary>The taxi bringing it back has opened: it steps out onto the kerb.</summary>
        public bool Alight(string catId, Vector3 kerb)
        {
            var a = Get(catId);
            if (a == null || a.leaving != (int)Dep.Brought) return false;
            a.go.transform.position = kerb + Vector3.forward * 0.55f;
            SetPath(a, new[] { kerb });
            a.leaving = (int)Dep.Landing;
            a.wait = 0.8f;
            return true;
        }

        public bool Hailing(string catId) => Get(catId)?.leaving == (int)Dep.Hailing;

        // ------------------------------------------------------------------ demo hooks

        public void DemoPlace(string catId, string roomId, Vector3 at, float hold)
        {
            var a = Get(catId);
            if (a == null) return;
            Clear(a);
            Stop(a);
            a.held = a.flying = a.staged = false;
            a.room = roomId;
            a.go.transform.position = at;
            a.wait = hold;
        }

        public string DemoTravel(string catId, string targetRoomId)
        {
            var a = Get(catId);
            if (a == null) return "no agent";
            Clear(a);
            Stop(a);
            string from = a.room;
            if (!GoTo(a, targetRoomId)) return from + " -> " + targetRoomId + ": no way";
            var links = (a.riding != null ? new[] { a.riding } : new Link[0]).Concat(a.rides);
            return from + " -> " + targetRoomId + ": " + string.Join(", ", links.Select(l => l.kind + " to " + l.to.id));
        }

        public string LiftState(int column)
        {
            if (!lifts.TryGetValue(column, out var lift)) return "column " + column + ": not called";
            return "column " + column + ": cabin at " + lift.y.ToString("F1")
                   + ", open " + (lift.open == int.MinValue ? "-" : lift.open.ToString())
                   + ", inside " + agents.Count(a => InColumn(a, column) && InCabin(a))
                   + ", waiting " + agents.Count(a => InColumn(a, column) && a.liftWait);
        }

        public string RideState(string catId)
        {
            var a = Get(catId);
            if (a == null) return "no agent";
            return "room " + a.room + ", to " + (a.travelTo ?? "-") + ", " + (a.riding != null ? a.riding.kind.ToString() : "on foot")
                   + ", lift wait " + a.liftWait + ", in cabin " + InCabin(a) + ", links left " + a.rides.Count
                   + ", at " + a.go.transform.position.ToString("F1");
        }

        public void DemoFight(string attackerId, string defenderId)
        {
            var a = Get(attackerId);
            var b = Get(defenderId);
            if (a != null && b != null && a != b) Fight(a, b);
        }

        /// <summary>The first two cats free in one room go at each other.</summary>
        public void DemoFightSoon()
        {
            foreach (var x in agents)
            {
                if (!Loose(x)) continue;
                var y = agents.FirstOrDefault(o => o != x && o.room == x.room && Loose(o));
                if (y != null) { Fight(x, y); return; }
            }
        }

        public void DemoPotty(string catId, string litterItemId = null)
        {
            var a = Get(catId);
            if (a == null) return;
            ItemInstance box = null;
            var m = litterItemId != null ? PlotLogic.FindItemModule(S, litterItemId, out box) : null;
            if (litterItemId == null)
                foreach (var id in new[] { a.room, a.moduleId })
                {
                    m = PlotLogic.Module(S, id);
                    box = m?.items.FirstOrDefault(i => Litter.IsBox(R, i));
                    if (box != null) break;
                }
            Clear(a);
            Stop(a);
            a.potty = box;
            GoTo(a, box != null ? m.id : a.room);
            a.demoPotty = true;
        }

        public void DemoNap(string catId)
        {
            var a = Get(catId);
            if (a == null) return;
            Clear(a);
            Stop(a);
            Nap(a);
            a.demoNap = true;
        }

        public void DemoMealBreak(string catId, string kind)
        {
            var a = Get(catId);
            if (a == null) return;
            MealBreak(a, kind);
            a.demoMeal = true;
        }

        public void DemoCare(string catId, string itemId) => SendTo(catId, itemId);

        /// <summary>Turns to the camera for a while, whatever it is doing.</summary>
        public void DemoLookAtCamera(string catId, float seconds)
        {
            var a = Get(catId);
            if (a != null) a.gaze = seconds;
        }
    }
}
