/*
 * Holds the whole saved game as plain fields. GameState owns the lobby modules with their placed
 * items, the cats with their needs and breeding state, orders, dirt and the many counters and
 * timers, and it mints ids through NewId. ModuleInstance contains ItemInstance objects, which
 * carry queues of CraftJob, and a CatInstance may carry an ExpeditionState. A fresh GameState
 * starts with empty collections rather than null, while tutorialCat, helpRequest, sabotage and
 * attack start null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Rallefen.Core
{
    /// <summary>state.json: the saved game.</summary>
    public sealed class GameState
    {
        public int version = 1;
        public string tutorialCat;
        public int tutorial = -1;
        /// <summary>
        /// The string-keyed dictionaries here map a key to an int or double value. Reading a
        /// missing key through the indexer throws KeyNotFoundException, so lookups of keys that may
        /// be absent need TryGetValue or ContainsKey.
        /// </summary>
        public Dictionary<string, int> inventory = new Dictionary<string, int>();
        public Dictionary<string, int> freeModules = new Dictionary<string, int>();
        public List<ModuleInstance> modules = new List<ModuleInstance>();
        public List<CatInstance> cats = new List<CatInstance>();
        public double cookies;
        public double cleanerAccumulator;
        public List<DirtSpot> dirt = new List<DirtSpot>();
        public Dictionary<string, double> dirtAccumulator = new Dictionary<string, double>();
        public double gameHours;
        public double bornAt;
        public double nextBillAt = 24;
        public long unpaidBill;
        public bool servicesOn = true;
        public bool freeBuild;
        public int packsOpened;
        public int nextId = 1;
        public int ordersDelivered;
        public List<OrderInstance> orders = new List<OrderInstance>();
        public bool autoAssign = true;
        public List<string> hotbar = new List<string>();
        /// <summary>
        /// knownRecipes, wallpapers, closedDoors and guideSeen are sets, so adding a value that is
        /// already present changes nothing; lettersTaken below is a list and keeps duplicates.
        /// </summary>
        public HashSet<string> knownRecipes = new HashSet<string>();
        public List<string> expeditionLog = new List<string>();
        public double houseBuff;
        public double houseBuffUntil;
        public Dictionary<string, int> pantry = new Dictionary<string, int>();
        public bool autoKibble = true;
        public bool safeBreeding;
        public int kittensBorn;
        public int waterUses;
        public HashSet<string> wallpapers = new HashSet<string>();
        public long savedAtUnix;
        public HashSet<string> closedDoors = new HashSet<string>();
        public HashSet<string> guideSeen = new HashSet<string>();
        public List<int> lettersTaken = new List<int>();
        public List<Breakdown> breakdowns = new List<Breakdown>();
        public MarketState market = new MarketState();
        public List<FriendState> friends = new List<FriendState>();
        public List<string> socialLog = new List<string>();
        public string helpRequest;
        /// <summary>
        /// sabotage and attack have no initializer, so they stay null until assigned and readers
        /// must test for null.
        /// </summary>
        public SabotageGame sabotage;
        public AttackState attack;
        public bool powerCut;
        public int guards;
        public int mafiaDeliveries;
        public int boardUpdates;
        public double fuseLeft = -1;
        public double lastAttackedAt = -1;

        /// <summary>
        /// Builds the id by appending the current counter to prefix and then raising the counter by
        /// one: with nextId 7 and prefix "cat" it returns "cat7" and leaves nextId at 8, so
        /// repeated calls give different ids unless nextId is lowered in between.
        /// </summary>
        public string NewId(string prefix)
        {
            return prefix + nextId++;
        }
    }

    /// <summary>a room module at a lobby position; items record their cell and rotation inside.</summary>
    public sealed class ModuleInstance
    {
        public string id;
        public string def;
        public int x;
        public int level, width, height;
        public string floorStyle;
        public double buildHoursLeft;
        public double upgradeHoursLeft;
        public int roomLevel = 1;
        public string wallColor = "#d9d2c3";
        public string wallStyle = "plain";
        public List<ItemInstance> items = new List<ItemInstance>();
    }

    /// <summary>an item in a module: its cell and facing recorded at place and rotate time.</summary>
    public sealed class ItemInstance
    {
        public string id;
        public string def;
        public int gx, gy, rot;
        public string hostId;
        public string link;
        public string skin;
        public string food;
        public int servings, level = 1;
        public double invested;
        public double litterUsed;
        public List<CraftJob> queue = new List<CraftJob>();
        public double jar;
        public double hyperSeconds;

        /// <summary>
        /// Runs during deserialization after the constructor and field initializers but before
        /// saved values are applied. A saved item with no level field therefore loads with level 0
        /// instead of the initializer's 1, while a save holding level 3 still ends at 3, and items
        /// created in code keep 1.
        /// </summary>
        [OnDeserializing]
        private void BeforeLoad(StreamingContext context)
        {
            level = 0;
        }
    }

    public sealed class CraftJob
    {
        public string recipe;
        public double progress;
    }

    /// <summary>one expedition; gear aggregated at launch, rewards at collection.</summary>
    public sealed class ExpeditionState
    {
        public int level;
        public double startedAt;
        public double endsAt;
        public double riskMultiplier = 1.0;
        public double lootMultiplier = 1.0;
    }

    /// <summary>a cat, its place, tools, needs and breeding state.</summary>
    public sealed class CatInstance
    {
        public string id;
        public string def;
        public Sex sex;
        public string moduleId;
        public string stationId;
        public string nickname;
        /// <summary>
        /// tools is a fixed five-slot int array, zero in every slot for a new cat; an index outside
        /// 0 to 4 throws IndexOutOfRangeException.
        /// </summary>
        public int[] tools = new int[5];
        public double mealBuff;
        public double mealBuffUntil;
        public double drinkBuff;
        public double drinkBuffUntil;
        public bool isNew;
        public ExpeditionState expedition;
        public double injuredUntil;
        public double nextMealAt;
        public double nextDrinkAt;
        public int missedMeals;
        public int missedDrinks;
        public string lastMeal;
        public string lastDrink;
        public bool tired;
        /// <summary>
        /// hygiene and fun start full at 1.0 for a new cat.
        /// </summary>
        public double hygiene = 1.0;
        public double fun = 1.0;
        public double fatUntil;
        public string lastMischief;
        public double lastMischiefAt = -99;
        public bool stressed;
        public double restUntil;
        public bool bedRest;
        public double pettedUntil;
        public double lastPetAt = -99;
        /// <summary>
        /// pregnancy starts null for a new cat, as do expedition and the mother and father ids.
        /// </summary>
        public Pregnancy pregnancy;
        public double lastBredAt = -1000;
        public double breedAgainAt = -1000;
        public double growingUntil;
        public string mother;
        public string father;
    }

    public sealed class OrderLine
    {
        public string item;
        public int qty;
    }

    public sealed class OrderInstance
    {
        public string id;
        public List<OrderLine> lines = new List<OrderLine>();
        public int reward;
        public bool gold;
        public string bonus;
        public double availableAt;
    }

    /// <summary>one dirt spot in a module; attack marks one left by an attack.</summary>
    public sealed class DirtSpot
    {
        public string id;
        public string moduleId;
        public int gx, gy;
        public bool attack;
    }
}
