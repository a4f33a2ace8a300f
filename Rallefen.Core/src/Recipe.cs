/*
 * Plain data types filled from rules.json: recipes, expedition areas, levels, maps, gear and extra
 * bands grouped under ExpeditionRules, plus materials, consumables, shop and pack pricing, order
 * deck settings, room modules, items and the starting setup. None of them has behaviour, and
 * RulesData holds each of them, directly or through a container type. Field initializers give the
 * value that stays in place when the loaded data omits that field, so a RecipeDef with no qty
 * still yields 1.
 */
using System.Collections.Generic;

namespace Rallefen.Core
{
    /// <summary>a recipe or toy on a station.</summary>
    public sealed class RecipeDef
    {
        /// <summary>
        /// station here is a Profession value, while MaterialDef.station further down is a plain
        /// string.
        /// </summary>
        public string id;
        public string name;
        public Profession station;
        public int tier;
        public double hours;
        public Dictionary<string, int> inputs = new Dictionary<string, int>();
        public string output;
        public int qty = 1;
        public bool startKnown;
    }

    /// <summary>an expedition area and the resources found there.</summary>
    public sealed class AreaDef
    {
        public string id;
        public string name;
        public int minLevel, maxLevel;
        public List<string> resources = new List<string>();
    }

    public sealed class ExpeditionLevel
    {
        public int level;
        public string area;
        public double hours;
        public int resources;
        public double risk;
    }

    public sealed class MapRule
    {
        public int minLevel, maxLevel;
        public string item;
    }

    public sealed class GearDef
    {
        public string item;
        public double riskMultiplier = 1.0;
        /// <summary>
        /// Both multipliers default to 1.0, the neutral value for a multiplication, so gear data
        /// that sets only one leaves the other without effect.
        /// </summary>
        public double lootMultiplier = 1.0;
    }

    public sealed class ExtraBand
    {
        public int minLevel, maxLevel;
        public double toolChance, blueprintChance, recipeChance, skinChance;
        /// <summary>
        /// levels defaults to a two-entry array holding 1 and 1; as an array it is replaced whole
        /// by data that supplies it rather than added to.
        /// </summary>
        public int[] levels = new[] { 1, 1 };
        public double highShare = 0.0;
        public double blueprintHighShare = 0.0;
    }

    public sealed class ExpeditionRules
    {
        public List<AreaDef> areas = new List<AreaDef>();
        public List<ExpeditionLevel> levels = new List<ExpeditionLevel>();
        public List<MapRule> maps = new List<MapRule>();
        public List<GearDef> gear = new List<GearDef>();
        public List<ExtraBand> extras = new List<ExtraBand>();
        /// <summary>
        /// These three settings keep their defaults of 0.7, 48 and 0.3 unless the expeditions
        /// section of the data names them.
        /// </summary>
        public double ownAreaShare = 0.7;
        public double skillRiskDivisor = 48.0;
        public double injuredRestFraction = 0.3;
    }

    /// <summary>a material catalog entry.</summary>
    public sealed class MaterialDef
    {
        public string id;
        public string name;
        public int tier;
        public int value;
        public string area;
        public bool recyclable;
        public string station;
    }

    /// <summary>a spendable item for cats.</summary>
    public sealed class ConsumableDef
    {
        public string id;
        public string name;
        public ConsumableKind kind;
        public double speed;
        public double hours;
        public int value;
        public int shopCookies;
    }

    /// <summary>a bundle of packs at a cookie price.</summary>
    public sealed class PackBundle
    {
        public int count;
        public int cookies;
    }

    /// <summary>a cookie offer price tier.</summary>
    public sealed class CookieOffer
    {
        public int cookies;
        public double usd;
    }

    /// <summary>shop bundles and cookie offers.</summary>
    public sealed class ShopRules
    {
        public List<PackBundle> packBundles = new List<PackBundle>();
        public List<CookieOffer> cookieOffers = new List<CookieOffer>();
    }

    /// <summary>order deck rules, pool, and timings.</summary>
    public sealed class OrderRules
    {
        /// <summary>
        /// Every setting has a default, so an orders section in the data needs only the fields it
        /// changes; the two refresh settings are counted in minutes, as their names state, unlike
        /// the hours fields elsewhere.
        /// </summary>
        public int startSlots = 3;
        public int slotsPerRoom = 1;
        public int maxSlots = 9;
        public int minKinds = 1;
        public int maxKinds = 3;
        public int minQty = 1;
        public int maxQty = 6;
        public double rewardFactor = 1.5;
        public double goldChance = 0.10;
        public double goldMultiplier = 2.0;
        public double refreshDeliveredMinutes = 10;
        public double refreshDiscardedMinutes = 60;
        public List<string> pool = new List<string>();
    }

    /// <summary>pack odds and price.</summary>
    public sealed class PackRules
    {
        public double toolChance;
        public double blueprintChance;
        public int price = 100;
        public Dictionary<string, double> rarityOdds = new Dictionary<string, double>();
        /// <summary>
        /// The odds arrays start empty rather than null, so their Length can be read without a null
        /// check; price defaults to 100 and both chances to 0.
        /// </summary>
        public double[] toolLevelOdds = new double[0];
        public double[] blueprintLevelOdds = new double[0];
    }

    /// <summary>a room module: its size and what it costs.</summary>
    public sealed class ModuleDef
    {
        public string id;
        public string name;
        public int width, height;
        public bool buyable;
        public int cookies;
        public double hours;
        public string connector;
        public Dictionary<string, int> materials = new Dictionary<string, int>();
    }

    /// <summary>a station or item: its solo footprint, what it plugs into, what it costs.</summary>
    public sealed class ItemDef
    {
        public string id;
        public string name;
        public ItemKind kind;
        /// <summary>
        /// profession and need are nullable, so an item whose data names neither keeps null in
        /// both.
        /// </summary>
        public Profession? profession;
        public NeedKind? need;
        public int serves;
        public Placement placement;
        public bool surface;
        /// <summary>
        /// w and d are ints and h is a float, each defaulting to 1.
        /// </summary>
        public int w = 1, d = 1;
        public float h = 1f;
        public int cookies;
        public bool onePerRoom;
        public string model;
        public string room;
        public int level;
        public string catUse;
        public string color = "#cccccc";
        public Dictionary<string, int> materials = new Dictionary<string, int>();
        public int capacity;
        public int litterUses;
        public bool water;
        public int safeKeeps;
        public double dirtFactor = 1.0;
    }

    /// <summary>an item placed in the lobby at the start: a named item with a cell and a rotation.</summary>
    public sealed class StartItem
    {
        public string def;
        public int gx, gy, rot;
    }

    /// <summary>what a new game starts with.</summary>
    public sealed class StartRules
    {
        public double cookies;
        /// <summary>
        /// hour defaults to 9.0 and startingCats to 4 when the start section omits them; the
        /// collections start empty.
        /// </summary>
        public double hour = 9.0;
        public Dictionary<string, int> inventory = new Dictionary<string, int>();
        public List<StartItem> lobbyItems = new List<StartItem>();
        public Dictionary<string, int> pantry = new Dictionary<string, int>();
        public int startingCats = 4;
        public List<string> hotbar = new List<string>();
        public Dictionary<string, int> freeModules = new Dictionary<string, int>();
    }
}
