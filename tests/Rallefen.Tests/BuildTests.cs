/*
 * Drives a fresh LocalBackend from Shipped.NewHouse through building work and checks the resulting
 * GameState: module purchases paid by free credit, cookies and bag materials, placement refusals,
 * elevator pairs, doors and room upgrades. Build and upgrade time only runs down when Tick
 * advances game hours. The Builder helper seats a cat at a builder bench first so that the timed
 * work can progress.
 */
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using Xunit;

namespace Rallefen.Tests
{
    public class BuildTests
    {
        /// <summary>The free small room at x 1 with a builder at its bench, so construction can progress.</summary>
        static ModuleInstance Builder(LocalBackend b)
        {
            // The first small bought uses up the house's free small credit; Module resolves the
            // returned id to the live instance, so later asserts see its fields change.
            ModuleInstance room = PlotLogic.Module(b.State, b.BuyModule("small", 1, 0).id);
            OpResult placed = b.PlaceItem(room.id, "builder_bench", 6, 2, 0);
            Assert.True(placed.ok, placed.message);
            // Seating the second starting cat at the bench must succeed, or the timed builds below
            // would never finish.
            Assert.True(b.AssignCatToStation(b.State.cats[1].id, placed.id).ok);
            return room;
        }

        [Fact]
        public void BuyModuleSpendsTheFreeCreditThenPaysAndBuildsOverTime()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            // The starting house already holds 10 planks, so this makes the 20 that the plank
            // assert below starts from.
            Bag.Add(s, "plank", 10);
            ModuleInstance free = Builder(b);
            // Buying with the credit drops it to 0, and the free room needs no build time.
            Assert.Equal(0, s.freeModules["small"]);
            Assert.Equal(0, free.buildHoursLeft);

            double cookies = s.cookies;
            OpResult paid = b.BuyModule("small", 2, 0);
            Assert.True(paid.ok, paid.message);
            ModuleInstance room = PlotLogic.Module(s, paid.id);
            // The second small is paid for: 50 cookies leave the balance.
            Assert.Equal(cookies - 50, s.cookies);
            Assert.Equal(20 - 6 - 5, Bag.Count(s, "plank"));            // bench 6, then 4 × 1.25 for the second small
            Assert.Equal(6, Bag.Count(s, "cans_bottles"));              // a ruin cell cleared for each small
            // 4 h × 0.05 (one finished room) + 30 min of ruin
            Assert.Equal(0.7, room.buildHoursLeft, 6);
            // Two game hours exceed the 0.7 h left, and the time left stops at 0 rather than going
            // negative.
            b.Tick(2, new List<string>());
            Assert.Equal(0, room.buildHoursLeft);
        }

        [Fact]
        public void ModulePlacementRefusesWhatTheRulesForbid()
        {
            LocalBackend b = Shipped.NewHouse();
            // Each call hits a different placement rule: x 3 does not touch the house, cell 0,0 is
            // already built, a large at level 1 has nothing under it, x -1 is off the plot and the
            // lobby is not for sale.
            Assert.Equal("Debe tocar la casa", b.BuyModule("small", 3, 0).message);
            Assert.Equal("Ese espacio ya está construido", b.BuyModule("small", 0, 0).message);
            Assert.Equal("Necesita un módulo debajo", b.BuyModule("large", 0, 1).message);
            Assert.Equal("Fuera del terreno", b.BuyModule("small", -1, 0).message);
            Assert.Equal("Ese módulo no se vende", b.BuyModule("lobby", 1, 0).message);
            // With 10 cookies, below the 50 a paid small costs, only the free credit can still
            // pay.
            b.State.cookies = 10;
            b.BuyModule("small", 1, 0);                                  // the free one
            Assert.StartsWith("Falta: ", b.BuyModule("small", 2, 0).message);
        }

        [Fact]
        public void ElevatorPairBuildsTwoFloorsAndUsesOneFreeCredit()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            s.freeModules["elevator"] = 1;
            Bag.Add(s, "metal_sheet", 2);
            // One purchase places two elevator modules and uses the single credit given above.
            OpResult first = b.BuyModule("elevator", 1, 0);
            Assert.True(first.ok, first.message);
            Assert.Equal(2, s.modules.Count(m => m.def == "elevator"));
            Assert.Equal(0, s.freeModules["elevator"]);
            double cookies = s.cookies;
            // the next pair costs twice a single elevator, so the credit is gone
            OpResult second = b.BuyElevatorPair(2, 0, -1);
            Assert.True(second.ok, second.message);
            // 120 is twice a single elevator's price, so one elevator costs 60.
            Assert.Equal(cookies - 120, s.cookies);
            Assert.Equal("El ascensor se construye en dos pisos seguidos", b.BuyElevatorPair(3, 0, 2).message);
        }

        [Fact]
        public void DoorsCloseAndOpenBetweenNeighbours()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            ModuleInstance small = PlotLogic.Module(s, b.BuyModule("small", 1, 0).id);
            ModuleInstance lobby = Navigation.Lobby(s);
            Assert.Contains(Navigation.Links(b.Rules, s, lobby), l => l.to == small);
            Assert.Equal("Puerta cerrada: la habitación queda encerrada", b.ToggleDoor(1, 0).message);
            Assert.True(Navigation.Locked(b.Rules, s, small));
            Assert.Equal("Puerta abierta", b.ToggleDoor(1, 0).message);
            Assert.Equal("Ahí no hay puerta", b.ToggleDoor(3, 0).message);
        }

        [Fact]
        public void RoomUpgradeTakesMaterialsAndBuildsUp()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            ModuleInstance small = Builder(b);
            OpResult up = b.UpgradeModule(small.id);
            Assert.True(up.ok, up.message);
            // 10 starting planks, minus 6 for the bench, minus 2 for the upgrade.
            Assert.Equal(10 - 6 - 2, Bag.Count(s, "plank"));
            Assert.Equal(4 * 0.05, small.upgradeHoursLeft, 6);
            Assert.Equal("Ya se está mejorando", b.UpgradeModule(small.id).message);
            // One hour outlasts the 0.2 h upgrade, so the room reaches level 2.
            b.Tick(1, new List<string>());
            Assert.Equal(2, small.roomLevel);
            s.freeBuild = true;
            Assert.Equal("Las escaleras y los ascensores no tienen niveles",
                b.UpgradeModule(b.BuyModule("stairs", 2, 0).id).message);
        }
    }
}
