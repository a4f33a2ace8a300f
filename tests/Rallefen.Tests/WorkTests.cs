/*
 * Covers station work: recipe queues that finish over time or are cancelled, hand cooking, the
 * desk jar with hyper clicks, and station upgrades paid from an invested cookie bar plus
 * materials. The Kitchen helper builds a free small room with a kitchen staffed by cat 1, and each
 * recipe test queues into it.
 */
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using Xunit;

namespace Rallefen.Tests
{
    public class WorkTests
    {
        /// <summary>A free small room with a cook at its kitchen.</summary>
        static ItemInstance Kitchen(LocalBackend b)
        {
            GameState s = b.State;
            // The small room is bought at plot position 1, 0, and cat 1 is moved into it before
            // being assigned, so the kitchen has a cook.
            ModuleInstance room = PlotLogic.Module(s, b.BuyModule("small", 1, 0).id);
            Bag.Add(s, "metal_sheet");
            string id = b.PlaceItem(room.id, "kitchen", 6, 2, 0).id;
            Assert.True(b.MoveCat(s.cats[1].id, room.id).ok);
            Assert.True(b.AssignCatToStation(s.cats[1].id, id).ok);
            return room.items.Single(i => i.id == id);
        }

        [Fact]
        public void QueuedRecipesAreMadeOverTimeOrCancelled()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            ItemInstance kitchen = Kitchen(b);
            Bag.Add(s, "fish", 2);                     // the house starts with 2
            Assert.StartsWith("En cola: Pescado a la plancha", b.QueueRecipe(kitchen.id, "r_grilled_fish").message);
            // Each grilled fish takes 2 fish, so the 2 + 2 in the bag pay for two queued jobs.
            Assert.True(b.QueueRecipe(kitchen.id, "r_grilled_fish").ok);
            Assert.Equal(0, Bag.Count(s, "fish"));
            // Cancelling job index 1 gives back its 2 fish; the remaining job finishes within the
            // hour below.
            Assert.Equal("Cancelado: se devolvieron los materiales", b.CancelJob(kitchen.id, 1).message);
            Assert.Equal(2, Bag.Count(s, "fish"));

            var events = new List<string>();
            b.Tick(1, events);                                          // 1 h × 0.25 (early band)
            Assert.Contains("Listo en Cocina: Pescado a la plancha", events);
            Assert.Equal(2, Bag.Count(s, "grilled_fish"));
            Assert.Empty(kitchen.queue);
        }

        [Fact]
        public void QueueingChecksStationKnowledgeRoomAndInputs()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            ItemInstance kitchen = Kitchen(b);
            ItemInstance desk = Navigation.Lobby(s).items.Single(i => i.def == "worker_desk");
            Assert.Equal("Esta estación no hace eso", b.QueueRecipe(desk.id, "r_grilled_fish").message);
            Assert.Equal("Receta por descubrir en expediciones", b.QueueRecipe(kitchen.id, "r_coffee").message);
            s.inventory.Remove("fish");
            Assert.Equal("Falta Pescado", b.QueueRecipe(kitchen.id, "r_grilled_fish").message);
            Bag.Add(s, "fish", 20);
            // The queue holds 3 jobs, so the fourth is refused and index 3 does not exist.
            for (int i = 0; i < 3; i++) Assert.True(b.QueueRecipe(kitchen.id, "r_grilled_fish").ok);
            Assert.Equal("La cola está llena", b.QueueRecipe(kitchen.id, "r_grilled_fish").message);
            Assert.Equal("No encontrado", b.CancelJob(kitchen.id, 3).message);
        }

        [Fact]
        public void HandCookingFinishesTheFirstDishAtOnce()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            ItemInstance kitchen = Kitchen(b);
            Assert.Equal("No hay nada en la cola", b.CookByHand(kitchen.id).message);
            Bag.Add(s, "berries", 2);
            b.QueueRecipe(kitchen.id, "r_berry_juice");
            // The first queued dish is finished at once, here 2 berries into 2 juice. This works
            // only at a kitchen with a cook assigned.
            Assert.Equal("¡Hecho a mano! Zumo de bayas listo", b.CookByHand(kitchen.id).message);
            Assert.Equal(2, Bag.Count(s, "berry_juice"));
            Assert.Equal("Solo en la cocina", b.CookByHand(Navigation.Lobby(s).items.First().id).message);
            Bag.Add(s, "berries", 2);
            b.QueueRecipe(kitchen.id, "r_berry_juice");
            b.UnassignCat(s.cats[1].id);
            Assert.Equal("Hace falta un cocinero en la cocina", b.CookByHand(kitchen.id).message);
        }

        [Fact]
        public void TheDeskJarFillsFasterWithHyperClicksAndIsCollected()
        {
            LocalBackend slow = Shipped.NewHouse(), fast = Shipped.NewHouse();
            ItemInstance Desk(LocalBackend b) => Navigation.Lobby(b.State).items.Single(i => i.def == "worker_desk");
            // Eight clicks within a tenth of a second are taken and the ninth at 0.5 is refused,
            // but a click at 1.2 is taken again. Together they leave 18 seconds of hyper time.
            for (int i = 0; i < 8; i++) Assert.True(fast.ClickHyper(Desk(fast).id, i * 0.01).ok);
            Assert.Equal("Demasiados clics", fast.ClickHyper(Desk(fast).id, 0.5).message);
            Assert.True(fast.ClickHyper(Desk(fast).id, 1.2).ok);
            Assert.Equal(18, Desk(fast).hyperSeconds);
            slow.Tick(0.25, null);
            fast.Tick(0.25, null);
            Assert.True(Desk(fast).jar > Desk(slow).jar);

            double cookies = slow.State.cookies, jar = Desk(slow).jar;
            // Collecting pays the whole-number part of the jar and empties it, so a second collect
            // finds nothing.
            Assert.Equal($"+{(int)jar} cookies", slow.CollectJar(Desk(slow).id).message);
            Assert.Equal(cookies + (int)jar, slow.State.cookies);
            Assert.Equal("No hay galletas para recoger", slow.CollectJar(Desk(slow).id).message);
        }

        [Fact]
        public void StationsLevelUpFromTheKittyAndMaterials()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            ItemInstance desk = Navigation.Lobby(s).items.Single(i => i.def == "worker_desk");
            Assert.Equal("Llena la barra de galletas primero", b.UpgradeStation(desk.id).message);
            Assert.Equal("Elige cuántas galletas invertir", b.InvestStation(desk.id, 0).message);
            Assert.True(b.InvestStation(desk.id, 150).ok);
            // The bar holds 200, so after 150 only the 50 still missing is taken: 500 − 200 = 300.
            Assert.True(b.InvestStation(desk.id, 150).ok);              // only the 50 still missing is taken
            Assert.Equal(300, s.cookies);
            Assert.Equal("La barra ya está llena", b.InvestStation(desk.id, 10).message);
            s.inventory.Remove("plank");
            Assert.StartsWith("Falta: ", b.UpgradeStation(desk.id).message);
            Bag.Add(s, "plank", 2);
            // The upgrade also needs 2 planks, which it uses up, and the invested bar is reset to
            // 0.
            Assert.Equal("¡Escritorio sube a nivel 2!", b.UpgradeStation(desk.id).message);
            Assert.Equal((2, 0.0, 0), (desk.level, desk.invested, Bag.Count(s, "plank")));
            s.cookies = 10;
            Assert.Equal("No tienes suficientes galletas", b.InvestStation(desk.id, 100).message);
        }
    }
}
