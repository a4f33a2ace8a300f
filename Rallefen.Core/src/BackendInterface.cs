/*
 * Declares the contract a game backend offers to its callers, plus two enums for bag and
 * consumable categories. IGameBackend exposes the read-only Rules and State, four events, and one
 * method per player or debug action. Most actions return an OpResult. Tick, DebugLearnAllRecipes,
 * DebugNextBreed, DebugAddCookies, DebugAddMaterials and DebugSetFreeBuild return nothing, and
 * DebugSpawnDirt returns an int. IRandom is a small random source that takes no seed, so any
 * generator can be plugged in.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Rallefen.Core
{
    /// <summary>
    /// This enum has no JsonConverter attribute, so Newtonsoft writes it as its integer value.
    /// Reordering or inserting members would change what saved data means.
    /// </summary>
    public enum BagCategory { Consumable, Utility, Tool }

    /// <summary>
    /// StringEnumConverter writes these values by name, so JSON stays readable and survives
    /// reordering members. Renaming a member would break existing data.
    /// </summary>
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum ConsumableKind { Meal, Drink, Explorer, House }

    /// <summary>
    /// Callers read Rules and State directly and call the methods below to change them. Each method
    /// takes plain ids, coordinates and counts rather than object references.
    /// </summary>
    public interface IGameBackend
    {
        RulesData Rules { get; }
        GameState State { get; }

        /// <summary>
        /// Changed carries no arguments, so listeners must re-read State to see what moved.
        /// </summary>
        event Action Changed;
        /// <summary>
        /// PackOpened hands over the pack result together with the cat instance involved.
        /// </summary>
        event Action<PackResult, CatInstance> PackOpened;
        event Action<BreedResult> Bred;
        event Action<CatInstance> KittenBorn;

        OpResult OpenPack();
        OpResult BuyModule(string moduleDefId, int x, int level);
        /// <summary>
        /// hostId defaults to null, so callers may leave it out when placing an item.
        /// </summary>
        OpResult PlaceItem(string moduleId, string itemDefId, int gx, int gy, int rot, string hostId = null);
        OpResult RemoveItem(string moduleId, string itemId);
        OpResult RotateItem(string itemId);
        OpResult ToggleDoor(int column, int level);
        OpResult RepairBreakdown(string breakdownId);
        OpResult StoreItem(string itemId);
        OpResult SellItem(string itemId);
        OpResult PaintWalls(string moduleId, string color);
        OpResult SetFloorStyle(string moduleId, string style);
        OpResult AssignCatToStation(string catId, string stationId);
        OpResult UnassignCat(string catId);
        OpResult MoveCat(string catId, string moduleId);
        OpResult CollectJar(string itemId);
        /// <summary>
        /// The only action that takes real-time seconds; every other time-based call works in game
        /// hours through Tick.
        /// </summary>
        OpResult ClickHyper(string itemId, double realTimeSeconds);
        OpResult CleanSpot(string spotId);
        OpResult CleanLitter(string itemId);
        /// <summary>
        /// The caller owns the events list and passes it in with the elapsed game hours.
        /// </summary>
        void Tick(double hours, List<string> events);
        /// <summary>
        /// moduleId defaults to null, so callers may leave it out.
        /// </summary>
        OpResult SummonCat(string catId, string moduleId = null);
        OpResult RetireCat(string catId);
        OpResult RenameCat(string catId, string name);
        OpResult ReleaseCat(string catId);
        OpResult SellCatOnSteam(string catId);
        OpResult MarkSeen(string catId);
        OpResult EquipTool(string catId, string toolKey);
        OpResult UnequipTool(string catId, Profession profession);
        /// <summary>
        /// catId defaults to null, so a consumable can be used without naming a cat.
        /// </summary>
        OpResult UseConsumable(string key, string catId = null);
        OpResult SetHotbarSlot(int slot, string key);
        OpResult BuyPacks(int count);
        OpResult BuyItem(string key, int quantity);
        OpResult BuyCookies(int offerIndex);
        OpResult DeliverOrder(string orderId);
        OpResult DiscardOrder(string orderId);
        OpResult SetAutoAssign(bool on);
        OpResult QueueRecipe(string stationId, string recipeId);
        OpResult BuyElevatorPair(int x, int level, int otherLevel);
        OpResult SetItemSkin(string moduleId, string itemId, string skin);
        OpResult StartTutorial();
        OpResult FillFeeder(string moduleId, string itemId, string key);
        OpResult SetTutorial(int step);
        /// <summary>
        /// Takes a list of cat numbers rather than instance ids.
        /// </summary>
        OpResult GiftCat(IList<int> preferNumbers);
        OpResult GiveItems(Dictionary<string, int> items, bool byMafia);
        OpResult AddDirt(string moduleId, int count);
        OpResult CancelJob(string stationId, int index);
        OpResult StartExpedition(string catId, int level, IList<string> gear);
        OpResult PetCat(string catId);
        OpResult Bathe(string catId, string itemId);
        OpResult PlayAt(string catId, string itemId);
        OpResult RestInBed(string catId);
        OpResult UpgradeModule(string moduleId);
        OpResult InvestStation(string itemId, double amount);
        OpResult UpgradeStation(string itemId);
        OpResult MoveToPantry(string key, int qty);
        OpResult TakeFromPantry(string key, int qty);
        OpResult SetAutoKibble(bool on);
        OpResult CookByHand(string stationId);
        OpResult Breed(string catA, string catB);
        OpResult MarketBuy(string listingId);
        OpResult BuyListing(string listingId, int units);
        OpResult MarketList(string item, int qty, int unitPrice);
        OpResult MarketCancel(string listingId);
        OpResult GiftFriend(string friendId, int cookies);
        OpResult HelpFriend(string friendId, string item, int qty);
        OpResult AskHelp(string item);
        OpResult StartSabotage(string friendId);
        OpResult FlipSabotageCard(int index);
        OpResult ClickFuse();
        OpResult FeedHiddenCat(string catId);
        OpResult DebugAttackMe(string kind);
        OpResult SetSafeBreeding(bool on);
        OpResult SetWallStyle(string moduleId, string style);
        OpResult BuyWallpaperPack(string id);
        void DebugLearnAllRecipes();
        void DebugNextBreed(bool fail);
        void DebugAddCookies(double amount);
        void DebugAddMaterials(int amount);
        OpResult DebugSetStationLevel(string itemId, int level);
        void DebugSetFreeBuild(bool on);
        OpResult DebugSpawnCats(int count);
        int DebugSpawnDirt(string moduleId, int count);
    }

    /// <summary>
    /// Both methods use half-open ranges, so Next(3) can return 0, 1 or 2 but never 3.
    /// </summary>
    public interface IRandom
    {
        double NextDouble();                                    // [0,1)
        int Next(int maxExclusive);                             // [0,maxExclusive)
    }
}
