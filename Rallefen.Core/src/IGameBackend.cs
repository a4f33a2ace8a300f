/*
 * Declares the one contract a UI uses to drive the game. It gives read-only access to rules and
 * state, raises events that announce changes, and has one method per player action. Most actions
 * return an OpResult, and Tick advances time. A separate block of debug members offers test
 * shortcuts. Only the contract is declared here, so what each call checks or changes depends on
 * the implementing class.
 */
using System.Collections.Generic;

namespace Rallefen.Core {
    /// Glue between UI and rules. Renderers watch State + Changed.
    public interface IGameBackend {
        RulesData Rules { get; }
        GameState State { get; }
        /// <summary>
        /// Takes no arguments, so a handler learns nothing about what changed and has to inspect
        /// State itself.
        /// </summary>
        event System.Action Changed;
        /// <summary>
        /// Passes both the PackResult and a CatInstance, so a listener gets the outcome without
        /// querying State.
        /// </summary>
        event System.Action<PackResult, CatInstance> PackOpened;

        OpResult OpenPack();

        /// <summary>
        /// Places a module by column x and level; ToggleDoor likewise addresses a door by a column
        /// and a level.
        /// </summary>
        OpResult BuyModule(string moduleDefId, int x, int level);

        /// <summary>
        /// Positions the item on a grid at (gx, gy) with rotation rot. hostId has no default, so
        /// every caller passes a value, which may be null.
        /// </summary>
        OpResult PlaceItem(string moduleId, string itemDefId, int gx, int gy, int rot, string hostId);

        OpResult RemoveItem(string moduleId, string itemId);

        /// <summary>
        /// Takes only the item id, unlike PlaceItem and RemoveItem, which also name the module.
        /// </summary>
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
        /// Takes real time in seconds, while Tick takes hours, so callers must not mix up the two
        /// units.
        /// </summary>
        OpResult ClickHyper(string itemId, double realTimeSeconds);

        OpResult CleanSpot(string spotId);

        /// <summary>
        /// Returns nothing; any event text goes into the list the caller passes in, which the
        /// caller owns and reads after the call.
        /// </summary>
        void Tick(double hours, List<string> events);

        /// <summary>
        /// moduleId defaults to null, so a caller may summon a cat without naming a module.
        /// </summary>
        OpResult SummonCat(string catId, string moduleId = null);

        OpResult RetireCat(string catId);

        OpResult RenameCat(string catId, string name);

        OpResult ReleaseCat(string catId);

        OpResult SellCatOnSteam(string catId);

        OpResult MarkSeen(string catId);

        OpResult EquipTool(string catId, string toolKey);

        /// <summary>
        /// Removes a tool by Profession, while EquipTool names the tool by its key.
        /// </summary>
        OpResult UnequipTool(string catId, Profession profession);

        OpResult UseConsumable(string key, string catId);

        OpResult SetHotbarSlot(int slot, string key);

        OpResult BuyPacks(int count);

        OpResult BuyItem(string key, int quantity);

        OpResult BuyCookies(int offerIndex);

        OpResult DeliverOrder(string orderId);

        OpResult DiscardOrder(string orderId);

        OpResult SetAutoAssign(bool on);

        OpResult QueueRecipe(string stationId, string recipeId);

        /// <summary>
        /// Takes one x position and two levels, so both ends of the pair share the same x.
        /// </summary>
        OpResult BuyElevatorPair(int x, int level, int otherLevel);

        OpResult SetItemSkin(string moduleId, string itemId, string skin);

        OpResult StartTutorial();

        OpResult FillFeeder(string moduleId, string itemId, string key);

        OpResult SetTutorial(int step);

        OpResult GiftCat(IList<int> preferNumbers);

        /// <summary>
        /// Maps each item key to a quantity; byMafia is a flag sent along with the gift.
        /// </summary>
        OpResult GiveItems(Dictionary<string, int> items, bool byMafia);

        OpResult AddDirt(string moduleId, int count);

        OpResult CancelJob(string stationId, int index);

        OpResult StartExpedition(string catId, int level, IList<string> gear);

        OpResult PetCat(string catId);

        OpResult Bathe(string catId, string itemId);

        OpResult PlayAt(string catId, string itemId);

        OpResult RestInBed(string catId);

        OpResult UpgradeModule(string moduleId);

        OpResult MoveToPantry(string key, int qty);

        OpResult TakeFromPantry(string key, int qty);

        OpResult SetAutoKibble(bool on);

        OpResult CookByHand(string stationId);

        OpResult Breed(string catA, string catB);

        OpResult MarketBuy(string listingId);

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

        event System.Action<BreedResult> Bred;

        // Debug backdoors
        void DebugLearnAllRecipes();

        void DebugNextBreed(bool fail);

        event System.Action<CatInstance> KittenBorn;

        void DebugAddCookies(double amount);

        void DebugAddMaterials(int amount);

        void DebugSetFreeBuild(bool on);

        OpResult DebugSpawnCats(int count);

        /// <summary>
        /// Returns an int, unlike DebugSpawnCats, which returns an OpResult.
        /// </summary>
        int DebugSpawnDirt(string moduleId, int count);
    }
}
