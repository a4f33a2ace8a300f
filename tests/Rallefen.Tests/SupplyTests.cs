/*
 * Exercises the supply actions on a fresh shipped house: tools equipped on a cat and returned to
 * the bag, consumables that buff one cat or the whole house, hotbar slots, and food moved between
 * pantry, bag and feeders. The last test also runs Tick to show feeders draining and kibble being
 * bought on its own when auto kibble is on.
 */
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using Xunit;

namespace Rallefen.Tests
{
    public class SupplyTests
    {
        [Fact]
        public void ToolsAreEquippedAndGoBackToTheBag()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            CatInstance cat = s.cats[0];
            Bag.Add(s, "tool_worker_2");
            // Equipping takes the tool out of the bag and records its tier, 2, in the cat's slot
            // for its profession; a second equip fails because the bag no longer has it.
            Assert.EndsWith("habilidad 10", b.EquipTool(cat.id, "tool_worker_2").message);
            Assert.Equal(2, cat.tools[(int)Profession.Worker]);
            Assert.Equal("No tienes esa herramienta", b.EquipTool(cat.id, "tool_worker_2").message);
            Assert.Equal("No encontrado", b.EquipTool(cat.id, "plank").message);
            cat.stressed = true;
            // A stressed cat keeps its tool; once unstressed, the tool goes back into the bag.
            Assert.StartsWith("Está estresado", b.UnequipTool(cat.id, Profession.Worker).message);
            cat.stressed = false;
            Assert.True(b.UnequipTool(cat.id, Profession.Worker).ok);
            Assert.Equal(1, Bag.Count(s, "tool_worker_2"));
            Assert.Equal("No tiene esa herramienta", b.UnequipTool(cat.id, Profession.Worker).message);
        }

        [Fact]
        public void ConsumablesBuffACatOrTheHouseAndSitOnTheHotbar()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            CatInstance cat = s.cats[0];
            Assert.Equal("No te quedan: café", b.UseConsumable("coffee", cat.id).message);
            Bag.Add(s, "coffee", 2);
            Bag.Add(s, "banquet");
            Assert.Equal("Haz clic en un gato de la casa", b.UseConsumable("coffee").message);
            // Coffee needs a target cat and gives it 0.25 for 3 h, using one of the two coffees. A
            // banquet needs no target and sets the house buff.
            Assert.EndsWith(": +25% de velocidad durante 3 h", b.UseConsumable("coffee", cat.id).message);
            Assert.Equal(0.25, cat.drinkBuff);
            Assert.Equal("Banquete: +25% para toda la casa durante 2 h", b.UseConsumable("banquet").message);
            Assert.Equal(0.25, s.houseBuff);
            Assert.Equal(1, Bag.Count(s, "coffee"));
            Assert.Equal("Eso no se consume", b.UseConsumable("plank").message);

            // An item has one hotbar slot, so putting kibble in slot 5 clears slot 0 where it was.
            // Only consumables are accepted, and slot 8 is rejected.
            Assert.True(b.SetHotbarSlot(5, "kibble").ok);
            Assert.Equal("", s.hotbar[0]);                              // one slot per item
            Assert.Equal("kibble", s.hotbar[5]);
            Assert.Equal("Solo consumibles en la barra", b.SetHotbarSlot(1, "plank").message);
            Assert.Equal("Casilla inválida", b.SetHotbarSlot(8, "coffee").message);
        }

        [Fact]
        public void PantryFeedersAndAutoKibble()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            ModuleInstance lobby = Navigation.Lobby(s);
            ItemInstance table = lobby.items.Single(i => i.def == "table");
            Assert.Equal(20, Pantry.Count(s, "kibble"));
            Assert.Equal("5 Croquetas al bolso", b.TakeFromPantry("kibble", 5).message);
            Assert.Equal("No hay eso en la despensa", b.TakeFromPantry("grilled_fish", 1).message);
            Bag.Add(s, "grilled_fish", 3);
            Assert.StartsWith("Este comedero tiene Croquetas", b.FillFeeder(lobby.id, table.id, "grilled_fish").message);
            Assert.Equal("En los comederos solo va comida", b.MoveToPantry("plank", 1).message);
            // The bag holds only the 5 kibble taken earlier, so asking for 9 moves 5.
            Assert.Equal("5 Croquetas a los comederos", b.MoveToPantry("kibble", 9).message);
            Assert.Equal("Eso no es un comedero", b.FillFeeder(lobby.id, lobby.items.First().id, "kibble").message);

            // working cats eat from the feeders; when they run low, kibble is bought by itself
            b.TakeFromPantry("kibble", 20);
            double cookies = s.cookies;
            var events = new List<string>();
            b.Tick(0.25, events);
            Assert.Contains("Compra automática: 20 croquetas (100 cookies)", events);
            Assert.True(s.cookies < cookies - 99);
            b.SetAutoKibble(false);
            b.TakeFromPantry("kibble", 20);
            b.Tick(0.25, events = new List<string>());
            Assert.DoesNotContain(events, e => e.StartsWith("Compra automática"));
        }
    }
}
