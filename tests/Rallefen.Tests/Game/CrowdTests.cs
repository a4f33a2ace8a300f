/*
 * Runs the game on the sample house through the host's frame loop and checks that CatCrowd agents
 * follow backend changes. An agent appears when a cat is summoned, walks when the cat is moved,
 * stays where it is held, lands where it is released, and leaves and returns by taxi on an
 * expedition. Backend calls change GameState at once, but agents only catch up as frames run, so
 * each step runs frames or waits with RunUntil before it asserts. The Collection attribute keeps
 * these tests from running in parallel with others in the Game collection.
 */
using System.Linq;
using Rallefen.Core;
using Rallefen.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Rallefen.Tests.Game
{
    /// <summary>The crowd's agents follow the state.</summary>
    [Collection("Game")]
    public class CrowdTests
    {
        /// <summary>
        /// True when point p lies inside module m in world units: x from m.x·w to (m.x + width)·w,
        /// and y from level·h less a 0.1 margin up to, but not including, (level + height)·h. With
        /// w 4, a module at x 1 and width 2 spans x 4 to 12.
        /// </summary>
        static bool InRoom(GameBootstrap game, Vector3 p, ModuleInstance m)
        {
            float w = game.Rules.plot.cellWidth, h = game.Rules.plot.levelHeight;
            return p.x >= m.x * w && p.x <= (m.x + m.width) * w && p.y >= m.level * h - .1f && p.y < (m.level + m.height) * h;
        }

        [Fact]
        public void ASummonedCatGetsAnAgentInItsRoom()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            CatInstance cat = game.State.cats.First(c => c.moduleId == null);
            Assert.Null(game.Crowd.Get(cat.id));                            // in the book: no agent
            game.Backend.SummonCat(cat.id);
            // A cat in the book has no agent; a few frames let the crowd spawn one.
            Host.RunFrames(3);
            CatCrowd.Agent agent = game.Crowd.Get(cat.id);
            Assert.NotNull(agent);
            Assert.Equal(cat.moduleId, agent.room);
            Assert.True(InRoom(game, agent.go.transform.position, PlotLogic.Module(game.State, cat.moduleId)));
        }

        [Fact]
        public void ACatMovedByTheBackendWalksToTheNewRoom()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            CatInstance cat = game.State.cats.First(c => c.moduleId == null);
            game.Backend.SummonCat(cat.id);
            // Thirty frames let the new agent settle in its room before the move.
            Host.RunFrames(30);
            string from = cat.moduleId;
            ModuleInstance to = game.State.modules.First(m => m.def == "small" && m.level == 2);
            Assert.True(game.Backend.MoveCat(cat.id, to.id).ok);
            Host.RunFrames(2);
            CatCrowd.Agent agent = game.Crowd.Get(cat.id);
            Assert.Equal(from, agent.room);                                  // it walks: no jump
            Assert.Equal(to.id, agent.travelTo);
            // The agent has arrived once its room is the target and travelTo is cleared; 6000
            // bounds the wait.
            Assert.True(Host.RunUntil(() => agent.room == to.id && agent.travelTo == null, 6000), "it never got there");
            Assert.True(InRoom(game, agent.go.transform.position, to));
        }

        [Fact]
        public void AHeldCatFollowsHoldAtAndLandsWhereReleasePutsIt()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            CatInstance cat = game.State.cats.First(c => c.moduleId == null);
            game.Backend.SummonCat(cat.id);
            Host.RunFrames(30);
            ModuleInstance over = game.State.modules.First(m => m.def == "large" && m.id != cat.moduleId);
            float w = game.Rules.plot.cellWidth, h = game.Rules.plot.levelHeight;
            // A point one cell into the other large room, 2.5 units above its floor, at z 3.
            Vector3 at = new Vector3((over.x + 1) * w, over.level * h + 2.5f, 3f);
            game.Crowd.BeginHold(cat.id);
            game.Crowd.HoldAt(cat.id, at);
            Host.RunFrames(5);
            CatCrowd.Agent agent = game.Crowd.Get(cat.id);
            Assert.Equal(at, agent.go.transform.position);                  // held still where it is put
            // The cat's current room is passed in, yet the agent takes the room it was released
            // over.
            game.Crowd.Release(cat.id, Vector3.zero, cat.moduleId);
            Assert.Equal(over.id, agent.room);                               // the room it was let go over
            Assert.True(Host.RunUntil(() => !agent.flying, 600), "it never landed");
            Vector3 p = agent.go.transform.position;
            // Landed means inside that room and within 0.6 of its floor.
            Assert.True(InRoom(game, p, over) && p.y < over.level * h + .6f, p.ToString());
        }

        [Fact]
        public void ACatOffOnATripRidesATaxiFromTheKerbAndIsBroughtBackByIt()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            ItemInstance table = game.State.modules.SelectMany(m => m.items).First(i => i.def == "explorer_table");
            CatInstance cat = game.State.cats.First(c => c.moduleId == null);
            game.Backend.SummonCat(cat.id);
            game.Backend.AssignCatToStation(cat.id, table.id);
            Host.RunFrames(30);
            Assert.True(game.Backend.StartExpedition(cat.id, 1, new string[0]).ok);
            Assert.True(Host.RunUntil(() => game.Crowd.Hailing(cat.id), 6000), "it never hailed a taxi");
            // A z greater than the road's minimum z less one unit puts the cat at the kerb.
            Assert.True(game.Crowd.Get(cat.id).go.transform.position.z > game.View.Road.Value.min.z - 1f);   // at the kerb
            Assert.True(Host.RunUntil(() => game.Crowd.Get(cat.id) == null, 3000), "no taxi took it away");
            // F1 opens the debug window, whose ×3600 time scale brings the return within the wait;
            // both are undone afterwards.
            Host.PressKey(Key.F1); Host.RunFrames(2);
            Playing.Click("×3600");
            Assert.True(Host.RunUntil(() => game.Street.Riding(cat.id), 3000), "no taxi brought it back");
            Playing.Click("×1");
            Host.PressKey(Key.F1); Host.RunFrames(2);
            Assert.Null(cat.expedition);
            Assert.Contains(" volvió del nivel 1", game.State.expeditionLog[0]);
            CatCrowd.Agent agent = null;
            // The cat is back once a new agent exists with leaving at Dep.No, and it is placed in
            // the lobby.
            Assert.True(Host.RunUntil(() => (agent = game.Crowd.Get(cat.id)) != null && agent.leaving == (int)CatCrowd.Dep.No, 3000), "it never walked back in");
            Assert.Equal(Navigation.Lobby(game.State).id, agent.room);
        }

        [Fact]
        public void ATaxiWhosePassengerIsReleasedAtTheKerbLeavesAndTheNextCatRides()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            ItemInstance table = game.State.modules.SelectMany(m => m.items).First(i => i.def == "explorer_table");
            CatInstance[] cats = game.State.cats.Where(c => c.moduleId == null).Take(2).ToArray();
            foreach (CatInstance cat in cats)
            {
                game.Backend.SummonCat(cat.id);
                game.Backend.AssignCatToStation(cat.id, table.id);
                Host.RunFrames(30);
                Assert.True(game.Backend.StartExpedition(cat.id, 1, new string[0]).ok);
                Assert.True(Host.RunUntil(() => game.Crowd.Hailing(cat.id), 6000), "it never hailed a taxi");
                // The first cat is released while it is hailing, before a taxi takes it.
                if (cat == cats[0]) Assert.True(game.Backend.ReleaseCat(cat.id).ok);      // gone before its taxi stops
            }
            // The second cat's agent disappearing shows that a taxi still came and took it.
            Assert.True(Host.RunUntil(() => game.Crowd.Get(cats[1].id) == null, 6000), "the next taxi never came");
        }
    }
}
