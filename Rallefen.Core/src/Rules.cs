/*
 * Turns the loaded rules.json into typed settings and id lookups. Newtonsoft fills RulesData and
 * its nested rule classes, skipping the fields marked JsonIgnore. The cat list is one of those, so
 * it has to be set on the object before Index runs. Index then builds one dictionary per catalog,
 * and the Module, Item, Cat, Material, Consumable and Recipe lookups read those dictionaries.
 * Defaults come from field initializers, and PlotRules sets its own in a constructor.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Rallefen.Core
{
    /// <summary>links the services menu opens. substitute your own.</summary>
    public sealed class LinkRules
    {
        public string wiki = "";
        public string discord = "";
    }

    /// <summary>rules.json, promoted to typed fields. change the data, not the code.</summary>
    public sealed class RulesData
    {
        public int version;
        /// <summary>
        /// plot, economy, packs and start have no initializer, so they stay null when rules.json
        /// lacks those sections, unlike the sections below that start as empty objects.
        /// </summary>
        public PlotRules plot;
        public EconomyRules economy;
        public PackRules packs;
        public StartRules start;
        /// <summary>
        /// The index dictionaries are not serialized and stay null until Index is called; a lookup
        /// with a non-null id before then throws NullReferenceException.
        /// </summary>
        [JsonIgnore] private Dictionary<string, ModuleDef> moduleIndex;
        [JsonIgnore] private Dictionary<string, ItemDef> itemIndex;
        [JsonIgnore] private Dictionary<string, CatDef> catIndex;
        [JsonIgnore] private Dictionary<string, MaterialDef> materialIndex;
        [JsonIgnore] private Dictionary<string, ConsumableDef> consumableIndex;
        [JsonIgnore] private Dictionary<string, RecipeDef> recipeIndex;

        /// <summary>
        /// Rebuilds all six indexes from the current lists, so it must run again after any list
        /// changes. Writing through the indexer means a repeated id keeps the last entry: with two
        /// items whose id is "lamp", only the second can be found. An entry with a null id throws
        /// ArgumentNullException, and a list the data set to null makes its foreach throw
        /// NullReferenceException.
        /// </summary>
        public void Index()
        {
            moduleIndex = new Dictionary<string, ModuleDef>();
            foreach (var m in modules) moduleIndex[m.id] = m;
            itemIndex = new Dictionary<string, ItemDef>();
            foreach (var i in items) itemIndex[i.id] = i;
            catIndex = new Dictionary<string, CatDef>();
            foreach (CatDef c in cats) catIndex[c.id] = c;
            materialIndex = new Dictionary<string, MaterialDef>();
            foreach (var m in materials) materialIndex[m.id] = m;
            consumableIndex = new Dictionary<string, ConsumableDef>();
            foreach (var c in consumables) consumableIndex[c.id] = c;
            recipeIndex = new Dictionary<string, RecipeDef>();
            foreach (var r in recipes) recipeIndex[r.id] = r;
        }

        /// <summary>
        /// Returns null both for a null id and for an id not in the index, so callers cannot tell
        /// the two apart and must check for null; the five lookups below follow the same pattern.
        /// </summary>
        public ModuleDef Module(string id)
        {
            ModuleDef m;
            return id != null && moduleIndex.TryGetValue(id, out m) ? m : null;
        }

        public ItemDef Item(string id)
        {
            ItemDef i;
            return id != null && itemIndex.TryGetValue(id, out i) ? i : null;
        }

        public CatDef Cat(string id)
        {
            CatDef c;
            return id != null && catIndex.TryGetValue(id, out c) ? c : null;
        }

        public MaterialDef Material(string id)
        {
            MaterialDef m;
            return id != null && materialIndex.TryGetValue(id, out m) ? m : null;
        }

        public ConsumableDef Consumable(string id)
        {
            ConsumableDef c;
            return id != null && consumableIndex.TryGetValue(id, out c) ? c : null;
        }

        public RecipeDef Recipe(string id)
        {
            RecipeDef r;
            return id != null && recipeIndex.TryGetValue(id, out r) ? r : null;
        }

        public List<ModuleDef> modules = new List<ModuleDef>();
        public List<ItemDef> items = new List<ItemDef>();
        public List<MaterialDef> materials = new List<MaterialDef>();
        public List<ConsumableDef> consumables = new List<ConsumableDef>();
        public ShopRules shop = new ShopRules();
        public OrderRules orders = new OrderRules();
        public List<RecipeDef> recipes = new List<RecipeDef>();
        public ExpeditionRules expeditions = new ExpeditionRules();
        public BreedingRules breeding = new BreedingRules();
        public SocialRules social = new SocialRules();
        public MarketRules market = new MarketRules();
        public LinkRules links = new LinkRules();
        public List<WallpaperDef> wallpapers = new List<WallpaperDef>();
        /// <summary>
        /// cats is skipped by the JSON reader, so unless it is filled before Index the Cat lookup
        /// finds nothing.
        /// </summary>
        [JsonIgnore] public List<CatDef> cats = new List<CatDef>();
    }

    /// <summary>lot shape and the earlier room levels.</summary>
    public sealed class PlotRules
    {
        public int width;
        public int minLevel, maxLevel;
        public int lobbyX;
        public float cellWidth, cellDepth, levelHeight;
        public float gridSquare;
        public int maxStations;
        public int ruinClearMinutes;
        public int ruinJunk;
        public double basementTimeFactor;
        public int maxPortals;
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<EarlyBuildBand> earlyBuild;

        /// <summary>
        /// Newtonsoft calls this parameterless constructor before applying the data, so every value
        /// set here survives for any field rules.json leaves out; a plot section naming only width,
        /// for example, keeps maxPortals at 4.
        /// </summary>
        public PlotRules()
        {
            width = 8; minLevel = -2; maxLevel = 3; cellWidth = 8; cellDepth = 6; levelHeight = 4; gridSquare = 0.5f;
            maxStations = 64;
            ruinClearMinutes = 30; ruinJunk = 3; basementTimeFactor = 1.5;
            maxPortals = 4;
            // an earlyBuild array in rules.json replaces these three bands whole, since the field
            // asks Newtonsoft to create a new list rather than add to this one.
            earlyBuild = new List<EarlyBuildBand> {
                new EarlyBuildBand { rooms = 3, factor = 0.05 },
                new EarlyBuildBand { rooms = 6, factor = 0.15 },
                new EarlyBuildBand { rooms = 10, factor = 0.40 }
            };
        }
    }

    /// <summary>
    /// Pairs a room count with a factor; PlotRules.earlyBuild and EconomyRules.earlyCraft both use
    /// it.
    /// </summary>
    public sealed class EarlyBuildBand
    {
        public int rooms;
        public double factor;
    }

    /// <summary>mood band: below this cleanliness the room works slower.</summary>
    public sealed class MoraleBand
    {
        public double minCleanliness;
        public double production;
    }

    /// <summary>rates, moods, and upgrade costs.</summary>
    public sealed class EconomyRules
    {
        public double workerCookiesPerHour = 25.0;
        public double jarCapacityHours = 12.0;
        public double cleanerCookiesPerHour = 5.0;
        public double dirtHoursPerStation = 2.0;
        public double cleanerMinutesPerSpot = 15.0;
        public int dirtClickCookies = 2;
        public double hyperSecondsPerClick = 2.0;
        public double hyperMaxSeconds = 180;
        public double hyperMultiplier = 2.0;
        public int maxClicksPerSecond = 8;
        public int billBase = 30;
        public int billPerStation = 2;
        public double needPenalty = 0.10;
        public double cleanlinessPerSpot = 0.02;
        /// <summary>
        /// morale, stationLevels and roomUpgrades start empty, so without data there are no bands
        /// or upgrade steps to read.
        /// </summary>
        public List<MoraleBand> morale = new List<MoraleBand>();

        /// <summary>
        /// toolSkill defaults to six entries, 1 and then 5 to 25 in steps of 5; data that supplies
        /// the array replaces it whole.
        /// </summary>
        public int[] toolSkill = new[] { 1, 5, 10, 15, 20, 25 };
        public double skillDivisor = 12.0;

        public int catsPerCellBase = 4;
        public int catsPerCellPerLevel = 2;
        public int stationsPerCellBase = 2;
        public int stationsPerCellPerLevel = 1;
        public double moduleCostStep = 0.25;
        public int kibbleCookies = 5;
        public double firstAidHealingFactor = 0.5;
        public double releaseFraction = 0.2;
        public int craftQueueSize = 3;
        public List<StationLevelCost> stationLevels = new List<StationLevelCost>();
        /// <summary>
        /// earlyCraft has no Replace handling, but it starts empty, so the bands from the data
        /// still end up as the whole list, as they do for earlyBuild.
        /// </summary>
        public List<EarlyBuildBand> earlyCraft = new List<EarlyBuildBand>();
        public double mealHours = 4.0;
        public int pantryBase = 40;
        public int pantryPerRoom = 20;
        public int tiredAfterMisses = 2;
        public double tiredSpeed = 0.5;
        public double restHours = 0.5;
        /// <summary>
        /// bedRestHours is 1/12 of an hour, or five minutes. hygieneLossPerHour is 1/30, so at that
        /// rate alone a full 1.0 lasts 30 hours, and funLossPerHour of 0.05 likewise drains 1.0 in
        /// 20 hours.
        /// </summary>
        public double bedRestHours = 1.0 / 12.0;
        public double hygieneLossPerHour = 1.0 / 30.0;
        public double funLossPerHour = 0.05;
        public double selfCareBelow = 0.15;
        public int bathCookies = 4;
        public double petFun = 0.30;
        public double breakdownChancePerHour = 0.005;
        public double mischiefMood = 0.30;
        public double mischiefChancePerHour = 0.06;
        public double fatHours = 24;
        public double repairHours = 0.1;
        public double floodProduction = 0.4;
        public double floodMood = 0.3;
        public double floodHygiene = 4.0;
        public double noWaterHygiene = 2.0;
        public double stressedCleanliness = 0.5;
        public int autoKibbleBatch = 20;
        public double toiletAccidentHours = 4.0;
        public double petBonus = 0.10;
        public double petHours = 1.0;
        public List<RoomUpgrade> roomUpgrades = new List<RoomUpgrade>();
    }

    /// <summary>a room wallpaper: its pattern, price and season.</summary>
    public sealed class WallpaperDef
    {
        public string id;
        public string name;
        public string pattern;
        public int cookies;
        public string season;
    }

    /// <summary>
    /// perCell maps an id to an amount and starts empty when the data gives none.
    /// </summary>
    public sealed class RoomUpgrade
    {
        public int level;
        public double hours;
        public Dictionary<string, int> perCell = new Dictionary<string, int>();
    }
}
