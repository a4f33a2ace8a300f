/*
 * Exercises the cat lifecycle through LocalBackend: opening packs into the book, summoning into
 * rooms, renaming, moving, retiring and releasing, plus stations and room capacity. A cat with a
 * null moduleId is in the book. The PackOpening extension opens packs without changing the cookie
 * balance, so the capacity test can make as many cats as it needs.
 */
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using Xunit;

namespace Rallefen.Tests
{
    public class CatTests
    {
        [Fact]
        public void SummonRenameMoveRetireAndReleaseACat()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            string id = b.OpenPack().id;
            CatInstance cat = s.cats.Single(c => c.id == id);
            Assert.Null(cat.moduleId);
            // freeBuild is on so that the two modules below can be bought here.
            s.freeBuild = true;
            ModuleInstance small = PlotLogic.Module(s, b.BuyModule("small", 1, 0).id);
            ModuleInstance large = PlotLogic.Module(s, b.BuyModule("large", 2, 0).id);
            b.MoveCat(s.cats[0].id, large.id);

            Assert.True(b.SummonCat(cat.id).ok);
            Assert.Equal(large.id, cat.moduleId);                      // the emptiest room
            // The given name is stored with its surrounding spaces trimmed.
            Assert.Equal("Ahora se llama Bola", b.RenameCat(cat.id, " Bola ").message);
            Assert.Equal("Bola", Collection.DisplayName(b.Rules, cat));
            // 21 letters is one over the limit.
            Assert.Equal("Máximo 20 letras", b.RenameCat(cat.id, new string('a', 21)).message);

            Assert.True(b.MoveCat(cat.id, small.id).ok);
            Assert.Equal(small.id, cat.moduleId);
            Assert.Equal("Bola vuelve al libro", b.RetireCat(cat.id).message);
            Assert.Null(cat.moduleId);

            // A level 2 cook tool on the cat comes back as a tool_cook_2 item in the bag on
            // release, along with 20 cookies.
            cat.tools[(int)Profession.Cook] = 2;
            double cookies = s.cookies;
            Assert.Equal("Bola fue liberado: +20 cookies", b.ReleaseCat(cat.id).message);
            Assert.Equal(cookies + 20, s.cookies);
            Assert.DoesNotContain(cat, s.cats);
            Assert.Equal(1, Bag.Count(s, "tool_cook_2"));
        }

        [Fact]
        public void StationsTakeOneCatAndAutoAssignSeatsFreeCats()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            ModuleInstance lobby = Navigation.Lobby(s);
            ItemInstance desk = lobby.items.Single(i => i.def == "worker_desk");
            ItemInstance table = lobby.items.Single(i => i.def == "explorer_table");
            Assert.True(b.AssignCatToStation(s.cats[1].id, desk.id).ok);
            // cats[0] held the desk before; assigning cats[1] there clears its station.
            Assert.Null(s.cats[0].stationId);                             // the old occupant moves on
            Assert.Equal("Eso no es una estación", b.AssignCatToStation(s.cats[0].id, lobby.items.Single(i => i.def == "table").id).message);
            Assert.True(b.UnassignCat(s.cats[1].id).ok);

            b.SetAutoAssign(true);
            // A quarter hour of Tick with auto-assign on is enough to seat free cats at both
            // stations.
            b.Tick(0.25, new List<string>());
            Assert.Contains(s.cats, c => c.stationId == desk.id);
            Assert.Contains(s.cats, c => c.stationId == table.id);
        }

        [Fact]
        public void RoomsHoldOnlyTheirCapacity()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            ModuleInstance lobby = Navigation.Lobby(s);
            // The lobby's free places: its capacity minus the cats already in it.
            int room = PlotLogic.CatCapacity(b.Rules, lobby) - PlotLogic.CatsIn(s, lobby.id);
            for (int i = 0; i < room; i++) Assert.True(b.SummonCat(b.OpenPackFree(), lobby.id).ok);
            string extra = b.OpenPackFree();
            // With every room full, a summon without a target room is refused.
            Assert.Equal("No hay espacio en la casa: construye módulos o retira un gato", b.SummonCat(extra).message);
            Assert.Equal("Ya está en la casa", b.SummonCat(s.cats[0].id).message);
            ModuleInstance small = PlotLogic.Module(s, b.BuyModule("small", 1, 0).id);
            Assert.True(b.SummonCat(extra, small.id).ok);
            // The new small has space, yet moving the cat back to the full lobby is refused.
            Assert.Equal("Esa habitación está llena", b.MoveCat(extra, lobby.id).message);
        }
    }

    static class PackOpening
    {
        /// <summary>A new cat in the book, with the house's cookies left as they were.</summary>
        public static string OpenPackFree(this LocalBackend b)
        {
            // Crediting the pack price first means OpenPack's charge cancels out; the returned id
            // is the new cat's.
            b.State.cookies += b.Rules.packs.price;
            return b.OpenPack().id;
        }
    }
}
