/*
 * Sends the second starting cat on expeditions from the lobby's explorer table. The tests check
 * the refusals on start, what each trip consumes and what Tick brings back. Supplies are passed as
 * a list of item ids, or null for none; without a travel ration the cat eats a kibble meal from
 * the pantry instead. A return is written to expeditionLog and to the events list given to Tick.
 */
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using Xunit;

namespace Rallefen.Tests
{
    public class ExpeditionTests
    {
        /// <summary>The second starting cat, seated at the lobby's explorer table.</summary>
        static CatInstance Explorer(LocalBackend b)
        {
            CatInstance cat = b.State.cats[1];
            ItemInstance table = Navigation.Lobby(b.State).items.Single(i => i.def == "explorer_table");
            // StartExpedition refuses an explorer away from its table, so the cat is seated first.
            Assert.True(b.AssignCatToStation(cat.id, table.id).ok);
            return cat;
        }

        [Fact]
        public void AnExplorerGoesOutEatsAndComesBackWithLoot()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            CatInstance cat = Explorer(b);
            // Total item count before the trip, to compare against the loot.
            int bag = s.inventory.Values.Sum();
            OpResult start = b.StartExpedition(cat.id, 1, null);
            Assert.True(start.ok, start.message);
            Assert.Equal(11, cat.expedition.endsAt, 6);
            Assert.Equal(19, Pantry.Count(s, "kibble"));                 // no ration: it ate a meal

            var events = new List<string>();
            // Two hours carry the game past endsAt, so the cat returns during this tick.
            b.Tick(2, events);
            Assert.Null(cat.expedition);
            Assert.StartsWith(Collection.DisplayName(b.Rules, cat) + " volvió del nivel 1 con 4 recursos", s.expeditionLog[0]);
            Assert.Contains(s.expeditionLog[0], events);
            // At least the 4 resources named in the log were added to the bag.
            Assert.True(s.inventory.Values.Sum() >= bag + 4);
        }

        [Fact]
        public void StartingRefusesWhatTheTripNeeds()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            Assert.Equal("El explorador tiene que estar en su mesa", b.StartExpedition(s.cats[2].id, 1, null).message);
            Assert.Equal("Ese gato no es explorador", b.StartExpedition(s.cats[0].id, 1, null).message);
            CatInstance cat = Explorer(b);
            Assert.Equal("Nivel inválido", b.StartExpedition(cat.id, 10, null).message);
            cat.injuredUntil = s.gameHours + 1;
            Assert.Equal("Está herido y descansa", b.StartExpedition(cat.id, 1, null).message);
            cat.injuredUntil = 0;

            // Level 4 needs a map in the bag.
            Assert.Equal("Necesitas un mapa (lo hace la oficina)", b.StartExpedition(cat.id, 4, null).message);
            Bag.Add(s, "map");
            var ration = new List<string> { "travel_ration" };
            Assert.Equal("No tienes ración de viaje", b.StartExpedition(cat.id, 4, ration).message);
            Bag.Add(s, "travel_ration");
            // Both the map and the ration are used up, the ration takes the place of the kibble
            // meal, and the trip carries risk and loot multipliers of 0.8 and 1.2.
            Assert.True(b.StartExpedition(cat.id, 4, ration).ok);
            Assert.Equal(0, Bag.Count(s, "map"));
            Assert.Equal(0, Bag.Count(s, "travel_ration"));
            Assert.Equal(20, Pantry.Count(s, "kibble"));                 // the ration fed it
            Assert.Equal(0.8, cat.expedition.riskMultiplier, 6);
            Assert.Equal(1.2, cat.expedition.lootMultiplier, 6);
            Assert.Equal("Ya está de expedición", b.StartExpedition(cat.id, 1, null).message);
        }

        [Fact]
        public void AnEmptyTripBringsNothing()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            CatInstance cat = Explorer(b);
            b.StartExpedition(cat.id, 1, null);
            cat.expedition.riskMultiplier = 100;                         // the roll always falls in the empty half
            // Snapshot taken after the start, so only the return could change it.
            int bag = s.inventory.Values.Sum();
            b.Tick(2, new List<string>());
            Assert.Equal(Collection.DisplayName(b.Rules, cat) + " volvió del nivel 1 sin nada", s.expeditionLog[0]);
            Assert.Equal(bag, s.inventory.Values.Sum());
        }
    }
}
