/*
 * Checks the very first start with the age gate already answered. The game opens on the account
 * screen, goes through the title into the house, and places the lobby where the rules say, with
 * its starting furniture.
 */
using System.IO;
using System.Linq;
using Rallefen.Core;
using Rallefen.Game;
using UnityEngine.StandIn;
using Xunit;

namespace Rallefen.Tests.Game
{
    [Collection("Game")]
    public class StartTests
    {
        [Fact]
        public void AFreshStartBuildsTheHouseFromTheRules()
        {
            GameBootstrap game = Playing.Boot();
            Assert.Equal(MenuScreen.Account, game.Hud.Menu);            // no account yet: sign in or go on
            Playing.Click("Volver");
            Assert.Equal(MenuScreen.Title, game.Hud.Menu);
            Playing.Click("Empezar");
            Host.RunFrames(30);
            Assert.Equal(MenuScreen.None, game.Hud.Menu);

            ModuleInstance lobby = Navigation.Lobby(game.State);
            Assert.Equal(game.Rules.plot.lobbyX, lobby.x);
            Assert.Equal(new[] { "worker_desk", "recycler", "table", "water_dispenser" }, lobby.items.Select(i => i.def));
            // Shows matches substrings of any drawn text, so "500" passes if any label contains
            // those digits, and "09:00" likewise.
            Assert.True(Playing.Shows("500") && Playing.Shows("09:00") && Playing.Shows("Tienda"));
        }
    }
}
