/*
 * Exercises item handling through LocalBackend on a fresh house: placing, rotating, storing and
 * selling furniture, the placement and rotation refusals returned as Spanish messages, and room
 * decoration with paid wallpaper packs. The assertions read GameState directly after each call, so
 * they depend on the backend changing that shared state in place.
 */
using System.Linq;
using Rallefen.Core;
using Xunit;

namespace Rallefen.Tests
{
    public class ItemTests
    {
        [Fact]
        public void PlaceRotateStoreMoveAndSellAnItem()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            ModuleInstance lobby = Navigation.Lobby(s);
            double cookies = s.cookies;
            OpResult placed = b.PlaceItem(lobby.id, "armchair", 6, 1, 0);
            Assert.True(placed.ok, placed.message);
            // The armchair costs 40 cookies; the starting balance is kept to compare against after
            // the bag round trip.
            Assert.Equal(cookies - 40, s.cookies);

            Assert.Equal("Sillón girado", b.RotateItem(placed.id).message);
            Assert.Equal(1, lobby.items.Single(i => i.id == placed.id).rot);

            // stored, it waits in the bag and the next placement takes it from there for free
            Assert.True(b.StoreItem(placed.id).ok);
            Assert.Equal(1, Bag.Count(s, "armchair"));
            // Placing the same def again draws from the bag first, so the count goes from 1 to 0
            // and the balance stays at the start minus 40.
            OpResult moved = b.PlaceItem(lobby.id, "armchair", 9, 1, 0);
            Assert.True(moved.ok, moved.message);
            Assert.Equal(0, Bag.Count(s, "armchair"));
            Assert.Equal(cookies - 40, s.cookies);

            // Selling gives back 20 against the 40 paid.
            Assert.Equal("Sillón vendido: +20 cookies", b.SellItem(moved.id).message);
            Assert.DoesNotContain(lobby.items, i => i.def == "armchair");
        }

        [Fact]
        public void PlacementRefusesWhatTheRoomForbids()
        {
            LocalBackend b = Shipped.NewHouse();
            ModuleInstance lobby = Navigation.Lobby(b.State);
            // Each refused call names the rule it breaks: an occupied cell, the door tile, a cell
            // outside the room, no station slot left, and a vase that needs a surface.
            Assert.Equal("Ahí ya hay algo", b.PlaceItem(lobby.id, "plant", 3, 9, 0).message);
            Assert.Equal("Deja libre la puerta", b.PlaceItem(lobby.id, "plant", 0, 5, 0).message);
            Assert.Equal("Fuera de la habitación", b.PlaceItem(lobby.id, "plant", 16, 0, 0).message);
            Assert.Equal("La habitación no tiene más espacio para estaciones", b.PlaceItem(lobby.id, "kitchen", 6, 1, 0).message);
            Assert.Equal("Va sobre una mesa o repisa", b.PlaceItem(lobby.id, "vase", 6, 1, 0).message);
            ItemInstance table = lobby.items.First(i => i.def == "table");
            // Passing the table id as the last argument stacks the vase on the table at the
            // table's own cell, and that vase then blocks rotating the table.
            Assert.True(b.PlaceItem(lobby.id, "vase", table.gx, table.gy, 0, table.id).ok);
            Assert.Equal("Quita primero lo que tiene encima", b.RotateItem(table.id).message);
            Assert.Equal("Este mueble no se gira", b.RotateItem(b.PlaceItem(lobby.id, "clock", 0, 0, 0).id).message);
            b.State.cookies = 0;
            // With zero cookies the refusal names the plant's full 12-cookie price.
            Assert.Equal("Falta: 12 cookies", b.PlaceItem(lobby.id, "plant", 6, 1, 0).message);
        }

        [Fact]
        public void WallsFloorsAndWallpaperPacks()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            string lobby = Navigation.Lobby(s).id;
            Assert.True(b.PaintWalls(lobby, "#ffeecc").ok);
            Assert.True(b.SetFloorStyle(lobby, "checker").ok);
            Assert.True(b.SetWallStyle(lobby, "dots").ok);
            Assert.Equal("Ladrillo visto viene en un pack de la tienda", b.SetWallStyle(lobby, "brick").message);
            Assert.True(b.BuyWallpaperPack("brick").ok);
            Assert.Equal("Ya lo tienes", b.BuyWallpaperPack("brick").message);
            Assert.Equal("Ese papel tapiz es gratis", b.BuyWallpaperPack("dots").message);
            Assert.True(b.SetWallStyle(lobby, "brick").ok);
            ModuleInstance m = Navigation.Lobby(s);
            Assert.Equal(("#ffeecc", "checker", "brick"), (m.wallColor, m.floorStyle, m.wallStyle));
            // The balance ends at 350, which is 150 below the starting 500.
            Assert.Equal(350, s.cookies);
        }
    }
}
