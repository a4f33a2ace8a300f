/*
 * Holds a whole saved game as plain public fields, together with the small nested types it is
 * built from: modules with their placed items and craft queues, cats with their needs and timers,
 * orders, dirt spots, and the result types returned by operations and checks. PlotLogic and
 * Navigation read these lists directly and find modules, items and cats by string id rather than
 * by object reference. New ids come from NewId, which adds a number from one counter that only
 * ever grows. SystemRandom wraps System.Random behind IRandom, with an optional seed.
 */
using System.Collections.Generic;

namespace Rallefen.Core
{
    // Partida entera: datos planos, viaja al cliente como JSON.
    public sealed class GameState
    {
        public int version = 1;
        public string tutorialCat;                  // gato guía del tutorial
        public int tutorial = -1;                   // -1 hecho; otro paso al entrar
        public double cookies;
        public Dictionary<string, int> inventory = new Dictionary<string, int>();
        public Dictionary<string, int> freeModules = new Dictionary<string, int>();
        public List<ModuleInstance> modules = new List<ModuleInstance>();
        public List<CatInstance> cats = new List<CatInstance>();
        public List<DirtSpot> dirt = new List<DirtSpot>();
        public Dictionary<string, double> dirtAccumulator = new Dictionary<string, double>();
        public double cleanerAccumulator;
        public double gameHours;
        public double nextBillAt = 24;
        public long unpaidBill;
        public bool freeBuild;
        public bool servicesOn = true;
        public int packsOpened;
        public int ordersDelivered;
        public double houseBuff;
        public double houseBuffUntil;
        public bool safeBreeding;
        public int kittensBorn;
        /// <summary>
        /// Only nextId has an initializer; waterUses starts at 0. Starting nextId at 1 makes the
        /// first NewId("m") call return "m1".
        /// </summary>
        public int waterUses, nextId = 1;
        public List<OrderInstance> orders = new List<OrderInstance>();
        public long savedAtUnix;
        public bool autoAssign = true;
        public List<string> hotbar = new List<string>();
        public HashSet<string> knownRecipes = new HashSet<string>();
        public List<string> expeditionLog = new List<string>();
        public Dictionary<string, int> pantry = new Dictionary<string, int>();
        public bool autoKibble = true;
        public HashSet<string> wallpapers = new HashSet<string>();
        /// <summary>
        /// Because doors are stored as keys rather than as flags on each room, closing a door from
        /// one room also closes it for the neighbour on the other side of the wall.
        /// </summary>
        public HashSet<string> closedDoors = new HashSet<string>();   // claves "x,nivel" de las puertas cerradas
        public string helpRequest;
        public HashSet<string> guideSeen = new HashSet<string>();
        /// <summary>
        /// sabotage and attack have no initializer and stay null until something assigns them,
        /// whereas market is created together with the state.
        /// </summary>
        public SabotageGame sabotage;
        public List<Breakdown> breakdowns = new List<Breakdown>();
        public AttackState attack;
        public MarketState market = new MarketState();
        public bool powerCut;
        public int guards;
        public int mafiaDeliveries;
        public List<FriendState> friends = new List<FriendState>();
        public List<string> socialLog = new List<string>();
        public int boardUpdates;
        public double fuseLeft = -1;
        public double lastAttackedAt = -1;

        /// <summary>
        /// Returns the prefix followed by the current counter value and then advances the counter.
        /// For example, with nextId at 7, NewId("c") returns "c7" and leaves nextId at 8. Every
        /// call uses up a number, so the counter has to be saved along with the rest of the state.
        /// </summary>
        public string NewId(string prefix) => prefix + nextId++;
    }

    // Cualquier módulo del tipo que sea. x es el casillero mínimo a nivel; lo ocupado
    // depende de su ancho, su alto y su nivel.
    public sealed class ModuleInstance
    {
        public string id, def, floorStyle;
        public string wallColor = "#d9d2c3", wallStyle = "plain";
        /// <summary>
        /// PlotLogic.ModuleAt treats the module as covering columns x to x+width-1 and levels level
        /// to level+height-1. A module at x 2, level 0, width 3 and height 2 covers columns 2 to 4
        /// on levels 0 and 1.
        /// </summary>
        public int x, level, width, height;
        /// <summary>
        /// PlotLogic.CatCapacity and StationSlots add (roomLevel - 1) times the per-level bonus, so
        /// at level 1 a room gets only the base amount.
        /// </summary>
        public int roomLevel = 1;
        /// <summary>
        /// While buildHoursLeft is above zero, PlotLogic gives the module no cat capacity or
        /// station slots, Navigation gives it no links, and EarlyBuildFactor does not count it as a
        /// finished room.
        /// </summary>
        public double buildHoursLeft, upgradeHoursLeft;
        public List<ItemInstance> items = new List<ItemInstance>();
    }

