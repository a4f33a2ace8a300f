/*
 * Defines the rules catalogue that Newtonsoft.Json fills from JSON: plot size and level limits,
 * economy rates, recipes, expeditions, shop, orders, packs, start state, and the module, item,
 * material, consumable and cat definitions. RulesData keeps these as lists. Once Index has been
 * called, it answers id lookups through dictionaries marked JsonIgnore, so those dictionaries are
 * never read from or written to JSON. Field initializers act as defaults when the JSON leaves a
 * value out. The lookups return null for a null or unknown id, and PlotLogic and Navigation use ?.
 * or null checks so that a missing definition is treated as absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Rallefen.Core
{
    // Mundo por niveles: las plantas del 1 al 3 hacia arriba y los sótanos del -1 al
    // -2 bajo la entrada principal, que queda a nivel de calle. Z en la cuadrícula.
    public sealed class PlotRules
    {
        /// <summary>
        /// width is measured in cells; InPlot accepts x from 0 to width - 1.
        /// </summary>
        public int lobbyX; public int width = 8;
        /// <summary>
        /// The inclusive level range that InPlot allows. PlotLogic.Cell treats empty cells below 0
        /// as earth and empty cells at level 0 as ruin.
        /// </summary>
        public int minLevel = -2, maxLevel = 3;
        public float cellWidth = 8f, cellDepth = 6f, levelHeight = 4f;
        public float gridSquare = 0.5f;     // cara de una casilla de estación, en metros
        public int maxStations = 64;
        /// <summary>
        /// ruinClearMinutes applies to each ruin cell and is added to BuildHours without any
        /// scaling.
        /// </summary>
        public int ruinClearMinutes = 30, ruinJunk = 3;
        /// <summary>
        /// Multiplies the entire build time once, as soon as any earth cell is involved.
        /// </summary>
        public double basementTimeFactor = 1.5;
        public int maxPortals = 4;
    }

    public sealed class MoraleBand { public double minCleanliness, production; }

    public sealed class EconomyRules
    {
        // producción e higiene
        public double workerCookiesPerHour = 25;
        public double jarCapacityHours = 12;
        public double cleanerCookiesPerHour = 5;
        public double dirtHoursPerStation = 2;
        public double cleanerMinutesPerSpot = 15;
        public int dirtClickCookies = 2;
        public double hyperSecondsPerClick = 2;
        public double hyperMaxSeconds = 180;
        public double hyperMultiplier = 2;
        public int maxClicksPerSecond = 8;
        public int billBase = 30, billPerStation = 2;
        public double needPenalty = 0.1;
        public double cleanlinessPerSpot = 0.02;
        public List<MoraleBand> morale = new List<MoraleBand>();
        /// <summary>
        /// Six entries, matching the six tool levels 0 to 5 that CatInstance.tools can hold.
        /// </summary>
        public int[] toolSkill = { 1, 5, 10, 15, 20, 25 };
        public double skillDivisor = 12;
        /// <summary>
        /// The per-cell base values and per-roomLevel increments used by PlotLogic.CatCapacity and
        /// StationSlots.
        /// </summary>
        public int catsPerCellBase = 4, catsPerCellPerLevel = 2, stationsPerCellBase = 2, stationsPerCellPerLevel = 1;
        public double moduleCostStep = 0.25;
        public int kibbleCookies = 5;
        public double firstAidHealingFactor = 0.5;
        public double releaseFraction = 0.2;
        public int craftQueueSize = 3;
        public double mealHours = 4;
        public int pantryBase = 40, pantryPerRoom = 20;
        public int tiredAfterMisses = 2;
        public double tiredSpeed = 0.5, restHours = 0.5, bedRestHours = 0.08333333333333333;
        public double hygieneLossPerHour = 0.03333333333333333, funLossPerHour = 0.05;
        public double selfCareBelow = 0.15;
        public int bathCookies = 4;
        public double petFun = 0.3;
        public double breakdownChancePerHour = 0.005;
        public double mischiefMood = 0.30, mischiefChancePerHour = 0.06;
        public double fatHours = 24;
        public double repairHours = 0.1, floodProduction = 0.4, floodMood = 0.30, floodHygiene = 4, noWaterHygiene = 2;
        public double stressedCleanliness = 0.5;
        public int autoKibbleBatch = 20;
        public double toiletAccidentHours = 4;
        public double petBonus = 0.1, petHours = 1;
        public List<RoomUpgrade> roomUpgrades = new List<RoomUpgrade>();
    }

    public sealed class WallpaperDef
    {
        public string id, name, pattern;
        public int cookies;
        public string season;
    }

    public sealed class RoomUpgrade
    {
        public int level;
        public Dictionary<string, int> perCell = new Dictionary<string, int>();
        public double hours;
    }

    public sealed class RecipeDef
    {
        public string id, name;
        public Profession station;
        public int tier;
        public Dictionary<string, int> inputs = new Dictionary<string, int>();
        public string output;
        public int qty = 1;
        public double hours;
        public bool startKnown;
    }

    public sealed class AreaDef
    {
        public string id, name;
        public int minLevel, maxLevel;
        public List<string> resources = new List<string>();
    }

    public sealed class ExpeditionLevel
    {
        public int level; public string area; public double hours; public int resources;
        public double risk;
    }

    public sealed class MapRule { public int minLevel, maxLevel; public string item; }

    public sealed class GearDef
    {
        public string item;
        /// <summary>
        /// With defaults of 1, a gear entry that leaves out a multiplier does not change that
        /// factor. ExpeditionState starts with the same values.
        /// </summary>
        public double riskMultiplier = 1, lootMultiplier = 1;
    }

    public sealed class ExtraBand
    {
        public int minLevel, maxLevel;
        public double toolChance, blueprintChance, recipeChance, skinChance;
        public double highShare, blueprintHighShare;
        public int[] levels = { 1, 1 };
    }

    public sealed class ExpeditionRules
    {
        public List<AreaDef> areas = new List<AreaDef>();
        public List<ExpeditionLevel> levels = new List<ExpeditionLevel>();
        public List<MapRule> maps = new List<MapRule>();
        public List<GearDef> gear = new List<GearDef>();
        public List<ExtraBand> extras = new List<ExtraBand>();
        public double ownAreaShare = 0.7, skillRiskDivisor = 48, injuredRestFraction = 0.3;
    }

    public sealed class MaterialDef
    {
        public string id, name, area, station;            // área donde aparece y módulo que lo recicla
        public int tier, value;
        public bool recyclable;
    }

    public sealed class ConsumableDef
    {
        public string id, name;
        public ConsumableKind kind;
        public double speed, hours;
        public int value;
        public int shopCookies;                            // precio en la tienda in-game
    }

    public sealed class PackBundle { public int count, cookies; }
    public sealed class CookieOffer { public int cookies; public double usd; }

    public sealed class ShopRules
    {
        public List<PackBundle> packBundles = new List<PackBundle>();
        public List<CookieOffer> cookieOffers = new List<CookieOffer>();
    }

    public sealed class OrderRules
    {
        public int startSlots = 3, slotsPerRoom = 1, maxSlots = 9;
        public int minKinds = 1, maxKinds = 3, minQty = 1, maxQty = 6;
        public double rewardFactor = 1.5, goldChance = 0.10, goldMultiplier = 2;
        public double refreshDeliveredMinutes = 10, refreshDiscardedMinutes = 60;
        public List<string> pool = new List<string>();
    }

    public sealed class PackRules
    {
        public double toolChance, blueprintChance;
        public Dictionary<string, double> rarityOdds = new Dictionary<string, double>();
        /// <summary>
        /// Empty arrays rather than null when the JSON leaves these out, so code that reads the
        /// length does not meet a null.
        /// </summary>
        public double[] toolLevelOdds = new double[0];
        public double[] blueprintLevelOdds = new double[0];
        public int price = 100;
    }

    public sealed class ModuleDef
    {
        public string id, name, connector;                 // connector: "stairs" o "elevator", null si no
        /// <summary>
        /// The cell footprint that CanPlaceModule checks. CanPlaceElevatorPair ignores it and
        /// always uses 1 by 2.
        /// </summary>
        public int width, height;
        public bool buyable;
        public int cookies;
        /// <summary>
        /// The base build hours, which PlotLogic.BuildHours scales and then adds ruin-clearing time
        /// to.
        /// </summary>
        public double hours;
        public Dictionary<string, int> materials = new Dictionary<string, int>();
    }

    public sealed class ItemDef
    {
        public string id, name, model, room;
        /// <summary>
        /// Navigation treats ItemKind.Portal items as portals and PlotLogic counts ItemKind.Station
        /// items as stations.
        /// </summary>
        public ItemKind kind;
        public Profession? profession;
        public NeedKind? need;
        /// <summary>
        /// w and d default to 1, so an item whose JSON gives no footprint occupies 1 by 1.
        /// </summary>
        public int serves, w = 1, d = 1, level;
        public float h = 1f;
        public Placement placement;
        public bool surface;
        public string color = "#cccccc", catUse;
        public Dictionary<string, int> materials = new Dictionary<string, int>();
        public int cookies;
        public bool onePerRoom;
        public double dirtFactor = 1;
        public int capacity;
        public bool water;
        public int safeKeeps;
    }

    public sealed class StartItem { public string def; public int gx, gy, rot; }

    public sealed class StartRules
    {
        public double cookies;
        public Dictionary<string, int> inventory = new Dictionary<string, int>();
        public Dictionary<string, int> freeModules = new Dictionary<string, int>();
        public List<StartItem> lobbyItems = new List<StartItem>();
        public Dictionary<string, int> pantry = new Dictionary<string, int>();
        public int startingCats = 4;
        public List<string> hotbar = new List<string>();
    }

    public sealed class CatDef
    {
        public string id, name, joke;
        public int number;
        public Rarity rarity;
        public bool drawn2025;
    }
    public sealed class CatCatalog { public int generation; public List<CatDef> cats = new List<CatDef>(); }

    // datos del juego: indexar tras cargar
    public sealed class RulesData
    {
        public int version;
        public List<ModuleDef> modules = new List<ModuleDef>();
        public List<ItemDef> items = new List<ItemDef>();
        public List<MaterialDef> materials = new List<MaterialDef>();
        public List<ConsumableDef> consumables = new List<ConsumableDef>();
        /// <summary>
        /// plot, economy, packs and start have no initializer, so they stay null unless the JSON
        /// provides them. PlotLogic reads plot and economy without null checks.
        /// </summary>
        public PlotRules plot;
        public EconomyRules economy;
        public ShopRules shop = new ShopRules();
        public OrderRules orders = new OrderRules();
        public List<RecipeDef> recipes = new List<RecipeDef>();
        public ExpeditionRules expeditions = new ExpeditionRules();
        public PackRules packs;
        public StartRules start;
        public BreedingRules breeding = new BreedingRules();
        public SocialRules social = new SocialRules();
        public MarketRules market = new MarketRules();
        public List<WallpaperDef> wallpapers = new List<WallpaperDef>();
        /// <summary>
        /// Marked JsonIgnore, so this list is not loaded with the rest of the rules. It has to be
        /// filled before Index runs for Cat lookups to find anything.
        /// </summary>
        [JsonIgnore] public List<CatDef> cats = new List<CatDef>();

        /// <summary>
        /// These dictionaries stay null until Index runs.
        /// </summary>
        [JsonIgnore] Dictionary<string, ModuleDef> moduleIndex;
        [JsonIgnore] Dictionary<string, ItemDef> itemIndex;
        [JsonIgnore] Dictionary<string, CatDef> catIndex;
        [JsonIgnore] Dictionary<string, MaterialDef> materialIndex;
        [JsonIgnore] Dictionary<string, ConsumableDef> consumableIndex;
        [JsonIgnore] Dictionary<string, RecipeDef> recipeIndex;

        /// <summary>
        /// Rebuilds every index from the current lists, so calling it again after editing them
        /// refreshes the lookups. If two entries share an id, the later one in the list wins
        /// because assigning through the indexer overwrites the earlier entry.
        /// </summary>
        public void Index()
        {
            moduleIndex = new Dictionary<string, ModuleDef>();
            foreach (var m in modules) moduleIndex[m.id] = m;
            itemIndex = new Dictionary<string, ItemDef>();
            foreach (var d in items) itemIndex[d.id] = d;
            catIndex = new Dictionary<string, CatDef>();
            foreach (var c in cats) catIndex[c.id] = c;
            materialIndex = new Dictionary<string, MaterialDef>();
            foreach (var mt in materials) materialIndex[mt.id] = mt;
            consumableIndex = new Dictionary<string, ConsumableDef>();
            foreach (var cn in consumables) consumableIndex[cn.id] = cn;
            recipeIndex = new Dictionary<string, RecipeDef>();
            foreach (var rc in recipes) recipeIndex[rc.id] = rc;
        }

        /// <summary>
        /// The null test runs first, so a null id returns null without touching the dictionary. A
        /// non-null id passed before Index has run fails, because the dictionary is still null.
        /// </summary>
        public ModuleDef Module(string id) =>
            id != null && moduleIndex.TryGetValue(id, out var m) ? m : null;
        public ItemDef Item(string id) =>
            id != null && itemIndex.TryGetValue(id, out var d) ? d : null;
        /// <summary>
        /// Finds only cats that were in the cats list when Index last ran.
        /// </summary>
        public CatDef Cat(string id) =>
            id != null && catIndex.TryGetValue(id, out var c) ? c : null;
        public MaterialDef Material(string id) =>
            id != null && materialIndex.TryGetValue(id, out var m) ? m : null;
        public ConsumableDef Consumable(string id) =>
            id != null && consumableIndex.TryGetValue(id, out var c) ? c : null;
        public RecipeDef Recipe(string id) =>
            id != null && recipeIndex.TryGetValue(id, out var r) ? r : null;
    }
}
