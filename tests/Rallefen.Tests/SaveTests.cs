/*
 * Checks persistence in LocalBackend: CatchUp replays the real time since savedAtUnix as game
 * hours, Save writes a JSON file, and Deserialize with ReplaceState brings a save back, filling in
 * fields an older save lacks. Now is a fixed Unix time in seconds, so every gap is exact.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rallefen.Core;
using Xunit;

namespace Rallefen.Tests
{
    public class SaveTests
    {
        const long Now = 1_800_000_000;

        [Fact]
        public void CatchUpReplaysTheHoursAway()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            // Two real hours away become two game hours, taking the clock from 9 to 11, and
            // savedAtUnix moves to Now.
            s.savedAtUnix = Now - 2 * 3600;
            var events = new List<string>();
            string summary = b.CatchUp(Now, events);
            Assert.StartsWith("Mientras no estabas (2 h): ", summary);
            Assert.Contains("galletas en las mesas", summary);
            Assert.Equal(11, s.gameHours, 6);
            Assert.Equal(Now, s.savedAtUnix);
        }

        [Fact]
        public void CatchUpSkipsShortGapsTheTutorialAndUnsavedGamesAndStopsAtAWeek()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            Assert.Null(b.CatchUp(Now, null));                           // never saved
            Assert.Equal(Now, s.savedAtUnix);
            // A 59-second gap is too short to replay, and while the tutorial runs nothing is
            // replayed, so game time stays at 9.
            Assert.Null(b.CatchUp(Now + 59, null));
            s.tutorial = 3;
            Assert.Null(b.CatchUp(Now + 7200, null));
            Assert.Equal(9, s.gameHours);

            s.tutorial = -1;
            // With tutorial at -1, catch-up runs again, and the gap of 30 days plus two hours is
            // capped at 168 hours.
            Assert.StartsWith("Mientras no estabas (168 h): ", b.CatchUp(Now + 7200 + 30 * 86400, null));
            Assert.Equal(9 + 168, s.gameHours, 6);
        }

        [Fact]
        public void SaveWritesTheStateAndLoadingReplacesIt()
        {
            LocalBackend b = Shipped.NewHouse();
            b.OpenPack();
            b.Tick(1, new List<string>());
            string dir = Path.Combine(Path.GetTempPath(), "rallefen-" + System.Guid.NewGuid().ToString("N"));
            string path = Path.Combine(dir, "rallefen-save.json");
            b.Save(path);
            Assert.True(b.State.savedAtUnix > 0);
            // Save has to create the missing temp directory and leave only the save file in it.
            Assert.Equal(new[] { path }, Directory.GetFiles(dir));

            GameState loaded = LocalBackend.Deserialize(File.ReadAllText(path));
            LocalBackend other = Shipped.NewHouse(99);
            int changed = 0;
            other.Changed += () => changed++;
            // ReplaceState installs the loaded object itself and raises Changed once; the
            // serialized JSON then matches the saved game.
            other.ReplaceState(loaded);
            Assert.Same(loaded, other.State);
            Assert.Equal(1, changed);
            Assert.Equal(LocalBackend.Serialize(b.State), LocalBackend.Serialize(other.State));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void LoadingBringsAnOlderSaveUpToTheRules()
        {
            LocalBackend b = Shipped.NewHouse();
            ItemInstance desk = Navigation.Lobby(b.State).items.Single(i => i.def == "worker_desk");
            b.DebugSetStationLevel(desk.id, 3);
            JObject json = JObject.Parse(LocalBackend.Serialize(b.State));
            Assert.Equal(3, LocalBackend.Deserialize(json.ToString()).modules[0].items.Single(i => i.def == "worker_desk").level);

            // Stripping every item's level and emptying friends imitates an older save;
            // ReplaceState restores the five friends.
            foreach (JObject item in json.SelectTokens("modules[*].items[*]")) item.Remove("level");
            json["friends"] = new JArray();
            GameState old = LocalBackend.Deserialize(json.ToString());
            b.ReplaceState(old);
            Assert.Equal(1, old.modules[0].items.Single(i => i.def == "worker_desk").level);   // from the room level
            Assert.Equal(5, old.friends.Count);
        }
    }
}