    public sealed class ItemInstance
    {
        public string id, def;
        public int gx, gy, rot;
        public string hostId;                       // null si está suelto en la planta
        public string link, skin;                   // portal enlazado; aspecto
        public string food;                         // comida o bebida cargada
        public int servings;
        public double jar;
        public List<CraftJob> queue = new List<CraftJob>();
        public double hyperSeconds;                 // segundos de Hiper aún disponibles
    }

    public sealed class CraftJob
    {
        public string recipe;
        public double progress;
    }

    // expedición en curso de un gato
    public sealed class ExpeditionState
    {
        public int level;
        public double startedAt, endsAt;
        /// <summary>
        /// Defaults of 1 leave risk and loot unscaled. GearDef carries the same pair of multipliers
        /// with the same defaults.
        /// </summary>
        public double riskMultiplier = 1, lootMultiplier = 1;
    }

    public sealed class CatInstance
    {
        public string id, def, moduleId, stationId;
        public Sex sex;
        public string nickname;
        public double mealBuff, mealBuffUntil;     // comer a gusto: bonificación temporal de producción
        public double drinkBuff, drinkBuffUntil;
        public bool isNew;                         // recién llegado, sin nombrar
        public ExpeditionState expedition;
        public double injuredUntil;
        public double nextMealAt, nextDrinkAt;
        public int missedMeals, missedDrinks;
        public string lastMeal, lastDrink;
        /// <summary>
        /// Five tool slots. EconomyRules.toolSkill has six entries, one for each of the tool levels
        /// 0 to 5.
        /// </summary>
        public int[] tools = new int[5]; // nivel de cada herramienta: 0-5
        /// <summary>
        /// Both start at 1. EconomyRules defines an hourly loss for each: hygiene loses about 0.033
        /// per hour and fun loses 0.05.
        /// </summary>
        public double hygiene = 1, fun = 1;
        public bool tired, stressed;
        public double lastMischiefAt = -99, fatUntil;
        public string lastMischief;
        public double restUntil;
        public bool bedRest;                       // descansa en una cama
        public double pettedUntil, lastPetAt = -99; // caricia: +factor durante un rato
        public Pregnancy pregnancy;                // embarazada: no trabaja
        public double lastBredAt = -1000, breedAgainAt = -1000;
        public double growingUntil;                // cachorro: no trabaja hasta esa hora
        public string mother, father;
    }

    public sealed class OrderLine { public string item; public int qty; }

    public sealed class OrderInstance
    {
        public string id;
        public List<OrderLine> lines = new List<OrderLine>();
        public int reward;
        public bool gold;
        public string bonus;
        public double availableAt;                 // el siguiente pedido sale al cabo de un rato de entregar
    }

    public sealed class DirtSpot
    {
        public string id, moduleId;
        public int gx, gy;
        public bool attack;                   // suciedad dejada por un ataque
    }

    public sealed class OpResult { public bool ok; public string message; public string id;
        /// <summary>
        /// A success can carry an id, such as one produced by NewId, along with an optional
        /// message.
        /// </summary>
        public static OpResult Ok(string message = null, string id = null) =>
            new OpResult { ok = true, message = message, id = id };
        /// <summary>
        /// Sets only the message, so id stays null on failure.
        /// </summary>
        public static OpResult Fail(string message) => new OpResult { ok = false, message = message };
    }

    public sealed class Check
    {
        public bool ok;
        public string reason;
        /// <summary>
        /// Pass is a single shared instance, so its fields must not be modified. CanPlaceModule
        /// replaces its check field with a new Check instead of editing the shared one.
        /// </summary>
        public static readonly Check Pass = new Check { ok = true };
        public static Check Fail(string reason) => new Check { ok = false, reason = reason };
    }

    public sealed class SystemRandom : IRandom
    {
        readonly System.Random random;
        /// <summary>
        /// The same seed always produces the same sequence of values. The parameterless constructor
        /// leaves seeding to System.Random.
        /// </summary>
        public SystemRandom(int seed) { random = new System.Random(seed); }
        public SystemRandom() { random = new System.Random(); }
        public double NextDouble() => random.NextDouble();
        /// <summary>
        /// Returns a value from 0 to maxExclusive - 1.
        /// </summary>
        public int Next(int maxExclusive) => random.Next(maxExclusive);
    }
}
