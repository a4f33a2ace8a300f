/*
 * Checks breakdowns and dirt in a newly shipped house through LocalBackend. A cleaned spot pays 2
 * cookies once and is then not found. Each kind of fault breaks a room only once, and each repair
 * removes it. A broken cable keeps a desk's jar empty until a cat working a recycler repairs it
 * during a tick. Dirt left by a sabotage pays nothing when cleaned. Each test builds its own
 * house, so no state passes between them.
 */
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using Xunit;

namespace Rallefen.Tests
{
    public class BreakdownTests
    {
        [Fact]
        public void CleaningADirtSpotPaysItsCookies()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            b.AddDirt(Navigation.Lobby(s).id, 1);
            DirtSpot spot = s.dirt.Single();
            double cookies = s.cookies;
            Assert.Equal("+2 cookies", b.CleanSpot(spot.id).message);
            Assert.Equal(cookies + 2, s.cookies);
            Assert.Empty(s.dirt);
            // The spot left s.dirt on the first cleaning, so the same id now finds nothing and
            // pays nothing.
            Assert.Equal("No encontrado", b.CleanSpot(spot.id).message);
        }

        [Fact]
        public void RepairingABreakdownRemovesItOnce()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            ModuleInstance lobby = Navigation.Lobby(s);
            Breakdown cable = Breakdowns.Break(s, lobby, Breakdowns.Cable);
            Assert.Null(Breakdowns.Break(s, lobby, Breakdowns.Cable));      // one fault per kind
            Breakdown pipe = Breakdowns.Break(s, lobby, Breakdowns.Pipe);
            Assert.Equal("Cable arreglado: vuelve la luz", b.RepairBreakdown(cable.id).message);
            Assert.Equal("Tubería arreglada: el agua se seca", b.RepairBreakdown(pipe.id).message);
            Assert.Empty(s.breakdowns);
            // A repaired breakdown's id no longer matches any breakdown, so a second repair only
            // reports that it is already done.
            Assert.Equal("Ya está arreglado", b.RepairBreakdown(cable.id).message);
        }

        [Fact]
        public void ADarkRoomMakesNothingUntilACleanerRepairsIt()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            ModuleInstance lobby = Navigation.Lobby(s);
            ItemInstance desk = lobby.items.Single(i => i.def == "worker_desk");
            ModuleInstance small = PlotLogic.Module(s, b.BuyModule("small", 1, 0).id);
            ItemInstance recycler = Pantry.Place(b.Rules, s, small, "recycler");
            // The third starting cat is moved into the new small room and put on the recycler
            // there; this is the cat the test expects to repair the lobby's cable.
            Assert.True(b.MoveCat(s.cats[2].id, small.id).ok);
            Assert.True(b.AssignCatToStation(s.cats[2].id, recycler.id).ok);
            Breakdowns.Break(s, lobby, Breakdowns.Cable);

            var events = new List<string>();
            // After this first 0.25 tick the breakdown is gone but the desk jar is still 0, so the
            // dark lobby made nothing during the tick in which it was repaired; only the next tick
            // fills the jar.
            b.Tick(0.25, events);
            Assert.Equal(0, desk.jar);
            Assert.Empty(s.breakdowns);
            Assert.Contains("El reciclador arregló el cable de recibidor", events);
            b.Tick(0.25, events);
            Assert.True(desk.jar > 0);
        }

        [Fact]
        public void SabotageDirtPaysNothing()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            b.DebugAttackMe("dirt");
            DirtSpot spot = s.dirt.First(d => d.attack);
            double cookies = s.cookies;
            Assert.Equal("Mancha del sabotaje limpia", b.CleanSpot(spot.id).message);
            Assert.Equal(cookies, s.cookies);
        }
    }
}
