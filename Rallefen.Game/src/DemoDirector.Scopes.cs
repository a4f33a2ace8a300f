/*
 * Helper scope objects that DemoDirector's scripted demo coroutines use to find cats, items and
 * rooms in the game state and to stage camera shots and HUD steps. Each nested class holds
 * references that its creator assigns to public fields, and exposes small predicates suited to
 * LINQ lookups alongside coroutines that yield the director's waits, frame delays and still
 * captures. TutorialScope walks tutorial steps, the album and summoning; CastScope and
 * ProfessionPick choose cats by station profession; RideScope excludes cats already cast;
 * ShotScope frames fixed camera positions. Most members read their fields without null checks, so
 * the fields must be assigned before any member runs.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using Rallefen.Core;

namespace Rallefen.Game
{
    public sealed partial class DemoDirector : MonoBehaviour
    {
        private sealed partial class TutorialScope
        {
            /// <summary>
            /// LastRoom reads lobby, AtTable reads table and StationedInFeederRoom reads
            /// feederRoom; none of them is assigned inside this scope.
            /// </summary>
            public DemoDirector director;
            public GameState S;
            public RulesData R;
            public IGameBackend b;
            public Tutorial tut;
            public ModuleInstance lobby;
            public ItemInstance table;
            public ModuleInstance feederRoom;

            internal ItemInstance ItemOf(Profession p) =>
                S.modules.SelectMany(m => m.items).FirstOrDefault(i =>
                {
                    // An item whose definition lookup returns null is skipped rather than failing
                    // the search.
                    var d = R.Item(i.def);
                    // Only stations qualify, and the first one in module order is returned.
                    return d != null && d.kind == ItemKind.Station && R.Item(i.def).profession == p;
                });

            /// <summary>
            /// This is the last cat in list order with neither a station nor an expedition; it
            /// returns null when every cat is busy.
            /// </summary>
            internal CatInstance LastIdleCat() =>
                S.cats.LastOrDefault(c => c.stationId == null && c.expedition == null);

            /// <summary>
            /// This waits until the tutorial is at the given step, not busy, and Packs is inactive,
            /// passing a limit of 1500 to Until. It then lets the given number of frames pass,
            /// captures the named still, and logs the cat and cookie counts.
            /// </summary>
            internal IEnumerator StepStill(Tutorial.Step step, string name, int frames = 50)
            {
                yield return director.Until(() => tut.Current == step && !tut.Busy && !director.game.Packs.Active, 1500);
                yield return director.Frames(frames);
                yield return director.Still(name);
                director.Log($"step {(int)step} {step}: cats {S.cats.Count}, cookies {S.cookies:0}");
            }

            /// <summary>
            /// Unlike StepStill, this waits for Packs to become active at the step and records a
            /// cut during it. It then waits, with a limit of 900 passed to Until, for Packs to go
            /// inactive again.
            /// </summary>
            internal IEnumerator StepCut(Tutorial.Step step, string name)
            {
                yield return director.Until(() => tut.Current == step && director.game.Packs.Active, 600);
                yield return director.DemoCut(name);
                yield return director.Until(() => !director.game.Packs.Active, 900);
            }

            /// <summary>
            /// PacksIdle and PacksDone return the same value, the inverse of PacksActive.
            /// </summary>
            internal bool PacksIdle() => !director.game.Packs.Active;

            /// <summary>
            /// This is the last non-connector module in list order other than the lobby, or null
            /// when only the lobby and connectors exist.
            /// </summary>
            internal ModuleInstance LastRoom() =>
                S.modules.LastOrDefault(m => !Navigation.IsConnector(R, m) && m != lobby);

            /// <summary>Opens the album on the last unplaced cat's page, clicks across the 3D
            /// book until that card is picked (or selects it directly), then summons the cat.</summary>
            internal IEnumerator BookAndSummon(string still, string room = null)
            {
                // A cat counts as unplaced only with no module and no expedition; without one, the
                // coroutine ends before touching the HUD.
                var cat = S.cats.LastOrDefault(c => c.moduleId == null && c.expedition == null);
                if (cat == null) yield break;
                // The first DemoBook call passes no card or cat; the page is then chosen from the
                // cat's definition.
                director.game.Hud.DemoBook(-1, "", null, null);
                director.game.Hud.BookGoToPage(Album.PageOf(R, cat.def));
                yield return director.Frames(70);

                var album = director.game.Hud.Album3D;
                bool picked = false;
                // The sweep clicks the centres of a 32 by 24 grid spanning 0.12 to 0.88 across and
                // 0.08 to 0.92 down, stopping once the HUD reports the cat's definition as
                // selected. For example, column 0, row 0 clicks (0.131875, 0.0975), and column 31
                // clicks x 0.868125.
                if (album != null)
                    for (int row = 0; row < 24 && !picked; row++)
                        for (int col = 0; col < 32 && !picked; col++)
                        {
                            album.Click(new Vector2(0.12f + 0.76f * (col + 0.5f) / 32f,
                                                    0.08f + 0.84f * (row + 0.5f) / 24f));
                            picked = director.game.Hud.BookSelected == cat.def;
                        }
                director.Log("book click picks the card: " + picked + (album == null ? " (no 3D album)" : ""));
                // When no click picked the card, the cat's definition and id are passed straight
                // to DemoBook.
                if (!picked)
                    director.game.Hud.DemoBook(-1, "", cat.def, cat.id);
                yield return director.Frames(50);
                if (still != null) yield return director.Still(still);

                // If summoning into the requested room fails, the summon is retried with a null
                // room; the second result's message is logged and toasted either way.
                var result = b.SummonCat(cat.id, room);
                if (!result.ok)
                    result = b.SummonCat(cat.id, (string)null);
                director.Log("summon: " + result.message);
                director.game.Hud.Toast(result.message, null);
                yield return director.Frames(30);
                director.game.Hud.Window = HudWindow.None;
                yield return director.Frames(20);
            }

            internal ItemInstance Place(string def)
            {
                // Rooms are tried from the top floor down and right to left, and the first room
                // that takes the item wins. Returns null if no room has space.
                foreach (var m in S.modules.Where(IsRoom).OrderByDescending(r => r.level).ThenByDescending(r => r.x))
                {
                    // PlaceSomewhere gets the room's DecorLogic grid; a null result moves the loop
                    // on to the next room.
                    var item = director.PlaceSomewhere(m, def, DecorLogic.Grid(R, m));
                    if (item != null)
                        return item;
                }
                return null;
            }

            /// <summary>
            /// IsRoom and NotConnector apply the same test.
            /// </summary>
            internal bool IsRoom(ModuleInstance m) => !Navigation.IsConnector(R, m);

            /// <summary>
            /// This is true only while the tutorial is at CollectJar and busy.
            /// </summary>
            internal bool CollectJarBusy() => tut.Current == Tutorial.Step.CollectJar && tut.Busy;

            internal bool TutorialIdle() => !tut.Busy;

            /// <summary>
            /// An item whose pantry capacity is zero or less fails this test.
            /// </summary>
            internal bool HasCapacity(ItemInstance i) => Pantry.CapacityOf(R, i) > 0;

            /// <summary>
            /// An unknown definition counts as not water.
            /// </summary>
            internal bool IsWater(ItemInstance i) => R.Item(i.def)?.water ?? false;

            /// <summary>
            /// feederRoom must be assigned whenever the cat has a station, because its id is read
            /// only after the stationId check passes.
            /// </summary>
            internal bool StationedInFeederRoom(CatInstance c) => c.stationId != null && c.moduleId == feederRoom.id;

            /// <summary>
            /// When table is null, this compares stationId with null, so a cat without a station
            /// matches.
            /// </summary>
            internal bool AtTable(CatInstance c) => c.stationId == table?.id;

            internal bool PacksActive() => director.game.Packs.Active;

            internal bool PacksDone() => !director.game.Packs.Active;

            internal bool NotConnector(ModuleInstance m) => !Navigation.IsConnector(R, m);
        }

        /// <summary>
        /// This resolves a cat's station profession by finding the station item through
        /// PlotLogic.FindItemModule. It returns null when no station is found or the station's
        /// definition is unknown.
        /// </summary>
        private sealed class ProfessionLookup
        {
            public GameState S;
            public RulesData R;
            public DemoDirector director;

            internal Profession? StationProfession(CatInstance c)
            {
                PlotLogic.FindItemModule(S, c.stationId, out ItemInstance station);
                if (station == null)
                    return null;
                return R.Item(station.def)?.profession;
            }
        }

        private sealed class ProfessionFilter
        {
            public Profession p;
            public ProfessionLookup lookup;

            /// <summary>
            /// A cat counts only when it is stationed, neither away nor pregnant, at a station
            /// whose profession matches, and has a crowd agent whose look is set.
            /// </summary>
            internal bool IsWorking(CatInstance c)
            {
                if (c.stationId != null && c.expedition == null && c.pregnancy == null
                    && lookup.StationProfession(c) == p)
                    return lookup.director.game.Crowd.Get(c.id)?.look != null;
                return false;
            }
        }

        private sealed class CastScope
        {
            public GameState S;
            public RulesData R;
            public DemoDirector director;
            public CatInstance potty;
            public string lobbyId;
            public CatInstance explorer;

            internal ItemInstance Station(CatInstance c)
            {
                // Only the item comes back from FindItemModule; the module it returns is discarded
                // here.
                PlotLogic.FindItemModule(S, c.stationId, out ItemInstance station);
                return station;
            }

            internal Profession? StationProfession(CatInstance c)
            {
                var station = Station(c);
                if (station == null)
                    return null;
                return R.Item(station.def)?.profession;
            }

            /// <summary>
            /// This returns the first cat in list order that is neither away nor pregnant, has a
            /// crowd agent with a look, and satisfies the predicate; it returns null if none does.
            /// </summary>
            internal CatInstance FindCat(Func<CatInstance, bool> when) =>
                S.cats.FirstOrDefault(c => c.expedition == null && c.pregnancy == null
                                           && director.game.Crowd.Get(c.id)?.look != null
                                           && when(c));

            /// <summary>
            /// This ends at once if the crowd has no agent for the cat. Otherwise it clears the
            /// selection, focuses the rig on the agent at distance 3.6, pitch 20 and the given yaw,
            /// waits, and captures the still only when one is named.
            /// </summary>
            internal IEnumerator WatchCat(CatInstance cat, int frames, string still, float yaw = 0f)
            {
                var r = director.game.Crowd.Get(cat.id);
                if (r == null) yield break;
                director.game.Interaction.ClearSelection();
                director.game.Rig.FocusCat(r.go.transform);
                director.game.Rig.distance = 3.6f; director.game.Rig.pitch = 20f; director.game.Rig.yaw = yaw;
                yield return director.Frames(frames);
                if (still != null) yield return director.Still(still);
            }

            /// <summary>
            /// This only logs. The dot product is 1.00 when the cat faces its station head on and
            /// -1.00 when the station is straight behind it.
            /// </summary>
            internal void ClimbPose(CatInstance c, string what)
            {
                var r = director.game.Crowd.Get(c.id);
                var station = director.game.View.ItemTransform(c.stationId);
                if (r == null || station == null) { director.Log($"{what}: no agent or station"); return; }
                // Zeroing y keeps any height difference out of the facing measure.
                var to = station.position - r.go.transform.position; to.y = 0;
                director.Log($"{what}: {c.id} working {r.working}, facing the station {Vector3.Dot(r.go.transform.forward, to.normalized):F2}, act {r.act ?? "-"}");
            }

            internal bool IsCleaner(CatInstance c) => StationProfession(c) == Profession.Cleaner;

            internal bool IsGreeter(CatInstance c) => StationProfession(c) == Profession.Worker;

            internal bool IsGroomer(CatInstance c) => StationProfession(c) == Profession.Cleaner;

            /// <summary>
            /// A growingUntil at or below gameHours means growth has finished; for example, 30 at
            /// gameHours 30 qualifies.
            /// </summary>
            internal bool IdleGrown(CatInstance c) =>
                c.stationId == null && c.expedition == null && c.growingUntil <= S.gameHours
                && director.game.Crowd.Get(c.id)?.look != null;

            internal bool NearToilet(CatInstance c)
            {
                // A cat whose module cannot be found is never near a toilet.
                var module = PlotLogic.Module(S, c.moduleId);
                if (module == null)
                    return false;
                return module.items.Any(IsToilet);
            }

            internal bool IsToilet(ItemInstance i)
            {
                var d = R.Item(i.def);
                if (d == null)
                    return false;
                return d.need == NeedKind.Toilet;
            }

            internal bool NearFoodNotPotty(CatInstance c)
            {
                // The potty cat is excluded before its module is checked for any item with
                // positive capacity.
                if (c == potty)
                    return false;
                var module = PlotLogic.Module(S, c.moduleId);
                if (module == null)
                    return false;
                return module.items.Any(IsFood);
            }

            internal bool IsFood(ItemInstance i)
            {
                var d = R.Item(i.def);
                if (d == null)
                    return false;
                return d.capacity > 0;
            }

            /// <summary>
            /// The cat must be in the lobby and have a station with a known profession other than
            /// Worker.
            /// </summary>
            internal bool LobbyWorker(CatInstance c) =>
                c.moduleId == lobbyId && StationProfession(c).HasValue
                && StationProfession(c) != Profession.Worker;

            internal bool OtherExplorer(CatInstance c) =>
                StationProfession(c) == Profession.Explorer && c != explorer;
        }

        private sealed class ProfessionPick
        {
            public Profession p;
            public CastScope cast;

            /// <summary>
            /// This wraps a profession so HasProfession can be passed as the predicate to
            /// CastScope.FindCat.
            /// </summary>
            internal bool HasProfession(CatInstance c) => cast.StationProfession(c) == p;
        }

        private sealed class RideScope
        {
            public GameState S;
            public CatCrowd crowd;
            public DemoDirector director;
            public CatInstance rider;
            public CatInstance climber;
            public CatInstance walker;
            public CatInstance victim;
            public CatInstance fa;

            /// <summary>
            /// This differs from CastScope.FindCat by also requiring a module and by using the
            /// crowd field.
            /// </summary>
            internal CatInstance FindCat(Func<CatInstance, bool> when) =>
                S.cats.FirstOrDefault(c => c.moduleId != null && c.expedition == null && c.pregnancy == null
                                           && crowd.Get(c.id)?.look != null
                                           && when(c));

            /// <summary>
            /// The crowd agent is used unchecked, so it must exist. Logging happens every `every`
            /// frames starting at frame 0; for example, 100 frames with every 25 logs at 0, 25, 50
            /// and 75, and an every of 0 disables logging.
            /// </summary>
            internal IEnumerator Follow(CatInstance cat, int frames, int every, Func<string> log)
            {
                var r = crowd.Get(cat.id);
                director.game.Interaction.ClearSelection();
                director.game.Rig.FocusCat(r.go.transform);
                director.game.Rig.distance = 5f; director.game.Rig.pitch = 14f; director.game.Rig.yaw = 0f;
                for (int i = 0; i < frames; i++)
                {
                    if (every > 0 && i % every == 0)
                        director.Log(log());
                    yield return director.Capture();
                }
            }

            /// <summary>
            /// Each later predicate excludes one more cast cat, so successive FindCat calls with
            /// them pick distinct cats.
            /// </summary>
            internal bool NotRider(CatInstance c) => c != rider;

            internal bool NotRiderOrClimber(CatInstance c) => c != rider && c != climber;

            internal bool NotRiderClimberOrWalker(CatInstance c) => c != rider && c != climber && c != walker;

            internal bool NotCastYet(CatInstance c) => c != rider && c != climber && c != walker && c != victim;

            internal bool NotCastAtAll(CatInstance c) => c != rider && c != climber && c != walker && c != victim && c != fa;
        }

        private sealed class ShotScope
        {
            public RulesData R;
            public Interaction ix;
            public DemoDirector director;

            /// <summary>
            /// This excludes connectors and any module whose def is "lobby".
            /// </summary>
            internal bool UpperRoom(ModuleInstance m) => !Navigation.IsConnector(R, m) && m.def != "lobby";

            /// <summary>
            /// This clears follow, aims the rig at the given point with the given distance, pitch
            /// 12 and yaw 0, waits the frames, and then captures the still.
            /// </summary>
            internal IEnumerator Shot(Vector3 at, float distance, string still, int frames)
            {
                ix.ClearSelection();
                director.game.Rig.follow = null;
                director.game.Rig.target = at; director.game.Rig.distance = distance;
                director.game.Rig.pitch = 12f; director.game.Rig.yaw = 0f;
                yield return director.Frames(frames);
                yield return director.Still(still);
            }

            /// <summary>
            /// Only elevators on level 1 qualify.
            /// </summary>
            internal bool GroundElevator(ModuleInstance m) => Navigation.IsElevator(R, m) && m.level == 1;

            internal bool IsStairs(ModuleInstance m) => Navigation.IsStairs(R, m);
        }
    }
}
