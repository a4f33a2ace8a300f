/*
 * Checks the house that Shipped.NewHouse builds: four cats in the lobby, the first one at the
 * worker desk, five friends and open orders, and that two ticked hours make the desk earn.
 */
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using Xunit;

namespace Rallefen.Tests
{
    public class HouseTests
    {
        [Fact]
        public void NewGameStartsWorkingAndTickFillsTheDeskJar()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            ModuleInstance lobby = Navigation.Lobby(s);
            Assert.Equal(4, s.cats.Count);
            Assert.All(s.cats, c => Assert.Equal(lobby.id, c.moduleId));
            ItemInstance desk = lobby.items.Single(i => i.def == "worker_desk");
            Assert.Equal(desk.id, s.cats[0].stationId);
            Assert.Contains(lobby.items, i => i.def == "table");
            Assert.Contains(lobby.items, i => i.def == "water_dispenser");
            Assert.Equal(5, s.friends.Count);
            Assert.NotEmpty(s.orders);

            b.Tick(2, new List<string>());
            // Game time starts at 9, so two ticked hours land on 11; the 6 is the decimal
            // precision of the comparison.
            Assert.Equal(11, s.gameHours, 6);
            Assert.True(desk.jar > 0);
        }
    }
}
